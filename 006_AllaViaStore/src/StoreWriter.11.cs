/*
 * Records Manager approval requests and decisions for completed full calibrations, and applies the
 * resulting return-to-service status to the gage. A release normally takes three steps:
 * PrepareManagerApproval stores a "review" request, DecideManagerApproval approves it, and a later
 * "release" or "restricted-release" request approved the same way changes the status through
 * ApplyCalibrationRelease. When the access policy is open, PreviewOpenCalibrationRelease and
 * RecordOpenCalibrationRelease skip the Manager and record a receipt, provided the snapshot
 * fingerprint has not changed between preview and record. Every public method does its checks and
 * inserts inside one SQLite transaction, and only CommitDomainCommand makes them permanent.
 * Requests and decisions get ids derived from their request id, so a retry with identical content
 * returns the stored row instead of adding another.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
  /// <summary>
  /// Reads a whole register table into typed rows, setting the properties from StoredProperties by
  /// column position, so the SELECT list must keep the same order as that list. With currentOnly, a
  /// row is kept only if no other row in the table names its revision_id in supersedes_revision_id.
  /// For example, in a chain A, B superseding A, C superseding B, only C is returned. Each T needs
  /// a public parameterless constructor, because Activator.CreateInstance throws without one.
  /// </summary>
  private IReadOnlyList<T> ReadRows<T>(SqliteTransaction transaction, bool currentOnly = false)
    where T : RegisterRow
  {
    var type = typeof(T);
    var table = StoreSchema.TableName(type);
    var properties = StoreSchema.StoredProperties(type);
    using var command = connection.CreateCommand();
    command.Transaction = transaction;
    command.CommandText = currentOnly
      ? $"SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(table)} current WHERE NOT EXISTS (SELECT 1 FROM {Quote(table)} later WHERE later.supersedes_revision_id=current.revision_id) ORDER BY current.revision_id;"
      : $"SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(table)} ORDER BY revision_id;";
    using var reader = command.ExecuteReader();
    var rows = new List<T>();
    while (reader.Read())
    {
      var row = (T)(Activator.CreateInstance(typeof(T))
        ?? throw new InvalidOperationException("Could not construct register row " + typeof(T).Name + "."));
      for (var index = 0; index < properties.Count; index++)
      {
        properties[index].SetValue(row, StoreValues.FromDatabase(properties[index], reader.GetValue(index)));
      }
      rows.Add(row);
    }
    return rows;
  }

  /// <summary>
  /// Returns the first assignee revision that is set, checking person, then organization, then
  /// place; it is null only when all three are null.
  /// </summary>
  private static string? AssignmentRevision(AssignmentEvent assignment) =>
    assignment.AssigneePersonRevisionId ?? assignment.AssigneeOrganizationRevisionId ?? assignment.AssigneePlaceRevisionId;

  private static DateOnly AddInterval(DateOnly origin, int value, string unit) => ScheduleDates.AddInterval(origin, value, unit);

  /// <summary>
  /// Whitespace-only names are rejected, and the 160-character limit applies to the trimmed text,
  /// so surrounding spaces do not count.
  /// </summary>
  private static void ValidateTerm(GageTermSelection term, string label)
  {
    if (string.IsNullOrWhiteSpace(term.DisplayName) || term.DisplayName.Trim().Length > 160)
    {
      throw new InvalidStoreCommandException($"{label} is required and must be 160 characters or fewer.");
    }
  }

  /// <summary>
  /// Trims both sides and ignores case, so " Caliper" and "caliper " count as the same label.
  /// </summary>
  private static bool SameLabel(string left, string right) =>
    StringComparer.OrdinalIgnoreCase.Equals(left.Trim(), right.Trim());

  /// <summary>
  /// Turns blank or whitespace-only text into null and trims everything else, for example "  ab "
  /// becomes "ab".
  /// </summary>
  private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

  /// <summary>
  /// Produces ids such as "service-status:" followed by a new hyphenated GUID, so every call
  /// returns a fresh id.
  /// </summary>
  private static string NewRevisionId(string prefix) => prefix + ":" + Guid.NewGuid().ToString("D");

  public ManagerApprovalRequest PrepareManagerApproval(ApprovalProposalInput input, ActorSnapshot requester)
  {
    ValidateApprovalProposal(input);
    // The fingerprint is taken from the serialized input before any database work, so a retry can
    // be matched on content as well as on RequestId.
    var hash = AccessPasswords.Subject(JsonSerializer.Serialize(input));
    using var tx = connection.BeginTransaction();
    DemandRecordAccess(tx, requester, false);
    // Requests are refused unless at least one enabled Manager account exists to decide them.
    if (!ReadCurrentRows<AccessAccountRevision>(tx).Any(a => a.Role == "Manager" && !a.Disabled))
    {
      throw new InvalidStoreCommandException("Set up a Manager in Settings → Access & approvals first. Ordinary work can remain login-free.");
    }

    // The id is derived from the caller's RequestId, so resubmitting the same RequestId finds the
    // stored row instead of inserting a duplicate.
    var id = "approval:" + input.RequestId.ToString("D");
    var existing = ReadRows<ManagerApprovalRequest>(tx, false).SingleOrDefault(r => r.RevisionId == id);
    if (existing is not null)
    {
      // A reused RequestId is accepted only with identical content and the same requester account
      // and Windows SID; in that case the stored request is returned unchanged.
      if (existing.RequestHash != hash
        || existing.RequesterAccountRevisionId != requester.AccountRevisionId
        || existing.RequesterWindowsSid != requester.WindowsSid)
      {
        throw new InvalidStoreCommandException("This approval request was already used for different work or a different requester.");
      }
      return existing;
    }

    var (calibration, gage) = DemandApprovalEvidence(tx, input.CalibrationRevisionId, input.GageRevisionId, input.Kind);
    DemandRestrictedRange(tx, input, calibration, gage);
    var priorRecord = StoreReader.ReadCalibrationRecord(Path, calibration.RevisionId);
    var priorFiles = StoreReader.ReadRecordFiles(Path, "calibration", calibration.RevisionId, false, false);
    // The affected-work assessment is required for every kind, including a plain "review".
    DemandAffectedWorkAssessment(priorRecord.Record);
    if (RestrictedUse.IsRelease(input.Kind))
    {
      // For example, a return to service effective a day before the calibration was performed is
      // refused.
      if (input.EffectiveOn < priorRecord.Record.PerformedOn)
      {
        throw new InvalidStoreCommandException("Return to service cannot predate the calibration being reviewed.");
      }
      // A release request needs an earlier approved "review" request for the same calibration
      // revision, gage revision and files version.
      DemandApprovedReview(tx, calibration.RevisionId, gage.RevisionId, priorFiles.Version);
    }
    // The snapshot freezes the record, points, range and files as they were when the request was
    // made, and FilesVersion is stored so the decision step can detect later file changes.
    var request = new ManagerApprovalRequest
    {
      RevisionId = id,
      EntityId = id,
      ExternalKey = id,
      Kind = input.Kind,
      CalibrationRevisionId = calibration.RevisionId,
      GageRevisionId = gage.RevisionId,
      FilesVersion = priorFiles.Version,
      RequestHash = hash,
      RequestedBy = requester.DisplayName,
      RequesterWindowsSid = requester.WindowsSid,
      RequesterAccountRevisionId = requester.AccountRevisionId,
      RequestedAtUtc = DateTimeOffset.UtcNow,
      Reason = input.Reason.Trim(),
      TargetStatus = input.TargetStatus?.Trim(),
      EffectiveOn = input.EffectiveOn,
      SnapshotJson = JsonSerializer.Serialize(new
      {
        gage.HumanGageId,
        gage.Description,
        record = priorRecord.Record,
        points = priorRecord.Points,
        gageRange = new { gage.RangeMinimum, gage.RangeMaximum, gage.MeasurementUnit },
        files = priorFiles.Files,
        input.Kind,
        input.TargetStatus,
        input.EffectiveOn,
        input.Reason,
        input.Restriction,
      }, ApprovalJson),
    };
    // The value returned by AccessAction is passed to every insert below, so the request row and
    // its target are recorded under the same action.
    var command = AccessAction(tx, requester, "approval.request", "Requested Manager " + input.Kind + " review.");
    InsertValidatedRow(tx, command, request);
    InsertActionTarget(tx, command, "CalibrationRevision", calibration.EntityId, calibration.RevisionId);
    CommitDomainCommand(tx);
    return request;
  }

  public ManagerApprovalDecision DecideManagerApproval(string requestId, string decision, string reason, string managerRevision, ActorSnapshot managerActor)
  {
    // The decision must be exactly "approve" or "decline" in lower case. The 5,000-character limit
    // is checked before trimming.
    if ((decision != "approve" && decision != "decline") || string.IsNullOrWhiteSpace(reason) || reason.Length > 5_000)
    {
      throw new InvalidStoreCommandException("Choose Approve or Decline and record a reason.");
    }
    using var tx = connection.BeginTransaction();
    var manager = DemandManager(tx, managerRevision);
    var request = ReadRows<ManagerApprovalRequest>(tx, false).SingleOrDefault(r => r.RevisionId == requestId)
      ?? throw new InvalidStoreCommandException("The approval request does not exist.");
    // Only the three Manager kinds can be decided; "recorded-release" receipts from the open-shop
    // path stop here.
    if (request.Kind is not ("review" or "release" or "restricted-release"))
    {
      throw new InvalidStoreCommandException("Correction receipts are final. They cannot be approved, declined or used to release a gage through this action.");
    }
    // Each request can hold only one decision, because its id is derived from the request id. An
    // identical repeat returns the stored decision; anything different is refused.
    var existing = ReadRows<ManagerApprovalDecision>(tx, false).SingleOrDefault(d => d.RequestRevisionId == requestId);
    if (existing is not null)
    {
      if (existing.Decision != decision || existing.Reason != reason.Trim() || existing.ManagerAccountRevisionId != managerRevision)
      {
        throw new InvalidStoreCommandException("This request already has a different recorded decision. It cannot be overwritten.");
      }
      return existing;
    }
    // Approval checks the evidence again at decision time, since the calibration, gage or status
    // may have moved after the request. A decline skips these checks.
    if (decision == "approve")
    {
      var (reviewedCalibration, gage) = DemandApprovalEvidence(tx, request.CalibrationRevisionId, request.GageRevisionId, request.Kind);
      // The proposal is rebuilt from the stored request, with the restriction read back from it.
      // The empty RequestId is never validated on this path; it only carries the fields
      // DemandRestrictedRange reads.
      DemandRestrictedRange(tx, new ApprovalProposalInput(Guid.Empty, request.Kind, request.CalibrationRevisionId, request.GageRevisionId, request.Reason, request.TargetStatus, request.EffectiveOn, RestrictedUse.ReadRange(request)), reviewedCalibration, gage);
      var currentFiles = StoreReader.ReadRecordFiles(Path, "calibration", request.CalibrationRevisionId, false, false);
      if (currentFiles.Version != request.FilesVersion)
      {
        throw new InvalidStoreCommandException("The supporting files changed after this request. Create and review a fresh request.");
      }
      if (RestrictedUse.IsRelease(request.Kind))
      {
        DemandApprovedReview(tx, request.CalibrationRevisionId, request.GageRevisionId, request.FilesVersion);
      }
    }
    // The recorded actor takes the account revision and name of the Manager account that
    // DemandManager resolved, replacing whatever the snapshot carried.
    var actor = managerActor with { AccountRevisionId = manager.RevisionId, DisplayName = manager.DisplayName };
    var command = AccessAction(tx, actor, "approval." + decision, reason.Trim());
    var decisionRevision = "decision:" + requestId;
    var row = new ManagerApprovalDecision
    {
      RevisionId = decisionRevision,
      EntityId = decisionRevision,
      ExternalKey = decisionRevision,
      RequestRevisionId = requestId,
      ManagerAccountRevisionId = manager.RevisionId,
      ManagerName = manager.DisplayName,
      Decision = decision,
      Reason = reason.Trim(),
      DecidedAtUtc = DateTimeOffset.UtcNow,
    };
    InsertValidatedRow(tx, command, row);
    // All revisions are searched, not just current ones, so a decline can still be recorded after
    // the calibration has been superseded.
    var calibration = ReadRows<CalibrationRevision>(tx, false).Single(c => c.RevisionId == request.CalibrationRevisionId);
    InsertActionTarget(tx, command, "CalibrationRevision", calibration.EntityId, calibration.RevisionId);
    // Only an approved release or restricted-release changes gage status; approving a "review"
    // only records the decision that DemandApprovedReview looks for later.
    if (decision == "approve" && RestrictedUse.IsRelease(request.Kind))
    {
      var gage = ReadCurrentRows<GageRevision>(tx).Single(g => g.RevisionId == request.GageRevisionId);
      ApplyCalibrationRelease(tx, command, request, gage, (RestrictedUse.IsRestricted(request.Kind) ? "Manager restricted-use approval: " : "Manager return to service: ") + row.Reason);
    }
    CommitDomainCommand(tx);
    return row;
  }

  /// <summary>
  /// Checks that the calibration revision is still current and Completed and is a full calibration.
  /// The gage revision must be current and belong to the same GageUuid as the gage revision the
  /// calibration was recorded against. Release kinds add checks on outcome, pending verification
  /// failures, current status and newer calibration work.
  /// </summary>
  private (CalibrationRevision Calibration, GageRevision Gage) DemandApprovalEvidence(SqliteTransaction tx, string calRevision, string gageRevision, string kind)
  {
    var cal = ReadCurrentRows<CalibrationRevision>(tx).SingleOrDefault(c => c.RevisionId == calRevision && c.State == CalibrationState.Completed)
      ?? throw new InvalidStoreCommandException("This completed calibration changed. Save current work and create a fresh approval request.");
    if (VerificationChecks.IsCheck(cal.WorkType))
    {
      throw new InvalidStoreCommandException("Use the Verification Check release review; a check is not a failed full calibration.");
    }
    var gageRevisions = ReadRows<GageRevision>(tx, false);
    // The calibration may point at an older gage revision, so the gage identity comes from it
    // rather than from the current revision.
    var gageUuid = gageRevisions.Single(g => g.RevisionId == cal.GageRevisionId).GageUuid;
    var gage = ReadCurrentRows<GageRevision>(tx).SingleOrDefault(g => g.RevisionId == gageRevision && g.GageUuid == gageUuid)
      ?? throw new InvalidStoreCommandException("The gage changed after this request. Create and review a fresh request.");
    if (RestrictedUse.IsRelease(kind))
    {
      // A restricted release needs a Fail outcome and a plain release needs Pass. A "review"
      // request may cover either outcome.
      if (kind == "restricted-release" && cal.Outcome != "Fail")
      {
        throw new InvalidStoreCommandException("Restricted-use release applies to a failed full calibration. The original Fail is retained.");
      }
      if (kind == "release" && cal.Outcome != "Pass")
      {
        throw new InvalidStoreCommandException("The latest full calibration must be Pass before return to service. No status has been changed.");
      }
      if (StoreReader.PendingVerificationFailures(connection, gageUuid).Count > 0)
      {
        throw new InvalidStoreCommandException("Review and release the outstanding failed Verification Checks first. This full-calibration decision cannot clear those holds.");
      }
      // The gage's current status must be named exactly "Out of Tolerance"; a gage with no status
      // event is refused as well.
      var status = ReadCurrentRows<StatusEvent>(tx).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
      if (status is null || ReadRows<StatusDefinitionRevision>(tx, false).Single(s => s.RevisionId == status.StatusDefinitionRevisionId).Name != "Out of Tolerance")
      {
        throw new InvalidStoreCommandException("Return to service applies to an Out of Tolerance gage; no status has been changed.");
      }
      // Calibrations recorded against any revision of this gage count, not only against the
      // current revision.
      var retainedParticipants = gageRevisions.Where(g => g.GageUuid == gageUuid).Select(g => g.RevisionId).ToHashSet();
      // Blocks release when another calibration of the gage is in progress, or is a completed full
      // calibration that is newer. Newer means performed later, or performed the same day and
      // recorded at the same time or later. For a restricted release, any other completed full
      // calibration performed the same day, or with no performed date, also blocks. For example, a
      // same-day calibration recorded earlier blocks "restricted-release" but not "release".
      if (ReadCurrentRows<CalibrationRevision>(tx).Any(c => c.EntityId != cal.EntityId
        && retainedParticipants.Contains(c.GageRevisionId)
        && (c.State == CalibrationState.InProgress
          || (c.State == CalibrationState.Completed && !VerificationChecks.IsCheck(c.WorkType)
            && ((kind == "restricted-release" && (c.PerformedOn == default || c.PerformedOn == cal.PerformedOn))
              || c.PerformedOn > cal.PerformedOn
              || c.PerformedOn == cal.PerformedOn && c.RecordedAtUtc >= cal.RecordedAtUtc)))))
      {
        throw new InvalidStoreCommandException("Newer or in-progress calibration work exists. Review the latest completed work before release.");
      }
    }
    return (cal, gage);
  }

  /// <summary>
  /// The transaction is disposed without a commit, so the preview writes nothing. The caller passes
  /// the returned ReviewHash to RecordOpenCalibrationRelease.
  /// </summary>
  public OpenCalibrationReleaseReview PreviewOpenCalibrationRelease(ApprovalProposalInput input, ActorSnapshot requester)
  {
    using var tx = connection.BeginTransaction();
    DemandRecordAccess(tx, requester, false);
    return BuildOpenCalibrationRelease(tx, input, requester);
  }

  public ManagerApprovalRequest RecordOpenCalibrationRelease(ApprovalProposalInput input, string reviewHash, ActorSnapshot requester)
  {
    ValidateApprovalProposal(input);
    using var tx = connection.BeginTransaction();
    DemandRecordAccess(tx, requester, false);
    // The "open-release:" prefix keeps these receipts apart from "approval:" requests that share
    // the same RequestId.
    var id = "open-release:" + input.RequestId.ToString("D");
    // The fingerprint covers both the input and the reviewed hash, so a retry matches only if it
    // repeats the same preview.
    var hash = AccessPasswords.Subject(JsonSerializer.Serialize(new { input, reviewHash }));
    var existing = ReadRows<ManagerApprovalRequest>(tx, false).SingleOrDefault(r => r.RevisionId == id);
    if (existing is not null)
    {
      if (existing.Kind != (input.Kind == "restricted-release" ? "recorded-restricted-release" : "recorded-release")
        || existing.RequestHash != hash || existing.RequesterAccountRevisionId != requester.AccountRevisionId
        || existing.RequesterWindowsSid != requester.WindowsSid)
      {
        throw new InvalidStoreCommandException("This return was already recorded for different work or a different requester.");
      }
      return existing;
    }
    // The review is rebuilt inside this transaction. Any change to the record, points, files, gage
    // files or policy revision since the preview gives a different hash and stops the write.
    var reviewed = BuildOpenCalibrationRelease(tx, input, requester);
    if (reviewed.ReviewHash != reviewHash)
    {
      throw new InvalidStoreCommandException("The reviewed record, assessment, files or access settings changed. Review again; no status has been changed.");
    }
    // The stored RequestHash is the input-plus-review fingerprint, not the snapshot hash from the
    // preview, and the request time is set only now.
    var receipt = reviewed.Request with { RequestHash = hash, RequestedAtUtc = DateTimeOffset.UtcNow };
    var command = AccessAction(tx, requester, "calibration.release-open", receipt.Reason);
    InsertValidatedRow(tx, command, receipt);
    var calibration = ReadCurrentRows<CalibrationRevision>(tx).Single(c => c.RevisionId == receipt.CalibrationRevisionId);
    InsertActionTarget(tx, command, "CalibrationRevision", calibration.EntityId, calibration.RevisionId);
    var gage = ReadCurrentRows<GageRevision>(tx).Single(g => g.RevisionId == receipt.GageRevisionId);
    // The status changes straight away, with no Manager decision, because
    // BuildOpenCalibrationRelease has already confirmed the policy is open.
    ApplyCalibrationRelease(tx, command, receipt, gage,
      (RestrictedUse.IsRestricted(receipt.Kind) ? "Open-shop restricted-use review: " : "Open-shop return to service: ") + receipt.Reason);
    CommitDomainCommand(tx);
    return receipt;
  }

  private OpenCalibrationReleaseReview BuildOpenCalibrationRelease(SqliteTransaction tx, ApprovalProposalInput input, ActorSnapshot requester)
  {
    ValidateApprovalProposal(input);
    if (!RestrictedUse.IsRelease(input.Kind))
    {
      throw new InvalidStoreCommandException("Choose return to service for this review.");
    }
    // A shop with no access policy row is treated as open; any mode other than "open" requires the
    // Manager path.
    var policy = ReadCurrentRows<AccessPolicyRevision>(tx).SingleOrDefault();
    if (policy is not null && policy.Mode != "open")
    {
      throw new InvalidStoreCommandException("This shop requires Manager approval. Use the Manager review actions; no status has been changed.");
    }
    // Reuse the Manager path's restriction source check, including the Fail/restricted source link.
    var (calibration, gage) = DemandApprovalEvidence(tx, input.CalibrationRevisionId, input.GageRevisionId, input.Kind);
    DemandRestrictedRange(tx, input, calibration, gage);
    var record = StoreReader.ReadCalibrationRecord(Path, calibration.RevisionId);
    var priorRecord = record.Record;
    DemandAffectedWorkAssessment(priorRecord);
    if (input.EffectiveOn < priorRecord.PerformedOn)
    {
      throw new InvalidStoreCommandException("Return to service cannot predate the calibration being reviewed.");
    }
    var priorFiles = StoreReader.ReadRecordFiles(Path, "calibration", calibration.RevisionId, false, false);
    // The gage's files version goes into the snapshot, so a change to gage files also changes the
    // review hash, although only the calibration files version is stored.
    var gageFiles = StoreReader.ReadRecordFiles(Path, "gage", gage.GageUuid.ToString("D"), false, false);
    var snapshotJson = JsonSerializer.Serialize(new
    {
      input,
      gage.HumanGageId,
      gage.Description,
      record = priorRecord,
      points = record.Points,
      gageRange = new { gage.RangeMinimum, gage.RangeMaximum, gage.MeasurementUnit },
      files = priorFiles.Files,
      filesVersion = priorFiles.Version,
      gageFilesVersion = gageFiles.Version,
      policyRevision = policy?.RevisionId,
      requiresManager = false,
      availability = "Out of Tolerance",
    }, ApprovalJson);
    var id = "open-release:" + input.RequestId.ToString("D");
    var snapshotSubject = AccessPasswords.Subject(snapshotJson);
    // The recorded kinds are not accepted by DecideManagerApproval, so these receipts cannot also
    // be approved or declined. RequestedAtUtc stays unset until the receipt is recorded.
    return new OpenCalibrationReleaseReview(new ManagerApprovalRequest
    {
      RevisionId = id,
      EntityId = id,
      ExternalKey = id,
      Kind = input.Kind == "restricted-release" ? "recorded-restricted-release" : "recorded-release",
      CalibrationRevisionId = calibration.RevisionId,
      GageRevisionId = gage.RevisionId,
      FilesVersion = priorFiles.Version,
      SnapshotJson = snapshotJson,
      RequestHash = snapshotSubject,
      RequestedBy = requester.DisplayName,
      RequesterWindowsSid = requester.WindowsSid,
      RequesterAccountRevisionId = requester.AccountRevisionId,
      Reason = input.Reason.Trim(),
      TargetStatus = input.TargetStatus?.Trim(),
      EffectiveOn = input.EffectiveOn,
    },
    snapshotSubject);
  }

  private static void ValidateApprovalProposal(ApprovalProposalInput input)
  {
    // RequestId, kind, reason of up to 5,000 characters and an effective date are required for
    // every kind.
    if (input.RequestId == Guid.Empty || input.Kind is not ("review" or "release" or "restricted-release")
      || string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Length > 5_000 || input.EffectiveOn == default)
    {
      throw new InvalidStoreCommandException("Choose a review or return-to-service action, date, and reason.");
    }
    // A plain release needs an in-service target status of up to 160 characters. "Out of
    // Tolerance" and "Out for Calibration" are rejected when they match exactly after trimming;
    // "Restricted use" is rejected in any letter case.
    if (input.Kind == "release" && (string.IsNullOrWhiteSpace(input.TargetStatus) || input.TargetStatus.Length > 160 || input.TargetStatus.Trim() is ("Out of Tolerance" or "Out for Calibration") || StringComparer.OrdinalIgnoreCase.Equals(input.TargetStatus.Trim(), "Restricted use")))
    {
      throw new InvalidStoreCommandException("Choose the in-service status for this release.");
    }
    // Only restricted-release may carry a Restriction.
    if (input.Kind != "restricted-release" && input.Restriction is not null)
    {
      throw new InvalidStoreCommandException("Use restricted-range review to record use restrictions.");
    }
  }

  private static void DemandAffectedWorkAssessment(CalibrationRecordInput record)
  {
    // Cause, rationale and both exposure dates must be present; the order of the two dates is not
    // checked here.
    if (record.AffectedWorkReview is not { } assessment
      || string.IsNullOrWhiteSpace(assessment.Cause)
      || assessment.ExposureStart is null || assessment.ExposureEnd is null
      || string.IsNullOrWhiteSpace(assessment.PeriodRationale))
    {
      throw new InvalidStoreCommandException("Record the assessed cause, exposure period and its rationale before reviewing return to service.");
    }
  }

  private void ApplyCalibrationRelease(SqliteTransaction tx, string command, ManagerApprovalRequest request, GageRevision gage, string reason)
  {
    var restricted = RestrictedUse.IsRestricted(request.Kind);
    // Reuses the first current status definition with exactly the target name that is not retired
    // and takes part in the due list. For a restricted release it must also carry the
    // reviewed_restricted_use meaning; otherwise a new definition is created under that name.
    var status = ReadCurrentRows<StatusDefinitionRevision>(tx).FirstOrDefault(s => s.Name == request.TargetStatus
      && !s.IsRetired && s.ParticipatesInDueList && (!restricted || s.Meaning == "reviewed_restricted_use"));
    if (status is null)
    {
      var statusId = NewRevisionId("service-status");
      status = new StatusDefinitionRevision
      {
        RevisionId = statusId, EntityId = statusId, ExternalKey = statusId,
        Name = request.TargetStatus!, Meaning = restricted ? "reviewed_restricted_use" : null,
        ParticipatesInDueList = true, Color = restricted ? "#b07824" : "#3f7448",
      };
      InsertValidatedRow(tx, command, status);
    }
    // The effective date and reason come from the request. Only restricted kinds pass the
    // request's revision id along with the new state.
    AppendCalibrationGageState(tx, command, gage, status.RevisionId, request.EffectiveOn, reason, null, null, false, "calibration_completion", null, false, null, true, RestrictedUse.IsRestricted(request.Kind) ? request.RevisionId : null, null);
  }

  /// <summary>
  /// Succeeds only if some "review" request for the same calibration revision, gage revision and
  /// files version has an "approve" decision. For example, a review approved before a file was
  /// added no longer counts, because the files version has changed.
  /// </summary>
  private void DemandApprovedReview(SqliteTransaction tx, string revision, string gageRevision, string filesVersion)
  {
    var requests = ReadRows<ManagerApprovalRequest>(tx, false)
      .Where(r => r.Kind == "review" && r.CalibrationRevisionId == revision && r.GageRevisionId == gageRevision && r.FilesVersion == filesVersion)
      .Select(r => r.RevisionId).ToHashSet();
    if (!ReadRows<ManagerApprovalDecision>(tx, false).Any(d => requests.Contains(d.RequestRevisionId) && d.Decision == "approve"))
    {
      throw new InvalidStoreCommandException("The current affected-work assessment and files need Manager approval before return to service.");
    }
  }
}
