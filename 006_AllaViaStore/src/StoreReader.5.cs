/*
 * Checks requests to withdraw or replace an issued certificate, and chooses, validates and
 * previews certificate and gage numbers. It also answers small lookups by database path. A
 * disposition check reads the certificate, its earlier decisions, the access policy and, for a
 * replacement, the target calibration evidence. It packs these into a JSON record whose hash
 * identifies exactly what was reviewed. Numbering code chooses the one live sequence or checks an
 * explicit conflict resolution, then scans the numbers already used. The public lookups each open
 * their own connection and close it before returning.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Returns the review with its hashed material JSON, the certificate being acted on, and the
    /// replacement evidence. The evidence is null for a withdrawal. Every refusal is an
    /// InvalidStoreCommandException, so the caller sees one kind of failure.
    /// </summary>
    internal static (CertificateDispositionReview Review, IssuedCalibrationCertificate Certificate, CalibrationEvidenceSnapshot Evidence) CertificateDispositionContext(SqliteConnection connection, SqliteTransaction tx, CertificateDispositionProposal input, string? verifiedLicenseCompany)
    {
        // A withdrawal must not name a calibration revision. The reason must be non-blank and at
        // most 5000 characters. Only the kinds "withdraw" and "replace" are accepted.
        if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.CertificateId) || input.Kind is not ("withdraw" or "replace") || string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Length > 5000 || (input.Kind == "withdraw" && input.CalibrationRevisionId is not null))
        {
            throw new InvalidStoreCommandException("Choose withdrawal or replacement and explain the reason (up to 5000 characters).");
        }
        // SingleOrDefault throws if the lookup returns more than one certificate for this id, and
        // the ?? turns zero matches into a user-facing error.
        var certificate = (FindIssuedCertificates(connection, tx, input.CertificateId, null).SingleOrDefault() ?? throw new InvalidStoreCommandException("The issued certificate does not exist in this database."));
        var disp = FindCertificateDispositions(connection, tx, certificate.RevisionId);
        // Any earlier replacement blocks every further action. An earlier withdrawal blocks only a
        // second withdrawal, so a withdrawn certificate can still be replaced.
        if (disp.Any(d => d.Kind == "replace") || input.Kind == "withdraw" && disp.Any(d => d.Kind == "withdraw"))
        {
            throw new InvalidStoreCommandException("This certificate was already withdrawn or replaced. Refresh its history before acting.");
        }
        // Having no policy row is allowed and is later treated like "open", so no manager is
        // required. Only an unrecognised mode locks certificate changes.
        var policy = ReadRows<AccessPolicyRevision>(connection, true).SingleOrDefault();
        if (policy is not null && policy.Mode is not ("open" or "approvals" or "accounts"))
        {
            throw new InvalidStoreCommandException("Unknown access policy; certificate changes are locked.");
        }
        CalibrationEvidenceSnapshot? evidence = null;
        var affected = new List<object>();
        if (input.Kind == "replace")
        {
            if (string.IsNullOrWhiteSpace(input.CalibrationRevisionId))
            {
                throw new InvalidStoreCommandException("Choose the current saved calibration revision for the replacement.");
            }
            evidence = ReadCalibrationEvidence(connection, tx, input.CalibrationRevisionId);
            if (verifiedLicenseCompany is not null)
            {
                // The verified license name replaces the shop display name before the eligibility
                // check and before the evidence is hashed, so the replacement hash reflects the
                // verified name.
                evidence = evidence with { Shop = evidence.Shop with { LicensedToDisplayName = verifiedLicenseCompany } };
            }
            var ineligible = CertificateIneligibility(evidence);
            if (ineligible is not null)
            {
                throw new InvalidStoreCommandException(ineligible);
            }
            using (var cmd = connection.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "SELECT entity_id FROM calibration_revision WHERE revision_id=$revision;";
                cmd.Parameters.AddWithValue("$revision", certificate.CalibrationRevisionId);
                // Compares the calibration entity of the certificate's own revision with the
                // entity of the chosen replacement revision. If the query finds no row, the scalar
                // is null and the request is rejected.
                if (!Equals(cmd.ExecuteScalar(), evidence.Facts.EntityId))
                {
                    throw new InvalidStoreCommandException("A replacement must belong to the same calibration, not another gage or later calibration.");
                }
                // Walks the certificates already issued on the target revision in ordinal order.
                // This keeps the affected list, and therefore the material hash, the same from one
                // run to the next.
                foreach (var old in FindIssuedCertificates(connection, tx, null, input.CalibrationRevisionId).OrderBy(c => c.RevisionId, StringComparer.Ordinal))
                {
                    var oldDisp = FindCertificateDispositions(connection, tx, old.RevisionId);
                    // Another certificate on the target revision with no decision recorded is
                    // still live and blocks the replacement. The certificate being replaced is
                    // exempt, even with no decisions.
                    if (old.RevisionId != certificate.RevisionId && oldDisp.Count == 0)
                    {
                        throw new InvalidStoreCommandException("The target revision already has a live certificate. Replace that document instead, or withdraw this earlier document separately.");
                    }
                    affected.Add(new { old.RevisionId, decisions = oldDisp.Select(d => d.RevisionId).ToArray() });
                }
            }
        }
        // A manager is required whenever a policy exists and its mode is "approvals" or
        // "accounts".
        var materialBoth = policy is not null && policy.Mode != "open";
        // The material record holds the proposal, the stored PDF and evidence hashes, prior
        // decision ids, the affected target documents, the policy revision and the replacement
        // evidence hash. Changing any of them changes the review hash.
        var materialJson = JsonSerializer.Serialize(new { proposal = input, certificate.PdfSha256, certificate.EvidenceSha256, decisions = disp.Select(d => d.RevisionId).ToArray(), targetDocuments = affected, policyRevision = policy?.RevisionId, requiresManager = materialBoth, replacementEvidenceHash = evidence is null ? null : CertificateHash(JsonSerializer.Serialize(evidence)) });
        // A remaining disposition can only be a withdrawal, because any replacement was rejected
        // above. So "Withdrawn" versus "Issued" follows from whether any decision exists.
        var review = new CertificateDispositionReview(input, certificate.CertificateNumber, disp.Count == 0 ? "Issued" : "Withdrawn", materialBoth, CertificateHash(materialJson), materialJson);
        return (review, certificate, evidence);
    }
    internal static long ValidateCertificateNumbering(CertificateNumberingInput input) => ValidateNumbering(input, "Certificate");
    /// <summary>
    /// Returns the parsed starting number. The label only changes the wording of error messages.
    /// </summary>
    internal static long ValidateNumbering(CertificateNumberingInput input, string label)
    {
        // An empty prefix is allowed but null is not. The length limit counts UTF-16 code units,
        // while the character check walks whole runes.
        if (input.Prefix is null || input.Prefix.Length > 80 || input.Prefix.EnumerateRunes().Any(rune => System.Text.Rune.GetUnicodeCategory(rune) is System.Globalization.UnicodeCategory.Control or System.Globalization.UnicodeCategory.Format))
        {
            throw new InvalidStoreCommandException(label + " prefix must be at most 80 characters without control or invisible formatting characters.");
        }
        if (input.PadWidth is < 0 or > 18)
        {
            throw new InvalidStoreCommandException("Choose a minimum digit count from 0 to 18. Zero means no leading zeros.");
        }
        // NumberStyles.None rejects signs, spaces and separators, so "+5" and " 5" both fail.
        // long.MaxValue is excluded because the search stops there and the following value must
        // still fit.
        if (!long.TryParse(input.NextValue, NumberStyles.None, CultureInfo.InvariantCulture, out var next) || next < 1 || next == long.MaxValue)
        {
            throw new InvalidStoreCommandException("Starting number must be a whole number from 1 to 9223372036854775806.");
        }
        if (!string.IsNullOrEmpty(input.Pattern))
        {
            // Formats with a fixed date only so that a pattern Format rejects fails here. The
            // formatted text is discarded.
            new NumberingPattern(input.Pattern, new DateOnly(2000, 1, 1)).Format(next, label);
        }
        return next;
    }
    internal static CertificateNumberPreview FindAvailableCertificateNumber(SqliteConnection connection, SqliteTransaction tx, string prefix, int width, long next, string? pattern = null)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // Numbers recorded in the numbering table and numbers stamped on calibration revisions
        // both count as used.
        cmd.CommandText = "SELECT certificate_number FROM certificate_number_record UNION ALL SELECT certificate_number FROM calibration_revision WHERE certificate_number IS NOT NULL;";
        // The set ignores case, so an existing "cert-000041" also occupies "CERT-000041".
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                occupied.Add(reader.GetString(0));
            }
        }
        return FindAvailableNumber(occupied, prefix, width, next, "certificate", pattern, NumberingDate(connection));
    }
    /// <summary>
    /// Counts up from next until a candidate is not in the occupied set, and returns it with its
    /// value and the following value. Example: prefix "CERT-", width 6, next 41, with "CERT-000041"
    /// taken, it returns "CERT-000042", "42", "43".
    /// </summary>
    internal static CertificateNumberPreview FindAvailableNumber(IReadOnlySet<string> occupied, string prefix, int width, long next, string label, string? pattern = null, DateOnly date = default)
    {
        var parsed = string.IsNullOrEmpty(pattern) ? null : new NumberingPattern(pattern, date);
        for (; ; next++)
        {
            // Stops before long.MaxValue so that next + 1 in the result can never overflow.
            if (next == long.MaxValue)
            {
                throw new InvalidStoreCommandException("The " + label + " number sequence is exhausted. No number was allocated.");
            }
            // A pattern, when present, takes precedence and the prefix and width are ignored.
            // Width 0 gives "D0", which adds no zeros, and a width never truncates longer numbers.
            var candidate = parsed?.Format(next, label) ?? prefix + next.ToString("D" + width, CultureInfo.InvariantCulture);
            if (!occupied.Contains(candidate))
            {
                return new(candidate, next.ToString(CultureInfo.InvariantCulture), (next + 1).ToString(CultureInfo.InvariantCulture));
            }
        }
    }
    /// <summary>
    /// Uses today's date in the shop's time zone. Single requires exactly one shop row.
    /// </summary>
    private static DateOnly NumberingDate(SqliteConnection connection) => ShopClock.Today(ReadRows<ShopRevision>(connection, true).Single().TimeZoneId);
    internal static NumberSequenceRevision? CertificateSequence(IEnumerable<NumberSequenceRevision> rows) => NumberingSequence(rows, "certificate");
    internal static NumberSequenceRevision? NumberingSequence(IEnumerable<NumberSequenceRevision> rows, string purpose)
    {
        // A null IsRetired counts as not retired. Two or more live sequences are refused rather
        // than picking one.
        var heads = rows.Where(s => s.Purpose == purpose && !(s.IsRetired ?? false)).ToArray();
        return heads.Length > 1
            ? throw new InvalidStoreCommandException("Multiple " + purpose + " number sequences need reconciliation before configuration or issuance. No sequence was selected automatically.")
            : heads.SingleOrDefault();
    }
    internal static string ValidateSequenceResolution(CertificateSequenceResolution resolution, CertificateNumberingInput? input)
    {
        var expected = resolution.ExpectedRevisionIds;
        // The reviewed set needs at least two ids, none blank and none repeated, and the selected
        // id must be one of them.
        if (expected is not { Count: > 1 }
            || expected.Any(string.IsNullOrWhiteSpace)
            || expected.Distinct(StringComparer.Ordinal).Count() != expected.Count
            || input?.ExpectedRevisionId is not { } selected || !expected.Contains(selected))
        {
            throw new InvalidStoreCommandException("Choose one of the reviewed conflicting certificate sequences; the complete set must contain no duplicates.");
        }
        // The reason is checked before trimming, but the trimmed text is what gets returned.
        if (string.IsNullOrWhiteSpace(resolution.Reason) || resolution.Reason.Length > 1000 || resolution.Reason.Any(char.IsControl))
        {
            throw new InvalidStoreCommandException("Give a reason for the numbering choice, up to 1,000 characters on one line.");
        }
        return resolution.Reason.Trim();
    }
    internal static NumberSequenceRevision? ReviewedCertificateSequence(IEnumerable<NumberSequenceRevision> currentRows, CertificateNumberingInput? input, CertificateSequenceResolution? resolution)
    {
        var heads = currentRows.Where(s => s.Purpose == "certificate" && !(s.IsRetired ?? false)).ToArray();
        // Without a resolution, the live sequence must still be the one the settings screen
        // loaded. When no sequence exists, both ids are null and they match. Input must be
        // non-null on this path.
        if (resolution is null)
        {
            var selected = CertificateSequence(heads);
            return selected?.RevisionId == input!.ExpectedRevisionId
                ? selected
                : throw new InvalidStoreCommandException("Certificate numbering changed after you opened Settings. Reload saved settings and review your changes.");
        }
        ValidateSequenceResolution(resolution, input);
        // The current live heads must be exactly the set the user reviewed. A head added or
        // retired since then makes the resolution stale.
        return heads.Length < 2 || !heads.Select(s => s.RevisionId).ToHashSet(StringComparer.Ordinal).SetEquals(resolution.ExpectedRevisionIds!)
            ? throw new InvalidStoreCommandException("Certificate numbering changed after you reviewed the conflicting sequences. Your draft is kept; reload and review the complete set.")
            : heads.Single(s => s.RevisionId == input!.ExpectedRevisionId!);
    }
    internal static CertificateNumberingView ReadCertificateNumbering(SqliteConnection connection, SqliteTransaction tx) => ReadNumbering(connection, tx, "certificate");
    internal static CertificateNumberingView ReadNumbering(SqliteConnection connection, SqliteTransaction tx, string purpose)
    {
        // allRows counts every revision for the purpose, while heads keeps only current, unretired
        // ones.
        var rows = ReadRows<NumberSequenceRevision>(connection, false);
        var allRows = rows.Where(s => s.Purpose == purpose).ToArray();
        var heads = Current(rows).Where(s => s.Purpose == purpose && !(s.IsRetired ?? false)).ToArray();
        var versions = ReadNumberingVersions(connection, tx, purpose);
        // In a conflict the view carries no prefix, no preview and no editable form. It does list
        // the history versions for the conflicting heads so the user can choose.
        if (heads.Length > 1)
        {
            return new(null, "", 0, "", false, "Multiple " + purpose + " number sequences need reconciliation before configuration or issuance. No sequence was selected automatically.", null, allRows.Length, versions.Take(25).ToArray(), versions.Where(v => heads.Any(h => h.RevisionId == v.RevisionId)).ToArray());
        }
        var current = NumberingSequence(heads, purpose);
        // When no sequence is saved, defaults fill the form: "G-" with 4 digits for gages, "CERT-"
        // with 6 for certificates, starting at 1.
        var input = new CertificateNumberingInput(current?.RevisionId, current?.Prefix ?? (purpose == "gage" ? "G-" : "CERT-"), current?.PadWidth ?? (purpose == "gage" ? 4 : 6), (current?.NextValue ?? 1).ToString(CultureInfo.InvariantCulture), current?.Pattern);
        CertificateNumberPreview? preview = null;
        string? error = null;
        try
        {
            // A certificate preview is always computed. A gage preview needs a saved gage
            // sequence.
            if (purpose == "certificate")
            {
                preview = FindAvailableCertificateNumber(connection, tx, input.Prefix, input.PadWidth, ValidateCertificateNumbering(input), input.Pattern);
            }
            else if (current is not null)
            {
                preview = FindAvailableGageNumber(connection, tx, input.Prefix, input.PadWidth, ValidateNumbering(input, "Gage"), input.Pattern);
            }
        }
        catch (InvalidStoreCommandException exception) { error = exception.Message; }
        return new(input.ExpectedRevisionId, input.Prefix, input.PadWidth, input.NextValue, true, error, preview, allRows.Length, versions.Take(25).ToArray(), [], input.Pattern);
    }
    private static IReadOnlyList<CertificateNumberingVersion> ReadNumberingVersions(SqliteConnection connection, SqliteTransaction tx, string purpose)
    {
        using var cmd = connection.CreateCommand();
        cmd.Transaction = tx;
        // Newest actions come first, with rowid as the tie-breaker. The inner join drops any
        // revision that has no action-log entry.
        cmd.CommandText = """
            SELECT s.revision_id, s.prefix, s.pad_width, s.next_value, a.actor_display_name, a.occurred_at_utc, a.command_type, s.is_retired, a.reason, s.pattern
            FROM number_sequence_revision s JOIN action_log a ON a.command_id=s.command_id
            WHERE s.purpose=$purpose ORDER BY a.occurred_at_utc DESC, s.rowid DESC;
            """;
        cmd.Parameters.AddWithValue("$purpose", purpose);
        var rows = new List<CertificateNumberingVersion>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            // A null is_retired reads as false, matching how the head selection treats it.
            rows.Add(new(reader.GetString(0), reader.GetString(1), reader.GetInt32(2), reader.GetInt64(3).ToString(CultureInfo.InvariantCulture), reader.GetString(4), DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture), reader.GetString(6), !reader.IsDBNull(7) && reader.GetBoolean(7), reader.IsDBNull(8) ? null : reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetString(9)));
        }
        return rows;
    }
    public static CertificateNumberPreview PreviewCertificateNumbering(string path, CertificateNumberingInput input, CertificateSequenceResolution? resolution = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The input is validated before the database is opened, so bad input never touches the
        // file.
        var next = ValidateCertificateNumbering(input);
        using var connection = Open(path);
        using var tx = connection.BeginTransaction(true);
        // The return value is ignored. This call only throws if the sequence the user is editing
        // has changed.
        ReviewedCertificateSequence(Current(ReadRows<NumberSequenceRevision>(connection, false)), input, resolution);
        return FindAvailableCertificateNumber(connection, tx, input.Prefix, input.PadWidth, next, input.Pattern);
    }
    public static StoreCommitStamp? ReadCommitStamp(string path)
    {
        using var connection = Open(path);
        using var cmd = connection.CreateCommand();
        // The last row by rowid is taken as the latest commit. An empty log returns null.
        cmd.CommandText = "SELECT command_id, occurred_at_utc FROM action_log ORDER BY rowid DESC LIMIT 1";
        using var reader = cmd.ExecuteReader();
        return reader.Read() ? new(reader.GetString(0), reader.GetString(1)) : null;
    }
    public static bool ContainsCommit(string path, string commandId)
    {
        using var connection = Open(path);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM action_log WHERE command_id=$id)";
        cmd.Parameters.AddWithValue("$id", commandId);
        return (long)cmd.ExecuteScalar()! == 1;
    }
    public static bool ContainsSettingsSave(string path, Guid requestId, bool calendar)
    {
        using var connection = Open(path);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = calendar ? "SELECT EXISTS(SELECT 1 FROM skip_calendar_revision WHERE revision_id=$id)" : "SELECT EXISTS(SELECT 1 FROM shop_revision WHERE revision_id=$id)";
        // Saved revision ids are the request id with a fixed prefix, e.g. "shop-settings:"
        // followed by the GUID in D format.
        cmd.Parameters.AddWithValue("$id", (calendar ? "shop-calendar:" : "shop-settings:") + requestId.ToString("D"));
        return (long)cmd.ExecuteScalar()! == 1;
    }
    public static byte[] ReadDocumentContentChunk(string path, string sha256, int offset, int count)
    {
        // Offset is zero-based and each chunk is at most 262,144 bytes. SQLite's substr is
        // 1-based, hence the + 1 in the query.
        if (offset < 0 || count is < 1 or > 262_144)
        {
            throw new InvalidStoreCommandException("This document could not be read.");
        }
        using var connection = Open(path);
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT substr(bytes, $offset + 1, $count) FROM attachment_content WHERE content_sha256=$hash";
        cmd.Parameters.AddWithValue("$hash", sha256);
        cmd.Parameters.AddWithValue("$offset", offset);
        cmd.Parameters.AddWithValue("$count", count);
        // An unknown hash yields no row, so the scalar is null and the read fails with a message.
        return cmd.ExecuteScalar() as byte[] ?? throw new InvalidStoreCommandException("The saved document is unavailable.");
    }
    public static byte[]? ReadCompanyLogo(string path, ShopRevision shop)
    {
        var logo = shop.LogoContentSha256;
        if (logo is null)
        {
            return null;
        }
        using var connection = Open(path);
        using var cmd = connection.CreateCommand();
        // Only blobs from 1 byte to 2 MiB are read.
        cmd.CommandText = "SELECT bytes FROM attachment_content WHERE content_sha256=$hash AND length(bytes) BETWEEN 1 AND $maximum";
        cmd.Parameters.AddWithValue("$hash", logo);
        cmd.Parameters.AddWithValue("$maximum", 2_097_152);
        // The bytes are hashed again, and the logo is returned only if the uppercase hex from
        // Convert.ToHexString equals the stored hash exactly. Otherwise the result is null rather
        // than an error.
        return cmd.ExecuteScalar() is byte[] verified && Convert.ToHexString(SHA256.HashData(verified)) == logo ? verified : null;
    }
    public static CustodyView ReadCustody(string path, Guid gageUuid)
    {
        using var connection = Open(path);
        // The transaction stays open until the custody view has been built and returned.
        using var tx = connection.BeginTransaction(true);
        return ReadCustodyContext(connection, gageUuid).Custody;
    }
}
