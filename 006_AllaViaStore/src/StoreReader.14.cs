/*
 * Reads the gage calibration store and turns its revision rows into views: tool kits with their
 * gages, a gage's usage against its limit, and the review for returning a gage to service after a
 * failed verification check. Revision rows link to older ones through SupersedesRevisionId, and
 * Current narrows a set to its current revisions; history and baseline checks walk that chain
 * backwards from the current row. Public entry points open the connection and a deferred
 * transaction, then call internal readers that take an open connection. The release review ends
 * with a JSON body holding all the evidence, which the review carries together with its subject.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Retired kits sort after active ones because false orders before true, and names within each
    /// group compare case-insensitively. A kit with no members gets an empty gage array from the
    /// lookup.
    /// </summary>
    public static IReadOnlyList<ToolKitView> ReadToolKits(string path)
    {
        using var c = Open(path); using var tx = c.BeginTransaction(true);
        // ToDictionary throws if two rows share a GageUuid. A kit member whose gage is not among
        // these rows throws KeyNotFoundException when its HumanGageId is looked up.
        var gages = ReadRows<GageRevision>(c,true).ToDictionary(g=>g.GageUuid);
        var members = ReadRows<ToolKitMember>(c,false).ToLookup(m => m.KitRevisionId);
        return ReadRows<ToolKitRevision>(c,true).OrderBy(k=>k.IsRetired).ThenBy(k=>k.Name,System.StringComparer.OrdinalIgnoreCase)
            .Select(k=>new ToolKitView(k.RevisionId,k.Name,k.Description,k.IsRetired,members[k.RevisionId].OrderBy(m=>m.Sequence).Select(m=>new ToolKitGage(m.GageUuid,gages[m.GageUuid].HumanGageId)).ToArray())).ToArray();
    }

    public static UsageView ReadUsage(string path, Guid uuid)
    {
        using var c = Open(path); using var tx = c.BeginTransaction(true);
        // The context reader does all the work, so callers that already hold a connection get the
        // same view.
        return ReadUsageContext(c, uuid);
    }

    internal static UsageView ReadUsageContext(Microsoft.Data.Sqlite.SqliteConnection connection,Guid uuid)
    {
        var gageRows=ReadRows<GageRevision>(connection,false);
        // The gage must have a current revision. A uuid that exists only in superseded rows still
        // counts as unsaved.
        var gage=Current(gageRows).SingleOrDefault(g=>g.GageUuid==uuid)??throw new InvalidStoreCommandException("Select a saved gage before recording usage.");
        // History is built newest first by following SupersedesRevisionId from the current usage
        // revision. A superseded id with no matching row makes Single throw rather than cut the
        // history short.
        var rows=ReadRows<UsageRevision>(connection,false).Where(r=>r.GageUuid==uuid).ToArray(); var head=Current(rows).SingleOrDefault(); var history=new List<UsageRevision>(); for(var r=head;r is not null;r=r.SupersedesRevisionId is null?null:rows.Single(u=>u.RevisionId==r.SupersedesRevisionId))history.Add(r);
        // Calibrations are matched against every revision id of the gage, so work recorded against
        // an older gage revision still counts.
        var ids=gageRows.Where(g=>g.GageUuid==uuid).Select(g=>g.RevisionId).ToHashSet();var calibrations=ReadRows<CalibrationRevision>(connection,false).Where(c=>ids.Contains(c.GageRevisionId)).ToArray();
        var baseline=Current(calibrations).Where(c=>c.State==CalibrationState.Completed&&c.WorkType=="Calibration").ToArray().OrderByDescending(c=>c.PerformedOn).ThenByDescending(c=>c.RecordedAtUtc).FirstOrDefault();
        // Only the latest completed full calibration is offered as a baseline, and only if it
        // passed. If it failed, no choice is offered, even when an earlier calibration passed.
        var choices=baseline?.Outcome=="Pass"?new[]{new UsageCalibrationChoice(baseline.RevisionId,baseline.PerformedOn)}:Array.Empty<UsageCalibrationChoice>();
        return new(uuid,gage.HumanGageId,head,ProjectUsage(head,calibrations),history,choices);
    }

    /// <summary>
    /// A baseline counts only if its revision is reached while walking back from the entity's
    /// current revision through revisions that are all completed, passing full calibrations. If the
    /// record was later corrected to Fail, the walk stops before the baseline and usage becomes
    /// unknown.
    /// </summary>
    internal static UsageSummary ProjectUsage(UsageRevision? head,IReadOnlyList<CalibrationRevision> calibrations)
    {if(head is null)return new("Not configured",null,null,null,null);bool baseline=false;var baselineId=head.BaselineCalibrationRevisionId;if(baselineId is not null){var row=calibrations.SingleOrDefault(c=>c.RevisionId==baselineId);if(row is not null){var all=calibrations.Where(c=>c.EntityId==row.EntityId).ToArray();for(var current=Current(all).SingleOrDefault();current is not null&&current.State==CalibrationState.Completed&&current.WorkType=="Calibration"&&current.Outcome=="Pass";current=current.SupersedesRevisionId is null?null:all.Single(c=>c.RevisionId==current.SupersedesRevisionId)){if(current.RevisionId==baselineId){baseline=true;break;}}}}
        // Used is the meter reading minus the baseline reading plus carried usage, all parsed in
        // the plan's unit. For example, meter 1250, baseline 1000 and carried 40 give 290 used;
        // with a limit of 300, 10 remains.
        var used=baseline&&head.MeterReading is not null&&head.BaselineReading is not null&&head.CarriedUsage is not null?UsageNumbers.Parse(head.MeterReading,head.Unit)-UsageNumbers.Parse(head.BaselineReading,head.Unit)+UsageNumbers.Parse(head.CarriedUsage,head.Unit):(decimal?)null;var remaining=used is null?null:UsageNumbers.Parse(head.Limit,head.Unit)-used;
        // Disabled takes precedence over every usage result. A remaining value of zero or below
        // counts as at the limit.
        var state=!head.Enabled?"Disabled":used is null?"Usage unknown":remaining<=0?"Usage at limit":"Within usage limit";
        // An alert appears only for an enabled plan whose usage is unknown or has no remaining
        // amount left.
        var alert=!head.Enabled||used is not null&&remaining>0?null:used is null?"Usage is unknown; check the baseline and meter reading.":"The usage limit has been reached.";
        return new(state,used is null?null:UsageNumbers.Text(used.Value),remaining is null?null:UsageNumbers.Text(remaining.Value),head.Unit,alert);
    }

    /// <summary>
    /// With no proposed baseline, the current plan is returned unchanged. A proposal needs a
    /// passing full calibration, an enabled plan and the same plan revision the caller reviewed. A
    /// reading below the last one is rejected: for example, 1200 after 1250 fails.
    /// </summary>
    internal static UsageRevision? ValidateCompletionUsage(Microsoft.Data.Sqlite.SqliteConnection connection,CalibrationRecordInput input)
    {var rows=ReadRows<UsageRevision>(connection,true);var current=rows.SingleOrDefault(r=>r.GageUuid==input.GageUuid);var proposed=input.CompletionUsage;if(proposed is null)return current;if(input.WorkType!="Calibration"||input.Outcome!="Pass"||current is null||!current.Enabled)throw new InvalidStoreCommandException("Only a passing full calibration with an enabled usage plan can adopt an explicit usage baseline. Fail and checks leave usage unchanged.");if(current.RevisionId!=proposed.ExpectedRevisionId)throw new InvalidStoreCommandException("The usage plan or reading changed. Refresh completion review before adopting a baseline.");var reading=UsageNumbers.Parse(proposed.Reading,current.Unit);if(current.MeterReading is not null&&reading<UsageNumbers.Parse(current.MeterReading,current.Unit))throw new InvalidStoreCommandException("The completion meter reading is below the last reading. Review a meter correction or replacement first; no usage was reset.");return current;}

    /// <summary>
    /// A release recorded against any revision of a check's entity clears the whole entity, so a
    /// check corrected after its release is not pending again. The result is ordered by ordinal
    /// RevisionId.
    /// </summary>
    internal static IReadOnlyList<CalibrationRevision> PendingVerificationFailures(Microsoft.Data.Sqlite.SqliteConnection connection,Guid uuid)
    {var cals=ReadRows<CalibrationRevision>(connection,false);var gages=ReadRows<GageRevision>(connection,false).Where(g=>g.GageUuid==uuid).Select(g=>g.RevisionId).ToHashSet();var released=ReadRows<VerificationCheckRelease>(connection,false).Select(r=>r.CalibrationRevisionId).ToHashSet();var releasedEntities=cals.Where(c=>released.Contains(c.RevisionId)).Select(c=>c.EntityId).ToHashSet();return Current(cals).Where(c=>c.WorkType=="Verification Check"&&c.State==CalibrationState.Completed&&c.Outcome=="Fail"&&gages.Contains(c.GageRevisionId)&&!releasedEntities.Contains(c.EntityId)).OrderBy(c=>c.RevisionId,System.StringComparer.Ordinal).ToArray();}

    public static VerificationReleaseReview PreviewVerificationRelease(string path,VerificationReleaseProposal input)
    {using var c=Open(path);using var tx=c.BeginTransaction(true);return ReadVerificationReleaseContext(c,tx,input).Review;}

    /// <summary>
    /// The length limits bound the free text before any row is read.
    /// </summary>
    internal static VerificationReleaseContext ReadVerificationReleaseContext(Microsoft.Data.Sqlite.SqliteConnection connection,Microsoft.Data.Sqlite.SqliteTransaction tx,VerificationReleaseProposal input)
    {if(input.RequestId==Guid.Empty||input.EffectiveOn==default||string.IsNullOrWhiteSpace(input.Reason)||input.Reason.Length>5000||string.IsNullOrWhiteSpace(input.EvidenceSummary)||input.EvidenceSummary.Length>25000||string.IsNullOrWhiteSpace(input.TargetStatus)||input.TargetStatus.Length>160)throw new InvalidStoreCommandException("Record the release date, status, reason and the evidence showing this gage can be used again.");
 // The requested status is trimmed and compared case-insensitively, so " retired " is also
 // refused.
 var blocked=new[]{"Failed verification check","Out of Tolerance","Out for Calibration","Retired","Restricted use"};if(blocked.Any(s=>s.Equals(input.TargetStatus.Trim(),StringComparison.OrdinalIgnoreCase)))throw new InvalidStoreCommandException("Choose an in-service status, not a failure, calibration or retired status.");
 var cals=Current(ReadRows<CalibrationRevision>(connection,false));var cal=cals.SingleOrDefault(c=>c.RevisionId==input.CalibrationRevisionId);if(cal is null||cal.State!=CalibrationState.Completed||cal.Outcome!="Fail"||cal.WorkType!="Verification Check")throw new InvalidStoreCommandException("Select the current saved failed Verification Check. The original result will remain Fail.");
 // The caller's gage revision must still be current. Otherwise the review would rest on stale gage
 // data.
 var allGages=ReadRows<GageRevision>(connection,false);var uuid=allGages.Single(g=>g.RevisionId==cal.GageRevisionId).GageUuid;var gage=Current(allGages).Single(g=>g.GageUuid==uuid);if(gage.RevisionId!=input.GageRevisionId)throw new InvalidStoreCommandException("The gage changed. Reopen the failed check and review again.");
 // The check must still be pending. A released entity is refused here, which keeps each failed
 // check to a single release.
 DemandCalibrationStartAllowed(connection,gage);var pending=PendingVerificationFailures(connection,uuid);if(!pending.Any(c=>c.EntityId==cal.EntityId))throw new InvalidStoreCommandException("This failed check already has a recorded release. Its evidence remains in history.");
 // The return date may not fall before the failed check or before any later completed work on the
 // gage.
 var gageIds=allGages.Where(g=>g.GageUuid==uuid).Select(g=>g.RevisionId).ToHashSet();var work=cals.Where(c=>gageIds.Contains(c.GageRevisionId)).OrderBy(c=>c.RevisionId,StringComparer.Ordinal).ToArray();if(work.Any(c=>c.State==CalibrationState.Draft))throw new InvalidStoreCommandException("Complete the in-progress work before reviewing return to service.");if(input.EffectiveOn<cal.PerformedOn||work.Any(c=>c.State==CalibrationState.Completed&&c.PerformedOn>input.EffectiveOn))throw new InvalidStoreCommandException("Return to service cannot predate the failed check or later completed work.");
 // Exposure dates must be recorded as a pair: both set or both empty.
 var failedRecord=ReadCalibrationRecord(connection,tx,cal.RevisionId);var assessment=failedRecord.Record.AffectedWorkReview;if(assessment is null||string.IsNullOrWhiteSpace(assessment.Cause)||string.IsNullOrWhiteSpace(assessment.PeriodRationale)||string.IsNullOrWhiteSpace(assessment.Conclusions)||assessment.ExposureStart.HasValue!=assessment.ExposureEnd.HasValue)throw new InvalidStoreCommandException("Save the assessed cause, exposure rationale and conclusion first. Record both exposure dates where applicable; explain when no work was exposed.");
 // The optional supporting record may be any work type, but it must be current, completed,
 // passing, belong to this gage and be performed no earlier than the failed check.
 CalibrationRevision? passing=null;if(input.PassingRecordRevisionId is not null){passing=work.SingleOrDefault(c=>c.RevisionId==input.PassingRecordRevisionId&&c.State==CalibrationState.Completed&&c.Outcome=="Pass"&&c.PerformedOn>=cal.PerformedOn);if(passing is null)throw new InvalidStoreCommandException("The supporting recheck or calibration must be a current passing record of this same gage on or after the failed check.");}
 var access=ReadRows<AccessPolicyRevision>(connection,true).SingleOrDefault();if(access is not null&&access.Mode is not ("open"or"approvals"or"accounts"))throw new InvalidStoreCommandException("Unknown access policy; release is locked.");
 // A gage with no active status gives a null definition, and that also fails this check. After
 // this line the definition is known to be one of the two hold names.
 var activeStatus=ReadRows<StatusEvent>(connection,true).SingleOrDefault(s=>s.GageRevisionId==gage.RevisionId);var activeDefinition=activeStatus is null?null:ReadRows<StatusDefinitionRevision>(connection,false).Single(s=>s.RevisionId==activeStatus.StatusDefinitionRevisionId);if(activeDefinition?.Name is not ("Failed verification check" or "Out of Tolerance"))throw new InvalidStoreCommandException("This gage is not in its recorded failure hold. No availability has changed.");
 // An Out of Tolerance hold stays in place. Otherwise, other pending failures keep the failed
 // status: for example, 2 pending leave 1, so the gage stays failed. Without them, a
 // restricted-use approval gives Restricted use only with current evidence. Only after all these
 // checks does the requested status apply.
 var remaining=pending.Count-1;var target=activeDefinition.Name=="Out of Tolerance"?"Out of Tolerance":remaining>0?"Failed verification check":gage.RestrictedUseApprovalRevisionId is not null?(HasCurrentRestrictedEvidence(connection,gage)?"Restricted use":"Out of Tolerance"):input.TargetStatus.Trim();var sensitive=access is not null&&access.Mode!="open";var body=System.Text.Json.JsonSerializer.Serialize(new{proposal=input,record=failedRecord.Record,frozenPoints=failedRecord.Points,instructions=failedRecord.Instructions,limitEvaluations=failedRecord.LimitEvaluations,gage.HumanGageId,gage.Description,files=ReadRecordFiles(connection,"calibration",cal.RevisionId,false,false),gageFiles=ReadRecordFiles(connection,"gage",uuid.ToString("D"),false,false),passing,passingRecord=passing is null?null:ReadCalibrationRecord(connection,tx,passing.RevisionId),passingFiles=passing is null?null:ReadRecordFiles(connection,"calibration",passing.RevisionId,false,false),workRevisions=work.Select(c=>c.RevisionId).ToArray(),pendingFailures=pending.Select(c=>c.RevisionId).ToArray(),availabilityAfterRelease=target,otherHolds=remaining,policyRevision=access?.RevisionId,requiresManager=sensitive},new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
 // The review carries the subject computed from the same body, and the failed check and gage are
 // returned with it.
 return new(new(input,gage.HumanGageId,target,remaining,sensitive,AccessPasswords.Subject(body),body),cal,gage);
 }

    /// <summary>
    /// Web defaults give camelCase names, and numbers are written as JSON strings, so 12.5 is
    /// written as "12.5".
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions CorrectionJson=new(System.Text.Json.JsonSerializerDefaults.Web){NumberHandling=System.Text.Json.Serialization.JsonNumberHandling.WriteAsString};
    internal sealed partial record DateCorrectionContext(CalibrationDateReview Review,CalibrationRevision Calibration,GageRevision Gage,ScheduleRevision Schedule,StatusEvent Status,DateOnly? RestrictedHoldOn=null);

    internal sealed record ResultCorrectionContext(
        CalibrationResultReview Review,
        CalibrationRevision Calibration,
        GageRevision Gage,
        StatusEvent Status);

    internal sealed record VerificationReleaseContext(
        VerificationReleaseReview Review,
        CalibrationRevision Calibration,
        GageRevision Gage);

    /// <summary>
    /// NeedsChoice travels with Options, the availability choices offered for an imported
    /// completion.
    /// </summary>
    internal sealed record ImportedCompletionContext(
        bool NeedsChoice,
        string? StatusRevisionId,
        string? Availability,
        IReadOnlyList<CalibrationAvailabilityOption> Options,
        ImportedCompletionEvidence? Evidence);

    /// <summary>
    /// Both sides are compared case-insensitively after the value is trimmed. A null value matches
    /// only a null expected text.
    /// </summary>
    internal static bool Wc(string? value,string expected)=>string.Equals(value?.Trim(),expected,StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A null id or an id missing from the map both yield null.
    /// </summary>
    internal static string? Name(string? id,Dictionary<string,string> values)=>id is null?null:values.GetValueOrDefault(id);

    /// <summary>
    /// A blank label yields no selection. The id may stay null while the label is kept.
    /// </summary>
    internal static GageTermSelection? SetupTerm(string? label,string? id)=>string.IsNullOrWhiteSpace(label)?null:new GageTermSelection{DisplayName=label,RevisionId=id,TargetType="pick_list_item"};
}
