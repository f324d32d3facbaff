/*
 * Writes calibration records into the SQLite store, with each command running in one immediate
 * transaction and every new row tied to an action row that attributes it. A result correction
 * reads the prior calibration's context and writes a superseding calibration revision. It then
 * re-links the detail, evidence, standards, files, workflow and affected-work review to that
 * revision, may move the gage to an out-of-tolerance status, and stores an approval request keyed
 * by the request ID so that a repeated call returns the earlier result. Workflow rows track start
 * and completion, and completion chooses the gage's next availability from the outcome, work type,
 * prior status and pending verification failures. Calibration statuses are reused by name or
 * created on demand.
 */
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Replaces the outcome of a completed calibration and returns the corrected entity and
    /// revision IDs with false. A repeat of the same request by the same requester and manager
    /// returns the stored revision without writing anything. The same request ID with different
    /// content or people throws. reviewHash must equal the hash of the review as it stands now, so
    /// the caller has to review the current state before correcting.
    /// </summary>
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
        // A non-deferred transaction takes the write lock before any reads, so the replay check
        // and every insert below work against one unchanging state.
        using var tx = connection.BeginTransaction(deferred: false);
        DemandRecordAccess(tx, requester);
        // Manager authority is checked before anything is written; the account row is read again
        // further down, when the decision is recorded.
        if (approvingManager is not null) DemandManager(
            tx,
            approvingManager.AccountRevisionId ?? "");
        // The request ID in "D" form (hyphenated, 36 characters) follows the prefix. The rows
        // derived from it append ":record", ":detail" and ":decision", so one request always maps
        // to the same IDs.
        var id = "calibration-result:" + input.RequestId.ToString("D");
        // The hash covers both the proposal and the review hash, so a retry with changed content,
        // or one made against a different review, fails the replay comparison.
        var requestHash = AccessPasswords.Subject(System.Text.Json.JsonSerializer.Serialize(
            new { input, reviewHash }));
        // A request row with this ID means the correction was already committed; it serves as the
        // receipt for idempotent replay.
        var receipt = ReadRows<ManagerApprovalRequest>(tx).SingleOrDefault(r => r.RevisionId == id);
        if (receipt is not null)
        {
            var recordedDecision = ReadRows<ManagerApprovalDecision>(tx)
                .SingleOrDefault(d => d.RequestRevisionId == id);
            // The manager comparison passes when neither a recorded decision nor a supplied
            // manager exists, because null equals null. A decision recorded without a manager now,
            // or the reverse, throws.
            if (receipt.Kind != "result-correction"
                || receipt.RequestHash != requestHash
                || receipt.RequesterAccountRevisionId != requester.AccountRevisionId
                || receipt.RequesterWindowsSid != requester.WindowsSid
                || recordedDecision?.ManagerAccountRevisionId
                    != approvingManager?.AccountRevisionId)
                throw new InvalidStoreCommandException(
                    "This result correction was already recorded for different content or people. Its attribution cannot be overwritten.");
            // The replay path never commits, so disposing the transaction leaves the store
            // unchanged.
            var replayed = ReadRows<CalibrationRevision>(tx)
                .Single(c => c.RevisionId == receipt.CalibrationRevisionId);
            return new(replayed.EntityId, replayed.RevisionId, false);
        }
        StoreReader.ResultCorrectionContext context;
        // Read failures are rethrown as UnrecordedResultCorrection, which keeps the original as
        // the inner exception and tells the caller that nothing was saved.
        try
        {
            context = StoreReader.ReadResultCorrectionContext(connection, input);
        }
        catch (InvalidStoreCommandException ex)
        {
            throw InvalidStoreCommandException.UnrecordedResultCorrection(ex.Message, ex);
        }

        var review = context.Review;
        // A different hash means the availability, files, shop date or access settings moved after
        // review, so the whole correction is refused.
        if (review.ReviewHash != reviewHash)
            throw InvalidStoreCommandException.UnrecordedResultCorrection(
                "The reviewed result, availability, files, shop date or access settings changed. Review again; nothing was saved.");
        // Whether a manager is needed comes from the review; without one the command fails before
        // any action row exists.
        if (review.RequiresManager && approvingManager is null)
            throw new InvalidStoreCommandException(
                "A Manager must authenticate for this completed-result correction. The operator's permissions stay unchanged.");
        // The action row attributes every later row to the requester. The trimmed reason is reused
        // for each row so that all of them carry identical text.
        var action = StoreSchema.InsertAction(connection, tx, requester, "calibration.correct-result",
            "1", null, "accepted", input.Reason.Trim(), input.RequestId.ToString("D"));
        var previous = context.Calibration;
        // Every field is copied from the previous revision, so the performed date, work type and
        // gage link stay the same; only identity, supersession, time and outcome change.
        var corrected = previous with
        {
            RevisionId = id + ":record",
            SupersedesRevisionId = previous.RevisionId,
            RecordedAtUtc = DateTimeOffset.UtcNow,
            Outcome = input.Outcome
        };
        InsertValidatedRow(tx, action, corrected);
        InsertActionTarget(tx, action, nameof(CalibrationRevision), corrected.EntityId, corrected.RevisionId);
        // Detail is carried forward only if the previous revision had one. The copy stores the
        // request hash and reason so the detail shows which correction produced it.
        var previousDetail = ReadRows<CalibrationDetailRevision>(tx)
            .SingleOrDefault(d => d.CalibrationRevisionId == previous.RevisionId);
        if (previousDetail is not null)
            InsertValidatedRow(tx, action, previousDetail with
            {
                RevisionId = id + ":detail",
                SupersedesRevisionId = previousDetail.RevisionId,
                CalibrationRevisionId = corrected.RevisionId,
                RequestSha256 = requestHash,
                RevisionReason = input.Reason.Trim()
            });
        // This minimal record input gives the helpers below the gage and work date they read,
        // without restating the rest of the calibration.
        var record = new CalibrationRecordInput
        {
            GageUuid = context.Gage.GageUuid,
            PerformedOn = previous.PerformedOn,
            Readings = null!,
            Environment = null!
        };
        CopyCalibrationEvidence(tx, action, previous, corrected, record, true);
        // Each standard copy gets a fresh ID used as revision, entity and external key, and no
        // supersession link, so it stands as its own entity tied to the corrected revision.
        foreach (var standard in ReadRows<CalibrationStandardSnapshot>(tx)
            .Where(s => s.CalibrationRevisionId == previous.RevisionId))
        {
            var copyId = NewRevisionId("result-standard-copy");
            InsertValidatedRow(tx, action, standard with
            {
                RevisionId = copyId,
                EntityId = copyId,
                ExternalKey = copyId,
                SupersedesRevisionId = null,
                CalibrationRevisionId = corrected.RevisionId
            });
        }
        AppendRecordFiles(tx, action, nameof(CalibrationRevision), previous.RevisionId,
            corrected.RevisionId, null);
        // When previous is set and completion is false, the workflow helper only re-points any
        // existing workflow row to the corrected revision and leaves the gage state alone.
        AppendCalibrationWorkflow(tx, action, record, previous, corrected, context.Gage, false);
        // An existing affected-work review is carried over. When none exists and the new outcome
        // is "Fail", an empty review is appended, so a failing result is not left without one.
        var previousReview = ReadRows<AffectedWorkReviewRevision>(tx)
            .SingleOrDefault(r => r.CalibrationRevisionId == previous.RevisionId);
        if (previousReview is not null)
            InsertValidatedRow(tx, action, previousReview with
            {
                RevisionId = NewRevisionId("result-review-copy"),
                SupersedesRevisionId = previousReview.RevisionId,
                CalibrationRevisionId = corrected.RevisionId
            });
        else if (input.Outcome == "Fail")
            AppendAffectedWorkReview(tx, action, record with
            {
                AffectedWorkReview = new()
            }, previous, corrected, false);
        // Unless the review keeps the current state, the gage is moved to an out-of-tolerance
        // status.
        if (!review.PreservesCurrentState)
        {
            // The current status is reused only when the target is "Out of Tolerance" and that
            // status is outside the due list and not an unverified import; otherwise a status with
            // that name is found or created.
            var existing = review.Availability == "Out of Tolerance"
                && context.Status is not null && ReadRows<StatusDefinitionRevision>(tx)
                    .Any(s => s.RevisionId == context.Status.StatusDefinitionRevisionId
                        && !s.ParticipatesInDueList && s.Meaning != "unverified_import");
            var statusId = existing
                ? context.Status!.StatusDefinitionRevisionId
                : EnsureCalibrationStatus(tx, action, "Out of Tolerance");
            AppendCalibrationGageState(tx, action, context.Gage, statusId,
                review.EffectiveOn,
                "Calibration result correction: " + input.Reason.Trim(), null, null,
                existing, "calibration_completion");
        }

        // The gage is read after the state change so the request records whichever gage revision
        // is current at this point.
        var latestGage = ReadCurrentRows<GageRevision>(tx).Single(g => g.GageUuid == context.Gage.GageUuid);
        // The files version counts only links on the corrected revision and leaves out gage
        // photos.
        var attachments = ReadCurrentRows<AttachmentLink>(tx)
            .Where(l => l.TargetRevisionId == corrected.RevisionId && l.Purpose != "gage_photo");
        // Written last, this row is the receipt the replay check looks for, so a failure anywhere
        // earlier leaves no receipt and a retry runs the full command.
        InsertValidatedRow(tx, action, new ManagerApprovalRequest
        {
            RevisionId = id, EntityId = id, ExternalKey = id,
            Kind = "result-correction",
            CalibrationRevisionId = corrected.RevisionId,
            GageRevisionId = latestGage.RevisionId,
            FilesVersion = AttachmentIntake.Version(attachments),
            SnapshotJson = review.SnapshotJson,
            RequestHash = requestHash,
            RequestedBy = requester.DisplayName,
            RequesterWindowsSid = requester.WindowsSid,
            RequesterAccountRevisionId = requester.AccountRevisionId,
            RequestedAtUtc = corrected.RecordedAtUtc,
            Reason = input.Reason.Trim(),
            TargetStatus = review.PreservesCurrentState ? review.Availability : "Out of Tolerance",
            EffectiveOn = review.EffectiveOn
        });
        if (approvingManager is not null)
        {
            var manager = DemandManager(tx, approvingManager.AccountRevisionId);
            // The decision is attributed to the manager under the display name stored on their
            // account row, not the name the caller passed in.
            var decisionAction = AccessAction(tx, approvingManager with { DisplayName = manager.DisplayName },
                "calibration.result-approve", input.Reason.Trim());
            InsertValidatedRow(tx, decisionAction, new ManagerApprovalDecision
            {
                RevisionId = id + ":decision", EntityId = id + ":decision",
                ExternalKey = id + ":decision", RequestRevisionId = id,
                ManagerAccountRevisionId = manager.RevisionId,
                ManagerName = manager.DisplayName, Decision = "approve",
                Reason = input.Reason.Trim(), DecidedAtUtc = corrected.RecordedAtUtc
            });
            InsertActionTarget(tx, decisionAction, nameof(CalibrationRevision),
                corrected.EntityId, corrected.RevisionId);
        }
        CommitDomainCommand(tx);
        return new(corrected.EntityId, corrected.RevisionId, false);
    }

    /// <summary>
    /// A null list is treated as empty. Every item needs a non-blank recorded ID of at most 160
    /// characters. Reading-level standards must link a non-empty gage UUID; other standards may
    /// omit the link but may not use Guid.Empty. The default DateOnly (0001-01-01) is rejected as a
    /// due date.
    /// </summary>
    private static void ValidateStandardInputs(
        IReadOnlyList<CalibrationStandardInput> standards,
        bool readingLevel)
    {
        foreach (var item in standards ?? [])
        {
            if (item is null
                || string.IsNullOrWhiteSpace(item.HumanGageIdAtUse)
                || item.HumanGageIdAtUse.Length > 160
                || (readingLevel
                    ? item.StandardGageUuid is null || item.StandardGageUuid == Guid.Empty
                    : item.StandardGageUuid == Guid.Empty))
                throw new InvalidStoreCommandException(
                    "Each standard needs its recorded ID; reading-specific standards must link to a saved gage. Use calibration-level evidence for an outside standard.");
            if (item.TraceabilityIdentifierAtUse?.Length > 1000
                || item.CertificateNumberAtUse?.Length > 1000
                || item.DueStateAtUse?.Length > 160
                || item.DueDateAtUse == default(DateOnly))
                throw new InvalidStoreCommandException(
                    "Check the standard's traceability, certificate, due status and date. Unknown values may be left blank.");
        }
    }

    /// <summary>
    /// A null UUID passes, since it marks an outside standard; otherwise the UUID must be among the
    /// current gage register.
    /// </summary>
    private static void ValidateStandardLink(Guid? uuid, ISet<Guid> knownGages)
    {
        if (uuid is not null && !knownGages.Contains(uuid.Value))
            throw new InvalidStoreCommandException(
                "The selected reference standard is not in this database. Choose a saved gage or record outside-standard evidence without a register link.");
    }

    /// <summary>
    /// With no explicit selection, the previous revision's standards are copied in DisplayOrder.
    /// Each one is checked against the current register, so a link to a gage no longer current
    /// stops the write.
    /// </summary>
    private void AppendCalibrationStandards(
        SqliteTransaction transaction, string command,
        CalibrationRevision? previous,
        CalibrationRevision candidate,
        IReadOnlyList<CalibrationStandardInput>? selected)
    {
        IReadOnlyList<CalibrationStandardInput> standards =
            selected ?? ReadRows<CalibrationStandardSnapshot>(transaction)
                .Where(row => row.CalibrationRevisionId == previous?.RevisionId)
                .OrderBy(row => row.DisplayOrder).Select(row => row.ToInput()).ToArray();
        var knownGages = ReadCurrentRows<GageRevision>(transaction).Select(g => g.GageUuid)
            .ToHashSet();
        for (var index = 0; index < standards.Count; index++)
        {
            var standard = standards[index];
            ValidateStandardLink(standard.StandardGageUuid, knownGages);
            var revision = NewRevisionId("cal-standard-use");
            // DisplayOrder is renumbered from zero: stored orders 2, 5 and 9 become 0, 1 and 2.
            InsertValidatedRow(transaction, command, new CalibrationStandardSnapshot
            {
                RevisionId = revision, EntityId = revision,
                ExternalKey = revision,
                CalibrationRevisionId = candidate.RevisionId,
                DisplayOrder = index,
                StandardGageUuid = standard.StandardGageUuid,
                HumanGageIdAtUse = standard.HumanGageIdAtUse,
                TraceabilityIdentifierAtUse = standard.TraceabilityIdentifierAtUse,
                CertificateNumberAtUse = standard.CertificateNumberAtUse,
                DueStateAtUse = standard.DueStateAtUse,
                DueDateAtUse = standard.DueDateAtUse
            });
        }
    }

    /// <summary>
    /// Runs the shared record writer in completion mode.
    /// </summary>
    public CalibrationWriteResult CompleteCalibrationRecord(CalibrationRecordInput input,
        ActorSnapshot actor) => WriteCalibrationRecord(input, actor, true, null);

    /// <summary>
    /// Works in three modes. Re-linking (previous set, not completing) copies the workflow row.
    /// Importing (completing with no workflow row) sets state from the reviewed import. Start or
    /// normal completion writes a workflow row and chooses the gage's availability. It returns the
    /// written workflow row, or null when none was written.
    /// </summary>
    private CalibrationWorkflowRevision? AppendCalibrationWorkflow(
        SqliteTransaction tx, string commandId, CalibrationRecordInput input,
        CalibrationRevision? previous, CalibrationRevision candidate,
        GageRevision gage, bool complete)
    {
        var prior = ReadRows<CalibrationWorkflowRevision>(tx)
            .SingleOrDefault(r => r.CalibrationRevisionId == previous?.RevisionId);
        if (previous is not null && !complete)
        {
            if (prior is null) return null;
            var revision = prior with
            {
                RevisionId = NewRevisionId("cal-workflow"),
                SupersedesRevisionId = prior.RevisionId,
                CalibrationRevisionId = candidate.RevisionId
            };
            InsertValidatedRow(tx, commandId, revision);
            return revision;
        }
        var currentStatus = ReadCurrentRows<StatusEvent>(tx)
            .SingleOrDefault(r => r.GageRevisionId == gage.RevisionId);
        var statuses = ReadRows<StatusDefinitionRevision>(tx)
            .ToDictionary(r => r.RevisionId);
        if (complete && prior is null)
        {
            // An imported completion has no recorded start, so its status comes from the import
            // review and is mapped to the revision currently assignable. A reviewed "Out of
            // Tolerance" or "Failed verification check" always wins over that status.
            var imported = StoreReader.ReadImportedCompletionContext(connection, input, previous, gage, false);
            var importedStatus = imported.StatusRevisionId;
            if (importedStatus is not null)
                importedStatus = StoreReader.CurrentStatusForAssignment(connection, importedStatus).RevisionId;
            if (imported.Availability is "Out of Tolerance" or "Failed verification check")
                importedStatus = EnsureCalibrationStatus(tx, commandId, imported.Availability);
            var importedVerification = candidate.WorkType == "Verification Check";
            // Verification checks pass neither the calibration nor the work date, so they do not
            // count as a completed calibration of the gage.
            AppendCalibrationGageState(tx, commandId, gage, importedStatus,
                input.PerformedOn,
                "Imported " + candidate.WorkType + " completed: " + input.Outcome
                    + "; return availability explicitly reviewed (prior status unknown)",
                input.Outcome == "Pass" && !importedVerification ? candidate : null,
                importedVerification ? null : input.PerformedOn,
                false, "calibration_completion", null, false,
                null, !importedVerification, null,
                input.CompletionMovement?.StorageLocation);
            return null;
        }
        // Completing requires the gage to still be "Out for Calibration", or to hold the same
        // retired status it had at start. For example, a gage started while retired under status R
        // and still on R may complete; a gage whose status has been changed to anything else may
        // not.
        if (complete
            && (currentStatus?.StatusDefinitionRevisionId is not { } currentId
                || (statuses[currentId].Name != "Out for Calibration"
                    && (currentId != prior?.PriorStatusDefinitionRevisionId
                        || !GageRetirement.IsRetiredStatus(statuses[currentId])))))
        {
            throw new InvalidStoreCommandException(
                "The gage's availability changed during calibration. Resolve that change before completing; your progress is kept.");
        }
        // prior is non-null here because a completion without a workflow row returned above.
        if (complete && input.PerformedOn < prior!.StartedOn)
            throw new InvalidStoreCommandException(
                "The completion work date cannot be before this calibration started.");
        // Starting creates the workflow row and records the gage revision and status at start; the
        // empty revision ID is replaced just below.
        var start = prior ?? new CalibrationWorkflowRevision
        {
            RevisionId = "",
            EntityId = candidate.EntityId + ":workflow",
            ExternalKey = candidate.EntityId + ":workflow",
            CalibrationRevisionId = candidate.RevisionId,
            GageRevisionAtStart = gage.RevisionId,
            PriorStatusDefinitionRevisionId = currentStatus?.StatusDefinitionRevisionId,
            StartedOn = input.PerformedOn,
            StartedAtUtc = DateTimeOffset.UtcNow
        };
        var resulting = start with
        {
            RevisionId = NewRevisionId("cal-workflow"),
            SupersedesRevisionId = prior?.RevisionId,
            CalibrationRevisionId = candidate.RevisionId,
            CompletedAtUtc = complete ? DateTimeOffset.UtcNow : null
        };
        InsertValidatedRow(tx, commandId, resulting);
        var isVerification = candidate.WorkType == "Verification Check";
        // Base choice: a passing completion restores the status held before start; a failed one
        // goes to "Failed verification check" or "Out of Tolerance" by work type; a start goes to
        // "Out for Calibration". The later checks override this in order.
        var statusId = complete && input.Outcome == "Pass"
            ? resulting.PriorStatusDefinitionRevisionId
            : EnsureCalibrationStatus(tx, commandId, complete
                ? (isVerification ? "Failed verification check" : "Out of Tolerance")
                : "Out for Calibration");
        if (complete && StoreReader.CompletesInitialCalibration(input,
            (resulting.PriorStatusDefinitionRevisionId is { } priorId
                ? statuses[priorId].Name : null)))
            statusId = ResolveStatus(tx, commandId, new() { DisplayName = "Active" }, true, false, null)
                .RevisionId;
        // A passing calibration whose prior status was "Out of Tolerance" keeps that status.
        // Otherwise, any pending verification failure moves the gage to "Failed verification
        // check".
        if (complete && (isVerification || input.Outcome == "Pass"))
        {
            var currentStatusName = resulting.PriorStatusDefinitionRevisionId;
            if (currentStatusName is not null
                && statuses[currentStatusName].Name == "Out of Tolerance")
                statusId = currentStatusName;
            else if (StoreReader.PendingVerificationFailures(connection, input.GageUuid).Count > 0)
                statusId = EnsureCalibrationStatus(tx, commandId, "Failed verification check");
        }
        // A passing calibration on a gage with a restricted-use approval goes to "Out of
        // Tolerance" rather than back to service.
        if (complete && !isVerification && input.Outcome == "Pass"
            && gage.RestrictedUseApprovalRevisionId is not null)
            statusId = EnsureCalibrationStatus(tx, commandId, "Out of Tolerance");
        if (complete && statusId is not null
            && ((statuses.GetValueOrDefault(statusId)?.Name == "Restricted use"
                    && !StoreReader.HasCurrentRestrictedEvidence(connection, gage))))
            statusId = EnsureCalibrationStatus(tx, commandId, "Out of Tolerance");
        // A retired prior status overrides every choice above, for starts as well as completions,
        // so calibration never un-retires a gage.
        if (resulting.PriorStatusDefinitionRevisionId is { } retired
            && GageRetirement.IsRetiredStatus(statuses.GetValueOrDefault(retired)))
            statusId = retired;
        if (complete && statusId is not null)
            statusId = StoreReader.CurrentStatusForAssignment(connection, statusId).RevisionId;
        // Only a passing, non-verification completion passes the calibration and work date into
        // the gage state.
        AppendCalibrationGageState(tx, commandId, gage, statusId,
            input.PerformedOn, complete
                ? candidate.WorkType + " completed: " + input.Outcome
                : candidate.WorkType + " started", complete && input.Outcome == "Pass" && !isVerification ? candidate : null,
            complete && !isVerification ? input.PerformedOn : null,
            false, "calibration_completion", null, false,
            null, complete && !isVerification, null,
            complete ? input.CompletionMovement?.StorageLocation : null);
        return resulting;
    }

    /// <summary>
    /// Reuses the first current status with this exact name that is not retired and not on the due
    /// list. Otherwise it creates one, with the colour picked by name: the two failure names share
    /// one colour value and every other name gets a second.
    /// </summary>
    private string EnsureCalibrationStatus(SqliteTransaction tx, string commandId, string name)
    {
        var existing = ReadCurrentRows<StatusDefinitionRevision>(tx)
            .FirstOrDefault(r => r.Name == name && !r.IsRetired && !r.ParticipatesInDueList);
        if (existing is not null) return existing.RevisionId;
        var revision = NewRevisionId("cal-status");
        InsertValidatedRow(tx, commandId, new StatusDefinitionRevision
        {
            RevisionId = revision, EntityId = revision, ExternalKey = revision,
            Name = name,
            Color = name is "Out of Tolerance" or "Failed verification check"
                ? "#b63c36" : "#b07824",
            ParticipatesInDueList = false
        });
        return revision;
    }
}
