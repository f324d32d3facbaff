using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace AllaVia.Store;

/// <summary>Writes immutable receipts and current indexes through one local single-writer connection.</summary>
public sealed partial class StoreWriter : IDisposable
{
    private IReadOnlyList<T> ReadRows<T>(SqliteTransaction transaction, bool currentOnly) where T : RegisterRow
    {
        var type = typeof(T); var table = StoreSchema.TableName(type); var properties = StoreSchema.StoredProperties(type);
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        // A row is current when no other row in the table names its revision_id as
        // supersedes_revision_id, so a row is dropped as soon as any later revision supersedes it.
        command.CommandText = currentOnly
            ? $"SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(table)} current WHERE NOT EXISTS (SELECT 1 FROM {Quote(table)} later WHERE later.supersedes_revision_id=current.revision_id) ORDER BY current.revision_id;"
            : $"SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(table)} ORDER BY revision_id;";
        using var reader = command.ExecuteReader(); var rows = new List<T>();
        while (reader.Read())
        {
            var row = (T)(Activator.CreateInstance(typeof(T)) ?? throw new InvalidOperationException("Could not construct register row " + typeof(T).Name + "."));
            // Values are read by position, so the property order must match the order of the
            // SELECT column list built from the same list.
            for (var index = 0; index < properties.Count; index++) properties[index].SetValue(row, StoreValues.FromDatabase(properties[index], reader.GetValue(index)));
            rows.Add(row);
        }
        return rows;
    }
    /// <summary>
    /// The first non-null assignee is used, in this order: person, organization, place.
    /// </summary>
    private static string? AssignmentRevision(AssignmentEvent assignment) => assignment.AssigneePersonRevisionId ?? assignment.AssigneeOrganizationRevisionId ?? assignment.AssigneePlaceRevisionId;
    private static DateOnly AddInterval(DateOnly origin, int value, string unit) => ScheduleDates.AddInterval(origin, value, unit);
    private static void ValidateTerm(GageTermSelection term, string label)
    {
        // The 160-character limit applies after trimming.
        if (string.IsNullOrWhiteSpace(term.DisplayName) || term.DisplayName.Trim().Length > 160)
            throw new InvalidStoreCommandException(label + " is required and must be 160 characters or fewer.");
    }
    /// <summary>
    /// Labels compare case-insensitively after trimming both sides.
    /// </summary>
    private static bool SameLabel(string left, string right) => StringComparer.OrdinalIgnoreCase.Equals(left.Trim(), right.Trim());
    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    /// <summary>
    /// Example: prefix service-status gives service-status: followed by a hyphenated GUID.
    /// </summary>
    private static string NewRevisionId(string prefix) => prefix + ":" + Guid.NewGuid().ToString("D");

    public ManagerApprovalRequest PrepareManagerApproval(ApprovalProposalInput input, ActorSnapshot requester)
    {
        ValidateApprovalProposal(input);
        // The hash covers the whole serialized input, RequestId included, so any changed field
        // counts as different work.
        var hash = AccessPasswords.Subject(JsonSerializer.Serialize(input));
        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, requester, false);
        // A request needs at least one enabled Manager who could decide it.
        if (!ReadCurrentRows<AccessAccountRevision>(transaction).Any(a => a.Role == "Manager" && !a.Disabled))
            throw new InvalidStoreCommandException("Set up a Manager in Settings → Access & approvals first. Ordinary work can remain login-free.");
        var id = "approval:" + input.RequestId.ToString("D");
        // The request id is fixed by the caller's RequestId. A retry with the same input and
        // requester returns the stored request.
        var existing = ReadRows<ManagerApprovalRequest>(transaction, false).SingleOrDefault(r => r.RevisionId == id);
        if (existing is not null)
        {
            if (existing.RequestHash != hash || existing.RequesterAccountRevisionId != requester.AccountRevisionId || existing.RequesterWindowsSid != requester.WindowsSid)
                throw new InvalidStoreCommandException("This approval request was already used for different work or a different requester.");
            return existing;
        }
        var (cal, gage) = DemandApprovalEvidence(transaction, input.CalibrationRevisionId, input.GageRevisionId, input.Kind);
        DemandRestrictedRange(transaction, input, cal, gage);
        var original = StoreReader.ReadCalibrationRecord(Path, cal.RevisionId);
        var files = StoreReader.ReadRecordFiles(Path, "calibration", cal.RevisionId, false, false);
        DemandAffectedWorkAssessment(original.Record);
        if (RestrictedUse.IsRelease(input.Kind))
        {
            // The effective date may equal the performed date but not fall before it.
            if (input.EffectiveOn < original.Record.PerformedOn) throw new InvalidStoreCommandException("Return to service cannot predate the calibration being reviewed.");
            // A release needs an approved review of this calibration, gage revision and files
            // version.
            DemandApprovedReview(transaction, cal.RevisionId, gage.RevisionId, files.Version);
        }
        var request = new ManagerApprovalRequest
        {
            RevisionId = id, EntityId = id, ExternalKey = id, Kind = input.Kind,
            CalibrationRevisionId = cal.RevisionId, GageRevisionId = gage.RevisionId, FilesVersion = files.Version, RequestHash = hash,
            RequestedBy = requester.DisplayName, RequesterWindowsSid = requester.WindowsSid, RequesterAccountRevisionId = requester.AccountRevisionId,
            RequestedAtUtc = DateTimeOffset.UtcNow, Reason = input.Reason.Trim(), TargetStatus = input.TargetStatus?.Trim(), EffectiveOn = input.EffectiveOn,
            SnapshotJson = JsonSerializer.Serialize(new { gage.HumanGageId, gage.Description, original.Record, original.Points, range = new { gage.RangeMinimum, gage.RangeMaximum, gage.MeasurementUnit }, files.Files, input.Kind, input.TargetStatus, input.EffectiveOn, input.Reason, input.Restriction }, ApprovalJson)
        };
        var command = AccessAction(transaction, requester, "approval.request", "Requested Manager " + input.Kind + " review.");
        InsertValidatedRow(transaction, command, request);
        InsertActionTarget(transaction, command, "CalibrationRevision", cal.EntityId, cal.RevisionId);
        CommitDomainCommand(transaction);
        return request;
    }

    public ManagerApprovalDecision DecideManagerApproval(string requestId, string decision, string reason, string managerRevision, ActorSnapshot managerActor)
    {
        if (decision is not ("approve" or "decline") || string.IsNullOrWhiteSpace(reason) || reason.Length > 5000)
            throw new InvalidStoreCommandException("Choose Approve or Decline and record a reason.");
        using var transaction = connection.BeginTransaction();
        var manager = DemandManager(transaction, managerRevision);
        var request = ReadRows<ManagerApprovalRequest>(transaction, false).SingleOrDefault(r => r.RevisionId == requestId) ?? throw new InvalidStoreCommandException("The approval request does not exist.");
        // Recorded open-shop kinds are receipts, not requests, so only these three kinds can be
        // decided.
        if (!(request.Kind is "review" or "release" or "restricted-release")) throw new InvalidStoreCommandException("Correction receipts are final. They cannot be approved, declined or used to release a gage through this action.");
        var existing = ReadRows<ManagerApprovalDecision>(transaction, false).SingleOrDefault(d => d.RequestRevisionId == requestId);
        if (existing is not null)
        {
            // An identical retry returns the stored decision. Any other value is rejected, so a
            // decision is never overwritten.
            if (existing.Decision != decision || existing.Reason != reason.Trim() || existing.ManagerAccountRevisionId != managerRevision)
                throw new InvalidStoreCommandException("This request already has a different recorded decision. It cannot be overwritten.");
            return existing;
        }
        if (decision == "approve")
        {
            // Only an approval rechecks the evidence. A decline is recorded even after the
            // calibration or gage has moved on.
            var (cal, gage) = DemandApprovalEvidence(transaction, request.CalibrationRevisionId, request.GageRevisionId, request.Kind);
            DemandRestrictedRange(transaction, new(default, request.Kind, request.CalibrationRevisionId, request.GageRevisionId, request.Reason, request.TargetStatus, request.EffectiveOn, RestrictedUse.ReadRange(request)), cal, gage);
            var files = StoreReader.ReadRecordFiles(Path, "calibration", request.CalibrationRevisionId, false, false);
            // An approval made against a different set of files would not match what the requester
            // submitted.
            if (files.Version != request.FilesVersion) throw new InvalidStoreCommandException("The supporting files changed after this request. Create and review a fresh request.");
            if (RestrictedUse.IsRelease(request.Kind)) DemandApprovedReview(transaction, request.CalibrationRevisionId, request.GageRevisionId, request.FilesVersion);
        }
        // The recorded actor takes its account and name from the resolved Manager row, not from
        // the caller's snapshot.
        var managerActorApproved = managerActor with { AccountRevisionId = manager.RevisionId, DisplayName = manager.DisplayName };
        var commandId = AccessAction(transaction, managerActorApproved, "approval." + decision, reason.Trim());
        // The decision id comes from the request id, so each request can hold at most one
        // decision.
        var id = "decision:" + requestId;
        var result = new ManagerApprovalDecision { RevisionId = id, EntityId = id, ExternalKey = id, RequestRevisionId = requestId, ManagerAccountRevisionId = manager.RevisionId, ManagerName = manager.DisplayName, Decision = decision, Reason = reason.Trim(), DecidedAtUtc = DateTimeOffset.UtcNow };
        InsertValidatedRow(transaction, commandId, result);
        // All revisions are read here because after a decline the calibration may no longer be
        // current.
        var cal0 = ReadRows<CalibrationRevision>(transaction, false).Single(c => c.RevisionId == request.CalibrationRevisionId);
        InsertActionTarget(transaction, commandId, "CalibrationRevision", cal0.EntityId, cal0.RevisionId);
        if (decision == "approve" && RestrictedUse.IsRelease(request.Kind))
        {
            // DemandApprovalEvidence has already required this gage revision to be current.
            var gageCurrent = ReadCurrentRows<GageRevision>(transaction).Single(g => g.RevisionId == request.GageRevisionId);
            ApplyCalibrationRelease(transaction, commandId, request, gageCurrent, (RestrictedUse.IsRestricted(request.Kind) ? "Manager restricted-use approval: " : "Manager return to service: ") + result.Reason);
        }
        CommitDomainCommand(transaction);
        return result;
    }

    private (CalibrationRevision Calibration, GageRevision Gage) DemandApprovalEvidence(SqliteTransaction tx, string calRevision, string gageRevision, string kind)
    {
        var cal = ReadCurrentRows<CalibrationRevision>(tx).SingleOrDefault(c => c.RevisionId == calRevision && c.State == CalibrationState.Completed)
            ?? throw new InvalidStoreCommandException("This completed calibration changed. Save current work and create a fresh approval request.");
        if (VerificationChecks.IsCheck(cal.WorkType)) throw new InvalidStoreCommandException("Use the Verification Check release review; a check is not a failed full calibration.");
        // All gage revisions are read because the calibration may point at an older revision. The
        // requested gage must be the current revision with the same GageUuid.
        var gages = ReadRows<GageRevision>(tx, false); var uuid = gages.Single(g => g.RevisionId == cal.GageRevisionId).GageUuid;
        var gage = ReadCurrentRows<GageRevision>(tx).SingleOrDefault(g => g.RevisionId == gageRevision && g.GageUuid == uuid)
            ?? throw new InvalidStoreCommandException("The gage changed after this request. Create and review a fresh request.");
        if (RestrictedUse.IsRelease(kind))
        {
            // A restricted release keeps the original Fail outcome, while a plain release requires
            // Pass.
            if (kind == "restricted-release" && cal.Outcome != "Fail") throw new InvalidStoreCommandException("Restricted-use release applies to a failed full calibration. The original Fail is retained.");
            if (kind == "release" && cal.Outcome != "Pass") throw new InvalidStoreCommandException("The latest full calibration must be Pass before return to service. No status has been changed.");
            // Failed Verification Checks keep their own holds, and this decision cannot clear
            // them.
            if (StoreReader.PendingVerificationFailures(connection, uuid).Count > 0)
                throw new InvalidStoreCommandException("Review and release the outstanding failed Verification Checks first. This full-calibration decision cannot clear those holds.");
            var status = ReadCurrentRows<StatusEvent>(tx).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
            // Release applies only when the gage's current status is named exactly Out of
            // Tolerance. No current status is rejected.
            if (status is null || ReadRows<StatusDefinitionRevision>(tx, false).Single(s => s.RevisionId == status.StatusDefinitionRevisionId).Name != "Out of Tolerance")
                throw new InvalidStoreCommandException("Return to service applies to an Out of Tolerance gage; no status has been changed.");
            var gageIds = gages.Where(g => g.GageUuid == uuid).Select(g => g.RevisionId).ToHashSet();
            // Any other calibration on any revision of this gage blocks release if it is a draft,
            // or a completed full calibration performed later, or performed the same day and
            // recorded at or after this one. For a restricted release, a completed one with no
            // performed date or the same performed date also blocks, whatever its recorded time.
            if (ReadCurrentRows<CalibrationRevision>(tx).Any(c => c.EntityId != cal.EntityId && gageIds.Contains(c.GageRevisionId) && (c.State == CalibrationState.Draft
                || c.State == CalibrationState.Completed && !VerificationChecks.IsCheck(c.WorkType) &&
                    ((kind == "restricted-release" && (c.PerformedOn == default || c.PerformedOn == cal.PerformedOn)) ||
                        c.PerformedOn > cal.PerformedOn || (c.PerformedOn == cal.PerformedOn && c.RecordedAtUtc >= cal.RecordedAtUtc)))))
                throw new InvalidStoreCommandException("Newer or in-progress calibration work exists. Review the latest completed work before release.");
        }
        return (cal, gage);
    }

    /// <summary>
    /// Reads the exact proposed manager-open release, with no database or filesystem mutation,
    /// so the UI can show the values before the manager records it.
    /// </summary>
    public OpenCalibrationReleaseReview PreviewOpenCalibrationRelease(ApprovalProposalInput input, ActorSnapshot requester)
    {
        // The transaction is disposed without a commit.
        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, requester, false);
        return BuildOpenCalibrationRelease(transaction, input, requester);
    }

    /// <summary>
    /// Records a return to service in a manager-open shop and applies all of its rows in one
    /// command. The request is a receipt, not a manager approval; revalidation uses the reviewed
    /// hash and preserves the stable request identity for an idempotent retry.
    /// </summary>
    public ManagerApprovalRequest RecordOpenCalibrationRelease(ApprovalProposalInput input, string reviewHash, ActorSnapshot requester)
    {
        ValidateApprovalProposal(input);
        using var transaction = connection.BeginTransaction();
        DemandRecordAccess(transaction, requester, false);
        var id = "open-release:" + input.RequestId.ToString("D");
        // The stored hash combines the input with the reviewed hash, so a retry matches only when
        // both are identical.
        var hash = AccessPasswords.Subject(JsonSerializer.Serialize(new { Input = input, ReviewHash = reviewHash }));
        var existing = ReadRows<ManagerApprovalRequest>(transaction, false).SingleOrDefault(r => r.RevisionId == id);
        if (existing is not null)
        {
            if (existing.Kind != (input.Kind == "restricted-release" ? "recorded-restricted-release" : "recorded-release")
                || existing.RequestHash != hash || existing.RequesterAccountRevisionId != requester.AccountRevisionId || existing.RequesterWindowsSid != requester.WindowsSid)
                throw new InvalidStoreCommandException("This return was already recorded for different work or a different requester.");
            return existing;
        }
        var current = BuildOpenCalibrationRelease(transaction, input, requester);
        // The review hash covers the record, assessment, points, both file versions and the policy
        // revision, so any change after the preview fails here and nothing is written.
        if (current.ReviewHash != reviewHash)
            throw new InvalidStoreCommandException("The reviewed record, assessment, files or access settings changed. Review again; no status has been changed.");
        // The stored RequestHash is replaced with the combined hash so that later retries compare
        // against it.
        var request = current.Request with { RequestHash = hash, RequestedAtUtc = DateTimeOffset.UtcNow };
        var command = AccessAction(transaction, requester, "calibration.release-open", request.Reason);
        InsertValidatedRow(transaction, command, request);
        var calibration = ReadCurrentRows<CalibrationRevision>(transaction).Single(c => c.RevisionId == request.CalibrationRevisionId);
        InsertActionTarget(transaction, command, "CalibrationRevision", calibration.EntityId, calibration.RevisionId);
        var gageCurrent = ReadCurrentRows<GageRevision>(transaction).Single(g => g.RevisionId == request.GageRevisionId);
        ApplyCalibrationRelease(transaction, command, request, gageCurrent,
            (RestrictedUse.IsRestricted(request.Kind) ? "Open-shop restricted-use review: " : "Open-shop return to service: ") + request.Reason);
        CommitDomainCommand(transaction);
        return request;
    }

    private OpenCalibrationReleaseReview BuildOpenCalibrationRelease(SqliteTransaction tx, ApprovalProposalInput input, ActorSnapshot requester)
    {
        ValidateApprovalProposal(input);
        if (!RestrictedUse.IsRelease(input.Kind)) throw new InvalidStoreCommandException("Choose return to service for this review.");
        var policy = ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault();
        // With no policy row, the shop is treated as open.
        if (policy is not null && policy.Mode != "open")
            throw new InvalidStoreCommandException("This shop requires Manager approval. Use the Manager review actions; no status has been changed.");
        var (cal, gage) = DemandApprovalEvidence(tx, input.CalibrationRevisionId, input.GageRevisionId, input.Kind);
        DemandRestrictedRange(tx, input, cal, gage);
        var original = StoreReader.ReadCalibrationRecord(Path, cal.RevisionId);
        var record = original.Record;
        DemandAffectedWorkAssessment(record);
        if (input.EffectiveOn < record.PerformedOn) throw new InvalidStoreCommandException("Return to service cannot predate the calibration being reviewed.");
        var files = StoreReader.ReadRecordFiles(Path, "calibration", cal.RevisionId, false, false);
        var gageFiles = StoreReader.ReadRecordFiles(Path, "gage", gage.GageUuid.ToString("D"), false, false);
        // The exact reviewed calibration JSON carries the assessment, exposure dates and policy.
        var snapshot = JsonSerializer.Serialize(new { Input = input, gage.HumanGageId, gage.Description, Record = record, Points = original.Points, Range = new { gage.RangeMinimum, gage.RangeMaximum, gage.MeasurementUnit }, Files = files.Files, Version = files.Version, GageFilesVersion = gageFiles.Version, Policy = policy?.RevisionId, ManagerRequired = false, OriginalStatus = "Out of Tolerance" }, ApprovalJson);
        var id = "open-release:" + input.RequestId.ToString("D");
        var proposedHash = AccessPasswords.Subject(snapshot);
        var request = new ManagerApprovalRequest
        {
            RevisionId = id, EntityId = id, ExternalKey = id,
            Kind = input.Kind == "restricted-release" ? "recorded-restricted-release" : "recorded-release",
            CalibrationRevisionId = cal.RevisionId, GageRevisionId = gage.RevisionId, FilesVersion = files.Version,
            SnapshotJson = snapshot, RequestHash = proposedHash,
            RequestedBy = requester.DisplayName, RequesterWindowsSid = requester.WindowsSid, RequesterAccountRevisionId = requester.AccountRevisionId,
            Reason = input.Reason.Trim(), TargetStatus = input.TargetStatus?.Trim(), EffectiveOn = input.EffectiveOn
        };
        return new OpenCalibrationReleaseReview(request, proposedHash);
    }

    private static void ValidateApprovalProposal(ApprovalProposalInput input)
    {
        if (input.RequestId == Guid.Empty || input.Kind is not ("review" or "release" or "restricted-release")
            || string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Length > 5000 || input.EffectiveOn == default)
            throw new InvalidStoreCommandException("Choose a review or return-to-service action, date, and reason.");
        // A release target must name an in-service status. The two out-of-service names are
        // matched case-sensitively and Restricted use case-insensitively.
        if (input.Kind == "release" && (string.IsNullOrWhiteSpace(input.TargetStatus) || input.TargetStatus.Length > 160 ||
            input.TargetStatus.Trim() is "Out of Tolerance" or "Out for Calibration" || StringComparer.OrdinalIgnoreCase.Equals(input.TargetStatus.Trim(), "Restricted use")))
            throw new InvalidStoreCommandException("Choose the in-service status for this release.");
        // Use restrictions are accepted only with a restricted release.
        if (input.Kind != "restricted-release" && input.Restriction is not null) throw new InvalidStoreCommandException("Use restricted-range review to record use restrictions.");
    }

    /// <summary>
    /// A release cannot rely on incomplete memory of the event it is responding to. The assessment
    /// must be current in the exact record that the reviewers compare; stale proposals hash-fail.
    /// </summary>
    private static void DemandAffectedWorkAssessment(CalibrationRecordInput record)
    {
        var assessment = record.AffectedWorkReview;
        // All four parts are required. Because the assessment lives in the record that is hashed,
        // editing it changes the review hash.
        if (assessment is null || string.IsNullOrWhiteSpace(assessment.Cause)
            || assessment.ExposureStart is null || assessment.ExposureEnd is null || string.IsNullOrWhiteSpace(assessment.PeriodRationale))
            throw new InvalidStoreCommandException("Record the assessed cause, exposure period and its rationale before reviewing return to service.");
    }

    private void ApplyCalibrationRelease(SqliteTransaction tx, string command, ManagerApprovalRequest request, GageRevision gage, string reason)
    {
        var restricted = RestrictedUse.IsRestricted(request.Kind);
        var statuses = ReadCurrentRows<StatusDefinitionRevision>(tx);
        // The match on name is exact and case-sensitive. A restricted release only reuses a status
        // whose meaning is reviewed_restricted_use.
        var status = statuses.FirstOrDefault(s => s.Name == request.TargetStatus && !s.IsRetired && s.ParticipatesInDueList && (!restricted || s.Meaning == "reviewed_restricted_use"));
        if (status is null)
        {
            // A custom missing service status starts participating in due lists. Restricted use
            // is never created as a normal serviceable state.
            var id = NewRevisionId("service-status");
            status = new StatusDefinitionRevision { RevisionId = id, EntityId = id, ExternalKey = id, Name = request.TargetStatus!, Meaning = restricted ? "reviewed_restricted_use" : null, ParticipatesInDueList = true, Color = restricted ? "#b07824" : "#3f7448" };
            InsertValidatedRow(tx, command, status);
        }
        // The request revision is passed only for a restricted release. A normal release passes
        // null.
        AppendCalibrationGageState(tx, command, gage, status.RevisionId, request.EffectiveOn, reason,
            null, null, false, "calibration_completion", null, false, null, true, restricted ? request.RevisionId : null);
    }

    private void DemandApprovedReview(SqliteTransaction tx, string revision, string gageRevision, string filesVersion)
    {
        // A new files version makes earlier review approvals stop counting, because the version is
        // part of the match.
        var requests = ReadRows<ManagerApprovalRequest>(tx, false).Where(r => r.Kind == "review" && r.CalibrationRevisionId == revision && r.GageRevisionId == gageRevision && r.FilesVersion == filesVersion).Select(r => r.RevisionId).ToHashSet();
        if (!ReadRows<ManagerApprovalDecision>(tx, false).Any(d => requests.Contains(d.RequestRevisionId) && d.Decision == "approve"))
            throw new InvalidStoreCommandException("The current affected-work assessment and files need Manager approval before return to service.");
    }
}
