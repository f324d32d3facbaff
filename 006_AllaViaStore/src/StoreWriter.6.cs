/*
 * Appends calibration results and certificate decisions to the shop database, each command inside
 * one SQLite transaction. On the completion path, CompleteCalibrationFacts rejects completions
 * older than a completed one. It then gets state, schedule meaning and due date from the static
 * CalculateCalibrationCompletion, which uses CalculateIntervalDue for interval schedules.
 * AppendCalibrationGageState takes a calibration revision carrying those fields. It appends a new
 * gage revision and re-points status, schedule, interval, due-date and link rows to it.
 * ApplyCertificateDisposition replays or records a withdrawal or replacement under a review hash.
 * RecordCustody commits one custody helper call.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Data;
using System.Buffers;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// The only high-level write path into one shop database. Every method validates the full
/// revision graph before committing. Existing revision rows are never updated.
/// </summary>
public sealed partial class StoreWriter : IDisposable
{
    #region historical calibration recalculation

    /// <summary>
    /// Add a state revision for a current row. This is deliberately append-only: the old current
    /// row remains readable and every later supersession is again validated.
    /// </summary>
    private void AppendCalibrationGageState(
        SqliteTransaction tx,
        string commandId,
        GageRevision old,
        string? statusId,
        DateOnly effectiveOn,
        string reason,
        CalibrationRevision? passed,
        DateOnly? completedOn,
        bool preserveStatus = false,
        string dueProvenance = "calibration_completion",
        ScheduleRevision? scheduleChange = null,
        bool replaceDue = false,
        DateOnly? replacementDue = null,
        bool clearRestriction = false,
        string? restrictedUseApproval = null,
        GageTermSelection? storageLocation = null)
    {
        // The new gage revision copies every field of the old one except its own id and the
        // superseded id. The restricted-use approval is replaced only when clearRestriction is
        // true, so clearRestriction with a null approval empties it.
        var next = old with
        {
            RevisionId = NewRevisionId("gage-cal"),
            SupersedesRevisionId = old.RevisionId,
            RestrictedUseApprovalRevisionId = clearRestriction ? restrictedUseApproval : old.RestrictedUseApprovalRevisionId
        };
        // Without a storage location the home place copied from the old revision stays as it was;
        // with one, it is validated first and then resolved to the place revision that becomes the
        // new home.
        if (storageLocation is not null)
        {
            StoreReader.ValidateCompletionLocation(storageLocation);
            next = next with { HomePlaceRevisionId = ResolvePlace(tx, commandId, storageLocation, "storage", false, old.HomePlaceRevisionId).RevisionId };
        }
        InsertValidatedRow(tx, commandId, next);
        // The action target lets the command point to the new gage revision it created.
        InsertActionTarget(tx, commandId, nameof(GageRevision), next.EntityId, next.RevisionId);

        // Ids of every revision of this gage, not just the current one, so status and due rows
        // still attached to earlier revisions are found below.
        var gageRevisions = ReadRows<GageRevision>(tx)
            .Where(g => g.GageUuid == old.GageUuid)
            .Select(g => g.RevisionId)
            .ToHashSet();
        // Only detail rows current against the old revision are carried; each copy keeps all its
        // other fields and changes only the gage reference.
        foreach (var detail in ReadCurrentRows<GageDetailRevision>(tx).Where(r => r.GageRevisionId == old.RevisionId))
        {
            InsertValidatedRow(tx, commandId, Revise(detail with { GageRevisionId = next.RevisionId }));
        }

        var status = ReadCurrentRows<StatusEvent>(tx)
            .Where(r => gageRevisions.Contains(r.GageRevisionId))
            .ToArray();
        // With preserveStatus only the status on the old revision is kept, and SingleOrDefault
        // throws if more than one is current there; otherwise the status with the latest
        // EffectiveOn across all revisions is the one a new event supersedes.
        var currentStatus = preserveStatus
            ? status.SingleOrDefault(r => r.GageRevisionId == old.RevisionId)
            : status.OrderByDescending(r => r.EffectiveOn).FirstOrDefault();
        // When preserveStatus is true and the old revision has no status, nothing is inserted, and
        // statusId is ignored in that mode.
        if (preserveStatus && currentStatus is not null)
        {
            InsertValidatedRow(tx, commandId, Revise(currentStatus with { GageRevisionId = next.RevisionId }));
        }
        else if (!preserveStatus && statusId is not null)
        {
            // The new event continues the existing status entity, or starts "gage-status:" plus
            // the gage UUID. Its external key comes from the new gage revision id, so each new
            // revision gets at most one such event.
            InsertValidatedRow(tx, commandId, new StatusEvent
            {
                RevisionId = NewRevisionId("cal-status-event"),
                EntityId = currentStatus?.EntityId ?? "gage-status:" + old.GageUuid,
                ExternalKey = next.RevisionId + ":status",
                SupersedesRevisionId = currentStatus?.RevisionId,
                GageRevisionId = next.RevisionId,
                StatusDefinitionRevisionId = statusId,
                EffectiveOn = effectiveOn,
                Reason = reason
            });
        }

        // SingleOrDefault throws if more than one current schedule points at the old revision;
        // with none, scheduleChange is ignored and no schedule or interval link is carried.
        var old_schedule = ReadCurrentRows<ScheduleRevision>(tx)
            .SingleOrDefault(r => r.GageRevisionId == old.RevisionId);
        ScheduleRevision? next_schedule = null;
        if (old_schedule is not null)
        {
            // A given scheduleChange replaces the old schedule's contents, but the result is
            // always attached to the new gage revision.
            next_schedule = (scheduleChange ?? old_schedule) with
            {
                GageRevisionId = next.RevisionId
            };
            // A passed calibration sets the schedule meaning. Only provenance
            // "calibration_completion" clears ResumedAfterPassOn, and with PauseAfterPass true it
            // opens an "after-pass" pause starting on effectiveOn; other provenances keep those
            // fields.
            if (passed is not null)
            {
                next_schedule = next_schedule with
                {
                    Meaning = passed.ScheduleMeaningAtCompletion,
                    ResumedAfterPassOn = dueProvenance == "calibration_completion" ? null : next_schedule.ResumedAfterPassOn,
                    PausedOn = dueProvenance == "calibration_completion" && next_schedule.PauseAfterPass == true ? effectiveOn : next_schedule.PausedOn,
                    PauseKind = dueProvenance == "calibration_completion" && next_schedule.PauseAfterPass == true ? "after-pass" : next_schedule.PauseKind,
                    PauseReason = dueProvenance == "calibration_completion" && next_schedule.PauseAfterPass == true ? "Configured pause after passing full calibration" : next_schedule.PauseReason
                };
                // Only interval schedules get their calculation calendar refreshed against every
                // stored skip calendar, looked up by revision id.
                if (next_schedule.IntervalValue is not null)
                {
                    next_schedule = StoreReader.CurrentCalculationCalendar(
                        next_schedule,
                        ReadRows<SkipCalendarRevision>(tx).ToDictionary(c => c.RevisionId));
                }
            }
            // A scheduled pass without an interval becomes a manual-due schedule holding the date
            // chosen at completion, the same case CalculateCalibrationCompletion treats as
            // manualDue.
            if (passed?.ScheduleMeaningAtCompletion == ScheduleMeaning.Scheduled &&
                next_schedule.IntervalValue is null)
            {
                next_schedule = next_schedule with
                {
                    ScheduleKind = "manual_due",
                    ManualDueDate = passed.DueDateAtCompletion,
                    ManualDueReason = "Shop-entered next due date at calibration completion"
                };
            }
            next_schedule = Revise(next_schedule);
            InsertValidatedRow(tx, commandId, next_schedule);
        }
        foreach (var interval in ReadCurrentRows<IntervalDeterminationRevision>(tx)
                     .Where(r => r.GageRevisionId == old.RevisionId))
        {
            // Next due date is chosen in order: replacementDue when replaceDue is set, the
            // existing date when no calibration is given, else the calibration's due date, which
            // is null for a pause after pass.
            InsertValidatedRow(tx, commandId, Revise(interval with
            {
                GageRevisionId = next.RevisionId,
                ScheduleRevisionId = next_schedule!.RevisionId,
                LastCalibrationDate = completedOn ?? interval.LastCalibrationDate,
                NextDueDate = replaceDue ? replacementDue : passed is null ? interval.NextDueDate : passed.DueDateAtCompletion
            }));
        }
        // current_due is the due row on the old revision. old_due falls back to the newest due
        // across all of this gage's revisions, by PostedOn and then ordinal RevisionId descending,
        // so a new due still extends the latest chain.
        var current_due = ReadCurrentRows<PostedDueDate>(tx)
            .SingleOrDefault(r => r.GageRevisionId == old.RevisionId);
        var old_due = current_due
            ?? ReadCurrentRows<PostedDueDate>(tx)
                .Where(r => gageRevisions.Contains(r.GageRevisionId))
                .OrderByDescending(r => r.PostedOn)
                .ThenByDescending(r => r.RevisionId, StringComparer.Ordinal)
                .FirstOrDefault();
        // Without a replacement or calibration the existing due is just re-attached. If the chosen
        // date is null, as when a passed calibration has no due date, neither branch runs and the
        // new revision gets no posted due.
        if (!replaceDue && passed is null && current_due is not null)
        {
            InsertValidatedRow(tx, commandId, Revise(current_due with
            {
                GageRevisionId = next.RevisionId,
                ScheduleRevisionId = next_schedule?.RevisionId
            }));
        }
        else if ((replaceDue ? replacementDue : passed?.DueDateAtCompletion) is { } new_due)
        {
            // The external key comes from the calibration revision, or from the schedule revision
            // when only a replacement date is given. SourceNote keeps the due inputs snapshot, or
            // else the reason.
            InsertValidatedRow(tx, commandId, new PostedDueDate
            {
                RevisionId = NewRevisionId("cal-due"),
                EntityId = old_due?.EntityId ?? "posted-due:" + old.GageUuid,
                ExternalKey = (passed?.RevisionId ?? next_schedule!.RevisionId) + ":due",
                SupersedesRevisionId = old_due?.RevisionId,
                GageRevisionId = next.RevisionId,
                ScheduleRevisionId = next_schedule?.RevisionId,
                LocalDueDate = new_due,
                PostedOn = effectiveOn,
                Provenance = dueProvenance,
                SourceNote = passed?.DueInputsSnapshot ?? reason
            });
        }

        // Assignments, procedure links, custom field values and attachments current on the old
        // revision move to the new one with only their reference changed.
        foreach (var row in ReadCurrentRows<AssignmentEvent>(tx).Where(r => r.GageRevisionId == old.RevisionId))
        {
            InsertValidatedRow(tx, commandId, Revise(row with { GageRevisionId = next.RevisionId }));
        }
        foreach (var row in ReadCurrentRows<GageProcedureLink>(tx).Where(r => r.GageRevisionId == old.RevisionId))
        {
            InsertValidatedRow(tx, commandId, Revise(row with { GageRevisionId = next.RevisionId }));
        }
        foreach (var row in ReadCurrentRows<CustomFieldValue>(tx).Where(r => r.TargetRevisionId == old.RevisionId))
        {
            InsertValidatedRow(tx, commandId, Revise(row with { TargetRevisionId = next.RevisionId }));
        }
        foreach (var row in ReadCurrentRows<AttachmentLink>(tx).Where(r => r.TargetRevisionId == old.RevisionId))
        {
            InsertValidatedRow(tx, commandId, Revise(row with { TargetRevisionId = next.RevisionId }));
        }
    }

    private CalibrationRevision CompleteCalibrationFacts(
        SqliteTransaction tx,
        CalibrationRecordInput input,
        CalibrationRevision candidate,
        ScheduleRevision? schedule)
    {
        // A completion is refused when any current completed calibration of any revision of this
        // gage was performed on a later day; one performed the same day does not block it.
        var gageIds = ReadRows<GageRevision>(tx)
            .Where(g => g.GageUuid == input.GageUuid)
            .Select(g => g.RevisionId)
            .ToHashSet();
        if (ReadCurrentRows<CalibrationRevision>(tx).Any(c =>
                gageIds.Contains(c.GageRevisionId) &&
                c.State == CalibrationState.Completed &&
                c.PerformedOn > input.PerformedOn))
        {
            throw new InvalidStoreCommandException(
                "A later completed calibration already exists. Correct that older record from its own screen; this completion must not replace its availability or due date.");
        }
        // Single throws if the gage has no current revision or several, and also if
        // ExpectedRevisionId is no longer a current calibration revision, so a stale edit stops
        // here.
        var gage = ReadCurrentRows<GageRevision>(tx).Single(g => g.GageUuid == input.GageUuid);
        var expected = ReadCurrentRows<CalibrationRevision>(tx)
            .Single(c => c.RevisionId == input.ExpectedRevisionId);
        var importedContext = StoreReader.ReadImportedCompletionContext(
            connection,
            input,
            expected,
            gage,
            allowHistory: false);
        // ToDictionary throws if two calendar rows share a revision id.
        var calculated = CalculateCalibrationCompletion(
            input,
            candidate,
            schedule,
            ReadRows<SkipCalendarRevision>(tx).ToDictionary(r => r.RevisionId),
            ReadRows<SkipCalendarDate>(tx));
        var result = calculated.Record;
        // For an imported completion the snapshot is nested: the original JSON is re-read as a
        // JsonElement so it stays structured under completionInputs, next to the
        // availabilityDecision evidence.
        if (importedContext is not null)
        {
            result = result with
            {
                DueInputsSnapshot = JsonSerializer.Serialize(new
                {
                    completionInputs = JsonSerializer.Deserialize<JsonElement>(result.DueInputsSnapshot),
                    availabilityDecision = importedContext.Evidence
                })
            };
        }
        return result;
    }

    /// <summary>
    /// Work out the completed calibration facts: the state, the schedule meaning, and the next due
    /// date from the interval and calendar or from the date chosen at completion.
    /// </summary>
    internal static CompletionCalculation CalculateCalibrationCompletion(
        CalibrationRecordInput input,
        CalibrationRevision candidate,
        ScheduleRevision? schedule,
        IReadOnlyDictionary<string, SkipCalendarRevision> calendars,
        IReadOnlyList<SkipCalendarDate> skipDates,
        bool reviewOnly = false)
    {
        // The comparison is exact and case-sensitive; "pass" is rejected.
        if (input.Outcome is not ("Pass" or "Fail"))
        {
            throw new InvalidStoreCommandException("Choose Pass or Fail to complete this calibration.");
        }
        // One of the two display names is enough; null, empty or whitespace-only names both count
        // as missing.
        if (string.IsNullOrWhiteSpace(input.Performer?.DisplayName) &&
            string.IsNullOrWhiteSpace(input.Provider?.DisplayName))
        {
            throw new InvalidStoreCommandException(
                "Record who performed the work (person or service provider) before completing.");
        }
        // A Verification Check always completes with no due date and returns both flags false. It
        // copies the schedule meaning, or NoSchedule when there is no schedule, and never runs the
        // interval path.
        if (candidate.WorkType == "Verification Check")
        {
            if (input.CompletionDueDate is not null)
            {
                throw new InvalidStoreCommandException(
                    "A Verification Check cannot change the full-calibration due date.");
            }
            var check = candidate with
            {
                State = CalibrationState.Completed,
                DueDateAtCompletion = null,
                ScheduleRevisionId = schedule?.RevisionId,
                ScheduleMeaningAtCompletion = schedule?.Meaning ?? ScheduleMeaning.NoSchedule,
                DueInputsSnapshot = JsonSerializer.Serialize(new
                {
                    input.PerformedOn,
                    input.Outcome,
                    dateSource = "verification_check_no_schedule_change"
                })
            };
            return new CompletionCalculation(check, false, false);
        }

        var meaning = schedule?.Meaning ?? ScheduleMeaning.NoSchedule;
        // Only a Pass on a Scheduled or NeverCalibrated gage advances. Both meanings need a
        // schedule, since a null schedule gives NoSchedule, so the null-forgiving access below
        // holds.
        var advances = input.Outcome == "Pass" &&
            meaning is ScheduleMeaning.Scheduled or ScheduleMeaning.NeverCalibrated;
        var manualDue = advances && schedule!.IntervalValue is null;
        // A completion due date is accepted only in the manual case; for example, a Fail on an
        // interval schedule that supplies one is rejected here.
        if (input.CompletionDueDate is not null && !manualDue)
        {
            throw new InvalidStoreCommandException(
                "A manual completion date is only for a passing calibration without an interval. It cannot override an interval, advance a failed gage, or change an unscheduled gage.");
        }

        DateOnly? due = null;
        if (advances)
        {
            // Legacy recurrence or pause rules and an open storage pause both block an advancing
            // completion before any date is worked out.
            if (ScheduleDates.HasLegacyRules(schedule!))
            {
                throw new InvalidStoreCommandException(
                    "This schedule uses recurrence or pause rules that need review before completion. Your saved progress is unchanged.");
            }
            if (schedule!.PauseKind == "storage")
            {
                throw new InvalidStoreCommandException(
                    "Resume the storage pause before completing a passing full calibration. Your saved work is kept.");
            }
            if (manualDue)
            {
                // With reviewOnly a missing date is allowed and leads to awaitingDue. A null due
                // makes the comparison below false, and a due on the work date itself passes.
                due = input.CompletionDueDate;
                if (due is null && !reviewOnly)
                {
                    throw new InvalidStoreCommandException(
                        "Choose the next due date in completion review for this gage without an interval. The previous due date has not been reused.");
                }
                if (due < input.PerformedOn)
                {
                    throw new InvalidStoreCommandException(
                        "The next due date cannot be before the calibration work date.");
                }
            }
            else
            {
                // IntervalValue is non-null here because manualDue is false, so this rejects zero
                // and negative intervals.
                if (schedule.IntervalValue <= 0)
                {
                    throw new InvalidStoreCommandException(
                        "Set a positive calibration interval before completing this scheduled gage.");
                }
                schedule = StoreReader.CurrentCalculationCalendar(schedule, calendars);
                // The check runs only when the review recorded a calendar id; the id it checks
                // against is the one from the refreshed schedule.
                if (input.CompletionCalendarRevisionId is { } reviewedCalendar &&
                    reviewedCalendar != schedule.SkipCalendarRevisionId)
                {
                    throw new InvalidStoreCommandException(
                        "This calendar changed. Reopen completion and refresh its review before completing; no date was saved.");
                }
                ScheduleDates.Validate(schedule);
                // PauseAfterPass leaves the due date null while meaning still becomes Scheduled.
                due = schedule.PauseAfterPass == true
                    ? null
                    : CalculateIntervalDue(input.PerformedOn, schedule, calendars, skipDates);
            }
            meaning = ScheduleMeaning.Scheduled;
        }

        // awaitingDue can only be true in a review-only manual completion. rawNextDate is the
        // interval result before skip-calendar adjustment, kept for comparison with the stored
        // due.
        var awaitingDue = manualDue && due is null;
        var intervalDue = due is not null && !manualDue;
        var calendarId = intervalDue ? schedule?.SkipCalendarRevisionId : null;
        DateOnly? rawNextDate = intervalDue ? ScheduleDates.RawNext(input.PerformedOn, schedule!) : null;
        // Order matters: a Fail is always "unchanged". A Pass on a NoSchedule gage has a null due,
        // giving "no_due_date". An unanchored interval pass with a date gives
        // "interval_and_skip_calendar".
        var dateSource = input.Outcome == "Fail" ? "unchanged"
            : manualDue ? "shop_selected_at_completion"
            : schedule?.PauseAfterPass == true ? "paused_after_pass"
            : due is null ? "no_due_date"
            : schedule?.CalendarAnchorDate is not null ? "anchored_calendar"
            : "interval_and_skip_calendar";

        // An awaiting-due record stays InProgress. The snapshot includes the skip calendar and its
        // dates only for an interval-derived due.
        var record = candidate with
        {
            State = awaitingDue ? CalibrationState.InProgress : CalibrationState.Completed,
            ScheduleRevisionId = schedule?.RevisionId,
            ScheduleMeaningAtCompletion = meaning,
            DueDateAtCompletion = due,
            DueInputsSnapshot = JsonSerializer.Serialize(new
            {
                input.PerformedOn,
                input.Outcome,
                schedule,
                nextDueDate = due,
                skipCalendar = calendarId is null ? null : calendars.GetValueOrDefault(calendarId),
                calendarDates = calendarId is null ? null : StoreReader.CalendarDates(calendarId, skipDates),
                rawNextDate,
                dateSource
            })
        };
        return new CompletionCalculation(record, manualDue, awaitingDue)
        {
            CalendarRevisionId = intervalDue ? schedule?.SkipCalendarRevisionId : null
        };
    }

    /// <summary>A passing calibration's next due date from the saved calendar rule, interval, and completion date.</summary>
    internal static DateOnly CalculateIntervalDue(
        DateOnly date,
        ScheduleRevision schedule,
        IReadOnlyDictionary<string, SkipCalendarRevision> calendars,
        IReadOnlyList<SkipCalendarDate> skipDates)
    {
        // ApplySkipCalendar gets the raw interval date and the completion date. The result must be
        // strictly after the completion date, so a calendar that lands on the same day is
        // rejected.
        try
        {
            var next = StoreReader.ApplySkipCalendar(
                ScheduleDates.RawNext(date, schedule),
                schedule,
                calendars,
                skipDates,
                date);
            if (next <= date)
            {
                throw new InvalidStoreCommandException(
                    "The calendar moves the next due date on or before the calibration date. Review the interval or calendar; no date was saved.");
            }
            return next;
        }
        catch (Exception error) when (error is ArgumentOutOfRangeException or OverflowException)
        {
            throw new InvalidStoreCommandException(
                "The interval would produce a date outside the supported calendar range. No date was saved.");
        }
    }
    #endregion

    /// <summary>
    /// Record (or idempotently re-open) a certificate-withdrawal / replacement decision.
    /// A replacement is one newly registered certificate. Requester and manager attribution
    /// of an existing decision cannot be overwritten.
    /// </summary>
    public CertificateDisposition ApplyCertificateDisposition(
        CertificateDispositionProposal input,
        string reviewHash,
        ActorSnapshot requester,
        Func<CertificateRenderInput, byte[]> render,
        ActorSnapshot? approvingManager = null,
        string? verifiedLicenseCompany = null)
    {
        // Arguments are checked before any transaction opens, so an invalid actor or a null
        // renderer touches nothing.
        ObjectDisposedException.ThrowIf(disposed, this);
        ValidateActor(requester);
        ArgumentNullException.ThrowIfNull(render);
        if (approvingManager is not null)
        {
            ValidateActor(approvingManager);
        }
        // The transaction is committed only at the end; an early return or exception disposes it
        // uncommitted, which rolls the work back.
        using var tx = connection.BeginTransaction();
        DemandRecordAccess(tx, requester);
        var manager = approvingManager is null
            ? null
            : DemandManager(tx, approvingManager.AccountRevisionId ?? "");

        // The id depends only on RequestId in "D" format, so repeating a request finds the same
        // row.
        var candidateId = "certificate-disposition:" + input.RequestId.ToString("D");
        // The request hash covers the whole proposal and the review hash, so any change in either
        // counts as different content.
        var requestHash = StoreReader.CertificateHash(JsonSerializer.Serialize(new { input, reviewHash }));
        var existing = StoreReader.FindCertificateDispositions(connection, tx, null, candidateId)
            .SingleOrDefault();
        // A replay returns the stored disposition only if content, requester and manager all match
        // exactly; no action row is added, and any mismatch throws instead of overwriting
        // attribution.
        if (existing is not null)
        {
            if (existing.RequestHash != requestHash ||
                existing.RequesterWindowsSid != requester.WindowsSid ||
                existing.RequesterAccountRevisionId != requester.AccountRevisionId ||
                existing.ManagerAccountRevisionId != manager?.RevisionId ||
                existing.ManagerWindowsSid != approvingManager?.WindowsSid)
            {
                throw new InvalidStoreCommandException(
                    "This document decision already belongs to different content or people. Its attribution cannot be overwritten.");
            }
            return existing;
        }

        var (review, newer, newEvidence) = StoreReader.CertificateDispositionContext(
            connection,
            tx,
            input,
            verifiedLicenseCompany);
        // The review hash must equal the one the requester confirmed; any change to certificate,
        // evidence, wording or access since then forces a new review.
        if (review.ReviewHash != reviewHash)
        {
            throw new InvalidStoreCommandException(
                "The certificate, saved evidence, shop wording or access settings changed. Review again; nothing was changed.");
        }
        if (review.RequiresManager && manager is null)
        {
            throw new InvalidStoreCommandException(
                "A Manager must approve this certificate withdrawal or replacement. The operator stays signed in.");
        }

        // The action records the kind-based command name, the trimmed reason and the request id;
        // its id ties every row below to this decision.
        var commandId = StoreSchema.InsertAction(
            connection,
            tx,
            requester,
            "calibration.certificate-" + input.Kind,
            "1",
            null,
            "accepted",
            input.Reason.Trim(),
            input.RequestId.ToString("D"));
        IssuedCalibrationCertificate? replacement = null;
        // A replacement certificate is issued only when the context returns new evidence, with its
        // input hash taken from the serialized evidence.
        if (newEvidence is not null)
        {
            replacement = CreateIssuedCertificate(
                tx,
                commandId,
                new CertificateIssueInput(
                    input.RequestId,
                    newEvidence.Facts.RevisionId,
                    StoreReader.CertificateHash(JsonSerializer.Serialize(newEvidence))),
                requester,
                render,
                newEvidence,
                newer!,
                input.Reason.Trim());
        }
        // Revision, entity and external key all equal the deterministic candidate id; that is what
        // lets the lookup above find a replayed request.
        var disposition = new CertificateDisposition
        {
            RevisionId = candidateId,
            EntityId = candidateId,
            ExternalKey = candidateId,
            CertificateId = input.CertificateId,
            Kind = input.Kind,
            ReplacementCertificateId = replacement?.RevisionId,
            Reason = input.Reason.Trim(),
            RequestHash = requestHash,
            SnapshotJson = review.SnapshotJson,
            RequestedBy = requester.DisplayName,
            RequesterWindowsSid = requester.WindowsSid,
            RequesterAccountRevisionId = requester.AccountRevisionId,
            ManagerAccountRevisionId = manager?.RevisionId,
            ManagerName = manager?.DisplayName,
            ManagerWindowsSid = approvingManager?.WindowsSid,
            RecordedAtUtc = DateTimeOffset.UtcNow
        };
        InsertValidatedRow(tx, commandId, disposition);
        InsertActionTarget(tx, commandId, nameof(IssuedCalibrationCertificate), newer!.EntityId, newer.RevisionId);
        InsertActionTarget(tx, commandId, nameof(CertificateDisposition), candidateId, candidateId);
        // Manager approval is logged as a separate access action, with the display name from the
        // stored manager record, targeting the same disposition.
        if (manager is not null)
        {
            var managerCommand = AccessAction(tx, approvingManager! with { DisplayName = manager.DisplayName }, "calibration.certificate-approve", input.Reason.Trim());
            InsertActionTarget(tx, managerCommand, nameof(CertificateDisposition), candidateId, candidateId);
        }
        CommitDomainCommand(tx);
        return disposition;
    }

    /// <summary>
    /// Record the observed inside/outside location of one equipment-home gage.
    /// </summary>
    public CustodyTransaction RecordCustody(CustodyInput input, ActorSnapshot actor)
    {
        // Validation and insertion happen in RecordCustodyInTransaction; an exception there leaves
        // the transaction uncommitted, so nothing is saved.
        ObjectDisposedException.ThrowIf(disposed, this);
        using var tx = connection.BeginTransaction();
        var transaction = RecordCustodyInTransaction(tx, input, actor);
        CommitDomainCommand(tx);
        return transaction;
    }
}
