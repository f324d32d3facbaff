using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Read-only model queries over the current store.</summary>
public static partial class StoreReader
{
    public static CertificateNumberingView ReadGageNumbering(string path)
    {
        using var connection = Open(path);
        // A deferred transaction takes its read lock on first read, so the queries that follow see
        // one consistent state of the database.
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadNumbering(connection, transaction, "gage");
    }

    public static GageNumberOffer OfferGageNumber(string path)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var numbering = ReadNumbering(connection, transaction, "gage");
        if (numbering.Problem is not null)
        {
            throw new InvalidStoreCommandException(numbering.Problem);
        }
        // A sequence without a revision yields no offer rather than an error.
        return numbering.RevisionId is null
            ? null
            : new GageNumberOffer(numbering.RevisionId, numbering.Preview.Number);
    }

    public static CertificateNumberPreview PreviewGageNumbering(
        string path,
        CertificateNumberingInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var padding = ValidateNumbering(input, "Gage");
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var current = NumberingSequence(
            Current(ReadRows<NumberSequenceRevision>(connection)),
            "gage");
        // Both sides may be null when no gage sequence exists yet, and that case passes. Any other
        // difference means the settings page is stale.
        if (current?.RevisionId != input.ExpectedRevisionId)
        {
            throw new InvalidStoreCommandException("Gage numbering changed after you opened Settings. Reload and review your choices.");
        }
        return FindAvailableGageNumber(connection, transaction, input.Prefix, input.PadWidth, padding);
    }

    public static GageScanResult ResolveGageScan(string path, string input)
    {
        if (string.IsNullOrWhiteSpace(input) || input.Length > 256)
        {
            return new GageScanResult(
                "invalid",
                null,
                null,
                false,
                "Enter a gage ID or AllaVia identity code (up to 256 characters).");
        }

        Guid? directIdentity = null;
        // The outer prefix check ignores case but the inner one does not, so a code such as
        // "AllaVia:gage:…" leaves an empty identity and is rejected as invalid rather than
        // treated as a typed ID.
        if (input.StartsWith("allavia:", StringComparison.OrdinalIgnoreCase))
        {
            var suppliedIdentity = input.StartsWith("allavia:gage:", StringComparison.Ordinal)
                ? input["allavia:gage:".Length..]
                : "";
            // The length check and the round trip through "D" accept only the bare hyphenated
            // 36-character GUID, in either letter case. Braces, other layouts and surrounding
            // whitespace all fail.
            if (suppliedIdentity.Length != 36
                || !Guid.TryParseExact(suppliedIdentity, "D", out var parsedIdentity)
                || !StringComparer.OrdinalIgnoreCase.Equals(
                    suppliedIdentity,
                    parsedIdentity.ToString("D")))
            {
                return new GageScanResult(
                    "invalid",
                    null,
                    null,
                    false,
                    "This AllaVia identity code is not supported. Try the printed gage ID instead.");
            }
            directIdentity = parsedIdentity;
        }

        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var gageRows = ReadRows<GageRevision>(connection);
        var gages = Current(gageRows);
        HashSet<Guid> identities;
        if (directIdentity.HasValue)
        {
            identities = [directIdentity.Value];
        }
        else
        {
            // Every revision is searched, not just current ones, so a gage ID used by an older
            // revision still resolves. Matching is ordinal, so letter case must be exact.
            identities = gageRows
                .Where(row => StringComparer.Ordinal.Equals(row.HumanGageId, input))
                .Select(row => row.GageUuid)
                .ToHashSet();
            // Alias rows add former IDs. The set collapses several hits for the same gage into one
            // identity.
            identities.UnionWith(ReadRows<GageHumanIdAlias>(connection)
                .Where(row => StringComparer.Ordinal.Equals(row.HumanGageId, input))
                .Select(row => row.GageUuid));
        }

        // Only current gages count. An identity with no current row, including a direct identity
        // code, ends as notFound.
        var matches = gages.Where(row => identities.Contains(row.GageUuid)).ToArray();
        if (matches.Length == 0)
        {
            return new GageScanResult(
                "notFound",
                null,
                null,
                false,
                "No matching gage in this database. Check the exact ID (including letter case) and the open database.");
        }
        // Two or more current gages reached through the same ID cannot be told apart here, so the
        // caller must choose.
        if (matches.Length != 1)
        {
            return new GageScanResult(
                "ambiguous",
                null,
                null,
                false,
                "This ID is used by more than one gage in current or previous records. Select the intended gage from the list.");
        }

        var gage = matches[0];
        // A direct identity code is never reported as a previous ID, even though it is not the
        // human ID.
        var previousIdentity = !directIdentity.HasValue
            && !StringComparer.Ordinal.Equals(gage.HumanGageId, input);
        var message = previousIdentity
            ? $"Matched a previous ID. Current gage ID: {gage.HumanGageId}."
            : $"Gage: {gage.HumanGageId}.";
        return new GageScanResult("matched", gage.GageUuid, gage.HumanGageId, previousIdentity, message);
    }
    public static ShopCalibrationHistoryView ReadCalibrationHistory(string path)
    {
        using SqliteConnection connection = Open(path);
        // Only current calibrations are listed, but the lookup dictionaries hold all revisions
        // keyed by revision id, because a calibration refers to the exact revision it was recorded
        // against, which may since have been superseded.
        IReadOnlyList<CalibrationRevision> calibrations = Current(ReadRows<CalibrationRevision>(connection, false));
        Dictionary<string, GageRevision> gages = ReadRows<GageRevision>(connection, false).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        Dictionary<string, PersonRevision> people = ReadRows<PersonRevision>(connection, false).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        Dictionary<string, OrganizationRevision> organizations = ReadRows<OrganizationRevision>(connection, false).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        Dictionary<string, PickListItemRevision> departments = ReadRows<PickListItemRevision>(connection, false).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        Dictionary<string, ScheduleRevision> schedules = ReadRows<ScheduleRevision>(connection, false).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        // Indexing a lookup with a missing key returns an empty sequence, so calibrations without
        // details yield empty arrays rather than throwing.
        ILookup<string, CalibrationDetailRevision> details = ReadRows<CalibrationDetailRevision>(connection, false).ToLookup(row => row.CalibrationRevisionId);
        // Attribution is read only for the current calibrations that are listed.
        CalibrationAttribution[] attributions = ReadCalibrationAttribution(connection, calibrations.Select(row => row.RevisionId));
        // Rows whose gage or checker revision is missing are dropped. Organization, department and
        // technician become null when unset or not found. Rows are ordered newest check date
        // first, then newest ReceivedAt, then by calibration id ignoring case.
        return new ShopCalibrationHistoryView([.. calibrations
            .Where(row => gages.ContainsKey(row.GageRevisionId) && people.ContainsKey(row.CheckedByPersonRevisionId))
            .Select(row => new ShopCalibrationHistoryRecord(gages[row.GageRevisionId], people[row.CheckedByPersonRevisionId], row.CheckDate, row.Result,
                row.OrganizationRevisionId is null || !organizations.TryGetValue(row.OrganizationRevisionId, out OrganizationRevision? organization) ? null : organization.Name,
                row.DepartmentRevisionId is null || !departments.TryGetValue(row.DepartmentRevisionId, out PickListItemRevision? department) ? null : department.DisplayValue,
                row.TechnicianPersonRevisionId is null || !people.TryGetValue(row.TechnicianPersonRevisionId, out PersonRevision? technician) ? null : technician.DisplayName,
                details[row.RevisionId].Select(detail => (detail.MeasuredValue, detail.TolerancePct, detail.ResultNote)).ToArray(),
                TrustedCommittedAttribution(row, schedules, details[row.RevisionId].ToArray(), attributions)))
            .OrderByDescending(row => row.CheckDate).ThenByDescending(row => row.ReceivedAt).ThenBy(row => row.CalibrationId, StringComparer.OrdinalIgnoreCase)]);
    }

    private static DateOnly? CurrentScheduleDue(ScheduleRevision? schedule, DateOnly? date)
        => schedule?.PauseKind == "after-pass"
            || schedule is not null && schedule.Meaning != ScheduleMeaning.DueQualifier
            ? null
            : date;

    public static ProcedureLibraryView ReadProcedureLibrary(string path)
    {
        using var connection = Open(path);
        var procedureRows = ReadRows<ProcedureRevision>(connection);
        var procedures = Current(procedureRows);
        var proceduresByRevision = procedureRows.ToDictionary(
            row => row.RevisionId,
            StringComparer.Ordinal);
        // Only current gages are kept, so links to superseded gage revisions drop out below.
        var gageRows = Current(ReadRows<GageRevision>(connection));
        var gagesByRevision = gageRows.ToDictionary(
            row => row.RevisionId,
            StringComparer.Ordinal);
        var links = ReadRows<GageProcedureLink>(connection)
            .Where(row => gagesByRevision.ContainsKey(row.GageRevisionId))
            .ToArray();
        var library = procedures.Select(procedure =>
        {
            var gages = links
                .Where(link =>
                    proceduresByRevision.TryGetValue(link.ProcedureRevisionId, out var linked)
                    && linked.EntityId == procedure.EntityId)
                .Select(link =>
                {
                    var gage = gagesByRevision[link.GageRevisionId];
                    return new ProcedureGageRecord(
                        gage.GageUuid,
                        gage.HumanGageId,
                        gage.Description,
                        link.Purpose,
                        proceduresByRevision[link.ProcedureRevisionId].RevisionCode,
                        link.ProcedureRevisionId == procedure.RevisionId);
                })
                .OrderBy(gage => gage.HumanGageId, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            return new ProcedureLibraryRecord
            {
                EntityId = procedure.EntityId,
                RevisionId = procedure.RevisionId,
                ProcedureIdentity = procedure.ProcedureIdentity,
                RevisionCode = procedure.RevisionCode,
                Title = procedure.Title,
                EffectiveDate = procedure.EffectiveDate,
                RetiredDate = procedure.RetiredDate,
                MediaType = procedure.MediaType,
                Text = ReadProcedureText(connection, procedure),
                SourceNote = ReadProcedureSourceNote(connection, procedure),
                EditableText = HasEditableProcedureText(connection, procedure),
                ByteLength = ProcedureContentLength(connection, procedure),
                Gages = gages
            };
        })
        .OrderBy(row => row.ProcedureIdentity, StringComparer.OrdinalIgnoreCase)
        .ThenByDescending(row => row.EffectiveDate)
        .ThenBy(row => row.RevisionCode, StringComparer.OrdinalIgnoreCase)
        .ToArray();
        return new ProcedureLibraryView(library);
    }
}
