using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text.Json;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    public CalibrationWriteResult CorrectCalibrationResult(
        CalibrationResultProposal input,
        string reviewHash,
        ActorSnapshot requester,
        ActorSnapshot? approvingManager = null)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(input);
        ValidateActor(requester);
        if (approvingManager is not null) ValidateActor(approvingManager);
        using var tx = connection.BeginTransaction();
        DemandRecordAccess(tx, requester);
        if (approvingManager is not null) DemandManager(tx, approvingManager.AccountRevisionId ?? "");
        var id = "calibration-result:" + input.RequestId.ToString("D");
        // The hash covers both the input and the review hash. A retry made against a different
        // review counts as different content and is rejected at the receipt check.
        var requestHash = AccessPasswords.Subject(JsonSerializer.Serialize(new { input, reviewHash }));
        // A retry with the same request ID is matched here. The same content, requester and
        // manager get back the revision already written, with no new rows. Any difference throws,
        // so recorded attribution is never replaced.
        var receipt = ReadRows<ManagerApprovalRequest>(tx).SingleOrDefault(r => r.RevisionId == id);
        if (receipt is not null)
        {
            var decision = ReadRows<ManagerApprovalDecision>(tx).SingleOrDefault(d => d.RequestRevisionId == id);
            if (receipt.Kind != "result-correction" || receipt.RequestHash != requestHash ||
                receipt.RequesterAccountRevisionId != requester.AccountRevisionId ||
                receipt.RequesterWindowsSid != requester.WindowsSid ||
                decision?.ManagerAccountRevisionId != approvingManager?.AccountRevisionId)
                throw new InvalidStoreCommandException("This result correction was already recorded for different content or people. Its attribution cannot be overwritten.");
            var existing = ReadRows<CalibrationRevision>(tx).Single(c => c.RevisionId == receipt.CalibrationRevisionId);
            return new(existing.EntityId, existing.RevisionId, false);
        }
        StoreReader.ResultCorrectionContext context;
        // Read failures are rethrown as unrecorded corrections. The transaction is still
        // uncommitted, so nothing is saved.
        try { context = StoreReader.ReadResultCorrectionContext(connection, input); }
        catch (InvalidStoreCommandException ex) { throw InvalidStoreCommandException.UnrecordedResultCorrection(ex.Message, ex); }
        var review = context.Review;
        // Any change since the operator reviewed (result, availability, files, shop date, access)
        // aborts before the action row is inserted.
        if (review.ReviewHash != reviewHash)
            throw InvalidStoreCommandException.UnrecordedResultCorrection("The reviewed result, availability, files, shop date or access settings changed. Review again; nothing was saved.");
        if (review.RequiresManager && approvingManager is null)
            throw new InvalidStoreCommandException("A Manager must authenticate for this completed-result correction. The operator's permissions stay unchanged.");
        var command = StoreSchema.InsertAction(connection, tx, requester, "calibration.correct-result", "1", null,
            "accepted", input.Reason.Trim(), input.RequestId.ToString("D"), null);
        var previous = context.Calibration;
        // The copy keeps every field of the previous record except the revision links, timestamp
        // and outcome. The previous revision stays in place and is superseded.
        var corrected = previous with
        {
            RevisionId = id + ":record", SupersedesRevisionId = previous.RevisionId,
            RecordedAtUtc = DateTimeOffset.UtcNow, Outcome = input.Outcome
        };
        InsertValidatedRow(tx, command, corrected);
        InsertActionTarget(tx, command, nameof(CalibrationRevision), corrected.EntityId, corrected.RevisionId);
        var detail = ReadRows<CalibrationDetailRevision>(tx).SingleOrDefault(d => d.CalibrationRevisionId == previous.RevisionId);
        if (detail is not null)
            InsertValidatedRow(tx, command, detail with
            {
                RevisionId = id + ":detail", SupersedesRevisionId = detail.RevisionId,
                CalibrationRevisionId = corrected.RevisionId, RequestSha256 = requestHash,
                RevisionReason = input.Reason.Trim()
            });
        var record = new CalibrationRecordInput { GageUuid = context.Gage.GageUuid, PerformedOn = previous.PerformedOn };
        CopyCalibrationEvidence(tx, command, previous, corrected, record, preserveResult: true);
        // Standards become new entities with no supersedes link. Each corrected revision owns its
        // own snapshot rows in the same order as before.
        foreach (var standard in ReadRows<CalibrationStandardSnapshot>(tx).Where(s => s.CalibrationRevisionId == previous.RevisionId))
        {
            var next = NewRevisionId("result-standard-copy");
            InsertValidatedRow(tx, command, standard with
            {
                RevisionId = next, EntityId = next, ExternalKey = next,
                SupersedesRevisionId = null, CalibrationRevisionId = corrected.RevisionId
            });
        }
        AppendRecordFiles(tx, command, nameof(CalibrationRevision), previous.RevisionId,
            corrected.RevisionId);
        // With a previous record and complete false, this only re-points the latest workflow row
        // to the corrected revision. Gage status is not changed here.
        AppendCalibrationWorkflow(tx, command, record, previous, corrected,
            context.Gage, false);
        // An existing affected-work review moves to the corrected revision. Only a correction to
        // Fail with no prior review starts a new, empty one.
        var affectedReview = ReadRows<AffectedWorkReviewRevision>(tx).SingleOrDefault(r => r.CalibrationRevisionId == previous.RevisionId);
        if (affectedReview is not null)
            InsertValidatedRow(tx, command, affectedReview with
            {
                RevisionId = NewRevisionId("result-review-copy"), SupersedesRevisionId = affectedReview.RevisionId,
                CalibrationRevisionId = corrected.RevisionId
            });
        else if (input.Outcome == "Fail")
            AppendAffectedWorkReview(tx, command, record with { AffectedWorkReview = new() },
                previous, corrected, false);
        if (!review.PreservesCurrentState)
        {
            // If the gage already sits in a status outside the due list, that status is kept
            // instead of forcing Out of Tolerance, unless the status means an unverified import.
            var restricted = review.Availability == "Out of Tolerance" && context.Status is not null &&
                             ReadRows<StatusDefinitionRevision>(tx).Any(s =>
                                 s.RevisionId == context.Status.StatusDefinitionRevisionId &&
                                 !s.ParticipatesInDueList && s.Meaning != "unverified_import");
            var status = restricted ? context.Status!.StatusDefinitionRevisionId
                : EnsureCalibrationStatus(tx, command, "Out of Tolerance");
            AppendCalibrationGageState(tx, command, context.Gage, status, review.EffectiveOn,
                "Calibration result correction: " + input.Reason.Trim(), restricted: restricted,
                completedInstrumentId: "calibration_completion");
        }
        // The gage is read after the state append so that the request pins the gage revision this
        // command produced.
        var currentGage = ReadCurrentRows<GageRevision>(tx).Single(g => g.GageUuid == context.Gage.GageUuid);
        // This row reuses the receipt ID looked up above, which is what makes a repeated call
        // detectable. It must be written in the same transaction as the correction.
        InsertValidatedRow(tx, command, new ManagerApprovalRequest
        {
            RevisionId = id, EntityId = id, ExternalKey = id, Kind = "result-correction",
            CalibrationRevisionId = corrected.RevisionId, GageRevisionId = currentGage.RevisionId,
            FilesVersion = AttachmentIntake.Version(ReadCurrentRows<AttachmentLink>(tx)
                .Where(l => l.TargetRevisionId == corrected.RevisionId &&
                            l.Purpose != "gage_photo")),
            SnapshotJson = review.SnapshotJson, RequestHash = requestHash, RequestedBy = requester.DisplayName,
            RequesterWindowsSid = requester.WindowsSid, RequesterAccountRevisionId = requester.AccountRevisionId,
            RequestedAtUtc = corrected.RecordedAtUtc, Reason = input.Reason.Trim(),
            TargetStatus = review.PreservesCurrentState ? review.Availability : "Out of Tolerance",
            EffectiveOn = review.EffectiveOn
        });
        // The manager's approval is written under a separate action so that the requester and the
        // approver are attributed separately.
        if (approvingManager is not null)
        {
            var manager = DemandManager(tx, approvingManager.AccountRevisionId);
            var actorCommand = AccessAction(tx, approvingManager with { DisplayName = manager.DisplayName },
                "calibration.result-approve", input.Reason.Trim());
            InsertValidatedRow(tx, actorCommand, new ManagerApprovalDecision
            {
                RevisionId = id + ":decision", EntityId = id + ":decision", ExternalKey = id + ":decision",
                RequestRevisionId = id, ManagerAccountRevisionId = manager.RevisionId,
                ManagerName = manager.DisplayName, Decision = "approve",
                Reason = input.Reason.Trim(), DecidedAtUtc = corrected.RecordedAtUtc
            });
            InsertActionTarget(tx, actorCommand, nameof(CalibrationRevision), corrected.EntityId,
                corrected.RevisionId);
        }
        // Commit happens only here. Any throw above leaves the store unchanged.
        CommitDomainCommand(tx);
        return new(corrected.EntityId, corrected.RevisionId, false);
    }
    /// <summary>
    /// A null list counts as empty. Guid.Empty is always rejected. A null link is allowed only
    /// outside reading level. The default DateOnly is refused while a null date may stay blank.
    /// </summary>
    static void ValidateStandardInputs(IReadOnlyList<CalibrationStandardInput>? standards, bool readingLevel)
    {
        foreach (var item in standards ?? [])
        {
            if (item is null || string.IsNullOrWhiteSpace(item.HumanGageIdAtUse) ||
                item.HumanGageIdAtUse.Length > 160 ||
                item.StandardGageUuid == Guid.Empty ||
                (readingLevel && item.StandardGageUuid is null))
                throw new InvalidStoreCommandException("Each standard needs its recorded ID; reading-specific standards must link to a saved gage. Use calibration-level evidence for an outside standard.");
            if (item.TraceabilityIdentifierAtUse?.Length > 1000 ||
                item.CertificateNumberAtUse?.Length > 1000 ||
                item.DueStateAtUse?.Length > 160 ||
                item.DueDateAtUse == default(DateOnly))
                throw new InvalidStoreCommandException("Check the standard's traceability, certificate, due status and date. Unknown values may be left blank.");
        }
    }
    static void ValidateStandardLink(Guid? uuid, ISet<Guid> knownGages)
    {
        if (uuid is not null && !knownGages.Contains(uuid.Value))
            throw new InvalidStoreCommandException("The selected reference standard is not in this database. Choose a saved gage or record outside-standard evidence without a register link.");
    }

    void AppendCalibrationStandards(SqliteTransaction transaction, string command,
        CalibrationRevision? previous, CalibrationRevision candidate,
        IReadOnlyList<CalibrationStandardInput>? selected)
    {
        // When no standards are passed, the previous revision's standards are carried forward.
        // DisplayOrder is renumbered from 0 by list position.
        selected ??= ReadRows<CalibrationStandardSnapshot>(transaction)
            .Where(row => row.CalibrationRevisionId == previous?.RevisionId)
            .OrderBy(row => row.DisplayOrder)
            .Select(row => row.ToInput()).ToArray();
        // Only current gage revisions count as known, so a link to a gage that has no current row
        // fails.
        var knownGages = ReadCurrentRows<GageRevision>(transaction).Select(g => g.GageUuid).ToHashSet();
        for (var i = 0; i < selected.Count; i++)
        {
            var item = selected[i];
            ValidateStandardLink(item.StandardGageUuid, knownGages);
            var id = NewRevisionId("cal-standard-use");
            InsertValidatedRow(transaction, command, new CalibrationStandardSnapshot
            {
                RevisionId = id, EntityId = id, ExternalKey = id,
                CalibrationRevisionId = candidate.RevisionId,
                DisplayOrder = i, StandardGageUuid = item.StandardGageUuid,
                HumanGageIdAtUse = item.HumanGageIdAtUse,
                TraceabilityIdentifierAtUse = item.TraceabilityIdentifierAtUse,
                CertificateNumberAtUse = item.CertificateNumberAtUse, DueStateAtUse = item.DueStateAtUse,
                DueDateAtUse = item.DueDateAtUse
            });
        }
    }

    public CalibrationWriteResult CompleteCalibrationRecord(CalibrationRecordInput input, ActorSnapshot actor)
        => WriteCalibrationRecord(input, actor, complete: true);
    /// <summary>
    /// There are three paths: a non-completing edit of an existing record, an imported completion
    /// with no workflow start, and start or completion through the workflow.
    /// </summary>
    CalibrationWorkflowRevision? AppendCalibrationWorkflow(
        SqliteTransaction tx, string commandId, CalibrationRecordInput input,
        CalibrationRevision? previous, CalibrationRevision candidate, GageRevision gage, bool complete)
    {
        var latest = ReadRows<CalibrationWorkflowRevision>(tx)
            .SingleOrDefault(r => r.CalibrationRevisionId == previous?.RevisionId);
        if (previous is not null && !complete)
        {
            if (latest is null) return null;
            var close = latest with
            {
                RevisionId = NewRevisionId("cal-workflow"), SupersedesRevisionId = latest.RevisionId,
                CalibrationRevisionId = candidate.RevisionId
            };
            InsertValidatedRow(tx, commandId, close);
            return close;
        }
        // A return changed while the start form was open: preserve the operator's typed work instead of completing with the wrong destination.
        var currentBeforeCompletion = ReadCurrentRows<StatusEvent>(tx)
            .SingleOrDefault(r => r.GageRevisionId == gage.RevisionId);
        var statusById = ReadRows<StatusDefinitionRevision>(tx)
            .ToDictionary(r => r.RevisionId);
        // A completion without any recorded start uses the availability reviewed at import instead
        // of the workflow's prior status.
        if (complete && latest is null)
        {
            var imported = StoreReader.ReadImportedCompletionContext(connection, input, previous, gage);
            var importedStatus = imported.StatusRevisionId;
            if (importedStatus is not null)
                importedStatus = StoreReader.CurrentStatusForAssignment(connection, importedStatus).RevisionId;
            // Failed availabilities always map to the shared calibration status, never to the
            // imported status ID.
            if (imported.Availability is "Out of Tolerance" or "Failed verification check")
                importedStatus = EnsureCalibrationStatus(tx, commandId, imported.Availability);
            AppendCalibrationGageState(tx, commandId, gage, importedStatus,
                input.PerformedOn, "Imported " + candidate.WorkType + " completed: " +
                    input.Outcome + "; return availability explicitly reviewed (prior status unknown)",
                input.Outcome == "Pass" && candidate.WorkType != "Verification Check" ? candidate : null,
                candidate.WorkType != "Verification Check" ? input.PerformedOn : null,
                false, "calibration_completion", null, false, null,
                candidate.WorkType != "Verification Check", null);
            return null;
        }
        // A return changed after this window opened: do not stamp a stale assignment or lose a failed check's meaning.
        if (complete && (currentBeforeCompletion is null ||
            statusById[currentBeforeCompletion.StatusDefinitionRevisionId].Name != "Out for Calibration"))
            throw new InvalidStoreCommandException("The gage's availability changed during calibration. Resolve that change before completing; your progress is kept.");
        // latest is non-null here, because a completion without a workflow returned above.
        if (complete && input.PerformedOn < latest!.StartedOn)
            throw new InvalidStoreCommandException("The completion work date cannot be before this calibration started.");
        // A new workflow starts only on the start path. Its empty RevisionId is always replaced in
        // the with-expression.
        var workflow = (latest ?? new CalibrationWorkflowRevision
        {
            RevisionId = "",
            EntityId = candidate.EntityId + ":workflow",
            ExternalKey = candidate.EntityId + ":workflow",
            CalibrationRevisionId = candidate.RevisionId,
            GageRevisionAtStart = gage.RevisionId,
            PriorStatusDefinitionRevisionId = currentBeforeCompletion?.StatusDefinitionRevisionId,
            StartedOn = input.PerformedOn,
            StartedAtUtc = DateTimeOffset.UtcNow
        }) with
        {
            RevisionId = NewRevisionId("cal-workflow"), SupersedesRevisionId = latest?.RevisionId,
            CalibrationRevisionId = candidate.RevisionId,
            CompletedAtUtc = complete ? DateTimeOffset.UtcNow : null
        };
        InsertValidatedRow(tx, commandId, workflow);
        // This is true for every Verification Check, whatever the outcome.
        var failedCheck = candidate.WorkType == "Verification Check";
        // A pass restores the status the gage had at start. A fail gives Out of Tolerance, or
        // Failed verification check for checks. A start gives Out for Calibration.
        var status = complete && input.Outcome == "Pass"
            ? workflow.PriorStatusDefinitionRevisionId
            : EnsureCalibrationStatus(tx, commandId,
                complete ? failedCheck ? "Failed verification check" : "Out of Tolerance" : "Out for Calibration");
        // A first calibration that passes moves the gage to Active instead of back to its prior
        // status.
        if (complete && StoreReader.CompletesInitialCalibration(input,
            workflow.PriorStatusDefinitionRevisionId is null
                ? null
                : statusById[workflow.PriorStatusDefinitionRevisionId].Name))
            status = ResolveStatus(tx, commandId, new GageTermSelection { DisplayName = "Active" }, true).RevisionId;
        if (complete)
        {
            if (failedCheck || input.Outcome == "Pass")
            {
                var priorName = workflow.PriorStatusDefinitionRevisionId is null ? null
                    : statusById[workflow.PriorStatusDefinitionRevisionId].Name;
                // A pass or a check never clears a prior Out of Tolerance. Pending verification
                // failures keep the gage in Failed verification check.
                if (priorName == "Out of Tolerance") status = workflow.PriorStatusDefinitionRevisionId;
                else if (StoreReader.PendingVerificationFailures(connection, input.GageUuid).Count > 0)
                    status = EnsureCalibrationStatus(tx, commandId, "Failed verification check");
            }
            // A gage with restricted-use approval is not returned to service by a passing
            // calibration.
            if (!failedCheck && input.Outcome == "Pass" && gage.RestrictedUseApprovalRevisionId is not null)
                status = EnsureCalibrationStatus(tx, commandId, "Out of Tolerance");
            // Restricted use is kept only while current restricted evidence exists. Otherwise the
            // gage drops to Out of Tolerance.
            if (complete && status is not null &&
                statusById.GetValueOrDefault(status)?.Name == "Restricted use" &&
                !StoreReader.HasCurrentRestrictedEvidence(connection, gage))
                status = EnsureCalibrationStatus(tx, commandId, "Out of Tolerance");
        }
        // The chosen status is resolved to its current definition revision before assignment.
        if (complete && status is not null)
            status = StoreReader.CurrentStatusForAssignment(connection, status).RevisionId;
        AppendCalibrationGageState(tx, commandId, gage, status, input.PerformedOn,
            complete ? candidate.WorkType + " completed: " + input.Outcome : candidate.WorkType + " started",
            complete && input.Outcome == "Pass" && !failedCheck ? candidate : null,
            complete && !failedCheck ? input.PerformedOn : null,
            false, "calibration_completion", null, false, null,
            complete && !failedCheck, null);
        return workflow;
    }
    /// <summary>
    /// An existing non-retired status outside the due list is reused by name, with the first match
    /// winning. Otherwise a new status is created.
    /// </summary>
    string EnsureCalibrationStatus(SqliteTransaction tx, string commandId, string name)
    {
        var existing = ReadCurrentRows<StatusDefinitionRevision>(tx)
            .FirstOrDefault(r => r.Name == name && !r.IsRetired && !r.ParticipatesInDueList);
        if (existing is not null) return existing.RevisionId;
        var id = NewRevisionId("cal-status");
        InsertValidatedRow(tx, commandId, new StatusDefinitionRevision
        {
            RevisionId = id, EntityId = id, ExternalKey = id, Name = name,
            Color = name is "Out of Tolerance" or "Failed verification check" ? "#b63c36" : "#b07824",
            ParticipatesInDueList = false
        });
        return id;
    }
}
