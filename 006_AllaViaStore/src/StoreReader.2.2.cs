using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Validates a work-date correction and builds its review in one of four modes: historical (a
    /// later completed record exists), latest-fail, fixed-due or interval. Each refusal throws
    /// InvalidStoreCommandException with a message for the user.
    /// </summary>
    internal static DateCorrectionContext ReadDateCorrectionContext(SqliteConnection connection, CalibrationDateProposal input)
    {
        // The request needs a RequestId, a chosen date and a non-blank reason of at most 5,000
        // characters. A whitespace-only reason is refused.
        if (input.RequestId == Guid.Empty
            || input.PerformedOn == default
            || string.IsNullOrWhiteSpace(input.Reason)
            || input.Reason.Length > 5_000)
        {
            throw new InvalidStoreCommandException("Choose the corrected date and explain the correction.");
        }

        var calibrations = ReadRows<CalibrationRevision>(connection, currentOnly: true);
        var cal = calibrations.SingleOrDefault(x => x.RevisionId == input.CalibrationRevisionId);
        // Only current revisions count. The calibration must be completed with a Pass or Fail
        // outcome and must not be a verification check.
        if (cal is null || cal.State != CalibrationState.Completed || cal.Outcome is not ("Pass" or "Fail") || VerificationChecks.IsCheck(cal.WorkType))
            throw new InvalidStoreCommandException("Choose a current, completed Pass or Fail calibration. Results, verification checks and inactive versions are not changed here.");
        if (cal.PerformedOn == default)
            throw new InvalidStoreCommandException("This calibration has no recorded work date. Its order needs review before correcting the date.");
        if (cal.PerformedOn == input.PerformedOn)
            throw new InvalidStoreCommandException("Choose a different calibration date. Nothing has changed.");
        var gages = ReadRows<GageRevision>(connection);
        var originalGage = gages.Single(x => x.RevisionId == cal.GageRevisionId);
        // The calibration may point at an older gage revision, so the gage is looked up by
        // GageUuid at its current revision. A mismatch with the revision the caller reviewed means
        // the gage changed since.
        var gage = Current(gages).Single(x => x.GageUuid == originalGage.GageUuid);
        if (gage.RevisionId != input.GageRevisionId)
            throw new InvalidStoreCommandException("The gage changed. Reopen the calibration and review the dates again.");
        // Exactly one current shop row is expected, and Single throws otherwise. `today` is the
        // shop's local date and is used for every future-date check.
        var shop = ReadRows<ShopRevision>(connection, currentOnly: true).Single();
        var today = ShopClock.Today(shop.TimeZoneId);
        var status = ReadRows<StatusEvent>(connection, currentOnly: true).SingleOrDefault(x => x.GageRevisionId == gage.RevisionId);
        var statusDefinition = status is null ? null : ReadRows<StatusDefinitionRevision>(connection).Single(x => x.RevisionId == status.StatusDefinitionRevisionId);
        if (GageRetirement.IsRetired(gage, statusDefinition, today))
            throw new InvalidStoreCommandException("This gage is retired. This action cannot change archived due dates; an archive correction needs separate review.");
        if (input.PerformedOn > today)
            throw new InvalidStoreCommandException("The corrected calibration date cannot be after today in the shop's time zone. No dates were changed.");
        // Every revision id of this gage is collected, so calibrations recorded against earlier
        // gage revisions still count in the ordering checks.
        var ids = gages.Where(x => x.GageUuid == gage.GageUuid).Select(x => x.RevisionId).ToHashSet();
        var latest = calibrations.Where(x => ids.Contains(x.GageRevisionId)).ToArray();
        // Ordinal sorting works on the "O" text because the format is fixed-width with the largest
        // field first. This keeps laterCompletedCalibrations in a stable order inside the
        // fingerprint.
        var ordered = latest.Where(x => x.State == CalibrationState.Completed)
            .OrderBy(x => x.PerformedOn.ToString("O"), StringComparer.Ordinal).ToArray();
        // Every completed record, this one included, must have a work date that is set and not
        // after today. Every other record must also sit on the same side of the old date as of the
        // new one, and must not share the new date, so the correction never reorders or ties
        // history. Suppose other records fall on day 10 and day 60 and this one on day 40. Moving
        // it to day 50 passes, but day 60 ties and day 70 crosses, so both are refused.
        if (ordered.Any(x => x.PerformedOn == default || x.PerformedOn > today ||
                             x.RevisionId != cal.RevisionId &&
                             (x.PerformedOn == input.PerformedOn || (x.PerformedOn < cal.PerformedOn) != (x.PerformedOn < input.PerformedOn))))
            throw new InvalidStoreCommandException("The correction would cross or tie another completed record, or a completed date is missing or in the future. Review the recorded work dates; nothing was changed.");
        var laterUnknown = ordered
            .Where(x => x.PerformedOn > input.PerformedOn && x.RevisionId != cal.RevisionId)
            .ToArray();
        if (laterUnknown.Any(x => x.Outcome is not ("Pass" or "Fail")))
            throw new InvalidStoreCommandException("A later completed calibration has an unknown result. Review that record before correcting this date.");
        // If any completed record falls after the corrected date, this is a historical correction.
        // The posted due stays as recorded and only the work date moves.
        var after = laterUnknown.Length != 0;
        var rawPolicy = ReadRows<AccessPolicyRevision>(connection, currentOnly: true).SingleOrDefault();
        // A missing policy row counts as open. Any mode other than the three known ones locks the
        // correction.
        if (rawPolicy is not null && rawPolicy.Mode is not ("open" or "approvals" or "accounts"))
            throw new InvalidStoreCommandException("Unknown access policy; correction is locked.");
        // Accounts are required under "approvals" and "accounts".
        bool accounts = rawPolicy is not null && rawPolicy.Mode != "open";
        var calFile = ReadRecordFiles(connection, "calibration", cal.RevisionId);
        // The calibration counts as restricted only when the status is "Restricted use" and the
        // gage's approval request names this calibration. Single throws if the referenced approval
        // request row is absent.
        var restricted = statusDefinition?.Name == "Restricted use" && gage.RestrictedUseApprovalRevisionId is not null &&
                         ReadRows<ManagerApprovalRequest>(connection).Single(x => x.RevisionId == gage.RestrictedUseApprovalRevisionId).CalibrationRevisionId == cal.RevisionId;
        if (after)
        {
            if (restricted)
                throw new InvalidStoreCommandException("This historical calibration supports the gage's current restricted-use approval. Review that approval before correcting its source; no dates or availability were changed.");
            var historicalDue = ReadGageRecord(connection, gage.GageUuid).Current.NextDueDate;
            // Both the original and recorded due come from the gage record's current due, so the
            // review shows no due change. Every field here feeds the fingerprint. Any edit to the
            // calibration file changes calibrationVersion, and adding, renaming or reordering
            // properties changes the serialized text.
            var subject = JsonSerializer.Serialize(new
            {
                proposal = input, calibrationPerformedOn = cal.PerformedOn,
                originalDueDate = historicalDue, recordedDueDate = historicalDue,
                descendantDueDate = cal.DueDateAtCompletion, outcome = cal.Outcome, scheduleRevisionId = cal.ScheduleRevisionId,
                scheduleMeaning = cal.ScheduleMeaningAtCompletion, dueInputs = cal.DueInputsSnapshot,
                laterCompletedCalibrations = ordered.Select(x => new { id = x.EntityId, revisionId = x.RevisionId, performed = x.PerformedOn, outcome = x.Outcome, state = x.State }),
                policy = statusDefinition?.Name, approvalRevisionId = rawPolicy?.RevisionId,
                restrictedUseApprovalRequest = accounts, calibrationVersion = calFile.Version,
                laterResultUnknown = true, mode = "historical", dueDateChanged = false,
                change = "corrected_historical_date_preserving_posted_due"
            });
            var review = new CalibrationDateReview(input, gage.HumanGageId, cal.PerformedOn, historicalDue, historicalDue, null, null,
                statusDefinition?.Name, accounts, AccessPasswords.Subject(subject), subject, true, cal.DueDateAtCompletion, "historical", false);
            return new(review, cal, gage, null, status);
        }
        // This block only applies when the corrected calibration is the latest completed one,
        // because historical corrections returned above.
        if (latest.Any(x => x.State == CalibrationState.InProgress))
            throw new InvalidStoreCommandException("Complete the calibration in progress before correcting the latest full calibration date. Nothing was changed.");
        var schedule = ReadRows<ScheduleRevision>(connection, currentOnly: true).SingleOrDefault(x => x.GageRevisionId == gage.RevisionId);
        // A failed latest calibration keeps the current due. Status, schedule, determination and
        // posted due are captured so that a change to any of them changes the fingerprint.
        if (cal.Outcome == "Fail")
        {
            var record = ReadGageRecord(connection, gage.GageUuid).Current;
            var due = record.NextDueDate;
            var determination = ReadRows<IntervalDeterminationRevision>(connection, currentOnly: true).SingleOrDefault(x => ids.Contains(x.GageRevisionId));
            var postedDue = ReadRows<PostedDueDate>(connection, currentOnly: true).SingleOrDefault(x => ids.Contains(x.GageRevisionId))!;
            // When this calibration backs the restricted-use approval, today's date is returned as
            // the day an availability decision is entered.
            DateOnly? availabilityCheck = restricted ? today : null;
            var subject = JsonSerializer.Serialize(new
            {
                proposal = input, calibrationPerformedOn = cal.PerformedOn, originalDueDate = due, recordedDueDate = due,
                descendantDueDate = cal.DueDateAtCompletion, lastCalibrationDate = record.LastCalibrationDate,
                correctedLastCalibrationDate = input.PerformedOn, outcome = cal.Outcome, scheduleRevisionId = cal.ScheduleRevisionId,
                scheduleMeaning = cal.ScheduleMeaningAtCompletion, dueInputs = cal.DueInputsSnapshot,
                laterCompletedCalibrations = ordered.Select(x => new { id = x.EntityId, revisionId = x.RevisionId, performed = x.PerformedOn, outcome = x.Outcome, state = x.State }),
                policy = statusDefinition?.Name, status, schedule, determination, posted = postedDue,
                restrictedUseApprovalRevisionId = gage.RestrictedUseApprovalRevisionId,
                approvalRevisionId = rawPolicy?.RevisionId, restrictedUseApprovalRequest = accounts,
                calibrationVersion = calFile.Version,
                gageCalibrationVersion = ReadRecordFiles(connection, "gage", gage.GageUuid.ToString("D")).Version,
                availabilityDecisionEnteredToday = availabilityCheck,
                dueDateChanged = false, mode = "latest-fail", supportsRestrictedUseApproval = restricted,
                change = "corrected_failed_work_date_preserving_due"
            });
            var review = new CalibrationDateReview(input, gage.HumanGageId, cal.PerformedOn, due, due, null, null,
                statusDefinition?.Name, accounts, AccessPasswords.Subject(subject), subject, false, cal.DueDateAtCompletion, "latest-fail", restricted);
            return new(review, cal, gage, schedule, status, availabilityCheck);
        }
        // This is the fixed-due case. The schedule has no interval, pause, resumption, calendar
        // anchor or legacy rules, and it is either unscheduled or manual with its own due date.
        // The due is kept, and only its agreement with the gage record is checked. A null schedule
        // does not match here.
        if (schedule is { IntervalValue: null, IntervalUnit: null, PauseKind: null, PausedOn: null, ResumedAfterPassOn: null, CalendarAnchorDate: null } &&
            !ScheduleDates.HasLegacyRules(schedule) &&
            schedule.PauseAfterPass != true &&
            (schedule.Meaning == ScheduleMeaning.NoSchedule || schedule.Meaning == ScheduleMeaning.Manual && schedule.ManualDueDate is not null))
        {
            var record = ReadGageRecord(connection, gage.GageUuid).Current;
            // An unscheduled gage must have no manual due, posted due or interval determination
            // left. Any one of them means the schedule and due records disagree.
            if (schedule.Meaning == ScheduleMeaning.NoSchedule && (schedule.ManualDueDate is not null ||
                ReadRows<PostedDueDate>(connection, currentOnly: true).Any(x => ids.Contains(x.GageRevisionId)) ||
                ReadRows<IntervalDeterminationRevision>(connection, currentOnly: true).Any(x => ids.Contains(x.GageRevisionId))))
                throw new InvalidStoreCommandException("This unscheduled gage still has a current due-date record. Review the schedule before correcting this date; nothing was changed.");
            // For a manual schedule, the gage record's next due must equal the schedule's manual
            // due.
            if (schedule.Meaning == ScheduleMeaning.Manual && record.NextDueDate != schedule.ManualDueDate)
                throw new InvalidStoreCommandException("The recorded manual due dates disagree. Review the schedule before correcting this date; nothing was changed.");
            // If the manual due is day 100, corrected dates up to day 100 pass and day 101 is
            // refused.
            if (record.NextDueDate is { } manualDue && input.PerformedOn > manualDue)
                throw new InvalidStoreCommandException("The corrected calibration date would be after the manual due date. Review that due date separately; nothing was changed.");
            var subject = JsonSerializer.Serialize(new
            {
                proposal = input, calibrationPerformedOn = cal.PerformedOn, originalDueDate = record.NextDueDate,
                recordedDueDate = record.NextDueDate, descendantDueDate = cal.DueDateAtCompletion, lastCalibrationDate = record.LastCalibrationDate,
                correctedLastCalibrationDate = input.PerformedOn, scheduleRevisionId = cal.ScheduleRevisionId,
                scheduleMeaning = cal.ScheduleMeaningAtCompletion, dueInputs = cal.DueInputsSnapshot,
                schedule, policy = statusDefinition?.Name, status,
                laterCompletedCalibrations = ordered.Select(x => new { id = x.EntityId, revisionId = x.RevisionId, performed = x.PerformedOn, outcome = x.Outcome, state = x.State }),
                approvalRevisionId = rawPolicy?.RevisionId, restrictedUseApprovalRequest = accounts,
                calibrationVersion = calFile.Version,
                gageCalibrationVersion = ReadRecordFiles(connection, "gage", gage.GageUuid.ToString("D")).Version,
                dueDateChanged = false, mode = "fixed-due", supportsRestrictedUseApproval = false,
                change = "corrected_work_date_preserving_fixed_due"
            });
            var review = new CalibrationDateReview(input, gage.HumanGageId, cal.PerformedOn, record.NextDueDate, record.NextDueDate, null, null,
                statusDefinition?.Name, accounts, AccessPasswords.Subject(subject), subject, false, cal.DueDateAtCompletion, "fixed-due", false);
            return new(review, cal, gage, schedule, status);
        }
        // Anything reaching here must be a manual-meaning schedule with a positive interval and no
        // storage pause. A null PauseKind matches `not "storage"`, and a null schedule fails the
        // pattern and is refused.
        if (schedule is not { Meaning: ScheduleMeaning.Manual, IntervalValue: > 0, PauseKind: not "storage" } ||
            ScheduleDates.HasLegacyRules(schedule))
            throw new InvalidStoreCommandException("The saved schedule has settings this date correction cannot handle. Review the schedule first; nothing was changed.");
        if (schedule.ManualDueDate is not null)
            throw new InvalidStoreCommandException("This schedule has both an interval and an explicit manual due date. Review which schedule applies before correcting this date; nothing was changed.");
        if (schedule.PauseKind == "after-pass" && schedule.ResumedAfterPassOn is not null)
            throw new InvalidStoreCommandException("The schedule shows both a pause after calibration and a resumption date. Review the schedule before correcting this date; nothing was changed.");
        ScheduleDates.Validate(schedule);
        var posted = ReadRows<PostedDueDate>(connection, currentOnly: true).SingleOrDefault(x => ids.Contains(x.GageRevisionId));
        // During a pause after a pass the due stays. The corrected date may not be after the pause
        // start, and the pause start may not be after today.
        if (schedule.PauseKind == "after-pass")
        {
            if (schedule.PausedOn > today || input.PerformedOn > schedule.PausedOn)
                throw new InvalidStoreCommandException("The corrected calibration date cannot be after its recorded pause began, and the pause date cannot be in the future. Review the recorded dates first; nothing was changed.");
            var record = ReadGageRecord(connection, gage.GageUuid).Current;
            var posted2 = ReadRows<IntervalDeterminationRevision>(connection, currentOnly: true).SingleOrDefault(x => ids.Contains(x.GageRevisionId));
            var subject = JsonSerializer.Serialize(new
            {
                proposal = input, calibrationPerformedOn = cal.PerformedOn, originalDueDate = record.NextDueDate,
                recordedDueDate = record.NextDueDate, descendantDueDate = cal.DueDateAtCompletion, lastCalibrationDate = record.LastCalibrationDate,
                correctedLastCalibrationDate = input.PerformedOn, scheduleRevisionId = cal.ScheduleRevisionId,
                scheduleMeaning = cal.ScheduleMeaningAtCompletion, dueInputs = cal.DueInputsSnapshot,
                schedule, posted, determination = posted2, policy = statusDefinition?.Name, status,
                laterCompletedCalibrations = ordered.Select(x => new { id = x.EntityId, revisionId = x.RevisionId, performed = x.PerformedOn, outcome = x.Outcome, state = x.State }),
                approvalRevisionId = rawPolicy?.RevisionId, restrictedUseApprovalRequest = accounts,
                calibrationVersion = calFile.Version,
                gageCalibrationVersion = ReadRecordFiles(connection, "gage", gage.GageUuid.ToString("D")).Version,
                dueDateChanged = false, mode = "fixed-due", supportsRestrictedUseApproval = false,
                change = "corrected_work_date_preserving_after_pass_pause"
            });
            var review = new CalibrationDateReview(input, gage.HumanGageId, cal.PerformedOn, record.NextDueDate, record.NextDueDate,
                null, null, statusDefinition?.Name, accounts, AccessPasswords.Subject(subject), subject, false, cal.DueDateAtCompletion,
                "fixed-due", false);
            return new(review, cal, gage, schedule, status);
        }
        // A posted due derived from a resumed pause, with no resumption date on the schedule,
        // cannot be recalculated here without dropping the pause credit.
        if (posted?.Provenance == "schedule_resume" && schedule.ResumedAfterPassOn is null)
            throw new InvalidStoreCommandException("This due date includes a resumed storage pause. Correcting its work date needs a separate reviewed due-date adjustment; it cannot silently discard the pause credit.");
        // In the resumption case the due stays only if the posted row came from the resumption,
        // matches the gage record's due, and the resumption is not after today. The corrected date
        // may not be after the resumption.
        if (schedule.ResumedAfterPassOn is { } resumedOn)
        {
            if (input.PerformedOn > resumedOn)
                throw new InvalidStoreCommandException("The corrected calibration date cannot be after this gage was resumed for use. Review the recorded dates first.");
            var record = ReadGageRecord(connection, gage.GageUuid).Current;
            var posted2 = ReadRows<IntervalDeterminationRevision>(connection, currentOnly: true).SingleOrDefault(x => ids.Contains(x.GageRevisionId));
            if (posted is not { Provenance: "schedule_resume" } || record.NextDueDate != posted.LocalDueDate || resumedOn > today)
                throw new InvalidStoreCommandException("The recorded resumption and current due dates disagree. Review the schedule before correcting this date; nothing was changed.");
            var subject = JsonSerializer.Serialize(new
            {
                proposal = input, calibrationPerformedOn = cal.PerformedOn, originalDueDate = record.NextDueDate,
                recordedDueDate = record.NextDueDate, descendantDueDate = cal.DueDateAtCompletion, lastCalibrationDate = record.LastCalibrationDate,
                correctedLastCalibrationDate = input.PerformedOn, scheduleRevisionId = cal.ScheduleRevisionId,
                scheduleMeaning = cal.ScheduleMeaningAtCompletion, dueInputs = cal.DueInputsSnapshot,
                schedule, posted, determination = posted2, policy = statusDefinition?.Name, status,
                laterCompletedCalibrations = ordered.Select(x => new { id = x.EntityId, revisionId = x.RevisionId, performed = x.PerformedOn, outcome = x.Outcome, state = x.State }),
                approvalRevisionId = rawPolicy?.RevisionId, restrictedUseApprovalRequest = accounts,
                calibrationVersion = calFile.Version,
                gageCalibrationVersion = ReadRecordFiles(connection, "gage", gage.GageUuid.ToString("D")).Version,
                dueDateChanged = false, mode = "fixed-due", supportsRestrictedUseApproval = false,
                change = "corrected_work_date_preserving_resumption"
            });
            var review = new CalibrationDateReview(input, gage.HumanGageId, cal.PerformedOn, record.NextDueDate, record.NextDueDate,
                null, null, statusDefinition?.Name, accounts, AccessPasswords.Subject(subject), subject, false, cal.DueDateAtCompletion,
                "fixed-due", false);
            return new(review, cal, gage, schedule, status);
        }
        var calendars = ReadRows<SkipCalendarRevision>(connection).ToDictionary(x => x.RevisionId);
        var dates = ReadRows<SkipCalendarDate>(connection);
        schedule = CurrentCalculationCalendar(schedule, calendars);
        // The original due is taken from the current interval determination, then the posted due,
        // then the manual due, then the due stored at completion. The corrected due is
        // recalculated from the corrected work date, so the review shows both.
        var originalDue = ReadRows<IntervalDeterminationRevision>(connection, currentOnly: true).SingleOrDefault(x => ids.Contains(x.GageRevisionId))?.NextDueDate
                          ?? posted?.LocalDueDate
                          ?? schedule.ManualDueDate
                          ?? cal.DueDateAtCompletion;
        var correctedDue = StoreWriter.CalculateIntervalDue(input.PerformedOn, schedule, calendars, dates);
        var file = ReadRecordFiles(connection, "gage", gage.GageUuid.ToString("D"));
        // The historical case returned earlier, so `after` is false here. Skip dates are sorted
        // ordinally so the serialized subject does not depend on row order.
        var subject2 = JsonSerializer.Serialize(new
        {
            proposal = input, calibrationPerformedOn = cal.PerformedOn, originalDueDate = originalDue,
            recordedDueDate = cal.DueDateAtCompletion, descendantDueDate = cal.DueDateAtCompletion, correctedDueDate = correctedDue,
            schedule, policy = statusDefinition?.Name, laterResultUnknown = after,
            laterCompletedCalibrations = laterUnknown.Select(x => x.EntityId),
            provenance = "interval", restrictedUseApprovalRequest = false, status = status,
            approvalRevisionId = rawPolicy?.RevisionId, accountsRequired = accounts,
            calibrationVersion = calFile.Version, gageCalibrationVersion = file.Version,
            skipCalendar = schedule.SkipCalendarRevisionId is null ? null : calendars.GetValueOrDefault(schedule.SkipCalendarRevisionId),
            skipDates = dates.Where(x => x.SkipCalendarRevisionId == schedule.SkipCalendarRevisionId).OrderBy(x => x.LocalDate).ToArray(),
            change = "corrected_date_current_interval_and_skip_calendar"
        });
        var review2 = new CalibrationDateReview(input, gage.HumanGageId, cal.PerformedOn, originalDue, correctedDue,
            schedule.IntervalValue!.Value, schedule.IntervalUnit, statusDefinition?.Name, accounts,
            AccessPasswords.Subject(subject2), subject2, false, cal.DueDateAtCompletion, "interval", false);
        return new(review2, cal, gage, schedule, status);
    }
}
