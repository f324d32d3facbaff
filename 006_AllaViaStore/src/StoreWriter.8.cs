/*
 * Checks recovered attachment rows against their own hash and length, the copy in the exported
 * bundle and its receipt, then checks attachment metadata and schema history, all inside the
 * caller's transaction. Numbered gage saves run in steps. PrepareGageNumberClaim confirms that the
 * reviewed sequence revision and the offered ID are still current, then builds the next sequence
 * revision. AppendGageNumberClaim records that revision under a 'gage.number.claim' action that
 * targets both the sequence and the gage revision. ReadGageNumberClaim later finds that action by
 * an ID derived from the request and returns it only to the same recorder.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// The single owner of a revisioned, audited, transactional AllaVia store.
/// </summary>
public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Throws InvalidStoreFileException at the first mismatch. The receipts and consumed
    /// collections are handed unchanged to VerifyReceipt for each attachment entry.
    /// </summary>
    static void ValidateRecoveredContent(
        SqliteConnection connection,
        SqliteTransaction tx,
        string source,
        Dictionary<string, JsonElement> receipts,
        HashSet<string> consumed,
        int sourceVersion)
    {
        using var read = connection.CreateCommand();
        read.Transaction = tx;
        read.CommandText =
            "SELECT content_sha256, byte_length, bytes FROM attachment_content ORDER BY content_sha256;";
        using (var reader = read.ExecuteReader())
        {
            while (reader.Read())
            {
                var sha = reader.GetString(0);
                var bytes = (byte[])reader.GetValue(2);
                // A row passes only when its hash is 64 hex characters, its stored length equals
                // the blob length, and the recomputed SHA-256 matches the hash regardless of
                // letter case.
                if (sha.Length != 64 || !sha.All(Uri.IsHexDigit) ||
                    reader.GetInt64(1) != bytes.Length ||
                    !sha.Equals(Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidStoreFileException(
                        "Recovered attachment content failed its stored checksum or length.");
                // The entry name always uses the upper-case hash, so a lower-case stored hash
                // still finds its bundle file.
                var entry = "attachments/" + sha.ToUpperInvariant();
                using var file = OpenBundleFile(source, entry);
                VerifyReceipt(file, entry, receipts, consumed);
                // VerifyReceipt receives the stream first, so rewinding makes the length and hash
                // checks cover the file from its start.
                file.Position = 0;
                if (file.Length != bytes.Length ||
                    !sha.Equals(Convert.ToHexString(SHA256.HashData(file)), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidStoreFileException("An exported attachment copy differs from its stored content.");
            }
        }

        // Counts present revisions with no content row or a null or different length, plus missing
        // revisions that still carry a hash or length.
        read.CommandText =
            @"SELECT count(*) FROM attachment_revision a
LEFT JOIN attachment_content c ON c.content_sha256=a.content_sha256
WHERE (a.is_missing=0 AND (c.content_sha256 IS NULL OR a.byte_length IS NULL OR a.byte_length<>c.byte_length))
 OR (a.is_missing=1 AND (a.content_sha256 IS NOT NULL OR a.byte_length IS NOT NULL));";
        if (Convert.ToInt64(read.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
            throw new InvalidStoreFileException("Recovered attachment metadata does not match its contents.");

        read.CommandText = "SELECT schema_version FROM schema_migration ORDER BY schema_version;";
        var versions = new List<int>();
        // The same command is reused after the first reader's block ends and disposes that reader.
        using var migrations = read.ExecuteReader();
        while (migrations.Read()) versions.Add(migrations.GetInt32(0));
        // The versions must be exactly 1 through sourceVersion. For sourceVersion 3 the list must
        // be 1,2,3, so a gap, duplicate or extra version fails. At 0 the table must be empty.
        if (!versions.SequenceEqual(Enumerable.Range(1, sourceVersion)))
            throw new InvalidStoreFileException("The export does not contain its complete schema history.");
    }
    public GageWriteResult? ResolveGageNumberClaim(Guid requestId, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        // Passing true opens a deferred transaction. It is never committed, and these steps only
        // read.
        using var tx = connection.BeginTransaction(true);
        DemandRecordAccess(tx, actor, false);
        // Returns null when no claim action exists for the request.
        return ReadGageNumberClaim(tx, requestId, actor);
    }

    GageWriteResult? ReadGageNumberClaim(SqliteTransaction tx, Guid requestId, ActorSnapshot actor)
    {
        if (requestId == Guid.Empty) throw new InvalidStoreCommandException("A numbered gage Save needs a request ID.");
        using var c = connection.CreateCommand();
        c.Transaction = tx;
        c.CommandText = @"SELECT a.actor_windows_sid, account.entity_id, g.gage_uuid, g.revision_id, g.command_id
FROM action_log a JOIN action_target t ON t.command_id=a.command_id AND t.target_entity_type='GageRevision'
JOIN gage_revision g ON g.revision_id=t.target_revision_id
LEFT JOIN access_account_revision account ON account.revision_id=a.actor_account_revision_id
WHERE a.command_id=$id AND a.command_type='gage.number.claim';";
        // Uses the same prefix and "D" format as the revision ID that PrepareGageNumberClaim
        // builds.
        c.Parameters.AddWithValue("$id", "gage-number-claim:" + requestId.ToString("D"));
        // Single throws if the actor's account revision is not among the rows read.
        var accountEntity = actor.AccountRevisionId == null ? null :
            ReadRows<AccessAccountRevision>(tx, false).Single(a => a.RevisionId == actor.AccountRevisionId).EntityId;
        using var r = c.ExecuteReader();
        if (!r.Read()) return null;
        // A recorded SID or account entity that differs from the actor's rejects the call. A null
        // account entity matches only an actor without one.
        if (r.GetString(0) != actor.WindowsSid || (r.IsDBNull(1) ? null : r.GetString(1)) != accountEntity)
            throw new InvalidStoreCommandException(
                "Only the original recorder can resolve this numbered gage Save. Sign in as that recorder; the pending draft is retained.");
        return new GageWriteResult(Guid.Parse(r.GetString(2)), r.GetString(3), r.GetString(4), true, true);
    }

    NumberSequenceRevision? PrepareGageNumberClaim(SqliteTransaction tx, GageRecordInput input)
    {
        var claim = input.NumberClaim;
        // With no claim the result is null, and AppendGageNumberClaim then writes nothing.
        if (claim == null) return null;
        if (input.GageUuid != null || input.ExpectedRevisionId != null)
            throw new InvalidStoreCommandException(
                "Shop numbering applies only to a new or cloned gage, not an existing gage edit.");
        var sequence = StoreReader.NumberingSequence(ReadCurrentRows<NumberSequenceRevision>(tx), "gage");
        // Any newer sequence revision than the one the user reviewed rejects the save before a
        // number is searched for.
        if (sequence == null || sequence.RevisionId != claim.ExpectedSequenceRevisionId)
            throw new InvalidStoreCommandException(
                "Gage numbering changed. Use shop numbering again to review the next available ID; no number was allocated.");
        StoreReader.ValidateNumbering(new CertificateNumberingInput(sequence.RevisionId, sequence.Prefix,
            sequence.PadWidth, sequence.NextValue.ToString(CultureInfo.InvariantCulture), sequence.Pattern), "Gage");
        var available = StoreReader.FindAvailableGageNumber(connection, tx, sequence.Prefix, sequence.PadWidth,
            sequence.NextValue, sequence.Pattern);
        // Both the ID being saved and the number found now must equal the ID that was shown. For
        // example, if shown "G-0042" is now taken, the save fails.
        if (claim.ShownId != input.HumanGageId || available.Number != claim.ShownId)
            throw new InvalidStoreCommandException(
                "The offered Gage ID is no longer the next available number. Use shop numbering again; no number was allocated.");
        // The copy supersedes the current revision and advances NextValue. long.Parse throws if
        // FollowingValue is not an invariant integer.
        return sequence with
        {
            RevisionId = "gage-number-claim:" + claim.RequestId.ToString("D"),
            SupersedesRevisionId = sequence.RevisionId,
            NextValue = long.Parse(available.FollowingValue, CultureInfo.InvariantCulture)
        };
    }

    void AppendGageNumberClaim(SqliteTransaction tx, NumberSequenceRevision? sequence, GageRevision gage,
        ActorSnapshot actor, string correlationId)
    {
        if (sequence == null) return;
        var command = StoreSchema.InsertAction(connection, tx, actor, "gage.number.claim", "1", null, "accepted",
            "Allocated the reviewed Gage ID with its new record. This receipt resolves that original Save only.",
            correlationId, sequence.RevisionId);
        InsertValidatedRow(tx, command, sequence);
        InsertActionTarget(tx, command, "NumberSequenceRevision", sequence.EntityId, sequence.RevisionId);
        // ReadGageNumberClaim joins on this GageRevision target to return the saved gage.
        InsertActionTarget(tx, command, "GageRevision", gage.EntityId, gage.RevisionId);
    }
    public GageWriteResult SaveGage(GageRecordInput input, ActorSnapshot actor, string? correlationId = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        // Input is validated before any transaction opens.
        ValidateGageInput(input);
        using var tx = connection.BeginTransaction();
        var result = SaveGageInTransaction(input, actor, correlationId, tx);
        // Commits only after the in-transaction save returns without throwing.
        CommitDomainCommand(tx);
        return result;
    }
}
