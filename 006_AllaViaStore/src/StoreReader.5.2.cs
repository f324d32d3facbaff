using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using static AllaVia.Store.StoreJson;
using static AllaVia.Store.StoreSql;

namespace AllaVia.Store;

public static partial class StoreReader
{
    internal static (CertificateDispositionReview Review, IssuedCalibrationCertificate Certificate,
        CalibrationEvidenceSnapshot? Evidence) CertificateDispositionContext(
        SqliteConnection connection, SqliteTransaction tx, CertificateDispositionProposal input,
        string? verifiedLicenseCompany)
    {
        // Withdrawal carries no calibration revision; a reason of 1 to 5000 characters is required
        // for both kinds.
        if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.CertificateId) ||
            input.Kind is not ("withdraw" or "replace") || string.IsNullOrWhiteSpace(input.Reason) ||
            input.Reason.Length > 5000 || (input.Kind == "withdraw" && input.CalibrationRevisionId != null))
        {
            throw new InvalidStoreCommandException(
                "Choose withdrawal or replacement and explain the reason (up to 5000 characters).");
        }
        var certificate = FindIssuedCertificates(connection, tx, input.CertificateId, null).SingleOrDefault()
            ?? throw new InvalidStoreCommandException("The issued certificate does not exist in this database.");
        var dispositions = FindCertificateDispositions(connection, tx, certificate.RevisionId);
        // A replace disposition ends the certificate for good; a withdrawn certificate may still
        // be replaced but not withdrawn twice.
        if (dispositions.Any(d => d.Kind == "replace") || (input.Kind == "withdraw" && dispositions.Any(d => d.Kind == "withdraw")))
        {
            throw new InvalidStoreCommandException(
                "This certificate was already withdrawn or replaced. Refresh its history before acting.");
        }
        var access = ReadRows<AccessPolicyRevision>(connection, true).SingleOrDefault();
        // A missing policy row is accepted; any unrecognised mode blocks the change.
        if (access is not null && access.Mode is not ("open" or "approvals" or "accounts"))
        {
            throw new InvalidStoreCommandException("Unknown access policy; certificate changes are locked.");
        }
        CalibrationEvidenceSnapshot? evidence = null;
        var replacementSets = new List<object>();
        if (input.Kind == "replace")
        {
            if (string.IsNullOrWhiteSpace(input.CalibrationRevisionId))
            {
                throw new InvalidStoreCommandException("Choose the current saved calibration revision for the replacement.");
            }
            evidence = ReadCalibrationEvidence(connection, tx, input.CalibrationRevisionId);
            // The verified licensee name is put into the evidence before the eligibility check and
            // before the evidence hash, so both see the verified name.
            if (verifiedLicenseCompany != null)
            {
                evidence = evidence with
                {
                    Shop = evidence.Shop with { LicensedToDisplayName = verifiedLicenseCompany }
                };
            }
            var issue = CertificateIneligibility(evidence);
            if (issue != null)
            {
                throw new InvalidStoreCommandException(issue);
            }
            using (var check = connection.CreateCommand())
            {
                check.Transaction = tx;
                // The replacement revision must share its calibration entity with the revision the
                // certificate was issued from.
                check.CommandText = "SELECT entity_id FROM calibration_revision WHERE revision_id=$revision;";
                check.Parameters.AddWithValue("$revision", certificate.CalibrationRevisionId);
                if (!Equals(check.ExecuteScalar(), evidence.Facts.EntityId))
                {
                    throw new InvalidStoreCommandException(
                        "A replacement must belong to the same calibration, not another gage or later calibration.");
                }
                // Targets are visited in ordinal order of revision id so the replacement heads,
                // and with them the intent hash, come out the same for the same database state.
                foreach (var targetCertificate in FindIssuedCertificates(connection, tx, null, input.CalibrationRevisionId)
                             .OrderBy(c => c.RevisionId, StringComparer.Ordinal))
                {
                    var targetDisposition = FindCertificateDispositions(connection, tx, targetCertificate.RevisionId);
                    // Every other certificate already issued from the target revision must have a
                    // disposition; the certificate being replaced may itself be among them.
                    if (targetCertificate.RevisionId != certificate.RevisionId && targetDisposition.Count == 0)
                    {
                        throw new InvalidStoreCommandException(
                            "The target revision already has a live certificate. Replace that document instead, or withdraw this earlier document separately.");
                    }
                    replacementSets.Add(new { targetCertificate.RevisionId, DispositionHead = targetDisposition.Select(d => d.RevisionId).ToArray() });
                }
            }
        }
        // Any policy other than "open" marks license information incomplete; no policy row counts
        // as complete.
        bool licenseIncomplete = access is not null && access.Mode != "open";
        // The intent captures the certificate's hashes, its disposition head, every replacement
        // target's head and the access policy head, so any change to one of these yields a
        // different review hash.
        var intentJson = JsonSerializer.Serialize(new
        {
            Input = input,
            PdfSha256 = certificate.PdfSha256,
            EvidenceSha256 = certificate.EvidenceSha256,
            DispositionHead = dispositions.Select(d => d.RevisionId).ToArray(),
            ReplacementHeads = replacementSets,
            AccessPolicyRevisionHead = access?.RevisionId,
            LicenseInformationIncomplete = licenseIncomplete,
            EvidenceHash = evidence is null ? null : CertificateHash(JsonSerializer.Serialize(evidence))
        });
        // Status is "Withdrawn" whenever a disposition exists, since replaced certificates were
        // rejected above.
        return (new CertificateDispositionReview(input, certificate.CertificateNumber,
            dispositions.Count == 0 ? "Issued" : "Withdrawn", licenseIncomplete,
            CertificateHash(intentJson), intentJson), certificate, evidence);
    }

    internal static long ValidateCertificateNumbering(CertificateNumberingInput input) =>
        ValidateNumbering(input, "Certificate");

    internal static long ValidateNumbering(CertificateNumberingInput input, string label)
    {
        if (input.Prefix == null || input.Prefix.Length > 80 ||
            input.Prefix.EnumerateRunes().Any(rune =>
            {
                var category = Rune.GetUnicodeCategory(rune);
                return category is UnicodeCategory.Control or UnicodeCategory.Format;
            }))
        {
            throw new InvalidStoreCommandException(
                $"{label} prefix must be at most 80 characters without control or invisible formatting characters.");
        }
        // The width feeds the "D" format; 0 means no padding.
        if (input.PadWidth is < 0 or > 18)
        {
            throw new InvalidStoreCommandException(
                "Choose a minimum digit count from 0 to 18. Zero means no leading zeros.");
        }
        // NumberStyles.None accepts digits only, with no sign, spaces or separators; "0042" gives
        // 42. Excluding long.MaxValue keeps next + 1 from overflowing.
        if (!long.TryParse(input.NextValue, NumberStyles.None, CultureInfo.InvariantCulture, out var next) ||
            next is < 1 or long.MaxValue)
        {
            throw new InvalidStoreCommandException(
                "Starting number must be a whole number from 1 to 9223372036854775806.");
        }
        return next;
    }

    internal static CertificateNumberPreview FindAvailableCertificateNumber(
        SqliteConnection connection, SqliteTransaction tx, string prefix, int width, long next)
    {
        using var read = connection.CreateCommand();
        read.Transaction = tx;
        read.CommandText = "SELECT certificate_number FROM certificate_number_record UNION ALL " +
            "SELECT certificate_number FROM calibration_revision WHERE certificate_number IS NOT NULL;";
        // Case-insensitive, so a stored "cert-000042" blocks "CERT-000042". Duplicates from UNION
        // ALL collapse in the set.
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var reader = read.ExecuteReader())
        {
            while (reader.Read())
            {
                occupied.Add(reader.GetString(0));
            }
        }
        return FindAvailableNumber(occupied, prefix, width, next, "certificate");
    }

    internal static CertificateNumberPreview FindAvailableNumber(
        IReadOnlySet<string> occupied, string prefix, int width, long next, string label)
    {
        while (true)
        {
            // Checked before formatting so the returned following value, next + 1, can never
            // overflow.
            if (next == long.MaxValue)
            {
                throw new InvalidStoreCommandException(
                    $"The {label} number sequence is exhausted. No number was allocated.");
            }
            // Prefix "CERT-", width 6 and next 42 give "CERT-000042"; if that is taken, 43 is
            // tried, and so on.
            var number = prefix + next.ToString("D" + width.ToString(), CultureInfo.InvariantCulture);
            if (!occupied.Contains(number))
            {
                return new(
                    number,
                    next.ToString(CultureInfo.InvariantCulture),
                    (next + 1).ToString(CultureInfo.InvariantCulture));
            }
            next++;
        }
    }

    internal static NumberSequenceRevision? CertificateSequence(
        IEnumerable<NumberSequenceRevision> rows) => NumberingSequence(rows, "certificate");

    internal static NumberSequenceRevision? NumberingSequence(
        IEnumerable<NumberSequenceRevision> rows, string purpose)
    {
        // A null IsRetired counts as active.
        var heads = rows.Where(s => s.Purpose == purpose && s.IsRetired != true).ToArray();
        if (heads.Length > 1)
        {
            throw new InvalidStoreCommandException(
                $"Multiple {purpose} number sequences need reconciliation before configuration or issuance. No sequence was selected automatically.");
        }
        return heads.SingleOrDefault();
    }

    internal static string ValidateSequenceResolution(CertificateSequenceResolution resolution,
        CertificateNumberingInput? input)
    {
        // At least two distinct, non-blank reviewed ids are required, and the chosen id must be
        // one of them.
        if (resolution.ExpectedRevisionIds is not { Count: > 1 } expected ||
            expected.Any(string.IsNullOrWhiteSpace) || expected.Distinct(StringComparer.Ordinal).Count() != expected.Count ||
            input?.ExpectedRevisionId is not { } selected || !expected.Contains(selected))
        {
            throw new InvalidStoreCommandException(
                "Choose one of the reviewed conflicting certificate sequences; the complete set must contain no duplicates.");
        }
        if (string.IsNullOrWhiteSpace(resolution.Reason) || resolution.Reason.Length > 1000 ||
            resolution.Reason.Any(char.IsControl))
        {
            throw new InvalidStoreCommandException(
                "Give a reason for the numbering choice, up to 1,000 characters on one line.");
        }
        return resolution.Reason.Trim();
    }

    internal static NumberSequenceRevision ReviewedCertificateSequence(
        IEnumerable<NumberSequenceRevision> currentRows, CertificateNumberingInput input,
        CertificateSequenceResolution? resolution)
    {
        var rows = currentRows.Where(s => s.Purpose == "certificate" && s.IsRetired != true).ToArray();
        if (resolution is null)
        {
            var current = CertificateSequence(rows);
            // With no sequence saved and no expected id, both sides are null and the check passes,
            // so the result may be null.
            if (current?.RevisionId != input.ExpectedRevisionId)
            {
                throw new InvalidStoreCommandException(
                    "Certificate numbering changed after you opened Settings. Reload saved settings and review your changes.");
            }
            return current;
        }
        ValidateSequenceResolution(resolution, input);
        // The live set must match the reviewed set exactly; a sequence added or retired since
        // review rejects the choice.
        if (rows.Length < 2 ||
            !rows.Select(s => s.RevisionId).ToHashSet(StringComparer.Ordinal).SetEquals(resolution.ExpectedRevisionIds))
        {
            throw new InvalidStoreCommandException(
                "Certificate numbering changed after you reviewed the conflicting sequences. Your draft is kept; reload and review the complete set.");
        }
        return rows.Single(s => s.RevisionId == input.ExpectedRevisionId);
    }

    internal static CertificateNumberingView ReadCertificateNumbering(
        SqliteConnection connection, SqliteTransaction tx) =>
        ReadNumbering(connection, tx, "certificate");

    internal static CertificateNumberingView ReadNumbering(
        SqliteConnection connection, SqliteTransaction tx, string purpose)
    {
        // rows counts every saved revision for the purpose, including history; heads holds only
        // the current, unretired ones.
        var allRows = ReadRows<NumberSequenceRevision>(connection);
        var rows = allRows.Where(s => s.Purpose == purpose).ToArray();
        var heads = Current(allRows).Where(s => s.Purpose == purpose && s.IsRetired != true).ToArray();
        var history = ReadNumberingVersions(connection, tx, purpose);
        if (heads.Length > 1)
        {
            // With conflicting heads, editing is turned off and the versions of the conflicting
            // heads are listed for reconciliation.
            return new CertificateNumberingView(null, string.Empty, 0, string.Empty, false,
                $"Multiple {purpose} number sequences need reconciliation before configuration or issuance. No sequence was selected automatically.",
                null, rows.Length, history.Take(25).ToArray(),
                history.Where(v => heads.Any(h => h.RevisionId == v.RevisionId)).ToArray());
        }
        var head = NumberingSequence(heads, purpose);
        var input = new CertificateNumberingInput(
            head?.RevisionId,
            head?.Prefix ?? (purpose == "gage" ? "G-" : "CERT-"),
            head?.PadWidth ?? (purpose == "gage" ? 4 : 6),
            (head?.NextValue ?? 1).ToString(CultureInfo.InvariantCulture));
        CertificateNumberPreview? preview = null;
        string? error = null;
        try
        {
            // A certificate preview is built even from defaults; a gage preview needs a saved
            // sequence.
            if (purpose == "certificate")
            {
                preview = FindAvailableCertificateNumber(connection, tx, input.Prefix, input.PadWidth,
                    ValidateCertificateNumbering(input));
            }
            else if (head is not null)
            {
                preview = FindAvailableGageNumber(connection, tx, input.Prefix, input.PadWidth,
                    ValidateNumbering(input, "Gage"));
            }
        }
        catch (InvalidStoreCommandException ex)
        {
            error = ex.Message;
        }
        return new CertificateNumberingView(input.ExpectedRevisionId, input.Prefix, input.PadWidth,
            input.NextValue, true, error, preview, rows.Length, history.Take(25).ToArray(),
            Array.Empty<CertificateNumberingVersion>());
    }

    private static IReadOnlyList<CertificateNumberingVersion> ReadNumberingVersions(
        SqliteConnection connection, SqliteTransaction? tx, string purpose)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        // Newest first; rowid breaks ties between entries with the same timestamp.
        command.CommandText = """
SELECT s.revision_id, s.prefix, s.pad_width, s.next_value, a.actor_display_name, a.occurred_at_utc, a.command_type, s.is_retired, a.reason
FROM number_sequence_revision s JOIN action_log a ON a.command_id=s.command_id
WHERE s.purpose=$purpose ORDER BY a.occurred_at_utc DESC, s.rowid DESC;
""";
        command.Parameters.AddWithValue("$purpose", purpose);
        var versions = new List<CertificateNumberingVersion>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            versions.Add(new(reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
                reader.GetInt64(3).ToString(CultureInfo.InvariantCulture), reader.GetString(4),
                DateTimeOffset.Parse(reader.GetString(5), CultureInfo.InvariantCulture),
                reader.GetString(6), !reader.IsDBNull(7) && reader.GetBoolean(7),
                reader.IsDBNull(8) ? null : reader.GetString(8)));
        }
        return versions;
    }

    public static CertificateNumberPreview PreviewCertificateNumbering(string path, CertificateNumberingInput input,
        CertificateSequenceResolution? resolution = null)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Input is validated before the database is opened.
        var next = ValidateCertificateNumbering(input);
        using var connection = Open(path);
        using var tx = connection.BeginTransaction(true);
        // Called for its checks only: it throws when numbering changed since review.
        ReviewedCertificateSequence(Current(ReadRows<NumberSequenceRevision>(connection)), input, resolution);
        return FindAvailableCertificateNumber(connection, tx, input.Prefix, input.PadWidth, next);
    }

    public static StoreCommitStamp? ReadCommitStamp(string path)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        // The most recently inserted log row; null when the log is empty.
        command.CommandText =
            "SELECT command_id, occurred_at_utc FROM action_log ORDER BY rowid DESC LIMIT 1";
        using var reader = command.ExecuteReader();
        return reader.Read() ? new StoreCommitStamp(reader.GetString(0), reader.GetString(1)) : null;
    }

    public static bool ContainsCommit(string path, string commandId)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT EXISTS(SELECT 1 FROM action_log WHERE command_id=$id)";
        command.Parameters.AddWithValue("$id", commandId);
        return (long)command.ExecuteScalar()! == 1;
    }

    public static bool ContainsSettingsSave(string path, Guid requestId, bool calendar)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        command.CommandText = calendar
            ? "SELECT EXISTS(SELECT 1 FROM skip_calendar_revision WHERE revision_id=$id)"
            : "SELECT EXISTS(SELECT 1 FROM shop_revision WHERE revision_id=$id)";
        // Revision ids are the kind prefix plus the request Guid in "D" form, e.g.
        // "shop-settings:" followed by the hyphenated Guid.
        command.Parameters.AddWithValue("$id", (calendar ? "shop-calendar:" : "shop-settings:") + requestId.ToString("D"));
        return (long)command.ExecuteScalar()! == 1;
    }

    public static byte[] ReadDocumentContentChunk(string path, string sha256, int offset, int count)
    {
        // Chunks are 1 to 262,144 bytes. SQL substr is 1-based, so offset 0 reads from the first
        // byte.
        if (offset < 0 || count is < 1 or > 262_144)
        {
            throw new InvalidStoreCommandException("Invalid document chunk range.");
        }
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT substr(bytes, $offset + 1, $count) FROM attachment_content WHERE content_sha256=$hash";
        command.Parameters.AddWithValue("$hash", sha256);
        command.Parameters.AddWithValue("$offset", offset);
        command.Parameters.AddWithValue("$count", count);
        // A hash with no stored content returns no row and throws.
        return command.ExecuteScalar() as byte[] ?? throw new InvalidStoreCommandException("The saved document bytes are unavailable.");
    }

    public static byte[]? ReadCompanyLogo(string path, ShopRevision shop)
    {
        var expected = shop.LogoContentSha256;
        if (expected is null)
        {
            return null;
        }
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        // Only blobs of 1 byte to 2 MiB are read; larger or empty content yields null.
        command.CommandText = "SELECT bytes FROM attachment_content WHERE content_sha256=$hash AND length(bytes) BETWEEN 1 AND $maximum";
        command.Parameters.AddWithValue("$hash", expected);
        command.Parameters.AddWithValue("$maximum", 2 * 1024 * 1024);
        return command.ExecuteScalar() is byte[] bytes &&
               Convert.ToHexString(SHA256.HashData(bytes)) == expected ? bytes : null;
    }

    public static CustodyView ReadCustody(string path, Guid gageUuid)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(true);
        return ReadCustodyContext(connection, gageUuid).View;
    }
}
