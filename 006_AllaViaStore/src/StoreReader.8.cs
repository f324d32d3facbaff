/*
 * Assembles a per-gage calibration register as of a given date from rows read out of the SQLite
 * store, and checks whether a human gage ID is already in use. The register method reads each
 * table once, indexes the rows by gage UUID or revision ID, then walks the current gage rows and
 * picks, for each one, the status, assignment, due date, schedule, interval determination and last
 * calibration that apply. The same date bounds status, assignment and last calibration, but not
 * the due date, posted due dates or the schedule.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Builds a GageRegisterView for asOf: one GageRegisterRow per gage in gageRows, sorted by
    /// human ID, with counts of archived and non-archived rows.
    /// </summary>
    private static GageRegisterView ReadGageRegister(
        SqliteConnection connection, DateOnly asOf)
    {
        var rows = ReadRows<GageRevision>(connection);
        var gageRows = Current(rows);
        var custodyRows = ReadRows<CustodyTransaction>(connection);
        var custodyById = custodyRows.ToDictionary(row => row.RevisionId);
        // Only custody rows with a checkout revision count as open custody; holder and destination
        // come from that checkout revision. ToDictionary throws if two such rows share a gage UUID.
        var currentCustody = Current(custodyRows).Where(row => row.CheckoutRevisionId is not null)
            .ToDictionary(row => row.GageUuid, row => custodyById[row.CheckoutRevisionId!]);
        var status = Current(ReadRows<StatusEvent>(connection));
        // ToDictionary throws on a duplicate revision ID here, and likewise for usages, pick-list
        // items and details below.
        var statusDefinitions = ReadRows<StatusDefinitionRevision>(connection)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var schedules = Current(ReadRows<ScheduleRevision>(connection));
        var determinations = Current(ReadRows<IntervalDeterminationRevision>(connection));
        var postedDueDates = Current(ReadRows<PostedDueDate>(connection));
        var allCalibrations = ReadRows<CalibrationRevision>(connection);
        var calibrations = Current(allCalibrations);
        var usages = ReadRows<UsageRevision>(connection, currentOnly: true).ToDictionary(row => row.GageUuid);
        var assignments = Current(ReadRows<AssignmentEvent>(connection));
        var people = CurrentSavedNames<PersonRevision>(connection);
        var organizations = CurrentSavedNames<OrganizationRevision>(connection);
        var places = CurrentSavedNames<PlaceRevision>(connection);
        var pickList = ReadRows<PickListItemRevision>(connection)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        var details = ReadRows<GageDetailRevision>(connection)
            .ToDictionary(row => row.GageRevisionId, StringComparer.Ordinal);
        var revisionToUuid = rows.ToDictionary(row => row.RevisionId, row => row.GageUuid, StringComparer.Ordinal);
        // Status events are keyed by the gage revision ID, not the gage UUID, so a gage only sees
        // status events tied to its current revision.
        var statusLookup = status.ToLookup(row => row.GageRevisionId, StringComparer.Ordinal);
        var assignmentLookup = assignments.ToLookup(row => revisionToUuid[row.GageRevisionId]);
        var postedDueLookup = postedDueDates.ToLookup(row => revisionToUuid[row.GageRevisionId]);
        var calibrationLookup = calibrations.ToLookup(row => revisionToUuid[row.GageRevisionId]);
        // Built from every calibration revision rather than the current projection; only the usage
        // projection reads it.
        var registerLookup = allCalibrations.ToLookup(row => revisionToUuid[row.GageRevisionId]);
        var scheduleLookup = schedules.ToLookup(row => revisionToUuid[row.GageRevisionId]);
        var determinationLookup = determinations.ToLookup(row => revisionToUuid[row.GageRevisionId]);

        var result = new List<GageRegisterRow>(gageRows.Count);
        foreach (var row in gageRows)
        {
            var usage = ProjectUsage(usages.GetValueOrDefault(row.GageUuid), registerLookup[row.GageUuid].ToArray());
            // Latest status effective on or before asOf; on a tie of dates the ordinally greater
            // revision ID wins, e.g. "r2" beats "r10". Events dated after asOf are ignored.
            var statusEvent = statusLookup[row.RevisionId].Where(entry => entry.EffectiveOn <= asOf)
                .OrderByDescending(entry => entry.EffectiveOn).ThenByDescending(entry => entry.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            // Null when there is no status event or its definition ID is unknown.
            var definition = statusEvent is not null && statusDefinitions.TryGetValue(
                statusEvent.StatusDefinitionRevisionId, out var value) ? value : null;
            var assignment = assignmentLookup[row.GageUuid].Where(entry => entry.EffectiveOn <= asOf)
                .OrderByDescending(entry => entry.EffectiveOn).ThenByDescending(entry => entry.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            var register = calibrationLookup[row.GageUuid];
            // The newest posted due date by PostedOn wins, regardless of asOf.
            var postedDue = postedDueLookup[row.GageUuid]
                .OrderByDescending(entry => entry.PostedOn).ThenByDescending(entry => entry.RevisionId, StringComparer.Ordinal)
                .Select(entry => (DateOnly?)entry.LocalDueDate)
                .FirstOrDefault();
            // With no posted due date, uses the due date recorded on the latest completed
            // calibration that is not a verification check. Unlike lastCalibration, this is not
            // limited to calibrations performed by asOf.
            var calibrationDue = postedDue ?? calibrationLookup[row.GageUuid]
                .Where(calibration => calibration.State == CalibrationState.Completed
                    && !VerificationChecks.IsCheck(calibration.WorkType))
                .OrderByDescending(calibration => calibration.PerformedOn).ThenByDescending(calibration => calibration.RecordedAtUtc)
                .Select(calibration => calibration.DueDateAtCompletion)
                .FirstOrDefault();
            // Picks the schedule with the ordinally greatest revision ID; no date is considered.
            var schedule = scheduleLookup[row.GageUuid]
                .OrderByDescending(entry => entry.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            var determination = determinationLookup[row.GageUuid]
                .OrderByDescending(entry => entry.DeterminedOn).ThenByDescending(entry => entry.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            // Latest completed, non-check calibration performed on or before asOf. When there is
            // none, the latest interval determination's LastCalibrationDate is used instead.
            var lastCalibration = calibrationLookup[row.GageUuid]
                .Where(calibration => calibration.State == CalibrationState.Completed
                    && !VerificationChecks.IsCheck(calibration.WorkType)
                    && calibration.PerformedOn <= asOf)
                .OrderByDescending(calibration => calibration.PerformedOn).ThenByDescending(calibration => calibration.RecordedAtUtc)
                .Select(calibration => (DateOnly?)calibration.PerformedOn)
                .FirstOrDefault() ?? determination?.LastCalibrationDate;
            // Type display is null when the gage has no type item or the item's revision is not in
            // the pick list.
            var typeDisplay = row.TypePickListItemRevisionId is not null
                && pickList.TryGetValue(row.TypePickListItemRevisionId, out var type)
                ? type.DisplayName : null;
            var isRetired = GageRetirement.IsRetired(row, definition, asOf);
            // The draft flag reads the current calibrations, not every revision; custody holder
            // and destination are null when the gage has no open custody row.
            result.Add(new GageRegisterRow(row.GageUuid, row.HumanGageId, row.Description,
                definition?.Name, definition?.RevisionId,
                AssignmentDisplay(assignment, people, organizations, places), typeDisplay,
                CurrentScheduleDue(schedule, calibrationDue), isRetired, row.SerialNumber,
                RevisionDisplay(row.HomePlaceRevisionId, places), lastCalibration, schedule?.IntervalValue,
                schedule?.IntervalUnit, row.IsReferenceStandard, row.AssetNumber, row.Model,
                OwnerDisplay(row, people, organizations), RevisionDisplay(row.ManufacturerOrganizationRevisionId, organizations),
                row.MeasurementUnit, RevisionDisplay(row.DefaultProviderOrganizationRevisionId, organizations),
                register.Any(calibration => calibration.State == CalibrationState.Draft),
                currentCustody.GetValueOrDefault(row.GageUuid)?.Holder,
                currentCustody.GetValueOrDefault(row.GageUuid)?.Destination,
                usage.State, usage.Remaining,
                usage.Unit, row.RevisionId, details.GetValueOrDefault(row.RevisionId)?.PurchaseCost,
                details.GetValueOrDefault(row.RevisionId)?.GracePeriodDays));
        }
        // Sorting ignores case, so "ab-1" and "AB-2" sort next to each other.
        return new GageRegisterView([.. result.OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase)],
            result.Count(row => !row.IsArchived), result.Count(row => row.IsArchived));
    }
    /// <summary>
    /// True when no current gage other than exceptGageUuid carries this human ID.
    /// </summary>
    public static bool IsHumanGageIdAvailable(string path,
        string humanGageId, Guid? exceptGageUuid = null)
    {
        // Throws for a null, empty or whitespace ID before the database is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(humanGageId);
        using var connection = Open(path);
        var current = Current(ReadRows<GageRevision>(connection));
        // Matching is ordinal and case-sensitive, so "AB-1" is free even if "ab-1" exists. When
        // exceptGageUuid is null, the inequality holds for every row, so all current gages are
        // checked.
        return !current.Any(row => row.GageUuid != exceptGageUuid
            && StringComparer.Ordinal.Equals(row.HumanGageId, humanGageId));
    }
}
