/*
 * Records calibration work as new revision rows that supersede earlier ones, one SQLite
 * transaction per command, each tied to an inserted audit action. CorrectCalibrationDate moves a
 * completed calibration to a new performed date. It copies the record, its detail, evidence,
 * standards, files, workflow and affected-work reviews onto a new revision, then writes a
 * CalibrationDateCorrection row. SaveCalibrationRecord goes through WriteCalibrationRecord to
 * start or revise a calibration; that method also handles completion when its complete flag is
 * set. Both commands build the new revision id from the request GUID, so a replay finds the
 * earlier row and returns its result if the stored hash and people match. Every command checks
 * disposal, actor and record access before reading, and ends with CommitDomainCommand.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Returns the calibration's existing entity id and the new or replayed revision id. The third
    /// result value is always false here, because a correction keeps the previous EntityId rather
    /// than starting a calibration.
    /// </summary>
    public CalibrationWriteResult CorrectCalibrationDate(CalibrationDateProposal input, string reviewHash, ActorSnapshot requester, ActorSnapshot? approvingManager = null)
    {
        // All argument checks run before a transaction opens, so a bad argument touches no data.
        // The approving manager is validated only when one is supplied.
        ObjectDisposedException.ThrowIf(disposed, this); ArgumentNullException.ThrowIfNull(input); ValidateActor(requester); if (approvingManager is not null) ValidateActor(approvingManager);
        // Access is demanded inside the transaction, so the check and the writes see the same
        // data. Any throw before CommitDomainCommand leaves the transaction uncommitted when it is
        // disposed.
        using var transaction=connection.BeginTransaction(); DemandRecordAccess(transaction, requester);
        // A supplied manager is checked before the replay lookup, so even a replayed request needs
        // a manager who still passes DemandManager.
        if(approvingManager is not null) DemandManager(transaction, approvingManager.AccountRevisionId??"");
        // The request GUID in "D" format gives the correction row's RevisionId, EntityId and
        // ExternalKey. It is also the prefix of the ":record" and ":detail" revision ids, which is
        // why a replay is found by this key alone.
        var commandId="calibration-date:"+input.RequestId.ToString("D");
        // The hash covers the proposal and the review hash together. Reusing the request id with a
        // different date, reason or review therefore fails the comparison below.
        var requestHash=AccessPasswords.Subject(JsonSerializer.Serialize(new{input,reviewHash}));
        var existing=ReadRows<CalibrationDateCorrection>(transaction,false).SingleOrDefault(r=>r.RevisionId==commandId);
        if(existing is not null)
        {
            // A replay must match the request hash, the requester's account revision and Windows
            // SID, and the manager's account revision. Two null manager ids count as a match.
            if(existing.RequestHash!=requestHash||existing.RequesterAccountRevisionId!=requester.AccountRevisionId||
               existing.RequesterWindowsSid!=requester.WindowsSid||existing.ManagerAccountRevisionId!=approvingManager?.AccountRevisionId)
                throw new InvalidStoreCommandException("This correction request was already used for different content or people. Its recorded decision cannot be overwritten.");
            // Returns the revision the earlier correction produced and writes nothing.
            var saved=ReadRows<CalibrationRevision>(transaction,false).Single(c=>c.RevisionId==existing.CalibrationRevisionId);
            return new CalibrationWriteResult(saved.EntityId,saved.RevisionId,false);
        }
        StoreReader.DateCorrectionContext context;
        // Read failures are rewrapped as the same kind of refusal as a stale review. The original
        // exception is kept as the inner exception.
        try { context=StoreReader.ReadDateCorrectionContext(connection,input); }
        catch(InvalidStoreCommandException exception){ throw InvalidStoreCommandException.UnrecordedDateCorrection(exception.Message,exception); }
        var review=context.Review;
        // The caller's hash must equal the review recomputed inside this transaction. This refuses
        // a correction approved against history, files or access that has since changed.
        if(review.ReviewHash!=reviewHash) throw InvalidStoreCommandException.UnrecordedDateCorrection("The calibration history, due information, files or access settings changed. Refresh the review before approving; nothing was saved.");
        // This check comes after the review, because only the review decides whether a manager is
        // needed.
        if(review.RequiresManager&&approvingManager is null) throw new InvalidStoreCommandException("A Manager must authenticate for this date correction. The operator's permissions stay unchanged.");
        // With a manager, the action is recorded under the manager, using the display name that
        // DemandManager returns from the store. The same name becomes ApprovedBy below. Without a
        // manager, the requester is used as given.
        var displayedDue=approvingManager is null?requester:approvingManager with{DisplayName=DemandManager(transaction,approvingManager.AccountRevisionId!).DisplayName};
        var action=StoreSchema.InsertAction(connection,transaction,displayedDue,"calibration.correct-date","1",null,"accepted",input.Reason.Trim(),input.RequestId.ToString("D"),null);
        var previous=context.Calibration;
        // The copy keeps EntityId and every other field, supersedes the previous revision, and
        // changes only the id, the recording time and PerformedOn.
        var corrected=previous with{RevisionId=commandId+":record",SupersedesRevisionId=previous.RevisionId,RecordedAtUtc=DateTimeOffset.UtcNow,PerformedOn=input.PerformedOn};
        // An interval correction takes the due date and snapshot from the review. It requires a
        // current schedule, which the null-forgiving operator assumes is present.
        if(review.CorrectionKind=="interval") corrected=corrected with{ScheduleRevisionId=context.Schedule!.RevisionId,DueDateAtCompletion=review.NextDueDate,ScheduleMeaningAtCompletion=ScheduleMeaning.Scheduled,DueInputsSnapshot=review.SnapshotJson};
        if(review.CorrectionKind=="interval")
        {
            // Replacing the snapshot would drop any imported completion evidence held in the
            // previous one. In that case the new snapshot nests both, as {dateCorrection,
            // availabilityDecision}.
            var evidence=StoreReader.ReadImportedCompletionEvidence(previous.DueInputsSnapshot);
            if(evidence is not null) corrected=corrected with{DueInputsSnapshot=JsonSerializer.Serialize(new{dateCorrection=JsonSerializer.Deserialize<JsonElement>(review.SnapshotJson),availabilityDecision=evidence})};
        }
        InsertValidatedRow(transaction,action,corrected);
        // Links the action to the new calibration revision, so the audit trail names what changed.
        InsertActionTarget(transaction,action,"CalibrationRevision",corrected.EntityId,corrected.RevisionId);
        // There is at most one detail per calibration revision. Its copy points at the corrected
        // revision and records this request's hash and trimmed reason.
        var details=ReadRows<CalibrationDetailRevision>(transaction,false).SingleOrDefault(d=>d.CalibrationRevisionId==previous.RevisionId);
        if(details is not null) InsertValidatedRow(transaction,action,details with{RevisionId=commandId+":detail",SupersedesRevisionId=details.RevisionId,CalibrationRevisionId=corrected.RevisionId,RequestSha256=requestHash,RevisionReason=input.Reason.Trim()});
        // A minimal record input carrying only the gage and the new date, for the helpers that
        // expect a CalibrationRecordInput.
        var input2=new CalibrationRecordInput{GageUuid=context.Gage.GageUuid,PerformedOn=input.PerformedOn,Readings=null!,Environment=null!};
        CopyCalibrationEvidence(transaction,action,previous,corrected,input2,true);
        // Standards are copied with fresh ids and no SupersedesRevisionId. Each copy therefore
        // starts its own entity rather than continuing the old one.
        foreach(var standard in ReadRows<CalibrationStandardSnapshot>(transaction,false).Where(standard=>standard.CalibrationRevisionId==previous.RevisionId))
        {
            var id=NewRevisionId("date-standard-copy"); InsertValidatedRow(transaction,action,standard with{RevisionId=id,EntityId=id,ExternalKey=id,SupersedesRevisionId=null,CalibrationRevisionId=corrected.RevisionId});
        }
        // Carries the existing files onto the new revision. The null list adds no new files.
        AppendRecordFiles(transaction,action,"CalibrationRevision",previous.RevisionId,corrected.RevisionId,null);
        // Passes false for complete, as the save path does for non-completion writes.
        AppendCalibrationWorkflow(transaction,action,input2,previous,corrected,context.Gage,false);
        // Affected-work reviews get fresh random ids but do supersede the old rows, unlike the
        // standard copies above.
        foreach(var old in ReadRows<AffectedWorkReviewRevision>(transaction,false).Where(r=>r.CalibrationRevisionId==previous.RevisionId)) InsertValidatedRow(transaction,action,old with{RevisionId=NewRevisionId("date-review-copy"),SupersedesRevisionId=old.RevisionId,CalibrationRevisionId=corrected.RevisionId});
        // The gage state follows the review's kind. "interval" links the corrected revision,
        // "fixed-due" links none, and "latest-fail" either places a restricted-use hold or reposts
        // completion state. Any other kind leaves the gage state untouched.
        if(review.CorrectionKind=="interval")
            AppendCalibrationGageState(transaction,action,context.Gage,context.Status?.StatusDefinitionRevisionId,input.PerformedOn,input.Reason.Trim(),corrected,input.PerformedOn,true,"calibration_date_correction");
        else if(review.CorrectionKind=="fixed-due")
            AppendCalibrationGageState(transaction,action,context.Gage,context.Status?.StatusDefinitionRevisionId,input.PerformedOn,input.Reason.Trim(),null,input.PerformedOn,true,"calibration_date_correction");
        else if(review.CorrectionKind=="latest-fail")
        {
            // When restricted-use review is required, the context must carry RestrictedHoldOn; the
            // null-forgiving operator assumes it does.
            if(review.RequiresRestrictedUseReview) HoldChangedRestrictedCalibration(transaction,action,previous,context.Gage,context.RestrictedHoldOn!.Value,input.PerformedOn);
            else AppendCalibrationGageState(transaction,action,context.Gage,context.Status?.StatusDefinitionRevisionId,input.PerformedOn,input.Reason.Trim(),null,input.PerformedOn,true,"calibration_completion");
        }
        // Written last, after every copy succeeds. Its id is the replay key checked at the top,
        // and it keeps the hashes, people and snapshot behind the decision.
        InsertValidatedRow(transaction,action,new CalibrationDateCorrection{RevisionId=commandId,EntityId=commandId,ExternalKey=commandId,PreviousCalibrationRevisionId=previous.RevisionId,CalibrationRevisionId=corrected.RevisionId,ReviewedGageRevisionId=context.Gage.RevisionId,RequesterAccountRevisionId=requester.AccountRevisionId,RequesterWindowsSid=requester.WindowsSid,RequestedBy=requester.DisplayName,ManagerAccountRevisionId=approvingManager?.AccountRevisionId,ApprovedBy=approvingManager is null?null:displayedDue.DisplayName,Reason=input.Reason.Trim(),RecordedAtUtc=corrected.RecordedAtUtc,RequestHash=requestHash,ReviewHash=reviewHash,SnapshotJson=review.SnapshotJson});
        CommitDomainCommand(transaction); return new(corrected.EntityId,corrected.RevisionId,false);
    }
    /// <summary>
    /// The save-progress entry. Passing complete as false means completion-only fields and custody
    /// movement are refused.
    /// </summary>
    public CalibrationWriteResult SaveCalibrationRecord(CalibrationRecordInput input,ActorSnapshot actor,CalibrationCorrectionAuthorization? approval=null)
        =>WriteCalibrationRecord(input,actor,false,approval);
    /// <summary>
    /// Starts, revises or completes a calibration. It returns true in the third value only when a
    /// new calibration entity was started.
    /// </summary>
    private CalibrationWriteResult WriteCalibrationRecord(CalibrationRecordInput input,ActorSnapshot actor,bool complete,CalibrationCorrectionAuthorization? approval=null)
    {
        ObjectDisposedException.ThrowIf(disposed,this);
        ArgumentNullException.ThrowIfNull(input); ValidateActor(actor); ValidateCalibrationInput(input);
        // Checked before the transaction opens, so a misplaced movement fails without touching the
        // store.
        if(!complete&&input.CompletionMovement is not null) throw new InvalidStoreCommandException("Location and custody changes belong to calibration completion.");
        using var transaction=connection.BeginTransaction(); DemandRecordAccess(transaction,actor);
        // Example: a new record with RequestId g gets revision "calibration-ui:g" and entity
        // "calibration:g". An existing record keeps its supplied EntityId.
        var revisionId="calibration-ui:"+input.RequestId.ToString("D");
        var entityId=input.EntityId??"calibration:"+input.RequestId.ToString("D");
        // Completion hashes the input wrapped with action "complete", so the same input sent as a
        // save and as a completion gives different hashes. The value is uppercase hex of SHA-256.
        var hash=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(complete?JsonSerializer.SerializeToUtf8Bytes(new{action="complete",record=input}):JsonSerializer.SerializeToUtf8Bytes(input)));
        var existing=ReadRows<CalibrationRevision>(transaction,false).SingleOrDefault(row=>row.RevisionId==revisionId);
        if(existing is not null)
        {
            // The replay check compares the detail row written with every revision below. A replay
            // of a new start returns true again, because input.EntityId is still null.
            if(ReadRows<CalibrationDetailRevision>(transaction,false).Single(row=>row.CalibrationRevisionId==revisionId).RequestSha256!=hash)
                throw new InvalidStoreCommandException("This save request was already used for different calibration content.");
            DemandCorrectionRetry(transaction,revisionId,actor,approval);
            return new(entityId,revisionId,input.EntityId is null);
        }
        // Movement is validated only on completion, after the replay check, so a replayed
        // completion is not re-validated.
        if(complete) StoreReader.ValidateCompletionMovement(connection,input);
        // These completion-review fields may only arrive with Complete. A progress save or a
        // completed-record revision must leave them null.
        if(!complete&&input.CompletionDueDate is not null)
            throw new InvalidStoreCommandException("Choose the next due date in completion review. Saving progress cannot post a completion date.");
        if(!complete&&input.CompletionAvailability is not null)
            throw new InvalidStoreCommandException("Choose imported return availability in completion review. Saving progress cannot change that availability.");
        if(!complete&&input.CompletionUsage is not null)
            throw new InvalidStoreCommandException("A usage baseline is adopted only during explicit completion review, not Save progress or a completed-record correction.");
        if(!complete&&input.CompletionCalendarRevisionId is not null)
            throw new InvalidStoreCommandException("A reviewed calendar applies only to Complete, not Save progress or a completed-record correction.");
        // Optimistic concurrency: an existing record is written only when its current revision is
        // the one the user opened.
        var previous=ReadCurrentRows<CalibrationRevision>(transaction).SingleOrDefault(row=>row.EntityId==entityId);
        if(input.EntityId is not null&&(previous is null||previous.RevisionId!=input.ExpectedRevisionId))
            throw new InvalidStoreCommandException("This calibration changed after you opened it. Keep your draft and reload before saving.");
        if(previous?.State is CalibrationState.Voided or CalibrationState.Superseded)
            throw new InvalidStoreCommandException("A voided or superseded calibration cannot be edited here.");
        // A new record must pick one of the two work types. An existing record must keep its own.
        if(previous is null&&input.WorkType is not ("Calibration" or "Verification Check")) throw new InvalidStoreCommandException("Choose Full calibration or Quick Spot Check.");
        if(previous is not null&&previous.WorkType!=input.WorkType)
            throw new InvalidStoreCommandException("The kind of work cannot change after Start. A spot check is not a full calibration.");
        if(input.SelectedPointRevisionIds is not null&&(previous is not null||input.WorkType!="Verification Check"))
            throw new InvalidStoreCommandException("Select check points only when starting a new Verification Check.");
        // A null previous also fails this test, so Complete always needs a saved draft.
        if(complete&&previous?.State is not CalibrationState.Draft) throw new InvalidStoreCommandException("Only a saved in-progress calibration can be completed.");
        // A completed record may change only fields other than date, outcome and work type, and
        // only with a reason. Those three have their own correction paths.
        if(previous?.State==CalibrationState.Completed&&string.IsNullOrWhiteSpace(input.RevisionReason))
            throw new InvalidStoreCommandException("Describe the correction to this completed calibration. Its earlier revision will remain in history.");
        if(previous?.State==CalibrationState.Completed&&(
            previous.PerformedOn!=input.PerformedOn||previous.Outcome!=input.Outcome||previous.WorkType!=input.WorkType))
            throw new InvalidStoreCommandException("Use Correct date for a completed calibration date. To change Pass or Fail, or the kind of work, use the correction screen. Ordinary Save cannot change them.");
        // Both conditions guarantee a previous revision, which the null-forgiving operator relies
        // on.
        if((complete||previous?.State==CalibrationState.Completed)&&input.Adjusted)
            CalibrationAdjustmentChecks.Demand(input,previous!.RevisionId,ReadRows<CalibrationPlanPointFreeze>(transaction,false),ReadRows<Reading>(transaction,false),ReadRows<ReadingAttributePair>(transaction,false));
        // Holds every gage revision, not only current ones, to map a calibration's gage revision
        // back to its gage UUID.
        var gages=ReadRows<GageRevision>(transaction,false);
        var gage=ReadCurrentRows<GageRevision>(transaction).SingleOrDefault(row=>row.GageUuid==input.GageUuid)??throw new InvalidStoreCommandException("Select a saved gage for this calibration.");
        // The gage revision must match what the user loaded when starting and when completing.
        // Plain revisions skip this check.
        if(previous is null&&gage.RevisionId!=input.ExpectedGageRevisionId) throw new InvalidStoreCommandException("The gage changed before this calibration started. Reload its measurement plan first.");
        if(complete&&gage.RevisionId!=input.ExpectedGageRevisionId) throw new InvalidStoreCommandException("The gage changed before completion. Reload the calibration and review its current schedule before completing.");
        // Allows at most one draft per gage, counting drafts tied to any revision of that gage.
        if(previous is null&&ReadCurrentRows<CalibrationRevision>(transaction).Any(r=>r.State==CalibrationState.Draft&&gages.Any(g=>g.RevisionId==r.GageRevisionId&&g.GageUuid==input.GageUuid))) throw new InvalidStoreCommandException("This gage already has an in-progress calibration. Resume that record to continue its work.");
        if(previous is not null&&gages.Single(row=>row.RevisionId==previous.GageRevisionId).GageUuid!=input.GageUuid) throw new InvalidStoreCommandException("An existing calibration cannot be moved to a different gage.");
        CalibrationCorrectionReview? correctionReview=null;
        // Only revisions of completed records get a correction review. A manager approval must
        // match that review's hash, and an approval sent for any other state is refused.
        if(previous?.State==CalibrationState.Completed)
        {
            correctionReview=StoreReader.ReadCalibrationCorrectionReview(connection,transaction,input);
            if(correctionReview.RequiresManager&&approval is null)
                throw new InvalidStoreCommandException("A Manager must approve corrections to completed calibration details, readings or files. Save from the calibration record to review and approve the changes.");
            if(approval is not null)
            {
                ValidateActor(approval.Manager); DemandManager(transaction,approval.Manager.AccountRevisionId??"");
                if(approval.ReviewHash!=correctionReview.ReviewHash)
                    throw new InvalidStoreCommandException("The reviewed correction, files, gage or access settings changed. Review the changes again; nothing was saved.");
            }
        }
        else if(approval is not null) throw new InvalidStoreCommandException("Correction approval applies only to a completed calibration.");
        // The action name is calibration.complete, calibration.start or calibration.revise. The
        // reason defaults when none is given.
        var action=StoreSchema.InsertAction(connection,transaction,actor,complete?"calibration.complete":(previous is null?"calibration.start":"calibration.revise"),"1",null,"accepted",
            input.RevisionReason??"Saved calibration progress.",input.RequestId.ToString("D"),null);
        var techId=ResolveOwner(transaction,action,input.Performer is null?null:input.Performer with{TargetType="person"},"employee",previous is null,previous?.TechnicianPersonRevisionId,null).Item1;
        // A blank provider or department name stores null for that link rather than keeping the
        // previous one.
        var providerId=string.IsNullOrWhiteSpace(input.Provider?.DisplayName)?null:ResolveOrganization(transaction,action,input.Provider,"calibrator",previous is null,previous?.ProviderOrganizationRevisionId).RevisionId;
        var departmentId=string.IsNullOrWhiteSpace(input.Department?.DisplayName)?null:ResolvePickListItem(transaction,action,"department","Department",input.Department!,previous is null,previous?.DepartmentPickListItemRevisionId).RevisionId;
        var schedule=ReadCurrentRows<ScheduleRevision>(transaction).SingleOrDefault(row=>row.GageRevisionId==gage.RevisionId);
        // A new record freezes the gage's identity fields and its schedule at start; the
        // with-expression below never changes those. Every other listed field is overwritten from
        // the input on each save.
        var calibration=(previous??new CalibrationRevision{RevisionId=revisionId,EntityId=entityId,ExternalKey="UI:CALIBRATION:"+input.RequestId,GageRevisionId=gage.RevisionId,ScheduleRevisionId=schedule?.RevisionId,TemplateRevisionId=gage.TemplateRevisionId,WorkType="",AsFoundCondition="",Outcome="",State=CalibrationState.Draft,FrozenHumanGageId=gage.HumanGageId,FrozenDescription=gage.Description,FrozenModel=gage.Model,FrozenSerialNumber=gage.SerialNumber,FrozenMeasurementUnit=gage.MeasurementUnit,ScheduleMeaningAtCompletion=schedule?.Meaning??ScheduleMeaning.NoSchedule})
            with{RevisionId=revisionId,SupersedesRevisionId=previous?.RevisionId,RecordedAtUtc=DateTimeOffset.UtcNow,PerformedOn=input.PerformedOn,TechnicianPersonRevisionId=techId,ProviderOrganizationRevisionId=providerId,DepartmentPickListItemRevisionId=departmentId,WorkType=input.WorkType,AsFoundCondition=input.AsFoundCondition,Outcome=input.Outcome,Findings=input.Findings,ActionRequired=input.ActionRequired,CertificateNumber=input.CertificateNumber,CertificateIssuer=input.CertificateIssuer,ActualHours=input.ActualHours,ActualCost=input.ActualCost,AccountReference=input.AccountReference,JobReference=input.JobReference,PurchaseOrder=input.PurchaseOrder,CustomerReference=input.CustomerReference,UncertaintyValue=input.UncertaintyValue,UncertaintyUnit=input.UncertaintyUnit,UncertaintyKind=input.UncertaintyKind};
        // Completion facts are applied before insert, so the completed revision is written once.
        if(complete) calibration=CompleteCalibrationFacts(transaction,input,calibration,schedule);
        InsertValidatedRow(transaction,action,calibration);
        InsertActionTarget(transaction,action,"CalibrationRevision",calibration.EntityId,calibration.RevisionId);
        var oldDetail=ReadRows<CalibrationDetailRevision>(transaction,false).SingleOrDefault(row=>row.CalibrationRevisionId==previous?.RevisionId);
        // A new detail row is written for every revision. Blank local time becomes null, and the
        // time zone is kept from the old detail or else taken from the single current shop.
        InsertValidatedRow(transaction,action,new CalibrationDetailRevision{RevisionId=revisionId+":detail",EntityId=entityId+":detail",ExternalKey="UI:CALIBRATION-DETAIL:"+input.RequestId,SupersedesRevisionId=oldDetail?.RevisionId,CalibrationRevisionId=revisionId,PerformedLocalTime=string.IsNullOrWhiteSpace(input.PerformedLocalTime)?null:input.PerformedLocalTime,ShopTimeZoneId=oldDetail?.ShopTimeZoneId??ReadCurrentRows<ShopRevision>(transaction).Single().TimeZoneId,EstimatedHours=input.EstimatedHours,EstimatedCost=input.EstimatedCost,Adjusted=input.Adjusted,RevisionReason=input.RevisionReason,RequestSha256=hash});
        CopyCalibrationEvidence(transaction,action,previous,calibration,input,false);
        AppendCalibrationStandards(transaction,action,previous,calibration,input.Standards);
        AppendRecordFiles(transaction,action,"CalibrationRevision",previous?.RevisionId,revisionId,input.Files);
        // Revising a completed record rechecks whether the change calls for a restricted-use hold.
        if(previous?.State==CalibrationState.Completed)
            HoldChangedRestrictedCalibration(transaction,action,previous,gage,input.PerformedOn);
        AppendCalibrationWorkflow(transaction,action,input,previous,calibration,gage,complete);
        // Usage and custody are recorded only on completion. The movement takes this request's id
        // and gage, so it shares the replay key.
        if(complete) AppendCompletionUsage(transaction,action,input,calibration,gage,actor);
        if(complete)
        {
            var movement=input.CompletionMovement?.Custody;
            if(movement is not null) RecordCustodyInTransaction(transaction,movement with{RequestId=input.RequestId,GageUuid=input.GageUuid},actor);
        }
        AppendAffectedWorkReview(transaction,action,input,previous,calibration,complete);
        // The approval is recorded last, once all changed rows exist.
        if(approval is not null) AppendCorrectionApproval(transaction,action,input,calibration,gage,actor,correctionReview,approval);
        CommitDomainCommand(transaction); return new(entityId,revisionId,previous is null);
    }
    /// <summary>
    /// Writes one limit-evaluation row per result from CalibrationLimitEvaluator for a reading.
    /// Each row gets a fresh id and is tagged with the rule version, and command is the action that
    /// owns it.
    /// </summary>
    private void AppendReadingLimits(SqliteTransaction transaction,string command,string readingId,CalibrationPlanPointFreeze point,CalibrationReadingInput reading)
    {
        foreach(var limit in CalibrationLimitEvaluator.Evaluate(point,reading)){
            var id=NewRevisionId("reading-limits");
            InsertValidatedRow(transaction,command,new ReadingLimitEvaluation{RevisionId=id,EntityId=id,ExternalKey=id,ReadingRevisionId=readingId,RepeatNumber=limit.RepeatNumber,RuleVersion="numeric-limits-v2",LowerLimit=limit.LowerLimit,UpperLimit=limit.UpperLimit,AsFound=limit.AsFound,AsLeft=limit.AsLeft,Explanation=limit.Explanation});
        }
    }
}
