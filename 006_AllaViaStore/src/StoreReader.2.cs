/*
 * Previews three kinds of change to calibration records without writing anything: finishing a
 * calibration, correcting a completed record's details, and correcting its dates. The completion
 * preview first checks any custody move that follows the calibration. It then checks that the
 * calibration revision, gage revision and gage status still match what the caller saw, derives the
 * resulting availability from a series of status rules, and asks StoreWriter for the due date. The
 * correction preview either replays an already submitted request from its stored approval snapshot
 * or builds a fresh review. A fresh review diffs the before and after records as JSON into
 * labelled change rows. Each public method opens its own connection and a deferred transaction
 * that is never committed, so all of its reads share one SQLite read transaction.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Checks the storage location whenever one is given, even with no custody move, and returns
    /// quietly when no custody move is given. The custody check is optimistic: the latest custody
    /// transaction id must still equal the one the user saw, so any custody activity since the form
    /// opened rejects the move, even activity that leaves the same holder.
    /// </summary>
    internal static void ValidateCompletionMovement(SqliteConnection connection, CalibrationRecordInput input)
    {
        if(input.CompletionMovement?.StorageLocation is { } location) ValidateCompletionLocation(location);
        if(input.CompletionMovement?.Custody is not { } movement) return;
        if(movement.Kind is not ("checkout" or "return")) throw new InvalidStoreCommandException("Choose Check out or Check in after calibration.");
        CustodyView custody=ReadCustodyContext(connection,input.GageUuid).Custody;
        if(custody.LatestTransactionId!=movement.ExpectedTransactionId) throw new InvalidStoreCommandException("Custody changed. Close completion and reopen it to review the current holder.");
        // A check-in needs an open checkout and a check-out needs none. For example, a "return"
        // after someone else already checked the gage in is rejected here.
        if((movement.Kind=="return"&&custody.Checkout is null)||(movement.Kind=="checkout"&&custody.Checkout is not null)) throw new InvalidStoreCommandException("The custody action no longer matches this gage. Reopen completion.");
        // Holder and destination are required only for a check-out; a check-in needs neither.
        if(movement.Kind=="checkout"&&(string.IsNullOrWhiteSpace(movement.Holder)||string.IsNullOrWhiteSpace(movement.Destination))) throw new InvalidStoreCommandException("Enter who is checking the gage out and its destination.");
    }

    /// <summary>Compute the mandatory decision walk-through without writing history or files.</summary>
    public static CalibrationCompletionPreview PreviewCalibrationCompletion(string path,CalibrationRecordInput input)
    {
        // The transaction is only disposed and never committed, so every validation and read below
        // sees one read transaction and nothing is written.
        using var connection=Open(path); using var tx=connection.BeginTransaction(deferred:true);
        ValidateCompletionMovement(connection,input);
        IReadOnlyList<CalibrationRevision> calibrations=ReadRows<CalibrationRevision>(connection,currentOnly:true);
        // The calibration must be the current revision and match both the expected revision id and
        // the entity id; a stale revision id gives null and the reopen message.
        CalibrationRevision? previous=calibrations.SingleOrDefault(c=>c.RevisionId==input.ExpectedRevisionId&&c.EntityId==input.EntityId);
        if(previous is null||previous.State!=CalibrationState.InProgress) throw new InvalidStoreCommandException("Reopen the current in-progress calibration before reviewing completion.");
        if(previous.WorkType!=input.WorkType) throw new InvalidStoreCommandException("The kind of work cannot change after Start.");
        IReadOnlyList<GageRevision> gages=ReadRows<GageRevision>(connection);
        GageRevision? gage=ReadRows<GageRevision>(connection,currentOnly:true).SingleOrDefault(g=>g.GageUuid==input.GageUuid);
        // The current gage revision must be the one the caller expected. The calibration must also
        // have been started against some revision of the same gage, which may be an older one,
        // since all revisions are searched.
        if(gage is null||gage.RevisionId!=input.ExpectedGageRevisionId||!gages.Any(g=>g.RevisionId==previous.GageRevisionId&&g.GageUuid==gage.GageUuid)) throw new InvalidStoreCommandException("The gage changed before completion. Reload the calibration and review its current schedule before completing.");
        // With no workflow row, the availability check and the start-date check below are both
        // skipped.
        var workflow=ReadRows<CalibrationWorkflowRevision>(connection).SingleOrDefault(w=>w.CalibrationRevisionId==previous.RevisionId);
        var importedCompletion=ReadImportedCompletionContext(connection,input,previous,gage,true);
        // Statuses are keyed by revision id across all revisions, so the status held before the
        // workflow can still be named after it was revised.
        var statuses=ReadRows<StatusDefinitionRevision>(connection).ToDictionary(s=>s.RevisionId); var currentStatus=ReadRows<StatusEvent>(connection,currentOnly:true).SingleOrDefault(s=>s.GageRevisionId==gage.RevisionId);
        // While a workflow exists, the gage must still be "Out for Calibration" or still carry the
        // same retired status it had before starting. A missing current status always fails.
        if(workflow is not null&&(currentStatus is null||statuses[currentStatus.StatusDefinitionRevisionId].Name!="Out for Calibration"&&!(currentStatus.StatusDefinitionRevisionId==workflow.PriorStatusDefinitionRevisionId&&GageRetirement.IsRetiredStatus(statuses[currentStatus.StatusDefinitionRevisionId])))) throw new InvalidStoreCommandException("The gage's availability changed during calibration. Resolve that change before completing; your progress is kept.");
        if(workflow is not null&&input.PerformedOn<workflow.StartedOn) throw new InvalidStoreCommandException("The completion work date cannot be before this calibration started.");
        HashSet<string> gageIds=gages.Where(g=>g.GageUuid==input.GageUuid).Select(g=>g.RevisionId).ToHashSet();
        // gageIds spans every revision of the gage, so completions filed against older gage
        // revisions still block. The comparison is strict: a completion on the same date as an
        // existing one passes, while one dated a day earlier is rejected.
        if(calibrations.Any(c=>gageIds.Contains(c.GageRevisionId)&&c.State==CalibrationState.Completed&&c.PerformedOn>input.PerformedOn)) throw new InvalidStoreCommandException("A later completed calibration already exists. Correct that older record from its own screen; this completion must not replace its availability or due date.");
        // Adjustment checks run only when the work is marked as adjusted.
        if(input.Adjusted) CalibrationAdjustmentChecks.Demand(input,previous.RevisionId,ReadRows<CalibrationPlanPointFreeze>(connection),ReadRows<Reading>(connection),ReadRows<ReadingAttributePair>(connection));
        ScheduleRevision? schedule=ReadRows<ScheduleRevision>(connection,currentOnly:true).SingleOrDefault(s=>s.GageRevisionId==gage.RevisionId);
        StoreWriter.CompletionCalculation calculation=StoreWriter.CalculateCalibrationCompletion(input,previous,schedule,
            ReadRows<SkipCalendarRevision>(connection).ToDictionary(c=>c.RevisionId),ReadRows<SkipCalendarDate>(connection),true);
        // Availability is built in layers, and the last rule that applies wins. A fail starts as
        // "Out of Tolerance". Otherwise it starts as the status held before the workflow, or null
        // with no workflow.
        string? priorStatus=input.Outcome=="Fail"?"Out of Tolerance":workflow?.PriorStatusDefinitionRevisionId is {} prior?statuses[prior].Name:null;
        // A pass that ends "Awaiting initial calibration" becomes the first current, non-retired
        // status named Active (trimmed, case-insensitive), or the literal "Active" if there is
        // none.
        if(CompletesInitialCalibration(input,priorStatus)) priorStatus=ReadRows<StatusDefinitionRevision>(connection,currentOnly:true).FirstOrDefault(s=>!s.IsRetired&&StringComparer.OrdinalIgnoreCase.Equals(s.Name.Trim(),"Active"))?.Name??"Active";
        if(previous.WorkType=="Verification Check"&&input.Outcome=="Fail") priorStatus="Failed verification check";
        // For verification checks of any outcome, and for passes, two earlier conditions outrank
        // the result. An earlier "Out of Tolerance" stays, so a failed check can end "Out of
        // Tolerance" rather than "Failed verification check". Otherwise any pending verification
        // failure keeps "Failed verification check".
        if(previous.WorkType=="Verification Check"||input.Outcome=="Pass")
        {
            if(workflow?.PriorStatusDefinitionRevisionId is {} earlier&&statuses[earlier].Name=="Out of Tolerance") priorStatus="Out of Tolerance";
            else if(PendingVerificationFailures(connection,input.GageUuid).Count>0) priorStatus="Failed verification check";
        }
        // A passing calibration of a gage that still carries a restricted-use approval is held at
        // "Out of Tolerance".
        if(previous.WorkType=="Calibration"&&input.Outcome=="Pass"&&gage.RestrictedUseApprovalRevisionId is not null) priorStatus="Out of Tolerance";
        // Restricted use is "you may use it within approved limits", which is only true while an
        // approved need still applies.
        if(priorStatus=="Restricted use"&&!HasCurrentRestrictedEvidence(connection,gage)) priorStatus="Out of Tolerance";
        // A gage that was retired before this calibration keeps its retired status.
        if(workflow?.PriorStatusDefinitionRevisionId is {} retiredPrior&&GageRetirement.IsRetiredStatus(statuses.GetValueOrDefault(retiredPrior))) priorStatus=statuses[retiredPrior].Name;
        // An imported completion's availability replaces the derived status. The imported choice
        // is offered only on a pass while the gage is not currently retired. The raw next date is
        // computed only when there is both a due date and a schedule interval.
        return new(previous.RevisionId,gage.RevisionId,input.PerformedOn,input.Outcome,priorStatus,calculation.Record.DueDateAtCompletion,
            calculation.Record.ScheduleMeaningAtCompletion,calculation.ManualDateRequired,calculation.NeedsManualDate,
            input.Outcome=="Pass"&&importedCompletion is not null&&(currentStatus is null||!GageRetirement.IsRetiredStatus(statuses[currentStatus.StatusDefinitionRevisionId])),
            importedCompletion?.NeedsChoice??false,input.CompletionAvailability,importedCompletion?.Options,ValidateCompletionUsage(connection,input),
            calculation.CalendarRevisionId,input.Outcome=="Pass"&&input.WorkType=="Calibration"&&((schedule?.PauseAfterPass)??false),
            calculation.Record.DueDateAtCompletion is null||schedule?.IntervalValue is null?null:ScheduleDates.RawNext(input.PerformedOn,schedule))
        { Availability = importedCompletion is null?priorStatus:importedCompletion.Availability };
    }

    /// <summary>True when a passed calibration completes a gage that is awaiting its initial calibration.</summary>
    internal static bool CompletesInitialCalibration(CalibrationRecordInput input,string? priorStatus)=>input.Outcome=="Pass"&&input.WorkType=="Calibration"&&StringComparer.OrdinalIgnoreCase.Equals(priorStatus?.Trim(),"Awaiting initial calibration");

    /// <summary>The exact, deterministic diff used by Manager approval.</summary>
    public static CalibrationCorrectionReview PreviewCalibrationCorrection(string path,CalibrationRecordInput input)
    {
        using SqliteConnection c=Open(path); using SqliteTransaction tx=c.BeginTransaction(deferred:true);
        // The revision id is derived from the request id, so repeating one Save always points at
        // the same revision.
        string revisionId="calibration-ui:"+input.RequestId.ToString("D");
        CalibrationRevision? submitted=ReadRows<CalibrationRevision>(c).SingleOrDefault(r=>r.RevisionId==revisionId);
        // Replay path: the saved request hash must equal the hash of the input serialized the same
        // way, so any changed field rejects the repeat.
        if(submitted is not null)
        {
            // Once submitted, the same Save may only be repeated with identical content.
            if(ReadRows<CalibrationDetailRevision>(c).Single(d=>d.CalibrationRevisionId==revisionId).RequestSha256!=AccessPasswords.Subject(JsonSerializer.Serialize(input)))
                throw new InvalidStoreCommandException("This Save was already used for different content.");
            ManagerApprovalRequest? request=ReadRows<ManagerApprovalRequest>(c).SingleOrDefault(r=>r.Kind=="correction"&&r.CalibrationRevisionId==revisionId);
            // Without a correction approval request, the replay returns a review that needs no
            // approval, with an empty hash, an empty snapshot and no changes.
            if(request is null) return new(submitted.FrozenHumanGageId??"Calibration",input.ExpectedRevisionId,false,"","{}",[]);
            using JsonDocument approved=JsonDocument.Parse(request.SnapshotJson);
            return new(approved.RootElement.GetProperty("humanGageId").GetString()!,input.ExpectedRevisionId,true,request.RequestHash,request.SnapshotJson,
                JsonSerializer.Deserialize<CalibrationCorrectionChange[]>(approved.RootElement.GetProperty("changes"),CorrectionJson)!);
        }
        return ReadCalibrationCorrectionReview(c,tx,input);
    }

    /// <summary>Shared validation and diff so the review can never show different content from the saved request.</summary>
    internal static CalibrationCorrectionReview ReadCalibrationCorrectionReview(SqliteConnection connection,SqliteTransaction tx,CalibrationRecordInput input)
    {
        // A correction needs a non-empty request id, the revision being corrected and a reason.
        if(input.RequestId==Guid.Empty||input.ExpectedRevisionId is null||string.IsNullOrWhiteSpace(input.RevisionReason))
            throw new InvalidStoreCommandException("Describe the correction before requesting Manager approval.");
        CalibrationRecordView before=ReadCalibrationRecord(connection,tx,input.ExpectedRevisionId);
        if(!before.IsCurrent||before.State!=CalibrationState.Completed||before.Record.EntityId!=input.EntityId||before.Record.GageUuid!=input.GageUuid)
            throw new InvalidStoreCommandException("Reopen the current completed calibration before reviewing this correction. Your draft is kept.");
        // This form must not rewrite the work date, the result or the kind of work.
        if(before.Record.PerformedOn!=input.PerformedOn||before.Record.Outcome!=input.Outcome||before.Record.WorkType!=input.WorkType)
            throw new InvalidStoreCommandException("This review is for details, readings and files. Use Correct date for dates; result and work-type changes are not supported here.");
        // With no policy row, needsApproval below stays false, so the correction needs no Manager.
        // A policy with an unrecognised mode blocks all corrections.
        AccessPolicyRevision? policy=ReadRows<AccessPolicyRevision>(connection,currentOnly:true).SingleOrDefault();
        if(policy is { Mode: not("open" or "approvals" or "accounts") }) throw new InvalidStoreCommandException("Unknown access policy; corrections are locked.");
        var oldFiles=ReadRecordFiles(connection,"calibration",input.ExpectedRevisionId,false,false); List<CalibrationCorrectionChange> changes=[];
        // A null section in the input means "unchanged", so it is filled from the record. Without
        // this, omitted readings would diff as removed. Files are cleared because they are listed
        // separately below.
        CalibrationRecordInput expectedAfter=input with
        {
            Files=null, Environment=input.Environment??before.Record.Environment, Readings=input.Readings??before.Record.Readings,
            Standards=input.Standards??before.Record.Standards, AffectedWorkReview=input.AffectedWorkReview??before.Record.AffectedWorkReview
        };
        DiffCorrection(JsonSerializer.SerializeToElement(before.Record,CorrectionJson),JsonSerializer.SerializeToElement(expectedAfter,CorrectionJson),"",changes);
        // Added files are described by name, MIME type, size and upper-case hex SHA-256, so the
        // approver can identify the exact bytes.
        foreach(RecordFileInput file in input.Files?.Add??[]) changes.Add(new CalibrationCorrectionChange("Files / Add","Not attached",$"{file.Filename} · {file.MimeType} · {file.Bytes.Length} bytes · SHA-256 {Convert.ToHexString(SHA256.HashData(file.Bytes))}"));
        // An id that matches no current file is shown as the raw link id.
        foreach(string id in input.Files?.Remove??[]) changes.Add(new CalibrationCorrectionChange("Files / Remove",oldFiles.Files.SingleOrDefault(f=>f.LinkRevisionId==id)?.Filename??id,"Removed from this version; earlier evidence retained"));
        foreach(RecordFileRename rename in input.Files?.Rename??[]) changes.Add(new CalibrationCorrectionChange("Files / Rename",oldFiles.Files.SingleOrDefault(f=>f.LinkRevisionId==rename.LinkId)?.Filename??rename.LinkId,rename.Filename));
        // The snapshot binds the request hash, policy revision, gage revision and files version,
        // and the returned hash is taken over that snapshot. Any of those changing therefore gives
        // a different hash.
        bool needsApproval=policy is not null&&policy.Mode!="open"; string snapshot=JsonSerializer.Serialize(new
        { before.HumanGageId,previousRevisionId=input.ExpectedRevisionId,requestHash=AccessPasswords.Subject(JsonSerializer.Serialize(input)),policyRevision=policy?.RevisionId,
          gageRevision=before.Record.ExpectedGageRevisionId,filesVersion=oldFiles.Version,requiresManager=needsApproval,changes },CorrectionJson);
        return new(before.HumanGageId,input.ExpectedRevisionId,needsApproval,AccessPasswords.Subject(snapshot),snapshot,changes);
    }

    /// <summary>
    /// Walks the two JSON trees in step and adds one row per leaf whose displayed text differs. A
    /// side that is missing or of another kind counts as empty, so each field of the other side
    /// shows against "Not entered".
    /// </summary>
    static void DiffCorrection(JsonElement before,JsonElement after,string path,List<CalibrationCorrectionChange> changes)
    {
        // Identity and routing fields are skipped only at the top level; nested properties with
        // the same names are still compared.
        HashSet<string> skipped=["entityId","gageUuid","expectedRevisionId","selectedPointRevisionIds","expectedGageRevisionId","requestId","files"];
        if(before.ValueKind==JsonValueKind.Object||after.ValueKind==JsonValueKind.Object)
        {
            Dictionary<string,JsonElement> old=before.ValueKind==JsonValueKind.Object?before.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value):new();
            Dictionary<string,JsonElement> @new=after.ValueKind==JsonValueKind.Object?after.EnumerateObject().ToDictionary(p=>p.Name,p=>p.Value):new();
            // Keys from both sides are compared in ordinal order, so the same input always yields
            // the same change list and hash.
            foreach(string name in old.Keys.Union(@new.Keys).Order(StringComparer.Ordinal))
            {
                // Labels come from camelCase names: "performedOn" becomes "Performed On". Nested
                // rows join labels with " / ", such as "Environment / Temperature".
                if(path==""&&skipped.Contains(name)) continue; string label=char.ToUpperInvariant(name[0])+System.Text.RegularExpressions.Regex.Replace(name,"([a-z])([A-Z])","$1 $2")[1..];
                DiffCorrection(old.GetValueOrDefault(name),@new.GetValueOrDefault(name),path==""?label:path+" / "+label,changes);
            }
        }
        else if(before.ValueKind==JsonValueKind.Array||after.ValueKind==JsonValueKind.Array)
        {
            JsonElement[] old=before.ValueKind==JsonValueKind.Array?before.EnumerateArray().ToArray():[], @new=after.ValueKind==JsonValueKind.Array?after.EnumerateArray().ToArray():[];
            // Array items are matched by position and labelled from one, such as "Readings 2 /
            // Value". An item present on only one side compares against an undefined element.
            for(int i=0;i<Math.Max(old.Length,@new.Length);i++) DiffCorrection(i<old.Length?old[i]:default,i<@new.Length?@new[i]:default,$"{path} {i+1}",changes);
        }
        else
        {
            // Null, undefined and empty strings all read "Not entered", so null versus "" produces
            // no row. Booleans read Yes or No, and numbers use their raw JSON text.
            static string Display(JsonElement value)=>value.ValueKind switch
            { JsonValueKind.Undefined or JsonValueKind.Null=>"Not entered",JsonValueKind.String=>string.IsNullOrEmpty(value.GetString())?"Not entered":value.GetString()!,
              JsonValueKind.True=>"Yes",JsonValueKind.False=>"No",_=>value.GetRawText() };
            string oldText=Display(before),newText=Display(after); if(oldText!=newText) changes.Add(new CalibrationCorrectionChange(path,oldText,newText));
        }
    }

    /// <summary>Compute the exact next-date comparison without changing any history.</summary>
    public static CalibrationDateReview PreviewCalibrationDateCorrection(string path,CalibrationDateProposal input)
    {
        using var connection=Open(path); using var tx=connection.BeginTransaction(deferred:true);
        // The date review is read inside a transaction that is never committed, so computing it
        // writes nothing.
        return ReadDateCorrectionContext(connection,input).Review;
    }
}
