/*
 * Reads a calibration store file and turns its current register rows into the choice lists used
 * when editing a gage, or loads one gage's record view. ReadGageTermOptions opens one connection
 * and makes every read through it. It maps pick list, status, person, place, organization,
 * procedure and custom field rows into option records. When retired rows are excluded, it tops up
 * the status, kind and unit lists with built-in defaults. Person, organization and place rows are
 * indexed by kind and revision id so that SortTargets can order the target lists.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// With includeRetired false, retired or inactive rows are filtered out and built-in defaults
    /// are added. With it true, every row is kept and no defaults are added.
    /// </summary>
    public static GageTermOptions ReadGageTermOptions(string path, bool includeRetired = false)
    {
        using var connection = Open(path);
        // Maps each current pick list revision id to its purpose, so TermsForPickList can select
        // items by purpose such as "kind" or "measurement_unit".
        var purposeByPickList = Current(ReadRows<PickListRevision>(connection)).ToDictionary(row => row.RevisionId, row => row.Purpose, StringComparer.Ordinal);
        var pickListItems = Current(ReadRows<PickListItemRevision>(connection));
        var statusRows = Current(ReadRows<StatusDefinitionRevision>(connection));
        var statuses = statusRows.Where(row => includeRetired || !row.IsRetired).Select(row => new GageTermOption("status", row.RevisionId, row.Name, "status", row.IsRetired, row.ParticipatesInDueList)).ToList();
        if (!includeRetired)
        {
            // Names are compared ignoring case, so a stored "active" status suppresses the default
            // "Active". A default has a null revision id, counts toward the due list and is never
            // retired.
            if (!statusRows.Any(row => StringComparer.OrdinalIgnoreCase.Equals(row.Name, "Active")))
                statuses.Add(new GageTermOption("status", null, "Active", "status", false, true));
            if (!statusRows.Any(row => StringComparer.OrdinalIgnoreCase.Equals(row.Name, "Awaiting initial calibration")))
                statuses.Add(new GageTermOption("status", null, "Awaiting initial calibration", "status", false, true));
        }
        var kinds = TermsForPickList(pickListItems, purposeByPickList, "kind", true).ToArray();
        // Only options whose Source is "pick_list_item", and unless includeRetired only unretired
        // ones, are kept for the kind list. AddSynthetic receives both this list and the full kinds
        // array.
        var intervalKinds = kinds.Where(row => row.TargetType == "pick_list_item" && (includeRetired || !row.IsRetired)).ToList();
        if (!includeRetired)
            foreach (var kind in IntervalReferenceCatalog.Rows.Select(row => row.Kind).Concat(new[] { "Micrometer", "Caliper", "Dial indicator", "Torque wrench", "Fixture", "Other" }))
                AddSynthetic(intervalKinds, kinds, "kind", kind, "pick_list_item");
        var activePeople = Current(ReadRows<PersonRevision>(connection));
        var people = activePeople.Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("assignment", row.RevisionId, row.DisplayName, "person", !row.IsActive)).ToArray();
        var activePlaces = Current(ReadRows<PlaceRevision>(connection));
        var places = activePlaces.Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("assignment", row.RevisionId, row.DisplayName, "place", !row.IsActive)).ToArray();
        var activeOrganizations = Current(ReadRows<OrganizationRevision>(connection));
        var organizations = activeOrganizations.Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("assignment", row.RevisionId, row.DisplayName, "organization", !row.IsActive)).ToArray();
        // One assignment list mixes people, places and organizations. Each option keeps its own
        // kind tag so SortTargets can look it up.
        var assignmentTargets = people.Concat(places).Concat(organizations).ToArray();
        // Manufacturers are organizations whose Kind is "manufacturer" in any letter case.
        // Calibrators, owners and suppliers below take organizations of every Kind.
        var manufacturers = activeOrganizations.Where(row => StringComparer.OrdinalIgnoreCase.Equals(row.Kind, "manufacturer")).Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("manufacturer", row.RevisionId, row.DisplayName, "organization", !row.IsActive)).ToArray();
        var measurements = TermsForPickList(pickListItems, purposeByPickList, "measurement_unit", true).ToArray();
        var intervalUnits = measurements.Where(row => row.TargetType == "pick_list_item" && (includeRetired || !row.IsRetired)).ToList();
        if (!includeRetired)
            foreach (var unit in new[] { "in", "mm", "°F", "°C", "psi" })
                AddSynthetic(intervalUnits, measurements, "measurement_unit", unit, "pick_list_item");
        var storageLocations = activePlaces.Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("storage_location", row.RevisionId, row.DisplayName, "place", !row.IsActive)).ToArray();
        var owners = activePeople.Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("owner", row.RevisionId, row.DisplayName, "person", !row.IsActive)).Concat(activeOrganizations.Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("owner", row.RevisionId, row.DisplayName, "organization", !row.IsActive))).ToArray();
        var calibrators = activeOrganizations.Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("calibrator", row.RevisionId, row.DisplayName, "organization", !row.IsActive)).ToArray();
        var suppliers = activeOrganizations.Where(row => includeRetired || row.IsActive).Select(row => new GageTermOption("supplier", row.RevisionId, row.DisplayName, "organization", !row.IsActive)).ToArray();
        var gageRevisions = Current(ReadRows<GageRevision>(connection));
        var schedules = ReadRows<ScheduleRevision>(connection, true);
        var gageRevisionToUuid = ReadRows<GageRevision>(connection).ToDictionary(row => row.RevisionId, row => row.GageUuid, StringComparer.Ordinal);
        // For each gage, only due dates that have not been superseded are considered. The newest
        // PostedOn wins, and a tie goes to the ordinally larger RevisionId: of postings "a" and
        // "b" on the same day, "b" supplies LocalDueDate.
        var latestDueByGage = Current(ReadRows<PostedDueDate>(connection)).GroupBy(row => gageRevisionToUuid[row.GageRevisionId]).ToDictionary(group => group.Key, group => group.OrderByDescending(row => row.PostedOn).ThenByDescending(row => row.RevisionId, StringComparer.Ordinal).First().LocalDueDate);
        var latestCalibrationDueByGage = Current(ReadRows<CalibrationRevision>(connection)).GroupBy(row => gageRevisionToUuid[row.GageRevisionId]).ToDictionary(group => group.Key, group => group.OrderByDescending(row => row.PerformedOn).ThenByDescending(row => row.RecordedAtUtc).First().DueDateAtCompletion);
        var referenceStandards = gageRevisions.Where(row => row.IsReferenceStandard).Select(row =>
        {
            // A reference standard with no posted due date keeps the default value, and the next
            // line turns that into a null due date.
            latestDueByGage.TryGetValue(row.GageUuid, out var due);
            return new GageReferenceStandardOption(row.GageUuid, row.HumanGageId, row.Description, row.SerialNumber, due == default ? null : due, row.TraceabilityIdentifier);
        }).OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase).ToArray();
        // Unless retired rows are included, only procedures with Current status are offered. They
        // are ordered by title, then by revision code, both ignoring case.
        var procedures = Current(ReadRows<ProcedureRevision>(connection)).Where(row => includeRetired || row.RetiredDate is null).OrderBy(row => row.Title, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.RevisionCode, StringComparer.OrdinalIgnoreCase).Select(row => new GageProcedureOption(row.RevisionId, row.ProcedureIdentity, row.RevisionCode, row.Title, row.MediaType, ReadProcedureText(connection, row) ?? "")).ToArray();
        var customAllowed = Current(ReadRows<CustomFieldAllowedItem>(connection));
        // Only definitions whose target type is exactly "gage" are used; this match is
        // case-sensitive.
        var customDefinitions = Current(ReadRows<CustomFieldDefinitionRevision>(connection)).Where(row => StringComparer.Ordinal.Equals(row.TargetEntityType, "gage")).Where(row => includeRetired || !row.IsRetired).OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).Select(row =>
        {
            // Allowed values are linked to their definition by revision id, and retired values are
            // dropped unless includeRetired is set.
            var values = customAllowed.Where(item => item.DefinitionRevisionId == row.RevisionId && (includeRetired || !item.IsRetired)).Select(item => new GageCustomFieldAllowedItem(item.RevisionId, item.DisplayName)).ToArray();
            return new GageCustomFieldDefinitionOption(row.RevisionId, row.Name, row.FieldType, row.Unit ?? "", values);
        }).ToArray();
        // Person, organization and place rows are keyed by kind and revision id. Add throws if two
        // rows of the same kind share a revision id.
        var namedRows = activePeople.ToDictionary(r => ("person", r.RevisionId), r => (RegisterRow)r);
        foreach (var row in activeOrganizations) namedRows.Add(("organization", row.RevisionId), row);
        foreach (var row in activePlaces) namedRows.Add(("place", row.RevisionId), row);
        // A second lookup with the same key shape, built from CurrentSavedNames. SortTargets
        // receives it together with namedRows.
        var currentNames = CurrentSavedNames<PersonRevision>(connection).ToDictionary(p => ("person", p.Key), p => p.Value as RegisterRow);
        foreach (var row in CurrentSavedNames<OrganizationRevision>(connection)) currentNames.Add(("organization", row.Key), row.Value);
        foreach (var row in CurrentSavedNames<PlaceRevision>(connection)) currentNames.Add(("place", row.Key), row.Value);
        // Statuses, kinds and units go through SortTerms. Every person, place or organization list
        // goes through SortTargets with both lookups. Skip calendar rows are read with the same
        // flag as the schedules.
        return new GageTermOptions(SortTerms(statuses), SortTerms(intervalKinds), DescribeTerms(assignmentTargets, namedRows, currentNames), DescribeTerms(manufacturers, namedRows, currentNames), SortTerms(intervalUnits), DescribeTerms(storageLocations, namedRows, currentNames), DescribeTerms(owners, namedRows, currentNames), DescribeTerms(calibrators, namedRows, currentNames), DescribeTerms(suppliers, namedRows, currentNames), referenceStandards, procedures, customDefinitions, ReadRows<SkipCalendarRevision>(connection, true));
    }

    /// <summary>
    /// Each indexer throws when a term or its current name is missing from the maps. MergedInto is
    /// set only when the current name belongs to a different entity.
    /// </summary>
    private static IReadOnlyList<GageTermOption> DescribeTerms(
        IEnumerable<GageTermOption> terms,
        Dictionary<(string, string), RegisterRow> namedRows,
        Dictionary<(string, string), RegisterRow> currentNames)
        => SortTerms(terms.Select(term =>
        {
            var named = namedRows[(term.TargetType, term.RevisionId)];
            var currentName = currentNames[(term.TargetType, named.RevisionId)];
            var details = named switch
            {
                PersonRevision person => string.IsNullOrWhiteSpace(person.EmployeeCode)
                    ? "No employee code" : "Employee code: " + person.EmployeeCode,
                OrganizationRevision organization => string.Join(" · ",
                    new[] { organization.Kind, organization.Address, organization.ContactName, organization.ContactPhone, organization.ContactEmail }
                        .Where(value => !string.IsNullOrWhiteSpace(value))),
                PlaceRevision place => place.Kind + (place.ParentPlaceRevisionId is { } parent
                    ? " · Within: " + SavedTermNames.Label(currentNames[("place", parent)]) : ""),
                _ => ""
            };
            return term with
            {
                MergeGroup = SavedTermNames.Group(named),
                Details = details,
                MergedInto = currentName.EntityId != named.EntityId ? SavedTermNames.Label(currentName) : null
            };
        }));

    /// <summary>
    /// Blank labels are dropped. Current terms come first, then labels ignoring case, with the
    /// revision id as the final tie-break.
    /// </summary>
    private static System.Collections.Generic.IReadOnlyList<GageTermOption> SortTerms(System.Collections.Generic.IEnumerable<GageTermOption> terms)
        => [.. terms.Where(term => !string.IsNullOrWhiteSpace(term.DisplayName)).OrderBy(term => term.IsRetired ? 1 : 0).ThenBy(term => term.DisplayName, System.StringComparer.OrdinalIgnoreCase).ThenBy(term => term.RevisionId, System.StringComparer.Ordinal)];

    /// <summary>
    /// The items of the current pick lists with the given purpose, in display order, as terms of
    /// that category. Retired items are left out unless includeRetired is set.
    /// </summary>
    private static IEnumerable<GageTermOption> TermsForPickList(IReadOnlyList<PickListItemRevision> items,
        IReadOnlyDictionary<string, string> purposeByPickList, string purpose, bool includeRetired)
        => items.Where(item => purposeByPickList.GetValueOrDefault(item.PickListRevisionId) == purpose && (includeRetired || !item.IsRetired))
            .OrderBy(item => item.DisplayOrder)
            .Select(item => new GageTermOption(purpose, item.RevisionId, item.DisplayName, "pick_list_item", item.IsRetired, null));

    /// <summary>
    /// Adds a built-in term with no revision id when no saved term of the list, retired or not,
    /// has the same name ignoring case.
    /// </summary>
    private static void AddSynthetic(List<GageTermOption> terms, IReadOnlyList<GageTermOption> saved, string category, string name, string targetType)
    {
        if (!saved.Concat(terms).Any(term => StringComparer.OrdinalIgnoreCase.Equals(term.DisplayName, name)))
            terms.Add(new GageTermOption(category, null!, name, targetType, false, null));
    }

    /// <summary>
    /// Opens the store and delegates to the connection-based overload, passing true as its last
    /// argument.
    /// </summary>
    public static GageRecordView ReadGageRecord(string path, Guid gageUuid, bool includeHistoricalPhotoBytes = true)
    {
        using var connection = Open(path);
        // A deferred transaction takes its read lock at the first query, so every query in the
        // overload sees the same database state. Disposing it uncommitted rolls it back, which
        // changes nothing after reads alone.
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadGageRecord(connection, gageUuid, includeHistoricalPhotoBytes, true);
    }
}
