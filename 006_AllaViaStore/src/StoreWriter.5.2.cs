using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    private void AppendCalibrationGageState(SqliteTransaction tx, string commandId, GageRevision old,
        string? statusId, DateOnly effectiveOn, string? reason, CalibrationRevision? passed, DateOnly? completedOn,
        bool preserveStatus = false, string dueProvenance = "calibration_completion", ScheduleRevision? scheduleChange = null,
        bool replaceDue = false, DateOnly? replacementDue = null, bool clearRestriction = false, string? restrictedUseApproval = null)
    {
        // The new revision supersedes the old one. Clearing a restriction replaces the approval id
        // with the supplied value, which may be null.
        var newGage = old with { RevisionId = NewRevisionId("gage-cal"), SupersedesRevisionId = old.RevisionId,
            RestrictedUseApprovalRevisionId = clearRestriction ? restrictedUseApproval : old.RestrictedUseApprovalRevisionId };
        InsertValidatedRow(tx, commandId, newGage);
        InsertActionTarget(tx, commandId, nameof(GageRevision), newGage.EntityId, newGage.RevisionId);
        foreach (var detail in ReadCurrentRows<GageDetailRevision>(tx)
            .Where(r => r.GageRevisionId == old.RevisionId))
            InsertValidatedRow(tx, commandId, detail with { GageRevisionId = newGage.RevisionId });

        // Status and due rows may hang off any earlier revision of this gage, so lookups below use
        // the full set of its revision ids.
        var gageRevisions = ReadRows<GageRevision>(tx).Where(g => g.GageUuid == old.GageUuid)
            .Select(g => g.RevisionId).ToHashSet(StringComparer.Ordinal);
        var statuses = ReadCurrentRows<StatusEvent>(tx).Where(r => gageRevisions.Contains(r.GageRevisionId)).ToArray();
        // With preserveStatus only the status on the old revision is carried. Otherwise the newest
        // status across all revisions is superseded, so the gage keeps a single status entity
        // chain.
        var currentStatus = preserveStatus
            ? statuses.SingleOrDefault(r => r.GageRevisionId == old.RevisionId)
            : statuses.OrderByDescending(r => r.EffectiveOn).FirstOrDefault();
        // No status row is written for the new revision when preserveStatus finds nothing, or when
        // statusId is null without preserveStatus.
        if (preserveStatus && currentStatus is not null)
            InsertValidatedRow(tx, commandId, currentStatus with { GageRevisionId = newGage.RevisionId });
        else if (!preserveStatus && statusId is not null)
            InsertValidatedRow(tx, commandId, new StatusEvent
            {
                RevisionId = NewRevisionId("cal-status-event"), EntityId = currentStatus?.EntityId ?? $"gage-status:{old.GageUuid}",
                ExternalKey = $"{newGage.RevisionId}:status", SupersedesRevisionId = currentStatus?.RevisionId,
                GageRevisionId = newGage.RevisionId, StatusDefinitionRevisionId = statusId, EffectiveOn = effectiveOn, Reason = reason
            });
        ScheduleRevision? schedule = ReadCurrentRows<ScheduleRevision>(tx).SingleOrDefault(r => r.GageRevisionId == old.RevisionId);
        ScheduleRevision? newSchedule = null;
        if (schedule is not null)
        {
            // A supplied scheduleChange replaces the old schedule's content. Either way it is
            // re-pointed to the new gage revision, and nothing is written when the gage had no
            // schedule.
            newSchedule = (scheduleChange ?? schedule) with { GageRevisionId = newGage.RevisionId };
            if (passed is not null)
            {
                newSchedule = newSchedule with { Meaning = passed.ScheduleMeaningAtCompletion };
                // Only a genuine completion clears the resume marker and may start the configured
                // after-pass pause.
                if (dueProvenance == "calibration_completion")
                    newSchedule = newSchedule with { ResumedAfterPassOn = null };
                if (dueProvenance == "calibration_completion" && newSchedule.PauseAfterPass == true)
                    newSchedule = newSchedule with { PausedOn = effectiveOn, PauseKind = "after-pass",
                        PauseReason = "Configured pause after passing full calibration" };
                if (newSchedule.IntervalValue is not null)
                    newSchedule = StoreReader.CurrentCalculationCalendar(newSchedule, ReadRows<SkipCalendarRevision>(tx)
                        .ToDictionary(c => c.RevisionId));
            }
            // Without an interval, the shop-entered date is stored as a manual due on the schedule
            // itself.
            if (passed?.ScheduleMeaningAtCompletion == ScheduleMeaning.Scheduled && newSchedule.IntervalValue is null)
                newSchedule = newSchedule with { ScheduleKind = "manual_due", ManualDueDate = passed.DueDateAtCompletion,
                    ManualDueReason = "Shop-entered next due date at calibration completion" };
            InsertValidatedRow(tx, commandId, newSchedule);
        }
        foreach (var determination in ReadCurrentRows<IntervalDeterminationRevision>(tx)
            .Where(r => r.GageRevisionId == old.RevisionId))
            InsertValidatedRow(tx, commandId, determination with { GageRevisionId = newGage.RevisionId,
                ScheduleRevisionId = newSchedule!.RevisionId,
                LastCalibrationDate = completedOn is { } day ? day : determination.LastCalibrationDate,
                NextDueDate = replaceDue ? replacementDue : passed is null ? determination.NextDueDate : passed.DueDateAtCompletion });
        var currentDue = ReadCurrentRows<PostedDueDate>(tx).SingleOrDefault(r => r.GageRevisionId == old.RevisionId);
        // When the old revision has no posted due, the latest one from any revision is superseded
        // instead. The ordinal RevisionId tie-break keeps the pick stable when PostedOn values are
        // equal.
        var previousDue = currentDue ??
            ReadCurrentRows<PostedDueDate>(tx).Where(r => gageRevisions.Contains(r.GageRevisionId))
                .OrderByDescending(r => r.PostedOn).ThenByDescending(r => r.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
        // A non-pass change with no replacement carries the due row as it is. Otherwise a new due
        // row is posted only when a date exists, so a pass paused after completion or still
        // awaiting a date leaves the new revision without one.
        if (!replaceDue && passed is null && currentDue is not null)
            InsertValidatedRow(tx, commandId, currentDue with { GageRevisionId = newGage.RevisionId,
                ScheduleRevisionId = newSchedule?.RevisionId });
        else if ((replaceDue ? replacementDue : passed?.DueDateAtCompletion) is { } due)
            InsertValidatedRow(tx, commandId, new PostedDueDate
            {
                RevisionId = NewRevisionId("cal-due"), EntityId = previousDue?.EntityId ?? $"posted-due:{old.GageUuid}",
                ExternalKey = $"{(passed?.RevisionId ?? newSchedule!.RevisionId)}:due", SupersedesRevisionId = previousDue?.RevisionId,
                GageRevisionId = newGage.RevisionId, ScheduleRevisionId = newSchedule?.RevisionId, LocalDueDate = due,
                PostedOn = effectiveOn, Provenance = dueProvenance, SourceNote = passed?.DueInputsSnapshot ?? reason
            });
        foreach (var assignment in ReadCurrentRows<AssignmentEvent>(tx)
            .Where(r => r.GageRevisionId == old.RevisionId))
            InsertValidatedRow(tx, commandId, assignment with { GageRevisionId = newGage.RevisionId });

        foreach (var link in ReadCurrentRows<GageProcedureLink>(tx)
            .Where(r => r.GageRevisionId == old.RevisionId))
            InsertValidatedRow(tx, commandId, link with { GageRevisionId = newGage.RevisionId });

        foreach (var value in ReadCurrentRows<CustomFieldValue>(tx)
            .Where(r => r.TargetRevisionId == old.RevisionId))
            InsertValidatedRow(tx, commandId, value with { TargetRevisionId = newGage.RevisionId });
        foreach (var attachment in ReadCurrentRows<AttachmentLink>(tx)
            .Where(r => r.TargetRevisionId == old.RevisionId))
            InsertValidatedRow(tx, commandId, attachment with { TargetRevisionId = newGage.RevisionId });
    }

    private CalibrationRevision CompleteCalibrationFacts(SqliteTransaction tx, CalibrationRecordInput input,
        CalibrationRevision candidate, ScheduleRevision? schedule)
    {
        var targetGages = ReadRows<GageRevision>(tx).Where(g => g.GageUuid == input.GageUuid).Select(g => g.RevisionId)
            .ToHashSet(StringComparer.Ordinal);
        // This looks across every revision of the gage, not only the current one, so a later
        // completion recorded under an older revision still blocks an earlier-dated one.
        if (ReadCurrentRows<CalibrationRevision>(tx).Any(c => targetGages.Contains(c.GageRevisionId) &&
            c.State == CalibrationState.Completed && c.PerformedOn > input.PerformedOn))
            throw new InvalidStoreCommandException("A later completed calibration already exists. Use a historical correction workflow; this completion must not replace its availability or due date.");
        var gage = ReadCurrentRows<GageRevision>(tx).Single(g => g.GageUuid == input.GageUuid);
        var previous = ReadCurrentRows<CalibrationRevision>(tx).Single(c => c.RevisionId == input.ExpectedRevisionId);
        var imported = StoreReader.ReadImportedCompletionContext(connection, input, previous, gage);
        var completed = CalculateCalibrationCompletion(input, candidate, schedule,
            ReadRows<SkipCalendarRevision>(tx).ToDictionary(r => r.RevisionId), ReadRows<SkipCalendarDate>(tx)).Record;
        // Imported evidence wraps the computed snapshot as Source instead of replacing it.
        if (imported is not null) return completed with { DueInputsSnapshot = JsonSerializer.Serialize(
            new { Source = JsonSerializer.Deserialize<JsonElement>(completed.DueInputsSnapshot), Imported = imported.Evidence }) };
        return completed;
    }

    internal static CompletionCalculation CalculateCalibrationCompletion(CalibrationRecordInput input,
        CalibrationRevision candidate, ScheduleRevision? schedule, IReadOnlyDictionary<string, SkipCalendarRevision> calendars,
        IReadOnlyList<SkipCalendarDate> skipDates, bool reviewOnly = false)
    {
        // The outcome must be exactly "Pass" or "Fail" (ordinal and case-sensitive).
        if (input.Outcome is not ("Pass" or "Fail")) throw new InvalidStoreCommandException("Choose Pass or Fail to complete this calibration.");
        if (string.IsNullOrWhiteSpace(input.Performer?.DisplayName) && string.IsNullOrWhiteSpace(input.Provider?.DisplayName))
            throw new InvalidStoreCommandException("Record who performed the work (person or service provider) before completing.");
        // A verification check returns before any due calculation and never alters the
        // full-calibration due date or the schedule meaning.
        if (candidate.WorkType == "Verification Check")
        {
            if (input.CompletionDueDate is not null) throw new InvalidStoreCommandException("A Verification Check cannot change the full-calibration due date.");
            var verificationOnly = candidate with { State = CalibrationState.Completed, DueDateAtCompletion = null,
                ScheduleRevisionId = schedule?.RevisionId, ScheduleMeaningAtCompletion = schedule?.Meaning ?? ScheduleMeaning.NoSchedule,
                DueInputsSnapshot = JsonSerializer.Serialize(new { input.PerformedOn, input.Outcome,
                    Basis = "verification_check_no_schedule_change" }) };
            return new(verificationOnly, false, false);
        }
        var resultingMeaning = schedule?.Meaning ?? ScheduleMeaning.NoSchedule;
        // The pattern's "or" binds before "&&", so this reads Pass AND (Scheduled or
        // NeverCalibrated) AND no interval. A null schedule yields NoSchedule, which stops the
        // test before schedule! is reached.
        bool shopDueDate = input.Outcome == "Pass" && resultingMeaning is ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated && schedule!.IntervalValue is null;
        if (input.CompletionDueDate is not null && !shopDueDate)
            throw new InvalidStoreCommandException("A manual completion date is only for a passing calibration without an interval. It cannot override an interval, advance a failed gage, or change an unscheduled gage.");
        DateOnly? due = null;
        if (input.Outcome == "Pass" && resultingMeaning is ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated)
        {
            if (ScheduleDates.HasLegacyRules(schedule)) throw new InvalidStoreCommandException("This schedule uses recurrence or pause rules that need review before completion. Your saved progress is unchanged.");
            if (schedule!.PauseKind == "storage") throw new InvalidStoreCommandException("Resume the storage pause before completing a passing full calibration. Your saved work is kept.");
            if (shopDueDate)
            {
                due = input.CompletionDueDate;
                // reviewOnly lets completion review run before the next due date is chosen. A real
                // completion must supply it.
                if (due is null && !reviewOnly) throw new InvalidStoreCommandException("Choose the next due date in completion review for this gage without an interval. The previous due date has not been reused.");
                if (due is not null && due < input.PerformedOn) throw new InvalidStoreCommandException("The next due date cannot be before the calibration work date.");
            }
            else
            {
                // Reaching here means a pass with an interval, so null cannot occur. Zero and
                // negative intervals are rejected.
                if (schedule.IntervalValue is <= 0) throw new InvalidStoreCommandException("Set a positive calibration interval before completing this scheduled gage.");
                schedule = StoreReader.CurrentCalculationCalendar(schedule, calendars);
                // The calendar is resolved first, so a calendar replaced since the user reviewed
                // it is caught. When no reviewed calendar is given, no check is made.
                if (input.CompletionCalendarRevisionId is { } reviewedCalendar && reviewedCalendar != schedule.SkipCalendarRevisionId)
                    throw new InvalidStoreCommandException("This calendar changed. Reopen completion and refresh its review before completing; no date was saved.");
                ScheduleDates.Validate(schedule);
                due = schedule.PauseAfterPass == true
                    ? null
                    : CalculateIntervalDue(input.PerformedOn, schedule, calendars, skipDates);
            }
            // A passing completion moves a NeverCalibrated gage onto the Scheduled meaning.
            resultingMeaning = ScheduleMeaning.Scheduled;
        }
        // Only reachable with reviewOnly, where a no-interval pass may be previewed before the
        // shop picks a date. The record then waits in AwaitingDueDate.
        bool noDueTime = shopDueDate && due is null;
        var completed = candidate with
        {
            State = noDueTime ? CalibrationState.AwaitingDueDate : CalibrationState.Completed,
            ScheduleRevisionId = schedule?.RevisionId,
            ScheduleMeaningAtCompletion = resultingMeaning,
            DueDateAtCompletion = due
        };
        // Arm order matters. Fail wins over everything, and a shop-chosen date wins over pause,
        // missing due and anchor labels.
        string step = input.Outcome switch
        {
            "Fail" => "unchanged",
            _ when shopDueDate => "shop_selected_at_completion",
            _ when schedule?.PauseAfterPass == true => "paused_after_pass",
            _ when due is null => "no_due_date",
            _ when schedule?.CalendarAnchorDate is not null => "anchored_calendar",
            _ => "interval_and_skip_calendar"
        };
        // Calendar, closures and raw date are only meaningful for an interval-computed due. The
        // snapshot keeps both raw and adjusted dates to show how the due was reached.
        var calendarRevision = due is not null && !shopDueDate ? schedule?.SkipCalendarRevisionId : null;
        var rawNext = due is not null && !shopDueDate ? ScheduleDates.RawNext(input.PerformedOn, schedule!) : (DateOnly?)null;
        completed = completed with { DueInputsSnapshot = JsonSerializer.Serialize(new
        {
            input.PerformedOn, input.Outcome,
            Schedule = schedule, NextDueDate = due,
            Calendar = calendarRevision is { } id ? calendars.GetValueOrDefault(id) : null,
            Closures = calendarRevision is null ? null : StoreReader.CalendarDates(calendarRevision, skipDates),
            RawNextDueDate = rawNext,
            Step = step
        }) };
        return new(completed, shopDueDate, noDueTime)
        {
            CalendarRevisionId = due is not null && !shopDueDate ? schedule?.SkipCalendarRevisionId : null,
        };
    }

    internal static DateOnly CalculateIntervalDue(DateOnly date, ScheduleRevision schedule,
        IReadOnlyDictionary<string, SkipCalendarRevision> calendars, IReadOnlyList<SkipCalendarDate> skipDates)
    {
        try
        {
            var due = StoreReader.ApplySkipCalendar(ScheduleDates.RawNext(date, schedule), schedule, calendars, skipDates);
            // The skip calendar may shift the raw date backwards. The result must fall strictly
            // after the work date.
            if (due <= date) throw new InvalidStoreCommandException("The calendar moves the next due date on or before the calibration date. Review the interval or calendar; no date was saved.");
            return due;
        } catch (Exception ex) when (ex is ArgumentOutOfRangeException or OverflowException)
        {
            throw new InvalidStoreCommandException("The interval would produce a date outside the supported calendar range. No date was saved.");
        }
    }

    public CertificateDisposition ApplyCertificateDisposition(CertificateDispositionProposal input,
        string reviewHash, ActorSnapshot requester, Func<CertificateRenderInput, byte[]> render,
        ActorSnapshot? approvingManager = null, string? verifiedLicenseCompany = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(requester);
        ArgumentNullException.ThrowIfNull(render);
        if (approvingManager is not null) ValidateActor(approvingManager);
        // Any exception before the commit leaves the transaction uncommitted, and disposing it
        // rolls everything back.
        using var tx = connection.BeginTransaction();
        DemandRecordAccess(tx, requester);
        var approver = approvingManager is null ? null : DemandManager(tx, approvingManager.AccountRevisionId ?? "");
        string id = "certificate-disposition:" + input.RequestId.ToString("D");
        // The hash binds the request to the exact review it was approved against, so a retry with
        // different content is detectable.
        string hash = StoreReader.CertificateHash(JsonSerializer.Serialize(new { Request = input, ReviewHash = reviewHash }));
        var existing = StoreReader.FindCertificateDispositions(connection, tx, null, id).SingleOrDefault();
        // A repeat with the same request id returns the earlier decision unchanged, but only for
        // identical content, requester and manager.
        if (existing is not null)
        {
            if (existing.RequestHash != hash || existing.RequesterWindowsSid != requester.WindowsSid ||
                existing.RequesterAccountRevisionId != requester.AccountRevisionId ||
                existing.ManagerAccountRevisionId != approver?.RevisionId || existing.ManagerWindowsSid != approvingManager?.WindowsSid)
                throw new InvalidStoreCommandException("This document decision already belongs to different content or people. Its attribution cannot be overwritten.");
            return existing;
        }
        var (review, subject, evidence) = StoreReader.CertificateDispositionContext(connection, tx, input, verifiedLicenseCompany);
        if (review.ReviewHash != reviewHash) throw new InvalidStoreCommandException("The certificate, saved evidence, shop wording or access settings changed. Review again; nothing was changed.");
        // The check runs after the review hash match, so the manager rule comes from current data.
        if (review.RequiresManager && approver is null) throw new InvalidStoreCommandException("A Manager must approve this certificate withdrawal or replacement. The operator stays signed in.");
        string request = StoreSchema.InsertAction(connection, tx, requester, "calibration.certificate-" + input.Kind, "1",
            null, "accepted", input.Reason.Trim(), input.RequestId.ToString("D"));
        IssuedCalibrationCertificate? replacement = null;
        // A replacement certificate is issued only when the context supplies new evidence. A
        // withdrawal has none.
        if (evidence is not null)
            replacement = CreateIssuedCertificate(tx, request, new CertificateIssueInput(input.RequestId,
                evidence.Facts.RevisionId, StoreReader.CertificateHash(JsonSerializer.Serialize(evidence))),
                requester, render, evidence, subject, input.Reason.Trim());
        var disposition = new CertificateDisposition { RevisionId = id, EntityId = id, ExternalKey = id,
            CertificateId = input.CertificateId, Kind = input.Kind, ReplacementCertificateId = replacement?.RevisionId,
            Reason = input.Reason.Trim(), RequestHash = hash, SnapshotJson = review.SnapshotJson,
            RequestedBy = requester.DisplayName, RequesterWindowsSid = requester.WindowsSid,
            RequesterAccountRevisionId = requester.AccountRevisionId,
            ManagerAccountRevisionId = approver?.RevisionId, ManagerName = approver?.DisplayName,
            ManagerWindowsSid = approvingManager?.WindowsSid, RecordedAtUtc = DateTimeOffset.UtcNow };
        InsertValidatedRow(tx, request, disposition);
        InsertActionTarget(tx, request, nameof(IssuedCalibrationCertificate), subject.EntityId, subject.RevisionId);
        InsertActionTarget(tx, request, nameof(CertificateDisposition), id, id);
        // Manager approval is logged as its own action, linked to the same disposition, apart from
        // the requester's action.
        if (approver is not null)
        {
            string action = AccessAction(tx, approvingManager! with { DisplayName = approver.DisplayName },
                "calibration.certificate-approve", input.Reason.Trim());
            InsertActionTarget(tx, action, nameof(CertificateDisposition), id, id);
        }
        CommitDomainCommand(tx);
        return disposition;
    }
}
