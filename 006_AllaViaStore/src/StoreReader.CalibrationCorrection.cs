using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>Reviews Start/Save through Mark complete without writing.</summary>
    public static CalibrationCompletionPreview PreviewCalibrationCompletion(string path, CalibrationRecordInput input)
    {
        // The transaction is never committed and the connection is disposed in finally, so every
        // read here leaves the store unchanged.
        Microsoft.Data.Sqlite.SqliteConnection? connection = null;
        try
        {
            connection = Open(path);
            using Microsoft.Data.Sqlite.SqliteTransaction tx = connection.BeginTransaction(invariant: true);
            IReadOnlyList<CalibrationRevision> cals = ReadRows<CalibrationRevision>(connection, initialOnly: true);
            CalibrationRevision? previous = cals.SingleOrDefault(c => c.RevisionId == input.ExpectedRevisionId && c.EntityId == input.EntityId);
            if (previous is null || previous.State != CalibrationState.InProgress) throw new InvalidStoreCommandException("Reopen the current in-progress calibration before reviewing completion.");
            if (previous.WorkType != input.WorkType)
                throw new InvalidStoreCommandException("The kind of work cannot change after Start.");
            IReadOnlyList<GageRevision> allGages = ReadRows<GageRevision>(connection);
            GageRevision? gage = ReadRows<GageRevision>(connection, initialOnly: true).SingleOrDefault(g => g.GageUuid == input.GageUuid);
            // The gage must still be at the expected current revision, and the calibration's gage
            // revision must belong to that same gage UUID.
            if (gage is null || gage.RevisionId != input.ExpectedGageRevisionId || !allGages.Any(g => g.RevisionId == previous.GageRevisionId && g.GageUuid == gage.GageUuid))
                throw new InvalidStoreCommandException("The gage changed before completion. Reload the calibration and review its current schedule before completing.");
            CalibrationWorkflowRevision? workflow = ReadRows<CalibrationWorkflowRevision>(connection).SingleOrDefault(w => w.CalibrationRevisionId == previous.RevisionId);
            ImportedCompletionContext? imported = ReadImportedCompletionContext(connection, input, previous, gage, initialOnly: true);
            var statusRevisions = ReadRows<StatusDefinitionRevision>(connection).ToDictionary(s => s.RevisionId);
            StatusEvent? currentEvent = ReadRows<StatusEvent>(connection, initialOnly: true).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
            // A calibration with a workflow row must still find the gage marked "Out for
            // Calibration"; any other current status blocks completion. A status id missing from
            // the lookup throws rather than being skipped.
            if (workflow is not null && (currentEvent is null || statusRevisions[currentEvent.StatusDefinitionRevisionId].Name != "Out for Calibration"))
                throw new InvalidStoreCommandException("The gage's availability changed during calibration. Resolve that change before completing; your progress is kept.");
            if (workflow is not null && input.PerformedOn < workflow.StartedOn)
                throw new InvalidStoreCommandException("The completion work date cannot be before this calibration started.");
            HashSet<string> gageIds = allGages.Where(g => g.GageUuid == input.GageUuid).Select(g => g.RevisionId).ToHashSet();
            // The comparison is strict, so a completed record on the same date does not block this
            // completion.
            if (cals.Any(c => gageIds.Contains(c.GageRevisionId) && c.State == CalibrationState.Completed && c.PerformedOn > input.PerformedOn))
                throw new InvalidStoreCommandException("A later completed calibration already exists. Use a historical correction workflow; this completion must not replace its availability or due date.");
            if (input.Adjusted) CalibrationAdjustmentChecks.Demand(input, previous.RevisionId, ReadRows<CalibrationPlanPointFreeze>(connection), ReadRows<Reading>(connection), ReadRows<ReadingAttributePair>(connection));
            ScheduleRevision? schedule = ReadRows<ScheduleRevision>(connection, initialOnly: true).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
            StoreWriter.CompletionCalculation calculated = StoreWriter.CalculateCalibrationCompletion(input, previous, schedule, ReadRows<SkipCalendarRevision>(connection).ToDictionary(c => c.RevisionId), ReadRows<SkipCalendarDate>(connection), true);
            // Availability is decided by the assignments that follow, and each later rule
            // overrides earlier ones. For example, a verification-check Fail first becomes "Failed
            // verification check" but returns to "Out of Tolerance" if the gage was Out of
            // Tolerance before work began. Reordering these lines changes the result.
            string? availability = input.Outcome == "Fail" ? "Out of Tolerance" :
                workflow?.PriorStatusDefinitionRevisionId is { } prior ? statusRevisions[prior].Name : null;
            // Only a passing Calibration whose prior status was "Awaiting initial calibration"
            // (case and spaces ignored) gets here. It uses the stored spelling of a non-retired
            // "Active" status and falls back to the literal name when none exists.
            if (CompletesInitialCalibration(input, availability)) availability = ReadRows<StatusDefinitionRevision>(connection, initialOnly: true)
                    .FirstOrDefault(s => !s.IsRetired && StringComparer.OrdinalIgnoreCase.Equals(s.Name.Trim(), "Active"))?.Name ?? "Active";
            if (previous.WorkType == "Verification Check" && input.Outcome == "Fail") availability = "Failed verification check";
            if (previous.WorkType == "Verification Check" || input.Outcome == "Pass")
            {
                if (workflow?.PriorStatusDefinitionRevisionId is { } priorStatus && statusRevisions[priorStatus].Name == "Out of Tolerance") availability = "Out of Tolerance";
                else if (PendingVerificationFailures(connection, input.GageUuid).Count > 0) availability = "Failed verification check";
            }
            // A passing Calibration on a gage that still holds a restricted-use approval does not
            // return to service.
            if (previous.WorkType == "Calibration" && input.Outcome == "Pass" && gage.RestrictedUseApprovalRevisionId is not null)
                availability = "Out of Tolerance";
            // "Restricted use" survives only when current restricted evidence exists.
            if (availability == "Restricted use" && !HasCurrentRestrictedEvidence(connection, gage))
                availability = "Out of Tolerance";
            // The imported context's availability, when present, replaces the value computed
            // above. The raw next date is reported only when both a due date and a schedule
            // interval exist.
            return new(previous.RevisionId, gage.RevisionId, input.PerformedOn, input.Outcome, availability, calculated.Record.DueDateAtCompletion,
                calculated.Record.ScheduleMeaningAtCompletion, calculated.ManualDateRequired, calculated.NeedsManualDate,
                imported is not null && input.Outcome == "Pass", imported?.NeedsChoice ?? false,
                input.CompletionAvailability, imported?.Options, ValidateCompletionUsage(connection, input), calculated.CalendarRevisionId,
                input.Outcome == "Pass" && input.WorkType == "Calibration" && schedule?.PauseAfterPass == true,
                calculated.Record.DueDateAtCompletion is null || schedule?.IntervalValue is null ? null : ScheduleDates.RawNext(input.PerformedOn, schedule))
            {
                Availability = imported is null ? availability : imported.Availability
            };
        }
        finally
        {
            connection?.Dispose();
        }
    }
    /// <summary>
    /// A null prior status never matches.
    /// </summary>
    internal static bool CompletesInitialCalibration(CalibrationRecordInput input, string? priorStatus)
        => input.Outcome == "Pass" && input.WorkType == "Calibration" &&
            StringComparer.OrdinalIgnoreCase.Equals(priorStatus?.Trim(), "Awaiting initial calibration");

    /// <summary>Reviews a minimal Manager-managed text/readings correction without writing. Request IDs are deterministic for an equivalent proposal, so a review Cancel cannot orphan an approval challenge.</summary>
    public static CalibrationCorrectionReview PreviewCalibrationCorrection(string path, CalibrationRecordInput input)
    {
        Microsoft.Data.Sqlite.SqliteConnection? connection = null;
        try
        {
            connection = Open(path);
            using Microsoft.Data.Sqlite.SqliteTransaction tx = connection.BeginTransaction(invariant: true);
            var revisionId = $"calibration-ui:{input.RequestId:D}";
            CalibrationRevision? existing = ReadRows<CalibrationRevision>(connection).SingleOrDefault(c => c.RevisionId == revisionId);
            if (existing is not null)
            {
                CalibrationDetailRevision detail = ReadRows<CalibrationDetailRevision>(connection).Single(d => d.CalibrationRevisionId == revisionId);
                // A repeated RequestId is accepted only with byte-identical serialized input; any
                // other content under the same id is rejected.
                if (detail.RequestSha256 != AccessPasswords.Subject(JsonSerializer.Serialize(input))) throw new InvalidStoreCommandException("This Save was already used for different content.");
                ManagerApprovalRequest? request = ReadRows<ManagerApprovalRequest>(connection).SingleOrDefault(r => r.Kind == "correction" && r.CalibrationRevisionId == revisionId);
                // A saved revision with no approval request needed no approval, so it is reported
                // with an empty hash and an empty snapshot.
                if (request is null)
                    return new(existing.FrozenHumanGageId ?? "Calibration", input.ExpectedRevisionId!, false, "", "{}", []);
                using JsonDocument current = JsonDocument.Parse(request.SnapshotJson);
                // The stored snapshot is replayed instead of being rebuilt, so the review matches
                // the hash that was approved.
                return new(current.RootElement.GetProperty("humanGageId").GetString()!, input.ExpectedRevisionId!, true, request.RequestHash, request.SnapshotJson,
                    JsonSerializer.Deserialize<CalibrationCorrectionChange[]>(current.RootElement.GetProperty("changes"), CorrectionJson)!);
            }
            return ReadCalibrationCorrectionReview(connection, tx, input);
        }
        finally
        {
            connection?.Dispose();
        }
    }
    internal static CalibrationCorrectionReview ReadCalibrationCorrectionReview(Microsoft.Data.Sqlite.SqliteConnection connection, Microsoft.Data.Sqlite.SqliteTransaction tx, CalibrationRecordInput input)
    {
        if (input.RequestId == Guid.Empty || input.ExpectedRevisionId is null || string.IsNullOrWhiteSpace(input.RevisionReason))
            throw new InvalidStoreCommandException("Describe the correction before requesting Manager approval.");
        CalibrationRecordView record = ReadCalibrationRecord(connection, tx, input.ExpectedRevisionId);
        if (!record.IsCurrent || record.State != CalibrationState.Completed || record.Record.EntityId != input.EntityId || record.Record.GageUuid != input.GageUuid)
            throw new InvalidStoreCommandException("Reopen the current completed calibration before reviewing this correction. Your draft is kept.");
        if (record.Record.PerformedOn != input.PerformedOn || record.Record.Outcome != input.Outcome || record.Record.WorkType != input.WorkType)
            throw new InvalidStoreCommandException("This review is for details, readings and files. Use Correct date for dates; result and work-type changes are not supported here.");
        AccessPolicyRevision? policy = ReadRows<AccessPolicyRevision>(connection, initialOnly: true).SingleOrDefault();
        if (policy is not null and (not { Mode: "open" or "approvals" or "accounts" }))
            throw new InvalidStoreCommandException("Unknown access policy; corrections are locked.");
        RecordFileView files = ReadRecordFiles(connection, "calibration", input.ExpectedRevisionId, false, false);
        var changes = new List<CalibrationCorrectionChange>();
        // Sections omitted from the input take the record's values, so an omission is not shown as
        // a deletion. Files are cleared here because file edits are listed separately below.
        var normalized = input with { Files = null, Environment = input.Environment ?? record.Record.Environment, Readings = input.Readings ?? record.Record.Readings, Standards = input.Standards ?? record.Record.Standards, AffectedWorkReview = input.AffectedWorkReview ?? record.Record.AffectedWorkReview };
        DiffCorrection(JsonSerializer.SerializeToElement(record.Record, CorrectionJson), JsonSerializer.SerializeToElement(normalized, CorrectionJson), "", changes);
        foreach (var file in input.Files?.Add ?? []) changes.Add(new("Files / Add", "Not attached", $"{file.Filename} · {file.MimeType} · {file.Bytes.Length} bytes · SHA-256 {Convert.ToHexString(SHA256.HashData(file.Bytes))}"));
        // A link id that matches no current file is shown as the raw id.
        foreach (var id in input.Files?.Remove ?? []) changes.Add(new("Files / Remove", files.Files.SingleOrDefault(f => f.LinkId == id)?.Filename ?? id, "Removed from this version; earlier evidence retained"));
        foreach (var rename in input.Files?.Rename ?? []) changes.Add(new("Files / Rename", files.Files.SingleOrDefault(f => f.LinkId == rename.LinkId)?.Filename ?? rename.LinkId, rename.Filename));
        bool needsApproval = policy is not null and not { Mode: "open" };
        // The snapshot binds the input hash, policy, gage revision and evidence version, so a
        // change to any of them produces a different request hash.
        string snapshot = JsonSerializer.Serialize(new { humanGageId = record.HumanGageId, beforeRevisionId = input.ExpectedRevisionId, inputSha256 = AccessPasswords.Subject(JsonSerializer.Serialize(input)),
            policyRevisionId = policy?.RevisionId, gageRevisionId = record.Record.ExpectedGageRevisionId, supportingEvidenceVersion = files.Version, needsApproval, changes }, CorrectionJson);
        return new(record.HumanGageId, input.ExpectedRevisionId, needsApproval, AccessPasswords.Subject(snapshot), snapshot, changes);
    }
    static void DiffCorrection(JsonElement before, JsonElement after, string path, List<CalibrationCorrectionChange> changes)
    {
        if (before.ValueKind == JsonValueKind.Object || after.ValueKind == JsonValueKind.Object)
        {
            var old = before.ValueKind == JsonValueKind.Object ? before.EnumerateObject().ToDictionary(p => p.Name, p => p.Value) : [];
            var now = after.ValueKind == JsonValueKind.Object ? after.EnumerateObject().ToDictionary(p => p.Name, p => p.Value) : [];
            // Ordinal ordering keeps the change list, and with it the snapshot hash, the same for
            // equivalent proposals.
            foreach (string name in old.Keys.Union(now.Keys).Order(StringComparer.Ordinal))
            {
                // Identity and routing fields are skipped only at the root; nested properties with
                // these names are still compared.
                if (path == "" && name is "requestId" or "expectedRevisionId" or "expectedGageRevisionId" or "gageUuid" or "entityId" or "selectedPointRevisionIds" or "files") continue;
                // "affectedWorkReview" becomes "affected Work Review", then "Affected Work
                // Review".
                string label = Regex.Replace(name, "([a-z])([A-Z])", "$1 $2");
                label = char.ToUpperInvariant(label[0]) + label[1..];
                DiffCorrection(old.GetValueOrDefault(name), now.GetValueOrDefault(name), path == "" ? label : path + " / " + label, changes);
            }
            return;
        }
        if (before.ValueKind == JsonValueKind.Array || after.ValueKind == JsonValueKind.Array)
        {
            var old = before.ValueKind == JsonValueKind.Array ? before.EnumerateArray().ToArray() : [];
            var calculated = after.ValueKind == JsonValueKind.Array ? after.EnumerateArray().ToArray() : [];
            // Items are matched by position, so inserting one reading reports every later reading
            // as changed. Paths look like "Readings 2 / Value".
            for (int i = 0; i < Math.Max(old.Length, calculated.Length); i++)
                DiffCorrection(i < old.Length ? old[i] : default, i < calculated.Length ? calculated[i] : default, $"{path} {i + 1}", changes);
            return;
        }
        // Null, missing and empty strings all display as "Not entered", so switching between them
        // is not a change. Numbers compare by raw text, so 1.0 and 1 differ.
        string Display(JsonElement value) => value.ValueKind switch { JsonValueKind.Undefined or JsonValueKind.Null => "Not entered", JsonValueKind.String => string.IsNullOrEmpty(value.GetString()) ? "Not entered" : value.GetString()!, JsonValueKind.True => "Yes", JsonValueKind.False => "No", _ => value.GetRawText() };
        string oldDisplay = Display(before), calculatedDisplay = Display(after);
        if (oldDisplay != calculatedDisplay) changes.Add(new(path, oldDisplay, calculatedDisplay));
    }
    /// <summary>Demands a Manager before a released gage's date changes and, without writing either piece, reports whether `ScheduleDates.FirstNextAfterCorrection` may preserve the sequence.</summary>
    public static CalibrationDateReview PreviewCalibrationDateCorrection(string path, CalibrationDateProposal input)
    {
        using Microsoft.Data.Sqlite.SqliteConnection connection = Open(path);
        using Microsoft.Data.Sqlite.SqliteTransaction tx = connection.BeginTransaction(invariant: true);
        // The transaction is disposed uncommitted, so this review writes nothing.
        return ReadDateCorrectionContext(connection, input).Review;
    }
}
