using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    private static void ValidateRecoveredContent(
        SqliteConnection connection,
        SqliteTransaction tx,
        string source,
        Dictionary<string, JsonElement> receipts,
        HashSet<string> consumed,
        int sourceVersion)
    {
        using var c = connection.CreateCommand();
        c.Transaction = tx;
        c.CommandText = """
            SELECT content_sha256, byte_length, bytes FROM attachment_content ORDER BY content_sha256;
            """;
        using (var r = c.ExecuteReader())
            while (r.Read())
            {
                var stored = r.GetString(0);
                var bytes = (byte[])r.GetValue(2);
                // The hash must be 64 hex characters, its recorded length must equal the blob
                // length, and the blob must hash to it.
                if (stored.Length != 64 || !stored.All(Uri.IsHexDigit)
                    || r.GetInt64(1) != bytes.Length
                    || !stored.Equals(
                        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)),
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidStoreFileException(
                        "Recovered attachment content failed its stored checksum or length.");
                // Bundle entries are named by upper-case hash, while comparisons ignore case.
                var entryPath = "attachments/" + stored.ToUpperInvariant();
                using var entry = OpenBundleFile(source, entryPath);
                VerifyReceipt(entry, entryPath, receipts, consumed);
                // VerifyReceipt reads the entry stream, so it is rewound here; otherwise the hash
                // below would cover only the unread remainder.
                entry.Position = 0;
                if (entry.Length != bytes.Length || !stored.Equals(
                    Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(entry)),
                    StringComparison.OrdinalIgnoreCase))
                    throw new InvalidStoreFileException(
                        "An exported attachment copy differs from its stored content.");
            }
        // A present revision needs a content row with the same length, and a missing one must
        // carry neither hash nor length. Any row breaking either rule fails the recovery.
        c.CommandText = """
            SELECT count(*) FROM attachment_revision a
            LEFT JOIN attachment_content c ON c.content_sha256=a.content_sha256
            WHERE (a.is_missing=0 AND (c.content_sha256 IS NULL OR a.byte_length IS NULL OR a.byte_length<>c.byte_length))
               OR (a.is_missing=1 AND (a.content_sha256 IS NOT NULL OR a.byte_length IS NOT NULL));
            """;
        if (Convert.ToInt64(c.ExecuteScalar(), CultureInfo.InvariantCulture) != 0)
            throw new InvalidStoreFileException(
                "Recovered attachment metadata does not match its contents.");
        c.CommandText = "SELECT schema_version FROM schema_migration ORDER BY schema_version;";
        var migrations = new List<int>();
        using (var r = c.ExecuteReader())
            while (r.Read()) migrations.Add(r.GetInt32(0));
        // History must be exactly 1..sourceVersion in order. A gap, a duplicate or a version above
        // sourceVersion all fail.
        if (!migrations.SequenceEqual(Enumerable.Range(1, sourceVersion)))
            throw new InvalidStoreFileException(
                "The export does not contain its complete schema history.");
    }

    public GageWriteResult ResolveGageNumberClaim(Guid requestId, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(actor);
        using var tx = connection.BeginTransaction(read: true);
        DemandRecordAccess(tx, actor);
        return ReadGageNumberClaim(tx, requestId, actor);
    }

    private GageWriteResult ReadGageNumberClaim(
        SqliteTransaction tx,
        Guid requestId,
        ActorSnapshot actor)
    {
        if (requestId == Guid.Empty)
            throw new InvalidStoreCommandException("A numbered gage Save needs a request ID.");
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText =
            """
            SELECT a.actor_windows_sid, account.entity_id, g.gage_uuid, g.revision_id, g.command_id
            FROM action_log a JOIN action_target t ON t.command_id=a.command_id AND t.target_entity_type='GageRevision'
            JOIN gage_revision g ON g.revision_id=t.target_revision_id
            LEFT JOIN access_account_revision account ON account.revision_id=a.actor_account_revision_id
            WHERE a.command_id=$id AND a.command_type='gage.number.claim';
            """;
        // This matches the sequence revision ID built in PrepareGageNumberClaim, so a retried Save
        // with the same request ID finds the same claim.
        command.Parameters.AddWithValue("$id", $"gage-number-claim:{requestId:D}");
        // Single throws if the actor's account revision is absent or appears more than once.
        string? accountEntity = actor.AccountRevisionId is null
            ? null
            : ReadRows<AccessAccountRevision>(tx, false).Single(a =>
                a.RevisionId == actor.AccountRevisionId).EntityId;
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null!;
        // Both the Windows SID and the account entity must match. A claim recorded without an
        // account matches only an actor without one.
        if (reader.GetString(0) != actor.WindowsSid
            || (reader.IsDBNull(1) ? null : reader.GetString(1)) != accountEntity)
            throw new InvalidStoreCommandException(
                "Only the original recorder can resolve this numbered gage Save. Sign in as that recorder; the pending draft is retained.");
        return new GageWriteResult(
            Guid.Parse(reader.GetString(2)),
            reader.GetString(3),
            reader.GetString(4),
            Created: true,
            NumberClaimApplied: true);
    }

    private NumberSequenceRevision? PrepareGageNumberClaim(SqliteTransaction tx, GageRecordInput input)
    {
        var claim = input.NumberClaim;
        if (claim is null) return null;
        // Only a save that creates a gage may allocate a number.
        if (input.GageUuid is not null || input.ExpectedRevisionId is not null)
            throw new InvalidStoreCommandException(
                "Shop numbering applies only to a new or cloned gage, not an existing gage edit.");
        var current = StoreReader.NumberingSequence(ReadCurrentRows<NumberSequenceRevision>(tx), "gage");
        // The claim was reviewed against one sequence revision. Any later change to the sequence
        // rejects it before allocation.
        if (current is null || current.RevisionId != claim.ExpectedSequenceRevisionId)
            throw new InvalidStoreCommandException(
                "Gage numbering changed. Use shop numbering again to review the next available ID; no number was allocated.");
        StoreReader.ValidateNumbering(new CertificateNumberingInput(
            current.RevisionId,
            current.Prefix,
            current.PadWidth,
            current.NextValue.ToString(CultureInfo.InvariantCulture)), "Gage");
        var preview = StoreReader.FindAvailableGageNumber(
            connection,
            tx,
            current.Prefix,
            current.PadWidth,
            current.NextValue);
        // The shown ID must equal both the typed Gage ID and the number still free now. A number
        // taken since the preview is rejected.
        if (claim.ShownId != input.HumanGageId || preview.Number != claim.ShownId)
            throw new InvalidStoreCommandException(
                "The offered Gage ID is no longer the next available number. Use shop numbering again; no number was allocated.");
        // The new revision supersedes the reviewed one and advances NextValue past the allocated
        // number.
        return current with
        {
            RevisionId = $"gage-number-claim:{claim.RequestId:D}",
            SupersedesRevisionId = current.RevisionId,
            NextValue = long.Parse(preview.FollowingValue, CultureInfo.InvariantCulture),
        };
    }

    private void AppendGageNumberClaim(
        SqliteTransaction tx,
        NumberSequenceRevision? sequence,
        GageRevision gage,
        ActorSnapshot actor,
        string? correlationId)
    {
        if (sequence is null) return;
        const string Reason = "Allocated the reviewed Gage ID with its new record. This receipt resolves that original Save only.";
        var commandId = StoreSchema.InsertAction(connection, tx, actor, "gage.number.claim",
            "1", null, "accepted", Reason, correlationId, sequence.RevisionId);
        InsertValidatedRow(tx, commandId, sequence);
        InsertActionTarget(tx, commandId, nameof(NumberSequenceRevision), sequence.EntityId,
            sequence.RevisionId);
        // ReadGageNumberClaim joins through this GageRevision target, so the claim resolves to
        // this gage.
        InsertActionTarget(tx, commandId, nameof(GageRevision), gage.EntityId, gage.RevisionId);
    }
}
