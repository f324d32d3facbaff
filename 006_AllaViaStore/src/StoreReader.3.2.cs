namespace AllaVia.Store;

using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Data.Sqlite;

public static partial class StoreReader
{
    public static IReadOnlyList<ReadingLimitPreview> PreviewReadingLimits(
        string path,
        string revisionId,
        IReadOnlyList<CalibrationReadingInput> readings)
    {
        // At most 2000 readings with at most 1000 repeats each. A null Repeats list passes,
        // because both ?. checks then evaluate to false.
        if (readings.Count > 2000
            || readings.Any(reading =>
                reading is null || string.IsNullOrWhiteSpace(reading.PointRevisionId)
                || reading.Repeats?.Count > 1000
                || reading.Repeats?.Any(repeat => repeat is null) is true))
        {
            throw new InvalidStoreCommandException(
                "Check the reading and repeat counts before calculating.");
        }
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        using var presence = connection.CreateCommand();
        presence.Transaction = transaction;
        presence.CommandText =
            "SELECT 1 FROM calibration_revision WHERE revision_id=$revision;";
        presence.Parameters.AddWithValue("$revision", revisionId);
        // This separates an unknown calibration from one with an empty frozen plan. With an empty
        // plan, any reading fails below.
        if (presence.ExecuteScalar() is null)
        {
            throw new InvalidStoreCommandException("The calibration does not exist.");
        }
        // The columns are selected in property order, so reader index i fills property i.
        var properties = StoreSchema.StoredProperties(typeof(CalibrationPlanPointFreeze));
        presence.CommandText = "SELECT " + string.Join(
            ",",
            properties.Select(property => Quote(StoreSchema.ColumnName(property))))
            + " FROM calibration_plan_point_freeze WHERE calibration_revision_id=$revision;";
        var points = new Dictionary<string, CalibrationPlanPointFreeze>(StringComparer.Ordinal);
        using (var row = presence.ExecuteReader())
        {
            while (row.Read())
            {
                var point = (CalibrationPlanPointFreeze)Activator.CreateInstance(typeof(CalibrationPlanPointFreeze))!;
                for (var index = 0; index < properties.Count; index++)
                {
                    properties[index].SetValue(point, StoreValues.FromDatabase(properties[index], row.GetValue(index)));
                }
                // Add throws if two frozen points share a revision id.
                points.Add(point.RevisionId, point);
            }
        }
        // The index is the reading's position in the input, so previews keep the caller's order.
        return readings.Select((reading, index) =>
        {
            if (!points.TryGetValue(reading.PointRevisionId!, out var point))
            {
                throw new InvalidStoreCommandException(
                    "A reading names a point outside this calibration's frozen plan.");
            }
            return new ReadingLimitPreview(
                index,
                point.Name,
                CalibrationLimitEvaluator.Evaluate(point, reading));
        }).ToArray();
    }

    public static CalibrationEvidenceSnapshot ReadCalibrationEvidence(
        string path,
        string revisionId)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadCalibrationEvidence(connection, transaction, revisionId);
    }

    internal static CalibrationEvidenceSnapshot ReadCalibrationEvidence(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string revisionId)
    {
        var record = ReadCalibrationRecord(connection, transaction, revisionId);
        // Single throws unless exactly one revision row matches.
        var rules = ReadRows<CalibrationRevision>(connection, immutableOnly: false).Single(row =>
            row.RevisionId == revisionId);
        var files = ReadRecordFiles(connection, "calibration", revisionId,
            publicBlindDownloads: false, includeSupersededCopies: true);
        // ToDictionary throws if one request has more than one decision.
        var decisions = ReadRows<ManagerApprovalDecision>(connection, immutableOnly: false)
            .ToDictionary(decision => decision.RequestRevisionId);
        var history = ReadRows<ManagerApprovalRequest>(connection, immutableOnly: false)
            .Where(request => request.CalibrationRevisionId == revisionId)
            .OrderBy(request => request.RequestedAtUtc)
            .ThenBy(request => request.RevisionId, StringComparer.Ordinal)
            .Select(request => new ApprovalHistoryView(
                request,
                decisions.GetValueOrDefault(request.RevisionId),
                request.GageRevisionId == record.Record.ExpectedGageRevisionId
                    && request.FilesVersion == files.Version))
            .ToArray();
        // Adjusted is null when no detail row exists. More than one detail row throws.
        var detail = ReadRows<CalibrationDetailRevision>(connection, immutableOnly: false)
            .SingleOrDefault(detail => detail.CalibrationRevisionId == revisionId);
        return new(
            record, rules,
            ReadRows<ShopRevision>(connection, immutableOnly: true).Single(),
            files, history, detail?.Adjusted);
    }

    public static CalibrationInstructionDocument ReadCalibrationInstructionDocument(
        string path,
        string calibrationRevisionId,
        string instructionRevisionId)
    {
        using var connection = Open(path);
        return ReadCalibrationInstructionDocument(
            connection, null, calibrationRevisionId, instructionRevisionId);
    }

    private static CalibrationInstructionDocument ReadCalibrationInstructionDocument(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string calibrationRevisionId,
        string instructionRevisionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT p.revision_id, p.procedure_identity, p.revision_code, p.title, p.media_type,
       p.frozen_content_sha256, length(c.bytes)
FROM calibration_procedure_freeze p
LEFT JOIN attachment_content c ON c.content_sha256=p.frozen_content_sha256
WHERE p.calibration_revision_id=$calibration AND p.revision_id=$instruction;
""";
        command.Parameters.AddWithValue("$calibration", calibrationRevisionId);
        command.Parameters.AddWithValue("$instruction", instructionRevisionId);
        using var row = command.ExecuteReader();
        if (!row.Read())
        {
            throw new InvalidStoreCommandException(
                "This instruction does not belong to the selected saved calibration version.");
        }
        return new(
            row.GetString(0), row.GetString(1), row.GetString(2), row.GetString(3),
            row.GetString(4), row.GetString(5), row.IsDBNull(6) ? null : row.GetInt64(6));
    }

    public static void CopyCalibrationInstructionDocument(
        string path,
        string calibrationRevisionId,
        string instructionRevisionId,
        Stream destination)
    {
        // A pinned read transaction keeps every bounded slice on one database snapshot.
        using var connection = Open(path);
        using var snapshotLease = connection.BeginTransaction(deferred: true);
        var info = ReadCalibrationInstructionDocument(connection, snapshotLease,
            calibrationRevisionId, instructionRevisionId);
        CopyInstructionContent(connection, snapshotLease, info, destination);
    }

    private static void CopyInstructionContent(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CalibrationInstructionDocument info,
        Stream destination)
    {
        // A null length means the LEFT JOIN found no content row for the frozen hash. Zero-length
        // documents are refused too.
        if (info.ByteLength is null or 0)
        {
            throw new InvalidStoreCommandException(
                "This saved instruction has no document bytes. The original record has not been changed.");
        }
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT substr(bytes,$offset,262144), byte_length FROM attachment_content WHERE content_sha256=$hash;";
        command.Parameters.AddWithValue("$hash", info.Sha256);
        var offsetParameter = command.Parameters.AddWithValue("$offset", 1L);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var copied = 0L;
        // SQLite substr is 1-based, so each slice starts at copied+1. A 600000-byte document reads
        // slices at 1, 262145 and 524289, and the last one returns 75712 bytes.
        while (copied < info.ByteLength!.Value)
        {
            offsetParameter.Value = copied + 1;
            byte[] block;
            using (var row = command.ExecuteReader())
            {
                // The stored byte_length is checked again on every slice, so a content row that
                // disappears or changes length mid-copy stops the copy.
                if (!row.Read() || row.GetInt64(1) != info.ByteLength.Value)
                {
                    throw new StoreIntegrityException(
                        "Instruction content does not match its recorded length.");
                }
                block = (byte[])row.GetValue(0);
            }
            // An empty slice before the expected length would loop forever. An oversized total
            // means the stored bytes run past the recorded length.
            if (block.Length == 0 || copied + block.Length > info.ByteLength.Value)
            {
                throw new StoreIntegrityException("Instruction content ended unexpectedly.");
            }
            destination.Write(block);
            hash.AppendData(block);
            copied += block.Length;
        }
        // Convert.ToHexString yields uppercase, so the comparison ignores case to accept a stored
        // hash in either case.
        if (!StringComparer.OrdinalIgnoreCase.Equals(Convert.ToHexString(hash.GetHashAndReset()), info.Sha256))
        {
            throw new StoreIntegrityException(
                "Instruction content failed its saved checksum. No verified viewing copy is available.");
        }
    }

    public static CalibrationResultReview PreviewCalibrationResultCorrection(
        string path,
        CalibrationResultProposal input)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadResultCorrectionContext(connection, input).Review;
    }

    internal static ResultCorrectionContext ReadResultCorrectionContext(
        SqliteConnection connection,
        CalibrationResultProposal input)
    {
        // Only Pass or Fail, a non-empty request id, and a reason of 1 to 5000 characters are
        // accepted.
        if (input.RequestId == Guid.Empty || input.Outcome is not ("Pass" or "Fail")
            || string.IsNullOrWhiteSpace(input.Reason)
            || input.Reason.Length > 5000)
        {
            throw new InvalidStoreCommandException("Choose Pass or Fail and explain the result correction.");
        }
        var calibrationRevisions = ReadRows<CalibrationRevision>(connection, immutableOnly: true);
        var cal = calibrationRevisions.SingleOrDefault(row => row.RevisionId == input.CalibrationRevisionId);
        // Checks, non-completed states and legacy outcomes other than Pass or Fail are refused.
        if (cal is not { State: CalibrationState.Completed, WorkType: "Calibration", Outcome: "Pass" or "Fail" })
        {
            throw new InvalidStoreCommandException(
                "Correct result supports completed full calibrations with a recorded Pass or Fail. Checks, inactive versions and unknown legacy results are not changed here.");
        }
        // Re-recording the same outcome is refused, so a correction always changes the result.
        if (cal.Outcome == input.Outcome)
        {
            throw new InvalidStoreCommandException("Choose a different result. Nothing has changed.");
        }
        var allGages = ReadRows<GageRevision>(connection, immutableOnly: false);
        var gageIdentity = allGages.Single(row => row.RevisionId == cal.GageRevisionId).GageUuid;
        var gage = Current(allGages).Single(row => row.GageUuid == gageIdentity);
        // The caller must have reviewed against the current gage revision. Otherwise the gage
        // changed after the screen was opened.
        if (gage.RevisionId != input.GageRevisionId)
        {
            throw new InvalidStoreCommandException(
                "The gage changed. Reopen this calibration before reviewing its result.");
        }
        // Calibrations may point at older revisions of the same gage, so all of its revision ids
        // are matched.
        var gageRevisionIds = allGages.Where(row => row.GageUuid == gageIdentity)
            .Select(row => row.RevisionId).ToHashSet();
        var shop = ReadRows<ShopRevision>(connection, immutableOnly: true).Single();
        var today = ShopClock.Today(shop.TimeZoneId);
        // This holds every other calibration entity on this gage, across all its revisions, of any
        // date or state.
        var sameGageLaterVersions = calibrationRevisions
            .Where(row => row.EntityId != cal.EntityId && gageRevisionIds.Contains(row.GageRevisionId))
            .ToArray();
        var laterCompleted = sameGageLaterVersions
            .Where(row => row.State == CalibrationState.Completed && row.WorkType == "Calibration"
                && row.PerformedOn > cal.PerformedOn)
            .OrderBy(row => row.PerformedOn)
            .ThenBy(row => row.RevisionId, StringComparer.Ordinal)
            .ToArray();
        // Missing dates, another completed entity on the same date, or a later completed
        // calibration dated after today or without Pass/Fail leave the order ambiguous.
        if (cal.PerformedOn == default
            || sameGageLaterVersions.Any(row => row.State == CalibrationState.Completed
                && (row.PerformedOn == default || row.PerformedOn == cal.PerformedOn))
            || laterCompleted.Any(row => row.PerformedOn > today
                || row.Outcome is not ("Pass" or "Fail")))
        {
            throw new InvalidStoreCommandException(
                "The calibration order or a later result is unclear. Resolve missing dates, same-date work or unknown results before correcting this result.");
        }
        // A later full calibration is an unambiguous replacement.
        var laterCompletedFullCalibration = laterCompleted.Length > 0;
        // With no later full calibration, any unknown-state entity or later completed work of
        // another type blocks the correction.
        if (!laterCompletedFullCalibration && sameGageLaterVersions.Any(row =>
                row.State == CalibrationState.Unknown || (row.State == CalibrationState.Completed && row.PerformedOn > cal.PerformedOn)))
        {
            throw new InvalidStoreCommandException(
                "Newer or in-progress work exists without a later completed full calibration. This result-only correction cannot override that work.");
        }
        // The latest status effective on or before today applies. Same-day ties go to the highest
        // revision id. Future-dated events are kept aside for the in-progress check below.
        var statusEvents = ReadRows<StatusEvent>(connection, immutableOnly: true)
            .Where(row => row.GageRevisionId == gage.RevisionId).ToArray();
        var status = statusEvents
            .Where(row => row.EffectiveOn <= today)
            .OrderByDescending(row => row.EffectiveOn)
            .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
            .FirstOrDefault();
        var statusDefinition = status is null
            ? null
            : ReadRows<StatusDefinitionRevision>(connection, immutableOnly: false)
                .Single(row => row.RevisionId == status.StatusDefinitionRevisionId);
        if (GageRetirement.IsRetired(gage, statusDefinition, today))
        {
            throw new InvalidStoreCommandException(
                "This gage is retired. This action cannot change archived availability; an archive correction needs separate review.");
        }
        // && binds tighter than ||, so a future performed date always blocks. The status checks
        // apply only when no later full calibration replaces this one.
        if (cal.PerformedOn > today || !laterCompletedFullCalibration &&
            (statusEvents.Any(row => row.EffectiveOn > today) || statusDefinition?.Name == "Out for Calibration"))
        {
            throw new InvalidStoreCommandException(
                "Future-dated or unresolved in-progress availability needs separate review before correcting this result.");
        }
        // True only for a Restricted use gage whose restricted-use approval request belongs to
        // this calibration.
        var due = statusDefinition?.Name == "Restricted use"
            && gage.RestrictedUseApprovalRevisionId is { } restrictedId
            && ReadRows<ManagerApprovalRequest>(connection, immutableOnly: false)
                .Any(request => request.RevisionId == restrictedId && request.CalibrationRevisionId == cal.RevisionId);
        // Without a later full calibration, a Fail may only be corrected while the gage is still
        // on an Out of Tolerance hold that stays off the due list and is not an unverified import.
        // The exception is a restricted-use approval tied to this calibration.
        if (!laterCompletedFullCalibration && cal.Outcome == "Fail" && !due
            && (statusDefinition?.Name != "Out of Tolerance"
                || statusDefinition.ParticipatesInDueList
                || statusDefinition.Meaning == "unverified_import"))
        {
            throw new InvalidStoreCommandException(
                "This failed record's gage is no longer on its failure hold. Review its return-to-service history; this result-only action cannot override that decision.");
        }
        // The due date comes from the interval determination first, then the posted due date, then
        // the manual schedule date. It is null if none exist.
        var dueBasis = ReadRows<IntervalDeterminationRevision>(connection, immutableOnly: true)
            .SingleOrDefault(row => row.GageRevisionId == gage.RevisionId)?.NextDueDate
            ?? ReadRows<PostedDueDate>(connection, immutableOnly: true)
                .SingleOrDefault(row => row.GageRevisionId == gage.RevisionId)?.LocalDueDate
            ?? ReadRows<ScheduleRevision>(connection, immutableOnly: true)
                .SingleOrDefault(row => row.GageRevisionId == gage.RevisionId)?.ManualDueDate;
        var policy = ReadRows<AccessPolicyRevision>(connection, immutableOnly: true).SingleOrDefault();
        // An unrecognised mode locks the correction instead of falling back to open.
        if (policy is not null && policy.Mode is not ("open" or "approvals" or "accounts"))
            throw new InvalidStoreCommandException("Unknown access policy; correction is locked.");
        // With no policy row, approval is not required. Every known mode except open requires it.
        var requireApproval = policy is not null && policy.Mode != "open";
        // The serialized basis captures every fact the decision rests on. It is returned with its
        // subject, so any change in these values yields a different basis.
        var basis = JsonSerializer.Serialize(new
        {
            input,
            priorResult = cal.Outcome,
            priorPerformedOn = cal.PerformedOn,
            dueDateBasis = dueBasis,
            dueDateAtCompletion = cal.DueDateAtCompletion,
            currentStatus = statusDefinition?.Name,
            replacementStatus = laterCompletedFullCalibration ? statusDefinition?.Name : "Out of Tolerance",
            today,
            priorAvailabilityEvent = status,
            laterCompletedFullCalibration,
            laterCalibrations = laterCompleted.Select(row =>
                new { row.RevisionId, row.PerformedOn, row.Outcome }),
            policyRevisionId = policy?.RevisionId,
            approvalRequiredAtContentTime = requireApproval,
            calibrationFilesVersion = ReadRecordFiles(
                connection, "calibration", cal.RevisionId, false, false).Version,
            gageFilesVersion = ReadRecordFiles(
                connection, "gage", gageIdentity.ToString("D"), false, false).Version,
            correctionType = "result_correction_dates_unchanged"
        });
        return new(
            new CalibrationResultReview(
                input, gage.HumanGageId, cal.Outcome, cal.PerformedOn, dueBasis,
                statusDefinition?.Name, today, requireApproval, AccessPasswords.Subject(basis), basis,
                laterCompletedFullCalibration),
            cal,
            gage,
            status);
    }

    internal static void DemandCalibrationStartAllowed(
        SqliteConnection connection,
        GageRevision gage)
    {
        var shop = ReadRows<ShopRevision>(connection, immutableOnly: true).Single();
        var today = ShopClock.Today(shop.TimeZoneId);
        // The latest status effective on or before today applies. Same-day ties go to the highest
        // revision id.
        var status = ReadRows<StatusEvent>(connection, immutableOnly: true)
            .Where(row => row.GageRevisionId == gage.RevisionId && row.EffectiveOn <= today)
            .OrderByDescending(row => row.EffectiveOn)
            .ThenByDescending(row => row.RevisionId, StringComparer.Ordinal)
            .FirstOrDefault();
        var definition = status is null ? null : ReadRows<StatusDefinitionRevision>(
            connection,
            immutableOnly: false).Single(row => row.RevisionId == status.StatusDefinitionRevisionId);
        // Retirement is judged against the status in effect today, not a future-dated one.
        if (GageRetirement.IsRetired(gage, definition, today))
            throw new InvalidStoreCommandException(RetiredCalibrationMessage);
    }

    public static CalibrationRecordView ReadCalibrationRecord(
        string path,
        string revisionId)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadCalibrationRecord(connection, transaction, revisionId);
    }
}
