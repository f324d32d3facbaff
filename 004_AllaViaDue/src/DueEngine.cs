/*
 * Classifies each current gage in a register snapshot for one date. Classify indexes the
 * snapshot's status events, schedules, posted due dates, calibrations, assignments and detail rows
 * by gage, picks the single row of each that applies on the date, and passes them to
 * ClassifyBucket. Related rows are keyed by gage UUID across every revision id, so rows recorded
 * against an earlier revision still count. Status events and grace periods match the current
 * revision only. The resulting bucket decides due-list membership, and assignment names are joined
 * into one display string.
 */
using AllaVia.Store;

namespace AllaVia.Due;

public static class DueEngine
{
    public static IReadOnlyList<DueClassificationRow> Classify(RegisterSnapshot snapshot, DateOnly asOf, bool includePhotos = true)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var gages = SnapshotCurrent.Rows(snapshot.Gages);
        // Each gage UUID must have exactly one current revision, otherwise the loop would emit two
        // rows for one instrument, so the whole call fails instead.
        var duplicateIdentity = gages.GroupBy(gage => gage.GageUuid).FirstOrDefault(group => group.Count() > 1);
        if (duplicateIdentity is not null)
        {
            throw new InvalidOperationException($"Gage '{duplicateIdentity.Key}' has more than one current revision.");
        }

        // Built from every revision, not only current ones, so history rows tied to an older
        // revision resolve to the same UUID; ToDictionary throws if a revision id repeats.
        var gageRevisionToUuid = snapshot.Gages
            .ToDictionary(gage => gage.RevisionId, gage => gage.GageUuid, StringComparer.Ordinal);
        // SingleOrDefault throws if more than one current shop row exists; with none, the horizon
        // is 0 and overdue gages stay off the due list.
        var shop = SnapshotCurrent.Rows(snapshot.Shops).SingleOrDefault();
        // A negative horizon is clamped, so -3 becomes 0, which disables DueSoon.
        var gracePeriodHorizon = Math.Max(0, shop?.DueListHorizonDays ?? 0);
        var includePastDueInList = shop?.IncludePastDue ?? false;
        var statusEvents = SnapshotCurrent.Rows(snapshot.StatusEvents);
        var statusDefinitions = snapshot.StatusDefinitions.ToDictionary(status => status.RevisionId, StringComparer.Ordinal);
        var schedules = SnapshotCurrent.Rows(snapshot.Schedules);
        var postedDates = SnapshotCurrent.Rows(snapshot.PostedDueDates);
        var calibrations = SnapshotCurrent.Rows(snapshot.Calibrations);
        var assignments = SnapshotCurrent.Rows(snapshot.AssignmentEvents);
        var peopleNames = SavedTermNames.Current(snapshot.People, snapshot.SavedTermChanges);
        var organizationNames = SavedTermNames.Current(snapshot.Organizations, snapshot.SavedTermChanges);
        var placeNames = SavedTermNames.Current(snapshot.Places, snapshot.SavedTermChanges);
        var statusEventsByGage = statusEvents.ToLookup(row => row.GageRevisionId, StringComparer.Ordinal);
        // Rows whose revision id is not in the map go under a null key, which the loop never
        // reads, so they are ignored.
        var schedulesByGage = schedules.ToLookup(row => gageRevisionToUuid.TryGetValue(row.GageRevisionId, out var uuid) ? uuid : (Guid?)null);
        var postedDatesByGage = postedDates.ToLookup(row => gageRevisionToUuid.TryGetValue(row.GageRevisionId, out var uuid) ? uuid : (Guid?)null);
        var calibrationsByGage = calibrations.ToLookup(row => gageRevisionToUuid.TryGetValue(row.GageRevisionId, out var uuid) ? uuid : (Guid?)null);
        var assignmentsByGage = assignments.ToLookup(row => gageRevisionToUuid.TryGetValue(row.GageRevisionId, out var uuid) ? uuid : (Guid?)null);
        // If a revision has several current detail rows, the one with the greatest ordinal
        // RevisionId supplies the grace period.
        var gracePeriodByDetailRevision = SnapshotCurrent.Rows(snapshot.GageDetails)
            .GroupBy(detail => detail.GageRevisionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.OrderBy(detail => detail.RevisionId, StringComparer.Ordinal).Last().GracePeriodDays, StringComparer.Ordinal);

        var rows = new List<DueClassificationRow>(gages.Count);
        foreach (var gage in gages.OrderBy(item => item.GageUuid))
        {
            // Takes the latest status in effect on asOf: future-dated events are skipped and
            // same-day ties go to the greatest RevisionId. An unknown definition id leaves status
            // null.
            var effectiveStatus = statusEventsByGage[gage.RevisionId]
                .Where(status => status.EffectiveOn <= asOf)
                .OrderByDescending(status => status.EffectiveOn)
                .ThenByDescending(status => status.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            var status = effectiveStatus is not null && statusDefinitions.TryGetValue(effectiveStatus.StatusDefinitionRevisionId, out var definition)
                ? definition
                : null;
            // SingleOrDefault throws if a gage has more than one current schedule; the ordering
            // does not prevent that.
            var schedule = schedulesByGage[gage.GageUuid]
                .OrderBy(candidate => candidate.RevisionId, StringComparer.Ordinal)
                .SingleOrDefault();
            var posted = postedDatesByGage[gage.GageUuid]
                .OrderByDescending(posted => posted.PostedOn)
                .ThenByDescending(posted => posted.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            var calibrationRows = calibrationsByGage[gage.GageUuid];
            // Verification checks never set the due date; the newest completed calibration wins by
            // performed date, then record time, then revision id.
            var completed = calibrationRows
                .Where(calibration => calibration.State == CalibrationState.Completed && !VerificationChecks.IsCheck(calibration.WorkType))
                .OrderByDescending(calibration => calibration.PerformedOn)
                .ThenByDescending(calibration => calibration.RecordedAtUtc)
                .ThenByDescending(calibration => calibration.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            // A posted due date overrides the one recorded at completion; an after-pass pause
            // clears both, which leads to NeverCalibrated unless an earlier rule such as Paused
            // matches.
            var dueDate = posted?.LocalDueDate ?? completed?.DueDateAtCompletion;
            if (schedule?.PauseKind == "after-pass")
            {
                dueDate = null;
            }

            // The window is inclusive at both ends, and a null EffectiveThrough means open-ended.
            var assignment = assignmentsByGage[gage.GageUuid]
                .Where(candidate => candidate.EffectiveOn <= asOf && (candidate.EffectiveThrough is null || candidate.EffectiveThrough.Value >= asOf))
                .OrderByDescending(candidate => candidate.EffectiveOn)
                .ThenByDescending(candidate => candidate.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
            // Counts in-progress rows of any work type, checks included.
            var inProgress = calibrationRows.Any(calibration => calibration.State == CalibrationState.InProgress);
            var gracePeriodDays = gracePeriodByDetailRevision.GetValueOrDefault(gage.RevisionId);
            var bucket = ClassifyBucket(gage, status, schedule, dueDate, inProgress, asOf, gracePeriodHorizon, gracePeriodDays);
            var photo = includePhotos ? GagePhotoProjector.Project(snapshot, gage.GageUuid).Primary : null;
            rows.Add(new DueClassificationRow(
                GageUuid: gage.GageUuid,
                HumanGageId: gage.HumanGageId,
                Description: gage.Description,
                Bucket: bucket,
                DueDate: dueDate,
                AssignmentDisplay: AssignmentDisplay(assignment, peopleNames, organizationNames, placeNames),
                StatusName: status?.Name,
                IsInDueList: IsInDueList(bucket, includePastDueInList),
                HasOpenDraftCalibration: inProgress,
                PrimaryPhoto: photo,
                GracePeriodDays: gracePeriodDays));
        }

        return rows;
    }

    /// <summary>
    /// Rules run in order and the first match wins: retirement outranks an in-progress calibration,
    /// which outranks a status that leaves the due list, then pause, then the schedule's meaning.
    /// With horizon 7, a due date 5 days after asOf gives DueSoon and 8 days gives Future; with
    /// horizon 0 both are Future.
    /// </summary>
    private static DueBucket ClassifyBucket(GageRevision gage, StatusDefinitionRevision? status, ScheduleRevision? schedule, DateOnly? dueDate, bool hasInProgressCalibration, DateOnly asOf, int horizonDays, int? gracePeriodDays)
    {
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
            return DueBucket.Excluded;
        }

        if (schedule?.PausedOn is not null)
        {
            return DueBucket.Paused;
        }

        if (schedule is null || schedule.Meaning == ScheduleMeaning.NotScheduled)
        {
            return DueBucket.NoSchedule;
        }

        if (schedule.Meaning == ScheduleMeaning.NotApplicable)
        {
            return DueBucket.NotApplicable;
        }

        if (schedule.Meaning == ScheduleMeaning.InitialPending || dueDate is null)
        {
            return DueBucket.NeverCalibrated;
        }

        // A due date before asOf is Overdue while inside the gage's grace period and
        // OverdueBeyondGrace after it (at once with no grace period), as DueTimingText.OverdueOrGrace
        // words it; one equal to asOf is DueToday, never DueSoon.
        if (dueDate.Value < asOf)
        {
            var daysPastDue = asOf.DayNumber - dueDate.Value.DayNumber;
            return gracePeriodDays is > 0 && daysPastDue <= gracePeriodDays.Value ? DueBucket.Overdue : DueBucket.OverdueBeyondGrace;
        }

        if (dueDate.Value == asOf)
        {
            return DueBucket.DueToday;
        }

        if (horizonDays > 0 && dueDate.Value <= asOf.AddDays(horizonDays))
        {
            return DueBucket.DueSoon;
        }

        return DueBucket.Future;
    }

    /// <summary>
    /// DueToday and DueSoon always join the list; Overdue joins only when the shop includes
    /// past-due items, and every other bucket stays off.
    /// </summary>
    private static bool IsInDueList(DueBucket bucket, bool includePastDue) => bucket switch
    {
        DueBucket.Overdue or DueBucket.OverdueBeyondGrace => includePastDue,
        DueBucket.DueToday or DueBucket.DueSoon => true,
        _ => false
    };

    /// <summary>
    /// Joins names in person, organization, place order as "A / B". Ids that don't resolve are
    /// skipped, identical names appear once, and null comes back when nothing resolves.
    /// </summary>
    private static string? AssignmentDisplay(AssignmentEvent? assignment, IReadOnlyDictionary<string, PersonRevision> people, IReadOnlyDictionary<string, OrganizationRevision> organizations, IReadOnlyDictionary<string, PlaceRevision> places)
    {
        if (assignment is null)
        {
            return null;
        }

        var parts = new List<string>(3);
        if (assignment.AssigneePersonRevisionId is not null && people.TryGetValue(assignment.AssigneePersonRevisionId, out var person))
        {
            parts.Add(person.DisplayName);
        }

        if (assignment.AssigneeOrganizationRevisionId is not null && organizations.TryGetValue(assignment.AssigneeOrganizationRevisionId, out var organization))
        {
            parts.Add(organization.DisplayName);
        }

        if (assignment.AssigneePlaceRevisionId is not null && places.TryGetValue(assignment.AssigneePlaceRevisionId, out var place))
        {
            parts.Add(place.DisplayName);
        }

        return parts.Count == 0 ? null : string.Join(" / ", parts.Distinct(StringComparer.Ordinal));
    }
}
