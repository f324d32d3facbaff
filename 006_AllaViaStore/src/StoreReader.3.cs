/*
 * Serves read-only queries over a SQLite gage store, and every public method opens its own
 * connection through Open. Most public methods also open a deferred transaction so that several
 * reads see one consistent state. Readings are checked against the plan points frozen for a
 * calibration. A calibration's evidence and approval history are gathered into one snapshot.
 * Frozen instruction documents are streamed out in chunks and verified against their saved
 * SHA-256. A proposed Pass/Fail correction is checked against calibration order, gage status and
 * access policy before a serialized review is built.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Data.Common;
using System.Text.Json;
using System.Security.Cryptography;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>Evaluate readings against the plan points frozen for the calibration.</summary>
    public static IReadOnlyList<ReadingLimitPreview> PreviewReadingLimits(string path, string revisionId, IReadOnlyList<CalibrationReadingInput> readings)
    {
        // Caps input at 2000 readings and 1000 repeats per reading, and rejects null readings,
        // null repeats or a blank point id before any database work.
        if (readings.Count > 2000 || readings.Any(r => r is null || string.IsNullOrWhiteSpace(r.PointRevisionId) || r.Repeats?.Count > 1000 || (r.Repeats is not null && r.Repeats.Any(p => p is null))))
        {
            throw new InvalidStoreCommandException("Check the reading and repeat counts before calculating.");
        }
        using var c = Open(path); using var t = c.BeginTransaction(true);
        using var exists = c.CreateCommand(); exists.Transaction = t; exists.CommandText = "SELECT 1 FROM calibration_revision WHERE revision_id=$revision;"; exists.Parameters.AddWithValue("$revision", revisionId);
        if (exists.ExecuteScalar() is null) throw new InvalidStoreCommandException("The calibration does not exist.");
        var stored = StoreSchema.StoredProperties(typeof(CalibrationPlanPointFreeze));
        // The column list follows the order of the stored properties, so column i in the reader
        // fills stored[i] in the loop below.
        using var command = c.CreateCommand(); command.Transaction = t; command.CommandText = $"SELECT {string.Join(",", stored.Select(p => Quote(StoreSchema.ColumnName(p))))} FROM calibration_plan_point_freeze WHERE calibration_revision_id=$revision;"; command.Parameters.AddWithValue("$revision", revisionId);
        var points = new Dictionary<string, CalibrationPlanPointFreeze>(StringComparer.Ordinal);
        // Dictionary.Add throws if two frozen rows share a RevisionId, so each point id maps to
        // exactly one frozen point.
        using (var reader = command.ExecuteReader()) while (reader.Read()) { var point = (CalibrationPlanPointFreeze)Activator.CreateInstance(typeof(CalibrationPlanPointFreeze))!; for (var i = 0; i < stored.Count; i++) stored[i].SetValue(point, StoreValues.FromDatabase(stored[i], reader.GetValue(i))); points.Add(point.RevisionId, point); }
        // ToArray forces every reading through the lookup before returning, so one unknown point
        // id fails the whole preview. The index keeps each result tied to its input position.
        return readings.Select((reading, index) => !points.TryGetValue(reading.PointRevisionId, out var point) ? throw new InvalidStoreCommandException("A reading names a point outside this calibration's frozen plan.") : new ReadingLimitPreview(index, point.Name, CalibrationLimitEvaluator.Evaluate(point, reading))).ToArray();
    }

    /// <summary>
    /// Opens its own connection and deferred transaction and delegates to the connection-level
    /// overload.
    /// </summary>
    public static CalibrationEvidenceSnapshot ReadCalibrationEvidence(string path, string revisionId)
    { using var c = Open(path); using var t = c.BeginTransaction(true); return ReadCalibrationEvidence(c, t, revisionId); }

    internal static CalibrationEvidenceSnapshot ReadCalibrationEvidence(SqliteConnection connection, SqliteTransaction transaction, string revisionId)
    {
        // The record is read first because its ExpectedGageRevisionId is needed below to judge
        // whether each approval still matches.
        var record = ReadCalibrationRecord(connection, transaction, revisionId);
        // Single throws unless exactly one calibration row has this revision id.
        var calibration = ReadRows<CalibrationRevision>(connection, false).Single(c => c.RevisionId == revisionId);
        var files = ReadRecordFiles(connection, "calibration", revisionId, false, true);
        // Keyed by request id, so ToDictionary throws if one request has two decisions. A request
        // with no decision gets null from GetValueOrDefault below.
        var decisions = ReadRows<ManagerApprovalDecision>(connection, false).ToDictionary(d => d.RequestRevisionId);
        // Requests are ordered by request time, with ordinal revision id breaking ties. The third
        // argument is true only when the request names the record's expected gage revision and the
        // calibration files version read just above.
        var approvals = ReadRows<ManagerApprovalRequest>(connection, false).Where(r => r.CalibrationRevisionId == revisionId).OrderBy(r => r.RequestedAtUtc).ThenBy(r => r.RevisionId, StringComparer.Ordinal).Select(r => new ApprovalHistoryView(r, decisions.GetValueOrDefault(r.RevisionId), r.GageRevisionId == record.Record.ExpectedGageRevisionId && r.FilesVersion == files.Version)).ToArray();
        // The shop row must be unique. Adjusted is null when the calibration has no detail row.
        return new CalibrationEvidenceSnapshot(record, calibration, ReadRows<ShopRevision>(connection, true).Single(), files, approvals, ReadRows<CalibrationDetailRevision>(connection, false).SingleOrDefault(d => d.CalibrationRevisionId == revisionId)?.Adjusted);
    }

    /// <summary>
    /// Runs a single query, so no transaction is opened.
    /// </summary>
    public static CalibrationInstructionDocument ReadCalibrationInstructionDocument(string path, string calibrationRevisionId, string instructionRevisionId)
    { using var c = Open(path); return ReadCalibrationInstructionDocument(c, null, calibrationRevisionId, instructionRevisionId); }

    /// <summary>
    /// The LEFT JOIN keeps the instruction row when its content is missing, which gives a null
    /// length. The exception is thrown only when the instruction is not frozen for this
    /// calibration.
    /// </summary>
    private static CalibrationInstructionDocument ReadCalibrationInstructionDocument(SqliteConnection connection, SqliteTransaction? transaction, string calibrationRevisionId, string instructionRevisionId)
    { using var command = connection.CreateCommand(); command.Transaction = transaction; command.CommandText = "SELECT p.revision_id, p.procedure_identity, p.revision_code, p.title, p.media_type,\n       p.frozen_content_sha256, length(c.bytes)\nFROM calibration_procedure_freeze p\nLEFT JOIN attachment_content c ON c.content_sha256=p.frozen_content_sha256\nWHERE p.calibration_revision_id=$calibration AND p.revision_id=$instruction;"; command.Parameters.AddWithValue("$calibration", calibrationRevisionId); command.Parameters.AddWithValue("$instruction", instructionRevisionId); using var reader = command.ExecuteReader(); if (!reader.Read()) throw new InvalidStoreCommandException("This instruction does not belong to the selected saved calibration version."); return new CalibrationInstructionDocument(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.IsDBNull(6) ? null : reader.GetInt64(6)); }

    public static void CopyCalibrationInstructionDocument(string path, string calibrationRevisionId, string instructionRevisionId, System.IO.Stream destination)
    {
        // Metadata and every chunk are read in one transaction, so the length and hash checked
        // here describe the same content that is copied.
        using var c = Open(path); using var t = c.BeginTransaction(true);
        var info = ReadCalibrationInstructionDocument(c, t, calibrationRevisionId, instructionRevisionId);
        CopyInstructionContent(c, t, info, destination);
    }

    private static void CopyInstructionContent(SqliteConnection connection, SqliteTransaction transaction, CalibrationInstructionDocument info, System.IO.Stream destination)
    {
        // A null length (no content row) and a zero length are both refused before anything is
        // written to the destination.
        if (info.ByteLength is null or 0) throw new InvalidStoreCommandException("This saved instruction has no document. The original record has not been changed.");
        using var chunks = connection.CreateCommand(); chunks.Transaction = transaction;
        // SQLite substr works on blobs with a 1-based offset. Each read returns up to 262144 bytes
        // plus the stored length, so a length change is detected on every chunk.
        chunks.CommandText = "SELECT substr(bytes,$offset,262144), byte_length FROM attachment_content WHERE content_sha256=$hash;";
        chunks.Parameters.AddWithValue("$hash", info.Sha256); var offset = chunks.Parameters.AddWithValue("$offset", 1L);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // For example, a ByteLength of 600000 gives offsets 1, 262145 and 524289, with chunks of
        // 262144, 262144 and 75712 bytes.
        for (long copied = 0; copied < info.ByteLength; )
        {
            // The offset is 1-based, so it is one past the number of bytes already copied.
            offset.Value = copied + 1;
            byte[] chunk;
            // A missing row, or a stored length that differs from the frozen metadata, stops the
            // copy.
            using (var reader = chunks.ExecuteReader()) { if (!reader.Read() || reader.GetInt64(1) != info.ByteLength) throw new StoreIntegrityException("Instruction content does not match its recorded length."); chunk = (byte[])reader.GetValue(0); }
            // An empty chunk would never advance the loop, and an overlong one would exceed the
            // recorded size, so both are integrity failures.
            if (chunk.Length == 0 || copied + chunk.Length > info.ByteLength) throw new StoreIntegrityException("Instruction content ended unexpectedly.");
            // Bytes reach the destination as they are read. The checksum result is known only
            // after the whole stream has been written.
            destination.Write(chunk); hash.AppendData(chunk); copied += chunk.Length;
        }
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case against the
        // stored hash text.
        if (!StringComparer.OrdinalIgnoreCase.Equals(Convert.ToHexString(hash.GetHashAndReset()), info.Sha256)) throw new StoreIntegrityException("Instruction content failed its saved checksum. No verified viewing copy is available.");
    }

    /// <summary>
    /// Returns only the review part of the context; nothing is written.
    /// </summary>
    public static CalibrationResultReview PreviewCalibrationResultCorrection(string path, CalibrationResultProposal input)
    {
        using var c = Open(path); using var t = c.BeginTransaction(true);
        return ReadResultCorrectionContext(c, input).Review;
    }

    internal static ResultCorrectionContext ReadResultCorrectionContext(SqliteConnection connection, CalibrationResultProposal input)
    {
        // Outcome must be exactly "Pass" or "Fail". Reason must be non-blank and at most 5000
        // characters. RequestId must not be Guid.Empty.
        if (input.RequestId == Guid.Empty || input.Outcome is not ("Pass" or "Fail") || string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Length > 5000)
        {
            throw new InvalidStoreCommandException("Choose Pass or Fail and explain the result correction.");
        }
        var calibrations = ReadRows<CalibrationRevision>(connection, true);
        var cal = calibrations.SingleOrDefault(c => c.RevisionId == input.CalibrationRevisionId);
        // The property pattern also fails when no calibration matches, so a missing revision gets
        // the same message.
        if (cal is not { State: CalibrationState.Completed, WorkType: "Calibration", Outcome: "Pass" or "Fail" })
        {
            throw new InvalidStoreCommandException("Correct result supports completed full calibrations with a recorded Pass or Fail. Checks, inactive versions and unknown legacy results are not changed here.");
        }
        if (cal.Outcome == input.Outcome) throw new InvalidStoreCommandException("Choose a different result. Nothing has changed.");
        var gageRows = ReadRows<GageRevision>(connection, false);
        // Maps the calibration's own gage revision to its gage UUID, then finds that gage's row
        // from Current. The caller must still hold that revision, otherwise the gage changed since
        // the review was opened.
        var gageUuid = gageRows.Single(g => g.RevisionId == cal.GageRevisionId).GageUuid;
        var gage = Current(gageRows).Single(g => g.GageUuid == gageUuid);
        if (gage.RevisionId != input.GageRevisionId) throw new InvalidStoreCommandException("The gage changed. Reopen this calibration before reviewing its result.");
        // Every revision id of this gage, so calibrations recorded against older gage revisions
        // still count as the same gage's history.
        var ids = gageRows.Where(g => g.GageUuid == gageUuid).Select(g => g.RevisionId).ToHashSet();
        var shop = ReadRows<ShopRevision>(connection, true).Single();
        var today = ShopClock.Today(shop.TimeZoneId);
        // Other revisions of the same calibration entity are excluded, so only separate
        // calibration work is compared.
        var otherForGage = calibrations.Where(c => c.EntityId != cal.EntityId && ids.Contains(c.GageRevisionId)).ToArray();
        var laterFull = otherForGage.Where(c => c.State == CalibrationState.Completed && c.WorkType == "Calibration" && c.PerformedOn > cal.PerformedOn).OrderBy(c => c.PerformedOn).ThenBy(c => c.RevisionId, StringComparer.Ordinal).ToArray();
        // Ordering must be unambiguous. This calibration needs a date, no other completed work may
        // lack a date or share it, and each later full calibration must be dated no later than
        // today with a Pass or Fail outcome.
        if (cal.PerformedOn == default || otherForGage.Any(c => c.State == CalibrationState.Completed && (c.PerformedOn == default || c.PerformedOn == cal.PerformedOn)) || laterFull.Any(c => c.PerformedOn > today || c.Outcome is not ("Pass" or "Fail")))
            throw new InvalidStoreCommandException("The calibration order or a later result is unclear. Resolve missing dates, same-date work or unknown results before correcting this result.");
        // When a later completed full calibration exists, the correction leaves the gage's current
        // availability as it is.
        var laterActiveHistory = laterFull.Length != 0;
        // Without a later full calibration, any draft, or any later completed work such as a
        // check, blocks the correction.
        if (!laterActiveHistory && otherForGage.Any(c => c.State == CalibrationState.Draft || (c.State == CalibrationState.Completed && c.PerformedOn > cal.PerformedOn)))
            throw new InvalidStoreCommandException("Newer or in-progress work exists without a later completed full calibration. This result-only correction cannot override that work.");
        // SingleOrDefault throws if the current gage revision has more than one status event.
        var status = ReadRows<StatusEvent>(connection, true).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
        var definition = status is null ? null : ReadRows<StatusDefinitionRevision>(connection, false).Single(s => s.RevisionId == status.StatusDefinitionRevisionId);
        if (GageRetirement.IsRetired(gage, definition, today)) throw new InvalidStoreCommandException("This gage is retired. This action cannot change archived availability; an archive correction needs separate review.");
        // Future-dated status and "Out for Calibration" matter only when no later full calibration
        // exists. A future-dated calibration is refused in every case.
        if (cal.PerformedOn > today || (!laterActiveHistory && (status?.EffectiveOn > today || definition?.Name == "Out for Calibration")))
            throw new InvalidStoreCommandException("Future-dated or unresolved in-progress availability needs separate review before correcting this result.");
        // Restricted use counts only when the gage's restricted-use approval is a request raised
        // for this same calibration.
        var restrictedId = definition?.Name == "Restricted use" ? gage.RestrictedUseApprovalRevisionId : null;
        bool restricted = restrictedId is not null && ReadRows<ManagerApprovalRequest>(connection, false).Any(r => r.RevisionId == restrictedId && r.CalibrationRevisionId == cal.RevisionId);
        // With no later full calibration, a failed record must still be on an "Out of Tolerance"
        // hold. That hold must not be on the due list and must not mean unverified_import, unless
        // the restricted-use approval above applies.
        if (!laterActiveHistory && cal.Outcome == "Fail" && !restricted && (definition?.Name != "Out of Tolerance" || definition.ParticipatesInDueList || definition.Meaning == "unverified_import"))
            throw new InvalidStoreCommandException("This failed record's gage is no longer on its failure hold. Review its return-to-service history; this result-only action cannot override that decision.");
        var determination = ReadRows<IntervalDeterminationRevision>(connection, true).SingleOrDefault(d => d.GageRevisionId == gage.RevisionId)?.NextDueDate;
        // The due date comes first from the interval determination, then the posted due date, then
        // the manual schedule date; the first one present wins.
        DateOnly? due = determination ?? ReadRows<PostedDueDate>(connection, true).SingleOrDefault(d => d.GageRevisionId == gage.RevisionId)?.LocalDueDate ?? ReadRows<ScheduleRevision>(connection, true).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId)?.ManualDueDate;
        var policy = ReadRows<AccessPolicyRevision>(connection, true).SingleOrDefault();
        // No policy row means no password is needed, but a present policy with an unrecognized
        // mode locks the correction.
        if (policy is not null && policy.Mode is not ("open" or "approvals" or "accounts")) throw new InvalidStoreCommandException("Unknown access policy; correction is locked.");
        var passwordNeeded = policy is not null && policy.Mode != "open";
        // The serialized review captures the proposal, dates, availability, later calibrations,
        // policy revision and both files versions. The same text is passed to
        // AccessPasswords.Subject and kept on the review.
        var review = JsonSerializer.Serialize(new { proposal = input, originalOutcome = cal.Outcome, performedOn = cal.PerformedOn, nextDueDate = due, calibrationDueDate = cal.DueDateAtCompletion, availability = definition?.Name, resultingAvailability = laterActiveHistory ? definition?.Name : "Out of Tolerance", effectiveOn = today, status, preservesCurrentState = laterActiveHistory, laterCalibrations = laterFull.Select(c => new { c.RevisionId, c.PerformedOn, c.Outcome }), policyRevision = policy?.RevisionId, requiresManager = passwordNeeded, filesVersion = ReadRecordFiles(connection, "calibration", cal.RevisionId, false, false).Version, gageFilesVersion = ReadRecordFiles(connection, "gage", gageUuid.ToString("D"), false, false).Version, dateSource = "result_correction_dates_unchanged" });
        var review_view = new CalibrationResultReview(input, gage.HumanGageId, cal.Outcome, cal.PerformedOn, due, definition?.Name, today, passwordNeeded, AccessPasswords.Subject(review), review, laterActiveHistory);
        return new ResultCorrectionContext(review_view, cal, gage, status);
    }

    internal static void DemandCalibrationStartAllowed(SqliteConnection connection, GageRevision gage)
    {
        var shop = ReadRows<ShopRevision>(connection, true).Single();
        var today = ShopClock.Today(shop.TimeZoneId);
        // Takes the latest status effective on or before today, with ordinal revision id
        // descending breaking ties, so future-dated events are ignored.
        var status = ReadRows<StatusEvent>(connection, true).Where(row => row.GageRevisionId == gage.RevisionId && row.EffectiveOn <= today).OrderByDescending(row => row.EffectiveOn).ThenByDescending(row => row.RevisionId, StringComparer.Ordinal).FirstOrDefault();
        var definition = status is null ? null : ReadRows<StatusDefinitionRevision>(connection, false).Single(row => row.RevisionId == status.StatusDefinitionRevisionId);
        if (GageRetirement.IsRetired(gage, definition, today)) throw new InvalidStoreCommandException(RetiredCalibrationMessage);
    }

    /// <summary>Load one calibration version by its revision id.</summary>
    public static CalibrationRecordView ReadCalibrationRecord(string path, string revisionId)
    { using var c = Open(path); using var t = c.BeginTransaction(true); return ReadCalibrationRecord(c, t, revisionId); }
}
