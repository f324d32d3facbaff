using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter
{
    /// <summary>Records a reviewed correction of a calibration's performed date as a new revision.</summary>
    public CalibrationWriteResult CorrectCalibrationDate(CalibrationDateProposal input, string reviewHash, ActorSnapshot requester, ActorSnapshot? approvingManager = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(requester);
        if (approvingManager is not null)
        {
            ValidateActor(approvingManager);
        }

        // The receipt and the new revision ids both derive from the request id, so a retry with
        // the same id finds the receipt below instead of writing a second correction.
        var id = $"calibration-date:{input.RequestId:D}";
        // The hash covers the review hash as well as the input, so replaying a request against a
        // different review counts as different content.
        var requestHash = AccessPasswords.Subject(JsonSerializer.Serialize(new { input, reviewHash }));
        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, requester);
        if (approvingManager is not null)
        {
            DemandManager(transaction, approvingManager.AccountRevisionId ?? "");
        }

        var previousReceipt = ReadRows<CalibrationDateCorrection>(transaction).SingleOrDefault(receipt => receipt.RevisionId == id);
        if (previousReceipt is not null)
        {
            // A replay must match content, requester account, Windows SID and manager. Approving
            // with a manager where the first call had none, or the reverse, is refused.
            if (previousReceipt.RequestHash != requestHash
                || previousReceipt.RequesterAccountRevisionId != requester.AccountRevisionId
                || previousReceipt.RequesterWindowsSid != requester.WindowsSid
                || previousReceipt.ManagerAccountRevisionId != approvingManager?.AccountRevisionId)
            {
                throw new InvalidStoreCommandException("This correction request was already used for different content or people. Its recorded decision cannot be overwritten.");
            }

            // A replay returns the revision recorded by the first call, writes nothing and reports
            // it as not new.
            var recorded = ReadRows<CalibrationRevision>(transaction).Single(c => c.RevisionId == previousReceipt.CalibrationRevisionId);
            return new(recorded.EntityId, recorded.RevisionId, false);
        }

        StoreReader.DateCorrectionContext context;
        // Failures while building the context are re-raised as unrecorded, so the caller knows
        // nothing was written.
        try { context = StoreReader.ReadDateCorrectionContext(connection, input); }
        catch (InvalidStoreCommandException ex) { throw InvalidStoreCommandException.UnrecordedDateCorrection(ex.Message, ex); }
        var review = context.Review;
        // The review hash must still match the current history. Otherwise the approval would apply
        // to facts the requester never saw.
        if (review.ReviewHash != reviewHash)
        {
            throw InvalidStoreCommandException.UnrecordedDateCorrection("The calibration history, due information, files or access settings changed. Refresh the review before approving; nothing was saved.");
        }
        if (review.RequiresManager && approvingManager is null)
        {
            throw new InvalidStoreCommandException("A Manager must authenticate for this date correction. The operator's permissions stay unchanged.");
        }

        // When a manager approves, the action is recorded under the manager, with the display name
        // read from the stored account rather than from the snapshot passed in.
        var recordedBy = approvingManager is not null
            ? approvingManager with { DisplayName = DemandManager(transaction, approvingManager.AccountRevisionId!).DisplayName }
            : requester;
        var action = StoreSchema.InsertAction(connection, transaction, recordedBy, "calibration.correct-date", "1", null, "accepted", input.Reason.Trim(), input.RequestId.ToString("D"));
        var previous = context.Calibration;
        // Only the performed date changes here; every other fact is carried over from the
        // superseded revision.
        var next = previous with
        {
            RevisionId = id + ":record",
            SupersedesRevisionId = previous.RevisionId,
            RecordedAtUtc = DateTimeOffset.UtcNow,
            PerformedOn = input.PerformedOn,
        };
        if (review.CorrectionKind == "interval")
        {
            next = next with
            {
                ScheduleRevisionId = context.Schedule.RevisionId,
                DueDateAtCompletion = review.NextDueDate,
                ScheduleMeaningAtCompletion = ScheduleMeaning.Scheduled,
                DueInputsSnapshot = review.SnapshotJson,
            };
        }

        // This must run after the block above, because it wraps the review snapshot that block
        // installed. Imported completion evidence from the old snapshot is kept next to the new
        // snapshot rather than lost.
        if (review.CorrectionKind == "interval")
        {
            var evidence = StoreReader.ReadImportedCompletionEvidence(previous.DueInputsSnapshot);
            if (evidence is not null)
            {
                next = next with
                {
                    DueInputsSnapshot = JsonSerializer.Serialize(new
                    {
                        legacyImportSourceRevisionId = JsonSerializer.Deserialize<JsonElement>(review.SnapshotJson),
                        evidence,
                    }),
                };
            }
        }

        // The new revision is inserted first because the detail, evidence, standard and review
        // copies all point at its revision id.
        InsertValidatedRow(transaction, action, next);
        InsertActionTarget(transaction, action, nameof(CalibrationRevision), next.EntityId, next.RevisionId);
        // The detail copy takes this request's hash and reason, so its history shows which
        // correction produced it.
        var detail = ReadRows<CalibrationDetailRevision>(transaction).SingleOrDefault(row => row.CalibrationRevisionId == previous.RevisionId);
        if (detail is not null)
        {
            InsertValidatedRow(transaction, action, detail with
            {
                RevisionId = id + ":detail",
                SupersedesRevisionId = detail.RevisionId,
                CalibrationRevisionId = next.RevisionId,
                RequestSha256 = requestHash,
                RevisionReason = input.Reason.Trim(),
            });
        }

        // The evidence copy is given only the gage and the new date.
        var copyInput = new CalibrationRecordInput { GageUuid = context.Gage.GageUuid, PerformedOn = input.PerformedOn };
        CopyCalibrationEvidence(transaction, action, previous, next, copyInput, true);
        // Standard snapshots become new entities with fresh ids and no superseded link, each
        // attached to the new revision.
        foreach (var so in ReadRows<CalibrationStandardSnapshot>(transaction).Where(s => s.CalibrationRevisionId == previous.RevisionId))
        {
            var standardId = NewRevisionId("date-standard-copy");
            InsertValidatedRow(transaction, action, so with { RevisionId = standardId, EntityId = standardId, ExternalKey = standardId, SupersedesRevisionId = null, CalibrationRevisionId = next.RevisionId });
        }

        AppendRecordFiles(transaction, action, nameof(CalibrationRevision), previous.RevisionId, next.RevisionId, null);
        AppendCalibrationWorkflow(transaction, action, copyInput, previous, next, context.Gage, false);

        // Affected-work reviews are re-pointed at the new revision as superseding copies, so each
        // keeps its history chain.
        foreach (var reviewRow in ReadRows<AffectedWorkReviewRevision>(transaction).Where(r => r.CalibrationRevisionId == previous.RevisionId))
        {
            InsertValidatedRow(transaction, action, reviewRow with { RevisionId = NewRevisionId("date-review-copy"), SupersedesRevisionId = reviewRow.RevisionId, CalibrationRevisionId = next.RevisionId });
        }

        // The correction kind decides the gage state update. Interval corrections link the new
        // revision, while fixed-due and latest-fail pass none. Any other kind leaves gage state
        // unchanged.
        if (review.CorrectionKind == "interval")
        {
            AppendCalibrationGageState(transaction, action, context.Gage, context.Status?.StatusDefinitionRevisionId, input.PerformedOn, input.Reason.Trim(), next, input.PerformedOn, true, "calibration_date_correction");
        }
        else if (review.CorrectionKind == "fixed-due")
        {
            AppendCalibrationGageState(transaction, action, context.Gage, context.Status?.StatusDefinitionRevisionId, input.PerformedOn, input.Reason.Trim(), null, input.PerformedOn, true, "calibration_date_correction");
        }
        else if (review.CorrectionKind == "latest-fail")
        {
            if (review.RequiresRestrictedUseReview)
            {
                // Restricted-use review holds the gage instead of updating its state, using the
                // hold date the context supplied.
                HoldChangedRestrictedCalibration(transaction, action, previous, context.Gage, context.RestrictedHoldOn!.Value, input.PerformedOn);
            }
            else
            {
                AppendCalibrationGageState(transaction, action, context.Gage, context.Status?.StatusDefinitionRevisionId, input.PerformedOn, input.Reason.Trim(), null, input.PerformedOn, true, "calibration_completion");
            }
        }

        // The receipt is written last in the same transaction. If any step before it fails, no
        // receipt exists and the request id can be retried.
        InsertValidatedRow(transaction, action, new CalibrationDateCorrection
        {
            RevisionId = id,
            EntityId = id,
            ExternalKey = id,
            PreviousCalibrationRevisionId = previous.RevisionId,
            CalibrationRevisionId = next.RevisionId,
            ReviewedGageRevisionId = context.Gage.RevisionId,
            RequesterAccountRevisionId = requester.AccountRevisionId,
            RequesterWindowsSid = requester.WindowsSid,
            RequestedBy = requester.DisplayName,
            ManagerAccountRevisionId = approvingManager?.AccountRevisionId,
            ApprovedBy = approvingManager is null ? null : recordedBy.DisplayName,
            Reason = input.Reason.Trim(),
            RecordedAtUtc = next.RecordedAtUtc,
            RequestHash = requestHash,
            ReviewHash = reviewHash,
            SnapshotJson = review.SnapshotJson,
        });
        CommitDomainCommand(transaction);
        return new(next.EntityId, next.RevisionId, false);
    }

    private void AppendReadingLimits(SqliteTransaction transaction, string command, string readingId, CalibrationPlanPointFreeze point, CalibrationReadingInput reading)
    {
        // One evaluation row is written per result, each with its own id. No results means no
        // rows.
        foreach (var result in CalibrationLimitEvaluator.Evaluate(point, reading))
        {
            var revisionId = NewRevisionId("reading-limits");
            InsertValidatedRow(transaction, command, new ReadingLimitEvaluation
            {
                RevisionId = revisionId,
                EntityId = revisionId,
                ExternalKey = revisionId,
                ReadingRevisionId = readingId,
                RepeatNumber = result.RepeatNumber,
                RuleVersion = "numeric-limits-v1",
                LowerLimit = result.LowerLimit,
                UpperLimit = result.UpperLimit,
                AsFound = result.AsFound,
                AsLeft = result.AsLeft,
                Explanation = result.Explanation,
            });
        }
    }

    /// <param name="approval">
    /// Captured, authenticated Manager approval for a correction to an existing
    /// completed calibration. Saves that do not modify a completed record never
    /// pass this; they need no manager.
    /// </param>
    public CalibrationWriteResult SaveCalibrationRecord(CalibrationRecordInput input, ActorSnapshot actor, CalibrationCorrectionAuthorization? approval = null)
        => WriteCalibrationRecord(input, actor, false, approval);

    private CalibrationWriteResult WriteCalibrationRecord(CalibrationRecordInput input, ActorSnapshot actor, bool complete, CalibrationCorrectionAuthorization? approval = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(actor);
        ValidateCalibrationInput(input);
        // The revision id always comes from the request id. The entity id is either the existing
        // record's or a new one derived from the same request id.
        var revisionId = $"calibration-ui:{input.RequestId:D}";
        var entityId = input.EntityId ?? $"calibration:{input.RequestId:D}";
        // Idempotency (same request id, same content) is enforced; reusing a
        // request id for different content is refused.
        var requestHash = Convert.ToHexString(SHA256.HashData(complete ? JsonSerializer.SerializeToUtf8Bytes(new { operation = "complete", input }) : JsonSerializer.SerializeToUtf8Bytes(input)));
        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, actor);

        // A replay is detected by the revision id. It must carry the same hash stored on its
        // detail row. That hash includes a completion marker, so Save and Complete with identical
        // input never match each other. The correction approval is checked again before the first
        // result is returned.
        if (ReadRows<CalibrationRevision>(transaction).SingleOrDefault(row => row.RevisionId == revisionId) is not null)
        {
            var previousRequest = ReadRows<CalibrationDetailRevision>(transaction).Single(row => row.CalibrationRevisionId == revisionId).RequestSha256;
            if (previousRequest != requestHash) throw new InvalidStoreCommandException("This save request was already used for different calibration content.");
            DemandCorrectionRetry(transaction, revisionId, actor, approval);
            return new CalibrationWriteResult(entityId, revisionId, input.EntityId is null);
        }

        // These refusals come after the replay check, so an already-recorded request still returns
        // its result.
        if (!complete && input.CompletionDueDate is not null)
        {
            throw new InvalidStoreCommandException("Choose the next due date in completion review. Saving progress cannot post a completion date.");
        }
        if (!complete && input.CompletionAvailability is not null)
        {
            throw new InvalidStoreCommandException("Choose imported return availability in completion review. Saving progress cannot change that availability.");
        }
        if (!complete && input.CompletionUsage is not null)
        {
            throw new InvalidStoreCommandException("A usage baseline is adopted only during explicit completion review, not Save progress or a completed-record correction.");
        }
        if (!complete && input.CompletionCalendarRevisionId is not null)
        {
            throw new InvalidStoreCommandException("A reviewed calendar applies only to Complete, not Save progress or a completed-record correction.");
        }

        var previous = ReadCurrentRows<CalibrationRevision>(transaction).SingleOrDefault(row => row.EntityId == entityId);
        // The expected revision must still be current. A save made from a stale screen is refused
        // instead of overwriting newer work.
        if (input.EntityId is not null && (previous is null || previous.RevisionId != input.ExpectedRevisionId))
        {
            throw new InvalidStoreCommandException("This calibration changed after you opened it. Keep your draft and reload before saving.");
        }
        if (previous?.State is CalibrationState.Superseded or CalibrationState.Voided)
        {
            throw new InvalidStoreCommandException("A voided or superseded calibration cannot be edited here.");
        }
        if (previous is null && input.WorkType is not ("Calibration" or "Verification Check"))
        {
            throw new InvalidStoreCommandException("Choose a full Calibration or Verification Check.");
        }
        if (previous is not null && previous.WorkType != input.WorkType)
        {
            throw new InvalidStoreCommandException("The kind of work cannot change after Start. A verification check is not a full calibration.");
        }
        if (input.SelectedPointRevisionIds is not null && (previous is not null || input.WorkType != "Verification Check"))
        {
            throw new InvalidStoreCommandException("Select check points only when starting a new Verification Check.");
        }
        // This also refuses Complete on a record that was never saved, because there is no
        // previous state.
        if (complete && previous?.State != CalibrationState.InProgress)
        {
            throw new InvalidStoreCommandException("Only a saved in-progress calibration can be completed.");
        }
        if (previous?.State == CalibrationState.Completed && string.IsNullOrWhiteSpace(input.RevisionReason))
        {
            throw new InvalidStoreCommandException("Describe the correction to this completed calibration. Its earlier revision will remain in history.");
        }
        // A completed record keeps its date, outcome and work type under ordinary Save. Only other
        // details can be corrected here, with a reason.
        if (previous?.State == CalibrationState.Completed && (previous.PerformedOn != input.PerformedOn
            || previous.Outcome != input.Outcome || previous.WorkType != input.WorkType))
        {
            throw new InvalidStoreCommandException("Use Correct date for a completed calibration date. Completed result and work-type changes need a separate correction workflow; ordinary Save cannot change them.");
        }
        if (complete || previous?.State == CalibrationState.Completed)
        {
            if (input.Adjusted)
            {
                CalibrationAdjustmentChecks.Demand(input, previous?.RevisionId, ReadRows<CalibrationPlanPointFreeze>(transaction), ReadRows<Reading>(transaction), ReadRows<ReadingAttributePair>(transaction));
            }
        }
        // This list holds all gage revisions, not only current ones. Calibrations point at the
        // gage revision current when they started, so matches are made through the gage uuid.
        var gages = ReadRows<GageRevision>(transaction);
        var gage = ReadCurrentRows<GageRevision>(transaction).SingleOrDefault(row => row.GageUuid == input.GageUuid) ?? throw new InvalidStoreCommandException("Select a saved gage for this calibration.");
        if (previous is null) StoreReader.DemandCalibrationStartAllowed(connection, gage);
        // The gage's plan or schedule may change while an operator works.
        // Starting and completing must never attach new frozen evidence to
        // plan/schedule revisions the operator did not review.
        if (previous is null && gage.RevisionId != input.ExpectedGageRevisionId)
        {
            throw new InvalidStoreCommandException("The gage changed before this calibration started. Reload its measurement plan first.");
        }
        if (complete && gage.RevisionId != input.ExpectedGageRevisionId)
        {
            throw new InvalidStoreCommandException("The gage changed before completion. Reload the calibration and review its current schedule before completing.");
        }
        // An in-progress calibration is resumable, but a gage has only one.
        if (previous is null && ReadCurrentRows<CalibrationRevision>(transaction).Any(r => r.State == CalibrationState.InProgress
            && gages.Any(g => g.RevisionId == r.GageRevisionId && g.GageUuid == input.GageUuid)))
        {
            throw new InvalidStoreCommandException("This gage already has an in-progress calibration. Resume that record to continue its work.");
        }
        // A calibration stays with the gage uuid it started on, even after that gage has newer
        // revisions.
        if (previous is not null && gages.Single(row => row.RevisionId == previous.GageRevisionId).GageUuid != input.GageUuid)
        {
            throw new InvalidStoreCommandException("An existing calibration cannot be moved to a different gage.");
        }

        CalibrationCorrectionReview? correctionReview = null;
        if (previous?.State == CalibrationState.Completed)
        {
            // An authenticated Manager must approve a change to a completed
            // calibration when its review requires one. A stale or wrong
            // approval refuses the whole save and writes nothing.
            correctionReview = StoreReader.ReadCalibrationCorrectionReview(connection, transaction, input);
            // The correction review exists only for a completed record. An approval offered for
            // any other state is refused below.
            if (correctionReview.RequiresManager && approval is null)
            {
                throw new InvalidStoreCommandException("A Manager must approve corrections to completed calibration details, readings or files. Save from the calibration record to review and approve the changes.");
            }
            if (approval is not null)
            {
                ValidateActor(approval.Manager);
                DemandManager(transaction, approval.Manager.AccountRevisionId ?? "");
                // An approval is valid only for the exact review the manager saw. A changed review
                // hash refuses the save before anything is written.
                if (approval.ReviewHash != correctionReview.ReviewHash)
                {
                    throw new InvalidStoreCommandException("The reviewed correction, files, gage or access settings changed. Review the changes again; nothing was saved.");
                }
            }
        }
        else if (approval is not null)
        {
            throw new InvalidStoreCommandException("Correction approval applies only to a completed calibration.");
        }

        // The action name is complete, start or revise. A save without a reason is recorded as
        // saved progress.
        var action = StoreSchema.InsertAction(connection, transaction, actor, complete ? "calibration.complete" : previous is null ? "calibration.start" : "calibration.revise", "1", null, "accepted", input.RevisionReason ?? "Saved calibration progress.", input.RequestId.ToString("D"));
        var technician = ResolveOwner(transaction, action, input.Performer is null ? null : input.Performer with { TargetType = "person" }, "employee", previous is null, previous?.TechnicianPersonRevisionId).RevisionId;
        // A blank provider or department name stores no reference rather than resolving an empty
        // entry.
        var provider = string.IsNullOrWhiteSpace(input.Provider?.DisplayName) ? null : ResolveOrganization(transaction, action, input.Provider, "calibrator", previous is null, previous?.ProviderOrganizationRevisionId).RevisionId;
        var department = string.IsNullOrWhiteSpace(input.Department?.DisplayName) ? null : ResolvePickListItem(transaction, action, "department", "Department", input.Department, previous is null, previous?.DepartmentPickListItemRevisionId).RevisionId;
        var schedule = ReadCurrentRows<ScheduleRevision>(transaction).SingleOrDefault(row => row.GageRevisionId == gage.RevisionId);
        // A new record freezes the gage's current identity, template and schedule at start. An
        // existing record keeps its frozen copies and gage and schedule ids, because the with
        // block overrides only the editable fields.
        var next = (previous ?? new CalibrationRevision { RevisionId = revisionId, EntityId = entityId, ExternalKey = $"UI:CALIBRATION:{input.RequestId}", GageRevisionId = gage.RevisionId, ScheduleRevisionId = schedule?.RevisionId, TemplateRevisionId = gage.TemplateRevisionId, WorkType = "", AsFoundCondition = "", Outcome = "", State = CalibrationState.Draft, FrozenHumanGageId = gage.HumanGageId, FrozenDescription = gage.Description, FrozenModel = gage.Model, FrozenSerialNumber = gage.SerialNumber, FrozenMeasurementUnit = gage.MeasurementUnit, ScheduleMeaningAtCompletion = schedule?.Meaning ?? ScheduleMeaning.NoSchedule }) with
        {
            RevisionId = revisionId,
            SupersedesRevisionId = previous?.RevisionId,
            RecordedAtUtc = DateTimeOffset.UtcNow,
            PerformedOn = input.PerformedOn,
            TechnicianPersonRevisionId = technician,
            ProviderOrganizationRevisionId = provider,
            DepartmentPickListItemRevisionId = department,
            WorkType = input.WorkType,
            AsFoundCondition = input.AsFoundCondition,
            Outcome = input.Outcome,
            Findings = input.Findings,
            ActionRequired = input.ActionRequired,
            CertificateNumber = input.CertificateNumber,
            CertificateIssuer = input.CertificateIssuer,
            ActualHours = input.ActualHours,
            ActualCost = input.ActualCost,
            AccountReference = input.AccountReference,
            JobReference = input.JobReference,
            PurchaseOrder = input.PurchaseOrder,
            CustomerReference = input.CustomerReference,
            UncertaintyValue = input.UncertaintyValue,
            UncertaintyUnit = input.UncertaintyUnit,
            UncertaintyKind = input.UncertaintyKind,
        };
        // Completion facts are applied before the insert, so the completed revision is written
        // once with them.
        if (complete) next = CompleteCalibrationFacts(transaction, input, next, schedule);
        InsertValidatedRow(transaction, action, next);
        InsertActionTarget(transaction, action, nameof(CalibrationRevision), next.EntityId, next.RevisionId);
        var previousDetail = ReadRows<CalibrationDetailRevision>(transaction).SingleOrDefault(row => row.CalibrationRevisionId == previous?.RevisionId);
        // The shop time zone is inherited from the earlier detail, so a later shop change never
        // reinterprets a recorded local time. The first detail takes the single current shop's
        // zone.
        var detail = new CalibrationDetailRevision
        {
            RevisionId = revisionId + ":detail",
            EntityId = entityId + ":detail",
            ExternalKey = $"UI:CALIBRATION-DETAIL:{input.RequestId}",
            SupersedesRevisionId = previousDetail?.RevisionId,
            CalibrationRevisionId = revisionId,
            PerformedLocalTime = string.IsNullOrWhiteSpace(input.PerformedLocalTime) ? null : input.PerformedLocalTime,
            ShopTimeZoneId = previousDetail?.ShopTimeZoneId ?? ReadCurrentRows<ShopRevision>(transaction).Single().TimeZoneId,
            EstimatedHours = input.EstimatedHours,
            EstimatedCost = input.EstimatedCost,
            Adjusted = input.Adjusted,
            RevisionReason = input.RevisionReason,
            RequestSha256 = requestHash,
        };
        InsertValidatedRow(transaction, action, detail);
        CopyCalibrationEvidence(transaction, action, previous, next, input, false);
        AppendCalibrationStandards(transaction, action, previous, next, input.Standards);
        AppendRecordFiles(transaction, action, nameof(CalibrationRevision), previous?.RevisionId, revisionId, input.Files);
        // The restricted-use hold check runs only when a completed record is being corrected.
        if (previous?.State == CalibrationState.Completed)
        {
            HoldChangedRestrictedCalibration(transaction, action, previous, gage, input.PerformedOn);
        }
        AppendCalibrationWorkflow(transaction, action, input, previous, next, gage, complete);
        if (complete)
        {
            // A usage baseline is adopted only on completion. Earlier guards already refuse it on
            // Save.
            AppendCompletionUsage(transaction, action, input, next, gage, actor);
        }
        AppendAffectedWorkReview(transaction, action, input, previous, next, complete);
        if (approval is not null)
        {
            // The review is non-null here, because an approval is accepted only for a completed
            // record.
            AppendCorrectionApproval(transaction, action, input, next, gage, actor, correctionReview!, approval);
        }
        // Every row above commits together or not at all.
        CommitDomainCommand(transaction);
        return new CalibrationWriteResult(entityId, revisionId, previous is null);
    }
}
