/*
 * Validates a proposed correction to the work date of one completed Pass or Fail calibration and
 * builds the review the caller shows before any write. ReadDateCorrectionContext rejects bad
 * input, stale gage revisions, retired gages, future dates and corrections that would reorder
 * completed work. It then takes exactly one of five paths: historical (later work exists),
 * latest-fail, fixed or unscheduled due, after-pass pause or resumption, and interval
 * recalculation. Each path serializes the facts it checked to JSON and passes that JSON to
 * AccessPasswords.Subject. Each returns a DateCorrectionContext carrying that review, the
 * calibration, the current gage revision, the schedule, the status and an optional hold date.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Every failed check throws InvalidStoreCommandException before anything is returned, so no
    /// partial review ever escapes. The order of checks matters: the generic checks run first, and
    /// then the first path whose conditions match returns its review.
    /// </summary>
    internal static DateCorrectionContext ReadDateCorrectionContext(
        SqliteConnection connection,
        CalibrationDateProposal input)
    {
        // The request id, work date and reason are mandatory. A reason longer than 5000 characters
        // is rejected with the same message as a missing one.
        if (input.RequestId == Guid.Empty ||
            input.PerformedOn == default ||
            string.IsNullOrWhiteSpace(input.Reason) ||
            input.Reason.Length > 5000)
        {
            throw new InvalidStoreCommandException(
                "Choose the corrected date and explain the correction.");
        }

        var calibrationRows = ReadRows<CalibrationRevision>(connection, true);
        // SingleOrDefault yields null when no matching row was read, and that null is rejected
        // below. It throws if two rows share the logical id.
        CalibrationRevision? calibration = calibrationRows.SingleOrDefault(
            row => row.LogicalId == input.CalibrationLogicalId);
        // Only completed calibrations whose outcome is exactly "Pass" or "Fail" qualify, and only
        // when VerificationChecks does not classify the work type as a check.
        if (calibration is null ||
            calibration.DeletedAt is not null ||
            calibration.State != CalibrationState.Completed ||
            calibration.Outcome is not ("Pass" or "Fail") ||
            VerificationChecks.IsCheck(calibration.WorkType))
        {
            throw new InvalidStoreCommandException(
                "Choose a current, completed Pass or Fail calibration. " +
                "Results, verification checks and inactive versions are not changed here.");
        }
        // A calibration without a recorded work date cannot be placed among the other work, so it
        // cannot be moved.
        if (calibration.PerformedOn == default)
            throw new InvalidStoreCommandException(
                "This calibration has no recorded work date. Its order needs review before correcting the date.");
        // A proposal equal to the stored date is refused, so every accepted request changes
        // something.
        if (calibration.PerformedOn == input.PerformedOn)
            throw new InvalidStoreCommandException(
                "Choose a different calibration date. Nothing has changed.");

        var gageRows = ReadRows<GageRevision>(connection, false);
        GageRevision originalGage = gageRows.Single(
            row => row.LogicalId == calibration.GageLogicalId);
        // The gage revision picked out by Current is the one compared with the caller's
        // GageRevisionId. Single throws if the calibration's gage has no such revision.
        GageRevision gage = Current(gageRows).Single(
            row => row.LogicalId == calibration.GageLogicalId);
        // This guards against edits made after the caller opened the review. If the gage moved on,
        // the caller must reload and review again.
        if (gage.RevisionId != input.GageRevisionId)
        {
            throw new InvalidStoreCommandException(
                "The gage changed. Reopen the calibration and review the dates again.");
        }

        ShopRevision shop = ReadRows<ShopRevision>(connection, true).Single();
        // "Today" is the shop's local date from its time-zone id, not the server's date. The
        // future-date checks below all use it.
        DateOnly today = ShopClock.Today(shop.TimeZoneId);
        // The gage may have no status event. In that case statusDefinition stays null, and the
        // restricted-use logic below reads as not restricted.
        StatusEvent? status = ReadRows<StatusEvent>(connection, true).SingleOrDefault(
            row => row.GageLogicalId == gage.LogicalId);
        StatusDefinitionRevision? statusDefinition = status is null
            ? null
            : ReadRows<StatusDefinitionRevision>(connection, false).Single(
                row => row.LogicalId == status.StatusDefinitionLogicalId);
        if (GageRetirement.IsRetired(gage, statusDefinition, today))
        {
            throw new InvalidStoreCommandException(
                "This gage is retired. This action cannot change archived due dates; " +
                "an archive correction needs separate review.");
        }
        // A date equal to today is allowed; only dates after it are refused.
        if (input.PerformedOn > today)
        {
            throw new InvalidStoreCommandException(
                "The corrected calibration date cannot be after today in the shop's time zone. " +
                "No dates were changed.");
        }
        // Collects every logical id whose row carries the same GageUuid, so calibrations attached
        // to any of those ids are included below.
        HashSet<string> gageIds = gageRows.Where(row => row.GageUuid == gage.GageUuid)
            .Select(row => row.LogicalId)
            .ToHashSet(StringComparer.Ordinal);

        // Deleted calibrations are left out. Completed, in-progress and other states remain,
        // because the in-progress check later needs them.
        CalibrationRevision[] gageCalibrations = calibrationRows
            .Where(row => row.DeletedAt is null && gageIds.Contains(row.GageLogicalId))
            .ToArray();
        // Ordinal ordering by RecordedAt gives the order the work was recorded in. It also fixes
        // the order of completedWork in every JSON review, so the same data always yields the same
        // text.
        CalibrationRevision[] completed = gageCalibrations
            .Where(row => row.State == CalibrationState.Completed)
            .OrderBy(row => row.RecordedAt, StringComparer.Ordinal)
            .ToArray();
        // Other completed work must have a past or present date that differs from the proposal,
        // and it must keep its order against this calibration. cmp compares recording order. Take
        // work recorded after this calibration but dated before the proposal, with cmp > 0: after
        // the correction it would look older than an earlier-recorded entry, so it is rejected.
        // The same holds in the mirror case. For example, suppose a record was entered earlier and
        // dated five days before the original. Moving this calibration six days back crosses it,
        // and the request fails.
        if (completed.Any(row => row.LogicalId != calibration.LogicalId &&
            (row.PerformedOn == default ||
             row.PerformedOn > today ||
             row.PerformedOn == input.PerformedOn ||
             (StringComparer.Ordinal.Compare(row.RecordedAt, calibration.RecordedAt)
                  is var cmp &&
              ((row.PerformedOn < input.PerformedOn && cmp > 0) ||
               (row.PerformedOn > input.PerformedOn && cmp < 0))))))
        {
            throw new InvalidStoreCommandException(
                "The correction would cross or tie another completed record, " +
                "or a completed date is missing or in the future. Review the recorded work dates; " +
                "nothing was changed.");
        }
        // Keeps the completed work dated after the calibration's original date, not the proposed
        // one, leaving out the calibration itself. Because of the crossing check above, the same
        // set also lies after the proposed date.
        CalibrationRevision[] later = completed
            .Where(row => StringComparer.Ordinal.Compare(
                row.PerformedOn,
                calibration.PerformedOn) > 0)
            .Where(row => row.LogicalId != calibration.LogicalId)
            .ToArray();
        // Later records are summarized in the historical review by outcome. An outcome other than
        // Pass or Fail stops the correction rather than being carried into that review.
        if (later.Any(row => row.Outcome is not ("Pass" or "Fail")))
        {
            throw new InvalidStoreCommandException(
                "A later completed calibration has an unknown result. " +
                "Review that record before correcting this date.");
        }
        bool hasLaterRecords = later.Length != 0;
        // With no policy row, access counts as unprotected. A present row with an unrecognized
        // Mode blocks the correction entirely.
        AccessPolicyRevision? policy = ReadRows<AccessPolicyRevision>(connection, true)
            .SingleOrDefault();
        if (policy is not null && policy.Mode is not ("open" or "approvals" or "accounts"))
            throw new InvalidStoreCommandException("Unknown access policy; correction is locked.");
        // Both "approvals" and "accounts" mark the review as needing a manager. Only "open", or a
        // missing policy, leaves requiresManager false.
        bool protectedAccess = policy is not null && policy.Mode != "open";
        // The calibration's file version goes into every review. A file change after review
        // therefore changes the JSON passed to AccessPasswords.Subject.
        RecordFileView calibrationFiles = ReadRecordFiles(
            connection, "calibration", calibration.RevisionId, false, false);

        string? statusName = statusDefinition?.Name;
        bool restricted = statusName == "Restricted use";
        string? approvalId = null;
        // This is true only when the status name is exactly "Restricted use", the gage points at
        // an approval revision, and that approval's CalibrationRevisionId is this calibration.
        // approvalId is assigned inside the condition. Single throws if the referenced approval
        // row is absent.
        bool calibrationSupportsRestrictedApproval = restricted &&
            (approvalId = gage.RestrictedUseApprovalRevisionId) is not null &&
            ReadRows<ManagerApprovalRequest>(connection, false)
                .Single(row => row.RevisionId == approvalId)
                .CalibrationRevisionId == calibration.RevisionId;

        // Later completed work exists, so this calibration no longer drives the current due date.
        // The correction changes only its historical date and keeps the posted due date as it is.
        if (hasLaterRecords)
        {
            // A historical calibration that still backs the active restricted-use approval cannot
            // be moved here, even though its due date would not change.
            if (calibrationSupportsRestrictedApproval)
            {
                throw new InvalidStoreCommandException(
                    "This historical calibration supports the gage's current restricted-use approval. " +
                    "Review that approval before correcting its source; no dates or availability were changed.");
            }
            // The original due date and the next due date are both taken from the gage record as
            // it stands now. The review therefore shows no change to the due date.
            DateOnly? historicalCurrentDue = ReadGageRecord(
                connection, gage.GageUuid, false, false).Current.NextDueDate;
            string historicalJson = JsonSerializer.Serialize(new
            {
                proposal = input,
                originalDate = calibration.PerformedOn,
                originalDueDate = historicalCurrentDue,
                nextDueDate = historicalCurrentDue,
                recordedDueDate = calibration.DueDateAtCompletion,
                originalOutcome = calibration.Outcome,
                originalScheduleRevisionId = calibration.ScheduleRevisionId,
                originalScheduleMeaning = calibration.ScheduleMeaningAtCompletion,
                originalDueInputsSnapshot = calibration.DueInputsSnapshot,
                completedWork = completed.Select(row => new
                {
                    row.RevisionId,
                    row.LogicalId,
                    row.PerformedOn,
                    row.Outcome,
                    row.State
                }),
                availability = statusName,
                policyRevision = policy?.RevisionId,
                requiresManager = protectedAccess,
                filesVersion = calibrationFiles.Version,
                preservesCurrentState = hasLaterRecords,
                correctionKind = "historical",
                requiresRestrictedUseReview = false,
                dateSource = "corrected_historical_date_preserving_posted_due"
            });
            // This path returns true for the review's historical flag. It passes null for the
            // interval value, interval unit, schedule and hold date, because none are recomputed.
            return new DateCorrectionContext(
                new CalibrationDateReview(
                    input, gage.HumanGageId, calibration.PerformedOn,
                    historicalCurrentDue, historicalCurrentDue, null,
                    null, statusName,
                    protectedAccess, AccessPasswords.Subject(historicalJson), historicalJson,
                    true, calibration.DueDateAtCompletion,
                    "historical", false),
                calibration, gage, null, status, null);
        }
        // Only the latest completed calibration reaches this point. Historical corrections
        // returned above even when work is still in progress.
        if (gageCalibrations.Any(row => row.State == CalibrationState.InProgress))
        {
            throw new InvalidStoreCommandException(
                "Complete the calibration in progress before correcting the latest full calibration date. " +
                "Nothing was changed.");
        }
        ScheduleRevision? schedule = ReadRows<ScheduleRevision>(connection, true)
            .SingleOrDefault(row => row.GageLogicalId == gage.LogicalId);

        // A failed latest calibration does not set the next due date. The review keeps the current
        // due date and moves only the last-calibration date to the proposal.
        if (calibration.Outcome == "Fail")
        {
            GageRecordVersion current = ReadGageRecord(
                connection, gage.GageUuid, false, false).Current;
            DateOnly? failedCurrentDue = current.NextDueDate;
            IntervalDeterminationRevision? interval = ReadRows<IntervalDeterminationRevision>(
                    connection, true)
                .SingleOrDefault(row => row.GageLogicalId == gage.LogicalId);
            PostedDueDate? failedPosted = ReadRows<PostedDueDate>(connection, true)
                .SingleOrDefault(row => row.GageLogicalId == gage.LogicalId);
            // When this calibration backs the restricted-use approval, the shop's today is passed
            // on as the hold date and the review is flagged for restricted-use review. Otherwise
            // both stay empty.
            DateOnly? overrideToday = calibrationSupportsRestrictedApproval ? today : null;
            // This review also records the status, schedule, interval determination, posted due
            // date, approval id and gage file version. A change to any of them makes the JSON, and
            // so the input to AccessPasswords.Subject, differ.
            string failedJson = JsonSerializer.Serialize(new
            {
                proposal = input,
                originalDate = calibration.PerformedOn,
                originalDueDate = failedCurrentDue,
                nextDueDate = failedCurrentDue,
                recordedDueDate = calibration.DueDateAtCompletion,
                originalLastCalibrationDate = current.LastCalibrationDate,
                nextLastCalibrationDate = input.PerformedOn,
                originalOutcome = calibration.Outcome,
                originalScheduleRevisionId = calibration.ScheduleRevisionId,
                originalScheduleMeaning = calibration.ScheduleMeaningAtCompletion,
                originalDueInputsSnapshot = calibration.DueInputsSnapshot,
                completedWork = completed.Select(row => new
                {
                    row.RevisionId,
                    row.LogicalId,
                    row.PerformedOn,
                    row.Outcome,
                    row.State
                }),
                availability = statusName,
                status,
                schedule,
                determination = interval,
                postedDue = failedPosted,
                restrictedUseApprovalRevisionId = gage.RestrictedUseApprovalRevisionId,
                policyRevision = policy?.RevisionId,
                requiresManager = protectedAccess,
                filesVersion = calibrationFiles.Version,
                gageFilesVersion =
                    ReadRecordFiles(connection, "gage", gage.GageUuid.ToString("D"),
                        false, false).Version,
                holdEffectiveOn = overrideToday,
                preservesCurrentState = false,
                correctionKind = "latest-fail",
                requiresRestrictedUseReview = calibrationSupportsRestrictedApproval,
                dateSource = "corrected_failed_work_date_preserving_due"
            });
            return new DateCorrectionContext(
                new CalibrationDateReview(
                    input, gage.HumanGageId, calibration.PerformedOn,
                    failedCurrentDue, failedCurrentDue,
                    null, null,
                    statusName,
                    protectedAccess, AccessPasswords.Subject(failedJson), failedJson, false,
                    calibration.DueDateAtCompletion,
                    "latest-fail",
                    calibrationSupportsRestrictedApproval),
                calibration, gage, schedule, status, overrideToday);
        }

        // This branch matches a schedule with no interval, pause, anchor date or legacy rules that
        // is either NoSchedule or Fixed with only a manual due date. For such a schedule the work
        // date does not determine the due date, so the due date is kept.
        if (schedule is not null &&
            schedule.IntervalValue is null &&
            schedule.IntervalUnit is null &&
            schedule.PauseKind is null &&
            schedule.PausedOn is null &&
            schedule.ResumedAfterPassOn is null &&
            schedule.CalendarAnchorDate is null &&
            !ScheduleDates.HasLegacyRules(schedule) &&
            schedule.PauseAfterPass != true &&
            (schedule.Meaning == ScheduleMeaning.NoSchedule ||
             (schedule is { Meaning: ScheduleMeaning.Fixed, IntervalValue: null } &&
              schedule.ManualDueDate is not null)))
        {
            GageRecordVersion current = ReadGageRecord(
                connection, gage.GageUuid, false, false).Current;
            // A gage marked as unscheduled must have no manual due date, no posted due date and no
            // interval determination. Any leftover due record means the meaning is unclear.
            if (schedule.Meaning == ScheduleMeaning.NoSchedule)
            {
                if (schedule.ManualDueDate is not null ||
                    ReadRows<PostedDueDate>(connection, true)
                        .Any(row => row.GageLogicalId == gage.LogicalId) ||
                    ReadRows<IntervalDeterminationRevision>(connection, true)
                        .Any(row => row.GageLogicalId == gage.LogicalId))
                {
                    throw new InvalidStoreCommandException(
                        "This unscheduled gage still has a current due-date record. " +
                        "Review the schedule before correcting this date; nothing was changed.");
                }
            }
            else if (current.NextDueDate != schedule.ManualDueDate)
            {
                // For a manual due date, the gage record's current due date must match the
                // schedule's manual due date exactly.
                throw new InvalidStoreCommandException(
                    "The recorded manual due dates disagree. " +
                    "Review the schedule before correcting this date; nothing was changed.");
            }
            // The corrected work date may equal an existing due date but not fall after it. With
            // no due date, any past date is accepted.
            if (current.NextDueDate is DateOnly existingDue &&
                existingDue < input.PerformedOn)
            {
                throw new InvalidStoreCommandException(
                    "The corrected calibration date would be after the manual due date. " +
                    "Review that due date separately; nothing was changed.");
            }
            string subjectJson = JsonSerializer.Serialize(new
            {
                proposal = input,
                originalDate = calibration.PerformedOn,
                originalDueDate = current.NextDueDate,
                nextDueDate = current.NextDueDate,
                recordedDueDate = calibration.DueDateAtCompletion,
                originalLastCalibrationDate = current.LastCalibrationDate,
                nextLastCalibrationDate = input.PerformedOn,
                originalScheduleRevisionId = calibration.ScheduleRevisionId,
                originalScheduleMeaning = calibration.ScheduleMeaningAtCompletion,
                originalDueInputsSnapshot = calibration.DueInputsSnapshot,
                schedule,
                availability = statusName,
                status,
                completedWork = completed.Select(row => new
                {
                    row.RevisionId,
                    row.LogicalId,
                    row.PerformedOn,
                    row.Outcome,
                    row.State
                }),
                policyRevision = policy?.RevisionId,
                requiresManager = protectedAccess,
                filesVersion = calibrationFiles.Version,
                gageFilesVersion = ReadRecordFiles(
                    connection, "gage", gage.GageUuid.ToString("D"), false, false).Version,
                preservesCurrentState = false,
                correctionKind = "fixed-due",
                requiresRestrictedUseReview = false,
                dateSource = "corrected_work_date_preserving_fixed_due"
            });
            return new DateCorrectionContext(
                new CalibrationDateReview(
                    input, gage.HumanGageId, calibration.PerformedOn,
                    current.NextDueDate, current.NextDueDate,
                    null, null,
                    statusName,
                    protectedAccess, AccessPasswords.Subject(subjectJson), subjectJson, false,
                    calibration.DueDateAtCompletion,
                    "fixed-due",
                    false),
                calibration, gage, schedule, status, null);
        }

        // Everything below needs a Fixed schedule with a positive interval, no legacy rules and no
        // storage pause. A missing schedule also ends here, and "is not > 0" rejects a null
        // interval as well as zero or a negative value.
        if (schedule is null ||
            schedule.Meaning != ScheduleMeaning.Fixed ||
            schedule.IntervalValue is not > 0 ||
            ScheduleDates.HasLegacyRules(schedule) ||
            schedule.PauseKind == "storage")
            throw new InvalidStoreCommandException(
                "The saved schedule has settings this date correction cannot handle. " +
                "Review the schedule first; nothing was changed.");
        // Having both an interval and a manual due date is ambiguous, so neither is assumed to
        // take precedence.
        if (schedule.ManualDueDate is not null)
            throw new InvalidStoreCommandException(
                "This schedule has both an interval and an explicit manual due date. " +
                "Review which schedule applies before correcting this date; nothing was changed.");
        // An after-pass pause together with a resumption date is contradictory, so the correction
        // stops here. The pause path and the resumption path each see only their own state.
        if (schedule.PauseKind == "after-pass" && schedule.ResumedAfterPassOn is not null)
            throw new InvalidStoreCommandException(
                "The schedule shows both a pause after calibration and a resumption date. " +
                "Review the schedule before correcting this date; nothing was changed.");
        ScheduleDates.Validate(schedule);
        PostedDueDate? posted = ReadRows<PostedDueDate>(connection, true).SingleOrDefault(
            row => row.GageLogicalId == gage.LogicalId);
        // While a gage is paused after a pass, its current due date is kept. The corrected work
        // date must not be after the pause began, and the pause start must not be in the future.
        if (schedule.PauseKind == "after-pass")
        {
            if (schedule.PausedOn > today ||
                input.PerformedOn > schedule.PausedOn)
                throw new InvalidStoreCommandException(
                    "The corrected calibration date cannot be after its recorded pause began, " +
                    "and the pause date cannot be in the future. Review the recorded dates first; " +
                    "nothing was changed.");
            GageRecordVersion current = ReadGageRecord(
                connection, gage.GageUuid, false, false).Current;
            IntervalDeterminationRevision? fixedInterval = ReadRows<IntervalDeterminationRevision>(
                    connection, true)
                .SingleOrDefault(row => row.GageLogicalId == gage.LogicalId);
            // This is the same shape as the fixed-due review, plus the posted due date and the
            // interval determination. The dateSource string tells the after-pass path apart from
            // the other "fixed-due" paths.
            string subjectJson = JsonSerializer.Serialize(new
            {
                proposal = input,
                originalDate = calibration.PerformedOn,
                originalDueDate = current.NextDueDate,
                nextDueDate = current.NextDueDate,
                recordedDueDate = calibration.DueDateAtCompletion,
                originalLastCalibrationDate = current.LastCalibrationDate,
                nextLastCalibrationDate = input.PerformedOn,
                originalScheduleRevisionId = calibration.ScheduleRevisionId,
                originalScheduleMeaning = calibration.ScheduleMeaningAtCompletion,
                originalDueInputsSnapshot = calibration.DueInputsSnapshot,
                schedule,
                postedDue = posted,
                determination = fixedInterval,
                availability = statusName,
                status,
                completedWork = completed.Select(row => new
                {
                    row.RevisionId,
                    row.LogicalId,
                    row.PerformedOn,
                    row.Outcome,
                    row.State
                }),
                policyRevision = policy?.RevisionId,
                requiresManager = protectedAccess,
                filesVersion = calibrationFiles.Version,
                gageFilesVersion = ReadRecordFiles(
                    connection, "gage", gage.GageUuid.ToString("D"), false, false).Version,
                preservesCurrentState = false,
                correctionKind = "fixed-due",
                requiresRestrictedUseReview = false,
                dateSource = "corrected_work_date_preserving_after_pass_pause"
            });
            return new DateCorrectionContext(
                new CalibrationDateReview(
                    input, gage.HumanGageId, calibration.PerformedOn,
                    current.NextDueDate, current.NextDueDate,
                    null, null,
                    statusName,
                    protectedAccess, AccessPasswords.Subject(subjectJson), subjectJson, false,
                    calibration.DueDateAtCompletion,
                    "fixed-due",
                    false),
                calibration, gage, schedule, status, null);
        }
        // A due date posted by a storage resume carries pause credit. Without a recorded
        // resumption date, recalculating from the interval would drop that credit, so the
        // correction is refused.
        if (posted?.Provenance == "schedule_resume" && schedule.ResumedAfterPassOn is null)
            throw new InvalidStoreCommandException(
                "This due date includes a resumed storage pause. " +
                "Correcting its work date needs a separate reviewed due-date adjustment; " +
                "it cannot silently discard the pause credit.");

        // Once the gage has resumed after a pause, the due date from the resume is kept. The
        // corrected work date may equal the resumption date but not fall after it.
        if (schedule.ResumedAfterPassOn is DateOnly resumed)
        {
            if (input.PerformedOn > resumed)
                throw new InvalidStoreCommandException(
                    "The corrected calibration date cannot be after this gage was " +
                    "resumed for use. Review the recorded dates first.");
            GageRecordVersion current = ReadGageRecord(
                connection, gage.GageUuid, false, false).Current;
            IntervalDeterminationRevision? fixedInterval = ReadRows<IntervalDeterminationRevision>(
                    connection, true)
                .SingleOrDefault(row => row.GageLogicalId == gage.LogicalId);
            // The posted due date must have come from a schedule resume and must equal the gage
            // record's current due date, and the resumption must not lie in the future. Any
            // mismatch stops the correction.
            if (posted?.Provenance != "schedule_resume" ||
                current.NextDueDate != posted.LocalDueDate ||
                resumed > today)
                throw new InvalidStoreCommandException(
                    "The recorded resumption and current due dates disagree. " +
                    "Review the schedule before correcting this date; nothing was changed.");
            string subjectJson = JsonSerializer.Serialize(new
            {
                proposal = input,
                originalDate = calibration.PerformedOn,
                originalDueDate = current.NextDueDate,
                nextDueDate = current.NextDueDate,
                recordedDueDate = calibration.DueDateAtCompletion,
                originalLastCalibrationDate = current.LastCalibrationDate,
                nextLastCalibrationDate = input.PerformedOn,
                originalScheduleRevisionId = calibration.ScheduleRevisionId,
                originalScheduleMeaning = calibration.ScheduleMeaningAtCompletion,
                originalDueInputsSnapshot = calibration.DueInputsSnapshot,
                schedule,
                postedDue = posted,
                determination = fixedInterval,
                availability = statusName,
                status,
                completedWork = completed.Select(row => new
                {
                    row.RevisionId,
                    row.LogicalId,
                    row.PerformedOn,
                    row.Outcome,
                    row.State
                }),
                policyRevision = policy?.RevisionId,
                requiresManager = protectedAccess,
                filesVersion = calibrationFiles.Version,
                gageFilesVersion = ReadRecordFiles(
                    connection, "gage", gage.GageUuid.ToString("D"), false, false).Version,
                preservesCurrentState = false,
                correctionKind = "fixed-due",
                requiresRestrictedUseReview = false,
                dateSource = "corrected_work_date_preserving_resumption"
            });
            return new DateCorrectionContext(
                new CalibrationDateReview(
                    input, gage.HumanGageId, calibration.PerformedOn,
                    current.NextDueDate, current.NextDueDate,
                    null, null,
                    statusName,
                    protectedAccess, AccessPasswords.Subject(subjectJson), subjectJson, false,
                    calibration.DueDateAtCompletion,
                    "fixed-due",
                    false),
                calibration, gage, schedule, status, null);
        }

        // Skip calendars are indexed by RevisionId with ordinal keys. All skip dates are loaded,
        // and the ones for the schedule's calendar are picked out when the review is serialized.
        var calendarRows = ReadRows<SkipCalendarRevision>(connection, false)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        IReadOnlyList<SkipCalendarDate> calendarDates = ReadRows<SkipCalendarDate>(
            connection, false);
        // schedule is replaced by whatever CurrentCalculationCalendar returns for it. The due
        // calculation, the SkipCalendarRevisionId lookups and the serialized schedule all use the
        // replaced value.
        schedule = CurrentCalculationCalendar(schedule, calendarRows);

        // The current due date comes from the first source that is present: the interval
        // determination's NextDueDate, then the posted LocalDueDate, then the manual due date,
        // then the due date stored at completion. A determination whose NextDueDate is null also
        // falls through. The manual due date is always null on this path because it was rejected
        // above, so the last fallback is effectively DueDateAtCompletion.
        DateOnly? currentDue = ReadRows<IntervalDeterminationRevision>(connection, true)
            .SingleOrDefault(row => row.GageLogicalId == gage.LogicalId)?.NextDueDate ??
            (ReadRows<PostedDueDate>(connection, true)
                .SingleOrDefault(row => row.GageLogicalId == gage.LogicalId) is PostedDueDate currentPosted
                ? currentPosted.LocalDueDate
                : schedule.ManualDueDate ?? calibration.DueDateAtCompletion);
        // The proposed due date is computed from the corrected work date with the same StoreWriter
        // routine, the current schedule and the skip calendar. The review thus shows the due date
        // the write would produce.
        DateOnly? proposedDue = StoreWriter.CalculateIntervalDue(
            input.PerformedOn, schedule, calendarRows, calendarDates);
        RecordFileView currentFiles = ReadRecordFiles(
            connection, "gage", gage.GageUuid.ToString("D"), false, false);
        // hasLaterRecords is always false on this path, so preservesCurrentState is false and
        // laterFullCalibrations is empty. The skip dates are sorted ordinally by LocalDate, so the
        // JSON text stays the same from one read to the next.
        string intervalJson = JsonSerializer.Serialize(new
        {
            proposal = input,
            originalDate = calibration.PerformedOn,
            originalDueDate = currentDue,
            originalCalibrationDueDate = calibration.DueDateAtCompletion,
            recordedDueDate = calibration.DueDateAtCompletion,
            nextDueDate = proposedDue,
            schedule,
            availability = statusName,
            preservesCurrentState = hasLaterRecords,
            laterFullCalibrations = later.Select(row => row.RevisionId),
            correctionKind = "interval",
            requiresRestrictedUseReview = false,
            status,
            policyRevision = policy?.RevisionId,
            requiresManager = protectedAccess,
            filesVersion = calibrationFiles.Version,
            gageFilesVersion = currentFiles.Version,
            skipCalendar = schedule.SkipCalendarRevisionId is null
                ? null
                : calendarRows.GetValueOrDefault(schedule.SkipCalendarRevisionId),
            skipDates = calendarDates
                .Where(row => row.CalendarRevisionId == schedule.SkipCalendarRevisionId)
                .OrderBy(row => row.LocalDate, StringComparer.Ordinal)
                .ToArray(),
            dateSource = "corrected_date_current_interval_and_skip_calendar"
        });
        // IntervalValue.Value is never null here, because the "is not > 0" check rejected null.
        // This is the only path that reports a different next due date and an interval with its
        // unit.
        return new DateCorrectionContext(
            new CalibrationDateReview(
                input, gage.HumanGageId, calibration.PerformedOn,
                currentDue, proposedDue, schedule.IntervalValue.Value,
                schedule.IntervalUnit, statusName,
                protectedAccess, AccessPasswords.Subject(intervalJson), intervalJson, false,
                calibration.DueDateAtCompletion,
                "interval",
                false),
            calibration, gage, schedule, status, null);
    }
}
