using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static class StoreReader
{
    public static GageRegisterView ReadGageRegister(string path, DateOnly asOf)
    {
        using SqliteConnection connection = Open(path);
        using SqliteTransaction? transaction = connection.BeginTransaction(deferred: true);
        IReadOnlyList<GageRevision> revisions = ReadRows<GageRevision>(connection);
        IReadOnlyList<GageRevision> gages = Current(revisions);
        IReadOnlyList<CustodyTransaction> custodyRows = ReadRows<CustodyTransaction>(connection);
        IReadOnlyList<CustodyTransaction> custodyTransactions = Current(custodyRows);
        // Indexes every custody revision, not only current ones, because a current row's checkout
        // revision may since have been superseded.
        Dictionary<string, CustodyTransaction> custodyTransactionsByPackingSlipRevisionId =
            custodyRows.ToDictionary(row => row.RevisionId);
        // Holder and destination come from the checkout revision named by the gage's current
        // custody row. Two such rows for one gage, or a checkout revision absent from the table,
        // throws.
        Dictionary<Guid, CustodyTransaction> custodyTransactionsByGage = custodyTransactions
            .Where(row => row.CheckoutRevisionId is not null)
            .ToDictionary(row => row.GageUuid,
                row => custodyTransactionsByPackingSlipRevisionId[row.CheckoutRevisionId!]);
        IReadOnlyList<StatusEvent> statusEvents = Current(ReadRows<StatusEvent>(connection));
        Dictionary<string, StatusDefinitionRevision> statusRevisions =
            ReadRows<StatusDefinitionRevision>(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        IReadOnlyList<ScheduleRevision> dueDisciplines = Current(ReadRows<ScheduleRevision>(connection));
        IReadOnlyList<IntervalDeterminationRevision> determinations =
            Current(ReadRows<IntervalDeterminationRevision>(connection));
        IReadOnlyList<PostedDueDate> postedDues = Current(ReadRows<PostedDueDate>(connection));
        IReadOnlyList<CalibrationRevision> allCalibrations = ReadRows<CalibrationRevision>(connection);
        IReadOnlyList<CalibrationRevision> calibrations = Current(allCalibrations);
        // ToDictionary throws if two usage rows share a gage.
        IReadOnlyDictionary<Guid, UsageRevision> usages = Current(ReadRows<UsageRevision>(connection,
            preferDescendingWithinObject: true)).ToDictionary(row => row.GageUuid);
        IReadOnlyList<AssignmentEvent> assignments = Current(ReadRows<AssignmentEvent>(connection));
        Dictionary<string, PersonRevision> persons = CurrentSavedNames<PersonRevision>(connection);
        Dictionary<string, OrganizationRevision> organizations = CurrentSavedNames<OrganizationRevision>(connection);
        Dictionary<string, PlaceRevision> places = CurrentSavedNames<PlaceRevision>(connection);
        Dictionary<string, PickListItemRevision> pickListItems =
            ReadRows<PickListItemRevision>(connection).ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        Dictionary<string, Guid> revisionToUuid = revisions.ToDictionary(
            row => row.RevisionId, row => row.GageUuid, StringComparer.Ordinal);
        // Status events attach to a gage revision, not to the gage's UUID.
        ILookup<string, StatusEvent> statusByRevision = statusEvents.ToLookup(
            row => row.GageRevisionId, StringComparer.Ordinal);
        // Lookups return an empty sequence for a missing key, so a gage with no rows ends up with
        // null values rather than an exception.
        ILookup<Guid?, AssignmentEvent> assignmentsByTarget = assignments.ToLookup(row => row.TargetGageUuid);
        ILookup<Guid?, PostedDueDate> postedDuesByTarget = postedDues.ToLookup(row => row.TargetGageUuid);
        ILookup<Guid?, CalibrationRevision> currentCalibrationsByTarget = calibrations.ToLookup(row => row.TargetGageUuid);
        ILookup<Guid?, CalibrationRevision> historyCalibrationsByTarget = allCalibrations.ToLookup(row => row.TargetGageUuid);
        ILookup<Guid?, ScheduleRevision> dueDisciplinesByTarget = dueDisciplines.ToLookup(row => row.TargetGageUuid);
        ILookup<Guid?, IntervalDeterminationRevision> determinationsByTarget = determinations.ToLookup(row => row.TargetGageUuid);
        List<GageRegisterRow> rows = new(gages.Count);
        foreach (GageRevision gage in gages)
        {
            // Usage is projected from the full calibration history, superseded revisions included.
            UsageSummary usage = ProjectUsage(usages.GetValueOrDefault(gage.GageUuid),
                historyCalibrationsByTarget[gage.GageUuid].ToArray());
            // The latest status effective on or before asOf applies, so future-dated events are
            // ignored. Events on the same day resolve to the highest RevisionId in ordinal order.
            StatusEvent? currentStatus = statusByRevision[gage.RevisionId]
                .Where(row => row.EffectiveOn <= asOf)
                .OrderByDescending(row => row.EffectiveOn)
                .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            StatusDefinitionRevision? currentStatusDefinition =
                currentStatus is not null ? statusRevisions.GetValueOrDefault(currentStatus.StatusDefinitionRevisionId) : null;
            AssignmentEvent? currentAssignment = assignmentsByTarget[(Guid?)gage.GageUuid]
                .Where(row => row.EffectiveOn <= asOf)
                .OrderByDescending(row => row.EffectiveOn)
                .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            IEnumerable<CalibrationRevision> gageCalibrations = currentCalibrationsByTarget[gage.GageUuid];
            // A posted due date, the latest by PostedOn and then RevisionId, wins outright. Only
            // without one does the due date recorded at the latest completed non-check calibration
            // apply. Neither source is filtered by asOf.
            DateOnly? effectivelyOn =
                postedDuesByTarget[gage.GageUuid]
                    .OrderByDescending(row => row.PostedOn)
                    .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
                    .Select(row => (DateOnly?)row.LocalDueDate)
                    .FirstOrDefault()
                ?? gageCalibrations
                    .Where(row => row.State == CalibrationState.Completed && !VerificationChecks.IsCheck(row.WorkType))
                    .OrderByDescending(row => row.PerformedOn)
                    .ThenByDescending(row => row.RecordedAtUtc)
                    .Select(row => row.DueDateAtCompletion)
                    .FirstOrDefault();
            // The schedule is chosen by the highest RevisionId alone, with no date involved.
            ScheduleRevision? due = dueDisciplinesByTarget[gage.GageUuid]
                .OrderByDescending(row => row.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            IntervalDeterminationRevision? determination = determinationsByTarget[gage.GageUuid]
                .OrderByDescending(row => row.DeterminedOn)
                .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            // Only completed non-check calibrations performed by asOf count. Without one, the
            // latest interval determination's date is used, whatever its date.
            DateOnly? lastCalibrationOn = gageCalibrations
                .Where(row => row.State == CalibrationState.Completed && !VerificationChecks.IsCheck(row.WorkType)
                    && row.PerformedOn <= asOf)
                .OrderByDescending(row => row.PerformedOn).ThenByDescending(row => row.RecordedAtUtc)
                .Select(row => (DateOnly?)row.PerformedOn).FirstOrDefault() ?? determination?.LastCalibrationDate;
            string? type = gage.TypePickListItemRevisionId is not null && pickListItems.TryGetValue(gage.TypePickListItemRevisionId, out PickListItemRevision? typeItem)
                ? typeItem.DisplayName : null;
            bool retired = GageRetirement.IsRetired(gage, currentStatusDefinition, asOf);
            rows.Add(new GageRegisterRow(
                gage.GageUuid, gage.HumanGageId, gage.Description, currentStatusDefinition?.Name,
                currentStatusDefinition?.RevisionId, AssignmentDisplay(currentAssignment, persons, organizations, places),
                type, CurrentScheduleDue(due, effectivelyOn), retired, gage.SerialNumber,
                RevisionDisplay(gage.HomePlaceRevisionId, places), lastCalibrationOn,
                due?.IntervalValue, due?.IntervalUnit, gage.IsReferenceStandard,
                gage.AssetNumber, gage.Model, OwnerDisplay(gage, persons, organizations),
                RevisionDisplay(gage.ManufacturerOrganizationRevisionId, organizations), gage.MeasurementUnit,
                RevisionDisplay(gage.DefaultProviderOrganizationRevisionId, organizations),
                gageCalibrations.Any(row => row.State == CalibrationState.Draft),
                custodyTransactionsByGage.GetValueOrDefault(gage.GageUuid)?.Holder,
                custodyTransactionsByGage.GetValueOrDefault(gage.GageUuid)?.Destination,
                usage.State, usage.Remaining, usage.Unit, gage.RevisionId));
        }

        // The active and archived counts together always equal the number of rows.
        return new GageRegisterView(
            rows.OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase).ToArray(),
            rows.Count(row => !row.IsArchived),
            rows.Count(row => row.IsArchived));
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, though the register sorts ignoring case. Passing
    /// exceptGageUuid lets a gage keep its own identifier when edited; null excludes nothing.
    /// </summary>
    public static bool IsHumanGageIdAvailable(string path, string humanGageId, Guid? exceptGageUuid = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(humanGageId);
        using SqliteConnection connection = Open(path);
        return !Current(ReadRows<GageRevision>(connection))
            .Any(row => row.GageUuid != exceptGageUuid && StringComparer.Ordinal.Equals(row.HumanGageId, humanGageId));
    }
}
