using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SecurityBytes = AllaVia.Security.SecurityBytes;
using SecurityValidator = AllaVia.Security.SecurityValidator;

namespace AllaVia.Store;

/// <summary>
/// Reads the effectively current records of a AllaVia database.
/// </summary>
public static partial class StoreReader
{
    /// <summary>Reads Gage entry choices from the live database.</summary>
    public static GageTermOptions ReadGageTermOptions(string path, bool includeRetired = false)
    {
        using SqliteConnection connection = Open(path);
        // Maps each current pick-list revision to its purpose, so TermsForPickList can pick out
        // the kind and unit items.
        var purposeByRevision = Current(
            ReadRows<PickListRevision>(connection, false)).ToDictionary(row => row.RevisionId, row => row.Purpose, StringComparer.Ordinal);
        IReadOnlyList<PickListItemRevision> items = Current(
            ReadRows<PickListItemRevision>(connection, false));
        IReadOnlyList<StatusDefinitionRevision> statuses = Current(
            ReadRows<StatusDefinitionRevision>(connection, false));
        var statusTerms = statuses
            .Where(row => includeRetired || !row.IsRetired)
            .Select(row => new GageTermOption(
                "status", row.RevisionId, row.Name, "status",
                row.IsRetired, row.ParticipatesInDueList))
            .ToList();
        // The name match ignores case, and it looks at every stored status, retired or not. A
        // retired "Active" row is filtered out above and still suppresses this fallback.
        if (!includeRetired
            && !statuses.Any(row => StringComparer.OrdinalIgnoreCase.Equals(row.Name, "Active")))
        {
            // Guarantee at least one assignable choice for migrations and tests
            // whose starter data did not seed statuses.
            statusTerms.Add(new GageTermOption(
                "status", null, "Active", "status", false, true));
        }
        if (!includeRetired
            && !statuses.Any(row => StringComparer.OrdinalIgnoreCase.Equals(row.Name, "Awaiting initial calibration")))
        {
            // Keeps newly-entered Gages pending until initial verification
            // (spec/01 POL-05). Legacy and test databases without this starter
            // row fall back here, mirroring the Active guarantee above.
            statusTerms.Add(new GageTermOption(
                "status", null, "Awaiting initial calibration", "status", false, true));
        }

        GageTermOption[] kinds = TermsForPickList(items, purposeByRevision, "kind", true).ToArray();
        // With includeRetired false, options with no stored revision id are removed here. The loop
        // below then adds the names it wants through AddSynthetic, which is handed the full kinds
        // array.
        var kindTerms = kinds.Where(option => includeRetired
            || (!option.IsRetired
            && option.TermRevisionId is not null)).ToList();
        if (!includeRetired)
        {
            // Fallback kinds are the catalog's kinds followed by the fixed names. They are added
            // only when retired terms are excluded.
            foreach (string name in IntervalReferenceCatalog.Rows.Select(row => row.Kind)
                .Concat(new[] { "Micrometer", "Caliper", "Dial indicator", "Torque wrench", "Fixture", "Other" }))
            {
                AddSynthetic(kindTerms, kinds, "kind", name, "pick_list_item");
            }
        }
        // These three registers are read once and reused for the assignment, manufacturer,
        // storage, owner, calibrator and supplier lists.
        IReadOnlyList<PersonRevision> people = Current(ReadRows<PersonRevision>(connection, false));
        IReadOnlyList<PlaceRevision> places = Current(ReadRows<PlaceRevision>(connection, false));
        IReadOnlyList<OrganizationRevision> organizations = Current(ReadRows<OrganizationRevision>(connection, false));
        var assignmentTerms = people
            .Where(row => includeRetired || row.IsActive)
            .Select(row => new GageTermOption("assignment", row.RevisionId, row.DisplayName, "person", !row.IsActive))
            .Concat(places
                .Where(row => includeRetired || row.IsActive)
                .Select(row => new GageTermOption("assignment", row.RevisionId, row.DisplayName, "place", !row.IsActive)))
            .Concat(organizations
                .Where(row => includeRetired || row.IsActive)
                .Select(row => new GageTermOption("assignment", row.RevisionId, row.DisplayName, "organization", !row.IsActive)))
            .ToArray();
        // Only organizations whose Kind is "manufacturer", compared without case, are offered
        // here. Calibrators and suppliers below take every organization.
        GageTermOption[] manufacturerTerms = organizations
            .Where(row => StringComparer.OrdinalIgnoreCase.Equals(row.Kind, "manufacturer"))
            .Where(row => includeRetired || row.IsActive)
            .Select(row => new GageTermOption("manufacturer", row.RevisionId, row.DisplayName, "organization", !row.IsActive))
            .ToArray();
        GageTermOption[] units = TermsForPickList(items, purposeByRevision, "measurement_unit", true).ToArray();
        var unitTerms = units.Where(option => includeRetired
            || (!option.IsRetired
            && option.TermRevisionId is not null)).ToList();
        if (!includeRetired)
        {
            foreach (string name in new[] { "in", "mm", "°F", "°C", "psi" })
            {
                AddSynthetic(unitTerms, units, "measurement_unit", name, "pick_list_item");
            }
        }
        GageTermOption[] storageTerms = places
            .Where(row => includeRetired || row.IsActive)
            .Select(row => new GageTermOption(
                "storage_location", row.RevisionId, row.DisplayName, "place", !row.IsActive))
            .ToArray();
        GageTermOption[] ownerTerms = people
            .Where(row => includeRetired || row.IsActive)
            .Select(row => new GageTermOption("owner", row.RevisionId, row.DisplayName, "person", !row.IsActive))
            .Concat(organizations
                .Where(row => includeRetired || row.IsActive)
                .Select(row => new GageTermOption("owner", row.RevisionId, row.DisplayName, "organization", !row.IsActive)))
            .ToArray();
        GageTermOption[] calibratorTerms = organizations
            .Where(row => includeRetired || row.IsActive)
            .Select(row => new GageTermOption("calibrator", row.RevisionId, row.DisplayName, "organization", !row.IsActive))
            .ToArray();
        GageTermOption[] supplierTerms = organizations
            .Where(row => includeRetired || row.IsActive)
            .Select(row => new GageTermOption("supplier", row.RevisionId, row.DisplayName, "organization", !row.IsActive))
            .ToArray();
        IReadOnlyList<GageRevision> gageRows = Current(ReadRows<GageRevision>(connection, false));
        IReadOnlyList<ScheduleRevision> allScheduleRows = ReadRows<ScheduleRevision>(connection, true);
        // Built from every revision, not just current ones, so any revision id a schedule or
        // standard refers to still resolves to its Gage UUID. A duplicate RevisionId makes
        // ToDictionary throw.
        Dictionary<string, Guid> gageUuidByRevision = ReadRows<GageRevision>(connection, false)
            .ToDictionary(row => row.RevisionId, row => row.GageUuid, StringComparer.Ordinal);
        // Per Gage, the newest unsuperseded posted date wins. Equal PostedOn values are broken by
        // RevisionId in descending ordinal order, so the choice does not depend on row order.
        Dictionary<Guid, DateOnly> latestDueList = Current(ReadRows<PostedDueDate>(connection, false))
            .Where(row => row.SupersededAtUtc is null)
            .GroupBy(row => row.GageUuid)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(row => row.PostedOn).ThenByDescending(row => row.RevisionId, StringComparer.Ordinal).First().LocalDueDate);
        // Rows without DueDateAtCompletion are dropped first, which keeps the .Value below
        // non-null. Ties on PerformedOn go to the later RecordedAtUtc.
        Dictionary<Guid, DateOnly> latestCalibrationDue = Current(ReadRows<CalibrationRevision>(connection, false))
            .Where(row => row.DueDateAtCompletion is not null && row.SupersededAtUtc is null)
            .GroupBy(row => row.GageUuid)
            .ToDictionary(
                group => group.Key,
                group => group.OrderByDescending(row => row.PerformedOn).ThenByDescending(row => row.RecordedAtUtc).First().DueDateAtCompletion!.Value);
        // Reference standards are ordered by HumanGageId without regard to case.
        GageReferenceStandardOption[] referenceStandards = gageRows.Where(row => row.IsReferenceStandard)
            .Select(row => referenceStandardOption(row, gageUuidByRevision, allScheduleRows, latestDueList, latestCalibrationDue))
            .OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase).ToArray();
        // Retired procedures are always excluded, whatever includeRetired says. A procedure that
        // needs no intermediate check has no IntermediateCheckIntervalDays, and null is passed on.
        GageProcedureOption[] procedures = Current(ReadRows<ProcedureRevision>(connection, false))
            .Where(row => !row.IsRetired)
            .OrderBy(row => row.Title, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.RevisionCode, StringComparer.OrdinalIgnoreCase)
            .Select(row => new GageProcedureOption(
                row.RevisionId, row.RevisionCode, row.Title,
                row.ReferenceStandardRevisionIds,
                row.RequiresCalibration, row.RequiresIntermediateCheck, row.IntermediateCheckIntervalDays,
                row.ProcedureRevisionUuid, row.AttachedFile?.ToAttachedFile()))
            .ToArray();
        IReadOnlyList<CustomFieldAllowedItem> customAllowed = Current(ReadRows<CustomFieldAllowedItem>(connection, false));
        // Allowed values are matched to their definition by exact RevisionId and listed in
        // SortOrder.
        GageCustomFieldDefinitionOption[] customFields = Current(ReadRows<CustomFieldDefinitionRevision>(connection, false))
            .Where(row => StringComparer.Ordinal.Equals(row.TargetEntityType, "gage"))
            .Where(row => includeRetired || !row.IsRetired)
            .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .Select(row => new GageCustomFieldDefinitionOption(
                row.RevisionId, row.Name, row.DataType, row.IsRequired,
                row.MaximumLength,
                customAllowed.Where(item => StringComparer.Ordinal.Equals(item.CustomFieldDefinitionRevisionId, row.RevisionId))
                    .OrderBy(item => item.SortOrder)
                    .Select(item => item.Value)
                    .ToArray()))
            .ToArray();
        // The full directory (current records only) for resolving the names a
        // Gage-control change row saved. It is deliberately not trimmed to the
        // active terms shown in the pickers: a change row must still name a
        // since-removed reviewer, and a register is tiny and entirely local.
        var namedRows = people.ToDictionary<PersonRevision, (string Register, string RevisionId), RegisterRow>(
            row => ("person", row.RevisionId), row => row);
        // Keys carry the register name, so the same RevisionId in two registers does not collide.
        // A repeat within one register makes Add throw.
        foreach (var row in organizations)
        {
            namedRows.Add(("organization", row.RevisionId), row);
        }
        foreach (var row in places)
        {
            namedRows.Add(("place", row.RevisionId), row);
        }

        // The freshest names as currently saved, for annotating a change row
        // whose value was since edited. A save targets only the label it shows,
        // so reporting a rename is its job, not a conflict; unsaved edits in
        // this frontend are deliberately left out.
        var currentNames = CurrentSavedNames<PersonRevision>(connection)
            .ToDictionary<KeyValuePair<string, PersonRevision>, (string Register, string RevisionId), RegisterRow>(
                pair => ("person", pair.Key), pair => pair.Value);
        // As with namedRows, Add throws if a register yields the same key twice.
        foreach (var pair in CurrentSavedNames<OrganizationRevision>(connection))
        {
            currentNames.Add(("organization", pair.Key), pair.Value);
        }

        foreach (var pair in CurrentSavedNames<PlaceRevision>(connection))
        {
            currentNames.Add(("place", pair.Key), pair.Value);
        }

        // SortTerms is applied to the status, kind and unit lists, the three that may have had
        // fallback entries appended. The other lists keep their query order.
        return new GageTermOptions(
            SortTerms(statusTerms), SortTerms(kindTerms), snapshot(assignmentTerms), snapshot(manufacturerTerms),
            SortTerms(unitTerms), snapshot(storageTerms), snapshot(ownerTerms), snapshot(calibratorTerms), snapshot(supplierTerms),
            referenceStandards, procedures, customFields, ReadRows<SkipCalendarRevision>(connection, true));
    }

    /// <summary>Reads one Gage's append-only record together with every effectively current related row.</summary>
    /// <remarks>
    /// Opens a read transaction so every query sees the same database version,
    /// even while a concurrent save appends new revisions.
    /// </remarks>
    public static GageRecordView ReadGageRecord(
        string path, Guid gageUuid, bool includeHistoricalPhotoBytes = true)
    {
        using SqliteConnection connection = Open(path);
        // A deferred SQLite transaction takes its read lock at the first query, not at BEGIN, so
        // the consistent snapshot starts with the first read inside the inner call. Disposing it
        // without a commit ends the read.
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadGageRecord(
            connection, gageUuid, includeHistoricalPhotoBytes, true);
    }
}
