using System.Numerics;
using AllaVia.Store;

namespace AllaVia.Due;

public static class DueEngine
{
    /// <summary>
    /// Returns one row per current gage, ordered by gage UUID. Throws when any gage has more than
    /// one current revision.
    /// </summary>
    public static IReadOnlyList<DueClassificationRow> Classify(
        RegisterSnapshot snapshot,
        DateOnly asOf,
        bool includePhotos = true)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        IReadOnlyList<GageRevision> gages = SnapshotCurrent.Rows(snapshot.Gages);
        IGrouping<Guid, GageRevision>? duplicateGage = gages.GroupBy(static gage => gage.GageUuid)
            .FirstOrDefault(static group => group.Count() > 1);
        if (duplicateGage is not null)
        {
            throw new InvalidOperationException(
                $"Gage '{duplicateGage.Key}' has more than one current revision.");
        }
        // Maps every gage revision, not only current ones, to its UUID, so rows that cite an older
        // revision still attach to the gage. A repeated revision id throws here.
        var gageRevisionToUuid = snapshot.Gages.ToDictionary(
            static gage => gage.RevisionId,
            static gage => gage.GageUuid,
            StringComparer.Ordinal);
        // An unknown revision id gives null, which groups those rows under a key no gage ever
        // looks up.
        Guid? localUuid(string revisionId) => gageRevisionToUuid.TryGetValue(revisionId, out Guid uuid)
            ? uuid
            : null;
        // More than one current shop row throws. With none, the horizon is 0 and overdue gages
        // stay off the due list.
        ShopRevision? shop = SnapshotCurrent.Rows(snapshot.Shops).SingleOrDefault();
        // A negative horizon is treated as 0.
        int horizon = Math.Max(0, shop?.DueListHorizonDays ?? 0);
        bool includePastDue = shop?.IncludePastDue ?? false;
        IReadOnlyList<StatusEvent> statusEvents = SnapshotCurrent.Rows(snapshot.StatusEvents);
        IReadOnlyDictionary<string, StatusDefinitionRevision> statusDefinitions =
            snapshot.StatusDefinitions.ToDictionary(static status => status.RevisionId, StringComparer.Ordinal);
        IReadOnlyList<ScheduleRevision> schedules = SnapshotCurrent.Rows(snapshot.Schedules);
        IReadOnlyList<PostedDueDate> postedDueDates = SnapshotCurrent.Rows(snapshot.PostedDueDates);
        IReadOnlyList<CalibrationRevision> calibrations = SnapshotCurrent.Rows(snapshot.Calibrations);
        IReadOnlyList<AssignmentEvent> assignments = SnapshotCurrent.Rows(snapshot.AssignmentEvents);
        IReadOnlyDictionary<string, PersonRevision> people = SavedTermNames.Current(
            snapshot.People, snapshot.SavedTermChanges);
        IReadOnlyDictionary<string, OrganizationRevision> organizations = SavedTermNames.Current(
            snapshot.Organizations, snapshot.SavedTermChanges);
        IReadOnlyDictionary<string, PlaceRevision> places = SavedTermNames.Current(
            snapshot.Places, snapshot.SavedTermChanges);
        var statusByGage = statusEvents.ToLookup(static row => row.GageRevisionId, StringComparer.Ordinal);
        var scheduleByGage = schedules.ToLookup(row => localUuid(row.GageRevisionId));
        var postedByGage = postedDueDates.ToLookup(row => localUuid(row.GageRevisionId));
        var calibrationsByGage = calibrations.ToLookup(row => localUuid(row.GageRevisionId));
        var assignmentsByGage = assignments.ToLookup(row => localUuid(row.GageRevisionId));

        var rows = new List<DueClassificationRow>(gages.Count);
        foreach (GageRevision gage in gages.OrderBy(static gage => gage.GageUuid))
        {
            // The latest status effective on or before asOf wins. The highest revision id breaks a
            // same-day tie so results repeat.
            StatusEvent? statusEvent = statusByGage[gage.RevisionId]
                .Where(status => status.EffectiveOn <= asOf)
                .OrderByDescending(static status => status.EffectiveOn)
                .ThenByDescending(static status => status.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            // A status definition that cannot be found counts as no status.
            StatusDefinitionRevision? status =
                statusEvent is not null && statusDefinitions.TryGetValue(statusEvent.StatusDefinitionRevisionId, out StatusDefinitionRevision? found)
                    ? found
                    : null;
            // More than one current schedule for a gage throws.
            ScheduleRevision? schedule = scheduleByGage[gage.GageUuid]
                .OrderBy(static candidate => candidate.RevisionId, StringComparer.Ordinal).SingleOrDefault();
            // The newest posting wins whatever asOf is, and it overrides the due date carried by
            // the latest calibration.
            PostedDueDate? posted = postedByGage[gage.GageUuid]
                .OrderByDescending(static posted => posted.PostedOn)
                .ThenByDescending(static posted => posted.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            IEnumerable<CalibrationRevision> gageCalibrations = calibrationsByGage[gage.GageUuid];
            // Only recorded calibrations count, and verification checks never set the due date.
            CalibrationRevision? latestCalibration = gageCalibrations
                .Where(calibration => calibration.State == CalibrationState.Recorded
                    && !VerificationChecks.IsCheck(calibration.WorkType))
                .OrderByDescending(static calibration => calibration.PerformedOn)
                .ThenByDescending(static calibration => calibration.RecordedAtUtc)
                .ThenByDescending(static calibration => calibration.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            DateOnly? frozenDueDate = posted?.LocalDueDate ?? latestCalibration?.DueDateAtCompletion;
            // An after-pass pause leaves the gage with no due date.
            if (schedule?.PauseKind == "after-pass")
            {
                frozenDueDate = null;
            }
            // The assignment must be active on asOf, with both ends inclusive. A null end means
            // open-ended.
            AssignmentEvent? assignment = assignmentsByGage[gage.GageUuid]
                .Where(candidate => candidate.EffectiveOn <= asOf
                    && (candidate.EffectiveThrough is null || candidate.EffectiveThrough >= asOf))
                .OrderByDescending(static candidate => candidate.EffectiveOn)
                .ThenByDescending(static candidate => candidate.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            // Any in-progress calibration counts, whatever its date.
            bool calibrationInProgress = gageCalibrations.Any(
                static calibration => calibration.State == CalibrationState.InProgress);

            DueBucket bucket = ClassifyBucket(
                gage,
                status,
                schedule,
                frozenDueDate,
                calibrationInProgress,
                asOf,
                horizon);
            GagePhoto? photo = includePhotos
                ? GagePhotoProjector.Project(snapshot, gage.GageUuid).Primary
                : null;
            rows.Add(new DueClassificationRow(
                gage.GageUuid,
                gage.HumanGageId,
                gage.Description,
                bucket,
                frozenDueDate,
                AssignmentDisplay(assignment, people, organizations, places),
                status?.Name,
                IsInDueList(bucket, includePastDue),
                calibrationInProgress,
                photo));
        }

        return rows;
    }

    private static DueBucket ClassifyBucket(
        GageRevision gage,
        StatusDefinitionRevision? status,
        ScheduleRevision? schedule,
        DateOnly? dueDate,
        bool hasInProgressCalibration,
        DateOnly asOf,
        int horizonDays)
    {
        // Checks run in priority order and the first match wins. So retirement outranks an
        // in-progress calibration, and a status outside the due list outranks a pause.
        if (GageRetirement.IsRetired(gage, status, asOf))
        {
            return DueBucket.Retired;
        }

        if (hasInProgressCalibration)
        {
            return DueBucket.InProgress;
        }

        if (status is not null && !status.ParticipatesInDueList)
        {
            return DueBucket.NotInDueList;
        }

        if (schedule?.PausedOn is not null)
        {
            return DueBucket.Paused;
        }

        if (schedule is null || schedule.Meaning == ScheduleMeaning.NoSchedule)
        {
            return DueBucket.NoSchedule;
        }

        if (schedule.Meaning == ScheduleMeaning.ReferenceOnly)
        {
            return DueBucket.NotApplicable;
        }

        // A calibrated-once schedule is never dated, even when a due date exists.
        if (schedule.Meaning == ScheduleMeaning.CalibratedOnce || dueDate is null)
        {
            return DueBucket.NeverCalibrated;
        }

        if (dueDate < asOf)
        {
            return DueBucket.Overdue;
        }

        if (dueDate == asOf)
        {
            return DueBucket.DueToday;
        }

        // With a 14-day horizon, a due date 14 days after asOf is DueSoon and 15 days is Future. A
        // horizon of 0 yields no DueSoon.
        if (horizonDays > 0 && dueDate <= asOf.AddDays(horizonDays))
        {
            return DueBucket.DueSoon;
        }

        return DueBucket.Future;
    }

    /// <summary>
    /// Overdue gages join the list only when the shop includes past-due items.
    /// </summary>
    private static bool IsInDueList(DueBucket bucket, bool includePastDue) => bucket switch
    {
        DueBucket.Overdue => includePastDue,
        DueBucket.DueToday or DueBucket.DueSoon => true,
        _ => false
    };

    private static string? AssignmentDisplay(
        AssignmentEvent? assignment,
        IReadOnlyDictionary<string, PersonRevision> people,
        IReadOnlyDictionary<string, OrganizationRevision> organizations,
        IReadOnlyDictionary<string, PlaceRevision> places)
    {
        if (assignment is null)
        {
            return null;
        }

        var parts = new List<string>(3);
        if (assignment.AssigneePersonRevisionId is not null
            && people.TryGetValue(assignment.AssigneePersonRevisionId, out PersonRevision? person))
        {
            parts.Add(person.DisplayName);
        }

        if (assignment.AssigneeOrganizationRevisionId is not null
            && organizations.TryGetValue(
                assignment.AssigneeOrganizationRevisionId,
                out OrganizationRevision? organization))
        {
            parts.Add(organization.DisplayName);
        }

        if (assignment.AssigneePlaceRevisionId is not null
            && places.TryGetValue(assignment.AssigneePlaceRevisionId, out PlaceRevision? place))
        {
            parts.Add(place.DisplayName);
        }

        // Names join in person, organization, place order, and ids that do not resolve are
        // skipped. Identical names appear once, and null is returned when nothing resolves.
        return parts.Count == 0 ? null : string.Join(" / ", parts.Distinct(StringComparer.Ordinal));
    }
}
