using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    private static void ValidateCalibrationInput(CalibrationRecordInput input)
    {
        // A new record has neither EntityId nor ExpectedRevisionId. An edit must have both.
        if (input.RequestId == Guid.Empty || input.GageUuid == Guid.Empty
            || input.PerformedOn == default || (input.EntityId is null) != (input.ExpectedRevisionId is null))
            throw new InvalidStoreCommandException("Select a gage and a work date; an edit must include its saved revision.");
        // The time is optional. "FFFFFFF" allows zero to seven fraction digits, so "07:05",
        // "07:05:30" and "07:05:30.5" all parse.
        if (!string.IsNullOrWhiteSpace(input.PerformedLocalTime)
            && !TimeOnly.TryParseExact(input.PerformedLocalTime, ["HH:mm", "HH:mm:ss", "HH:mm:ss.FFFFFFF"],
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            throw new InvalidStoreCommandException("Use a shop-local HH:mm or HH:mm:ss time, optionally with up to seven fractional-second digits.");
        if (input.ActualHours < 0 || input.ActualCost < 0 || input.EstimatedHours < 0
            || input.EstimatedCost < 0 || input.UncertaintyValue < 0)
            throw new InvalidStoreCommandException("Hours, costs, and uncertainty cannot be negative.");
        // Only top-level string properties are checked. Nested lists are checked separately below.
        foreach (var text in typeof(CalibrationRecordInput).GetProperties().Where(prop => prop.PropertyType == typeof(string)))
        {
            if (text.GetValue(input) is string value && value.Length > 25000)
                throw new InvalidStoreCommandException("A calibration text field is too long (maximum 25,000 characters).");
        }
        if ((input.Environment?.Count ?? 0) > 100 || (input.Readings?.Count ?? 0) > 2000)
            throw new InvalidStoreCommandException("This record exceeds the supported observation or reading count.");
        // Each reading counts once plus once per standard it lists. For example, 3 record
        // standards and 2 readings with 4 standards each give 3 + 2 × (1 + 4) = 13. Sums are in
        // long to avoid overflow.
        var standardUseCount = (long)(input.Standards?.Count ?? 0)
            + (input.Readings?.Sum(reading => 1L + (reading.Standards?.Count ?? 0)) ?? 0L);
        if (standardUseCount > 2000)
            throw new InvalidStoreCommandException("This record exceeds the supported count of 2,000 standard-use entries.");
        ValidateStandardInputs(input.Standards, false);
        foreach (var note in input.Environment ?? [])
            if (string.IsNullOrWhiteSpace(note.Kind) || string.IsNullOrWhiteSpace(note.Unit) || note.Kind.Length > 160
                || note.Unit.Length > 80 || note.Note?.Length > 25000)
                throw new InvalidStoreCommandException("Each environment observation needs a name and unit.");
        foreach (var reading in input.Readings ?? [])
        {
            ValidateAttributeInput(reading.AttributeReadings);
            foreach (var repeat in reading.Repeats ?? [])
                ValidateAttributeInput(repeat.AttributeReadings);
            ValidateStandardInputs(reading.Standards, true);
            if ((reading.OriginalPrecision is < 0 or > 28) || reading.Sequence < 0
                || (reading.LimitedUseMinimum > reading.LimitedUseMaximum) || (reading.Repeats?.Count ?? 0) > 1000)
                throw new InvalidStoreCommandException("Check the reading sequence, precision, limited-use range, and repeats.");
            // Every repeat number must be positive and appear once in its reading. An empty or
            // null repeat list passes.
            if (reading.Repeats is not null && (reading.Repeats.Any(repeat => repeat.RepeatNumber <= 0)
                || reading.Repeats.Select(repeat => repeat.RepeatNumber).Distinct().Count() != reading.Repeats.Count))
                throw new InvalidStoreCommandException("Repeat numbers must be positive and unique within a reading.");
        }
    }

    /// <summary>
    /// Without a previous revision, this freezes the gage's current plan, requirements and
    /// procedures. Otherwise it copies the previous revision's frozen rows. Every copy gets a new
    /// revision id pointing at the candidate.
    /// </summary>
    private void CopyCalibrationEvidence(SqliteTransaction transaction, string commandId, CalibrationRevision? previous,
        CalibrationRevision candidate, CalibrationRecordInput input, bool preserveEvaluations = false)
    {
        // On a first save, each point is built from the gage's current test point and keyed
        // "snapshot:" plus that test point's revision id. Later saves reuse the previous
        // revision's frozen points as they are. Either way, this key is what readings must name in
        // PointRevisionId, and it is replaced by a fresh revision id when the point is inserted.
        var points = previous is null
            ? ReadRows<TestPointRevision>(transaction).Where(point => point.GageUuid == candidate.GageUuid)
                .Select(point => new CalibrationPlanPointFreeze(
                    $"snapshot:{point.RevisionId}", $"snapshot:{point.RevisionId}", $"snapshot:{point.RevisionId}", null, null,
                    point.RevisionId, candidate.RevisionId,
                    point.GageOrdinal, point.InputOrdinal, point.Kind, point.MaterialCondition, point.Label, point.Nominal,
                    point.Minimum, point.Maximum, point.DedProcedureRevisionId, point.AttributeReferenceTable,
                    point.AttributeReferencePage, point.AttributeReferenceNote, point.ToleranceSource, point.ToleranceType,
                    point.ToleranceDirection, point.ToleranceNominal, point.ToleranceMinimum, point.ToleranceMaximum, point.Notes)).ToArray()
            : ReadRows<CalibrationPlanPointFreeze>(transaction)
                .Where(point => point.CalibrationRevisionId == previous.RevisionId).ToArray();
        // Only the first save of a check filters the plan. Later revisions copy the already
        // filtered freeze. Duplicate or unknown test point revision ids are rejected. At least one
        // point is required unless the gage has no points at all.
        if (previous is null && candidate.WorkType == "Verification Check")
        {
            var selected = input.SelectedPointRevisionIds ?? [];
            if (selected.Distinct(StringComparer.Ordinal).Count() != selected.Count
                || selected.Any(id => points.All(point => point.SourceTestPointRevisionId != id))
                || points.Length > 0 && selected.Count == 0)
                throw new InvalidStoreCommandException("Select at least one of this gage's measurement points for the check. Unknown or duplicate points are not allowed.");
            // Only this candidate's visit-local freeze is filtered. Current
            // point rows remain untouched for every other visit.
            points = points.Where(point => selected.Contains(point.SourceTestPointRevisionId)).ToArray();
        }
        var pointMap = new Dictionary<string, string>(StringComparer.Ordinal);
        var gages = ReadCurrentRows<GageRevision>(transaction).ToDictionary(gage => gage.GageUuid);
        var linkedGages = gages.Keys.ToHashSet();
        var currentRequired = ReadRows<TestPointRequiredStandard>(transaction).ToLookup(row => row.TestPointRevisionId);
        var frozenRequired = ReadRows<CalibrationPlanRequiredStandardFreeze>(transaction).ToLookup(row => row.CalibrationPlanPointRevisionId);
        var repeats = ReadRows<ReadingRepeat>(transaction).ToLookup(repeat => repeat.ReadingRevisionId);
        // Keys pair a reading with a repeat number, null for the reading itself. A duplicate key
        // throws.
        var attributeReadings = ReadRows<ReadingAttributePair>(transaction)
            .ToDictionary(pair => (pair.ReadingRevisionId, pair.RepeatNumber));
        var standards = ReadRows<ReadingStandardSnapshot>(transaction).ToLookup(snapshot => snapshot.ReadingRevisionId);
        var evaluationCopies = preserveEvaluations ? ReadRows<ReadingLimitEvaluation>(transaction)
            .ToLookup(evaluation => evaluation.ReadingRevisionId) : null;
        foreach (var point in points)
        {
            var pointRevision = NewRevisionId("cal-point");
            // Readings are translated through this map from their source point key to the new
            // point revision.
            pointMap[point.RevisionId] = pointRevision;
            InsertValidatedRow(transaction, commandId, point with
            {
                RevisionId = pointRevision, EntityId = pointRevision, SupersedesRevisionId = null, CalibrationRevisionId = candidate.RevisionId,
            });
            if (previous is null)
            {
                // The standard's human id and traceability identifier are captured now. Later gage
                // edits don't change this freeze. A required standard with no current gage row
                // throws here.
                foreach (var required in currentRequired[point.SourceTestPointRevisionId])
                {
                    var gage = gages[required.StandardGageUuid];
                    var id = NewRevisionId("cal-required");
                    InsertValidatedRow(transaction, commandId, new CalibrationPlanRequiredStandardFreeze
                    {
                        RevisionId = id, EntityId = id, ExternalKey = id, CalibrationPlanPointRevisionId = pointRevision,
                        StandardGageUuid = gage.GageUuid, HumanGageIdAtFreeze = gage.HumanGageId,
                        TraceabilityIdentifierAtFreeze = gage.TraceabilityIdentifier, RequirementNote = required.RequirementNote,
                    });
                }
            }
            else
            {
                // Copying the frozen requirement keeps the identifiers captured at the first
                // freeze.
                foreach (var required in frozenRequired[point.RevisionId])
                {
                    var id = NewRevisionId("cal-required");
                    InsertValidatedRow(transaction, commandId, required with { RevisionId = id, EntityId = id, SupersedesRevisionId = null, CalibrationPlanPointRevisionId = pointRevision });
                }
            }
        }
        var readings = previous is null ? [] : ReadRows<Reading>(transaction)
            .Where(reading => reading.CalibrationRevisionId == previous.RevisionId).ToArray();
        // A null reading list rebuilds inputs from the previous revision's readings. An empty list
        // saves the new revision with no readings.
        var readingInputs = input.Readings ?? readings.Select(reading => new CalibrationReadingInput(
            reading.CalibrationPlanPointRevisionId, reading.Sequence, reading.AsFoundValue, reading.AsLeftValue,
            reading.AttributeResult, reading.OriginalPrecision, reading.Unit, reading.EvaluatedResult,
            reading.LimitedUseMinimum, reading.LimitedUseMaximum, reading.LimitedUseReason,
            null, null, null) with { ReadingRevisionId = reading.RevisionId }).ToArray();
        // Only saved readings carry an id. Any number of new readings may have none.
        var editedIds = readingInputs.Where(reading => reading.ReadingRevisionId is not null).Select(reading => reading.ReadingRevisionId).ToArray();
        if (editedIds.Distinct(StringComparer.Ordinal).Count() != editedIds.Length)
            throw new InvalidStoreCommandException("A saved reading cannot appear twice in one revision.");
        foreach (var edit in readingInputs)
        {
            // The point must belong to this calibration's frozen plan.
            if (!pointMap.TryGetValue(edit.PointRevisionId, out var linkedPoint))
                throw new InvalidStoreCommandException("A reading names a point outside this calibration's frozen plan.");
            var original = readings.SingleOrDefault(reading => reading.RevisionId == edit.ReadingRevisionId);
            // An edited reading must exist in the previous revision and stay on the same point.
            if (edit.ReadingRevisionId is not null && (original is null || original.CalibrationPlanPointRevisionId != edit.PointRevisionId))
                throw new InvalidStoreCommandException("A reading does not belong to this calibration point.");
            var readingRevision = NewRevisionId("cal-reading");
            InsertValidatedRow(transaction, commandId, new Reading
            {
                RevisionId = readingRevision, EntityId = readingRevision, ExternalKey = readingRevision,
                CalibrationRevisionId = candidate.RevisionId, CalibrationPlanPointRevisionId = linkedPoint,
                Sequence = edit.Sequence, AsFoundValue = edit.AsFoundValue, AsLeftValue = edit.AsLeftValue,
                AttributeResult = edit.AttributeResult, OriginalPrecision = edit.OriginalPrecision, Unit = edit.Unit,
                EvaluatedResult = edit.EvaluatedResult, LimitedUseMinimum = edit.LimitedUseMinimum,
                LimitedUseMaximum = edit.LimitedUseMaximum, LimitedUseReason = edit.LimitedUseReason,
            });
            // Null repeats carry the original reading's repeats forward, with their attribute
            // readings resolved per repeat below. An empty list saves none.
            var priorRepeats = edit.Repeats ?? repeats[original?.RevisionId ?? ""].Select(repeat =>
                new CalibrationRepeatInput(repeat.RepeatNumber, repeat.AsFoundValue, repeat.AsLeftValue, repeat.AttributeResult, null)).ToArray();
            // The point's Kind decides how attribute readings are stored.
            var cal = points.Single(p => p.RevisionId == edit.PointRevisionId);
            AppendAttributeReadings(transaction, commandId, readingRevision, null, cal.Kind,
                edit.AttributeReadings ?? attributeReadings.GetValueOrDefault((original?.RevisionId ?? "", null))?.ToInput());
            // Preserving copies the stored limit evaluations of the original reading, so a new
            // reading gets none. Otherwise limits are recomputed using priorRepeats, the same
            // repeat set saved below.
            if (preserveEvaluations)
                foreach (var evaluation in evaluationCopies![original?.RevisionId ?? ""])
                {
                    var id = NewRevisionId("cal-evaluation-copy");
                    InsertValidatedRow(transaction, commandId, evaluation with
                    {
                        RevisionId = id, EntityId = id, ExternalKey = id, SupersedesRevisionId = null, ReadingRevisionId = readingRevision,
                    });
                }
            else
                AppendReadingLimits(transaction, commandId, readingRevision, cal,
                    edit with { Repeats = priorRepeats });
            // Each repeat stores its own attribute readings under its repeat number. The
            // reading-level pair uses a null repeat number.
            foreach (var repeat in priorRepeats)
            {
                var repeatRevision = NewRevisionId("cal-repeat");
                InsertValidatedRow(transaction, commandId, new ReadingRepeat
                {
                    RevisionId = repeatRevision, EntityId = repeatRevision, ExternalKey = repeatRevision,
                    ReadingRevisionId = readingRevision, RepeatNumber = repeat.RepeatNumber, AsFoundValue = repeat.AsFoundValue,
                    AsLeftValue = repeat.AsLeftValue, AttributeResult = repeat.AttributeResult,
                });
                AppendAttributeReadings(transaction, commandId, readingRevision, repeat.RepeatNumber, cal.Kind,
                    repeat.AttributeReadings ?? attributeReadings.GetValueOrDefault((original?.RevisionId ?? "", repeat.RepeatNumber))?.ToInput());
            }
            // Null standards copy the original reading's snapshots. An empty list records none.
            var standardInputs = edit.Standards
                ?? standards[original?.RevisionId ?? ""].Select(CalibrationStandardInput.FromReading).ToArray();
            foreach (var standard in standardInputs)
            {
                // Record editing may choose any current traceable standard,
                // not only kinds named by the point plan.
                ValidateStandardLink(standard.StandardGageUuid, linkedGages);
                var standardRevision = NewRevisionId("cal-standard");
                InsertValidatedRow(transaction, commandId, new ReadingStandardSnapshot
                {
                    RevisionId = standardRevision, EntityId = standardRevision, ExternalKey = standardRevision,
                    ReadingRevisionId = readingRevision, StandardGageUuid = standard.StandardGageUuid!.Value,
                    HumanGageIdAtUse = standard.HumanGageIdAtUse, TraceabilityIdentifierAtUse = standard.TraceabilityIdentifierAtUse,
                    CertificateNumberAtUse = standard.CertificateNumberAtUse, DueStateAtUse = standard.DueStateAtUse ?? "",
                    DueDateAtUse = standard.DueDateAtUse,
                });
            }
        }
        var procedures = ReadRows<ProcedureRevision>(transaction).ToDictionary(procedure => procedure.RevisionId);
        // A first save freezes the gage's current procedure links, with the procedure key, number
        // and title taken now. A link to an unknown procedure revision throws.
        foreach (var link in (previous is null ? [.. ReadRows<GageProcedureLink>(transaction)
            .Where(candidateLink => candidateLink.GageUuid == candidate.GageUuid)
            .Select(candidateLink => new CalibrationProcedureFreeze(
                $"snapshot:{candidateLink.RevisionId}", $"snapshot:{candidateLink.RevisionId}", $"snapshot:{candidateLink.RevisionId}", null, null,
                candidate.RevisionId, candidateLink.ProcedureRevisionId, procedures[candidateLink.ProcedureRevisionId].ProcedureKey,
                procedures[candidateLink.ProcedureRevisionId].ProcedureNumber, procedures[candidateLink.ProcedureRevisionId].ProcedureTitle,
                candidateLink.IsPrimary, candidateLink.ProcedureMinorRevision, candidateLink.ProcedureMajorRevision))]
            : ReadRows<CalibrationProcedureFreeze>(transaction).Where(link => link.CalibrationRevisionId == previous.RevisionId).ToArray()))
        {
            var id = NewRevisionId("cal-procedure");
            InsertValidatedRow(transaction, commandId, link with { RevisionId = id, EntityId = id, SupersedesRevisionId = null, CalibrationRevisionId = candidate.RevisionId });
        }
        // Null environment input copies the previous notes. An empty list clears them.
        foreach (var note in input.Environment ?? [.. ReadRows<EnvironmentObservation>(transaction)
            .Where(row => row.CalibrationRevisionId == previous?.RevisionId)
            .Select(row => new CalibrationEnvironmentInput(row.Kind, row.Value, row.Unit, row.Note))])
        {
            var id = NewRevisionId("cal-environment");
            InsertValidatedRow(transaction, commandId, new EnvironmentObservation
            {
                RevisionId = id, EntityId = id, ExternalKey = id, CalibrationRevisionId = candidate.RevisionId,
                Kind = note.Kind, Value = note.Value, Unit = note.Unit, Note = note.Note,
            });
        }
        // Dispositions are not part of the input and are always carried from the previous
        // revision.
        foreach (var disposition in ReadRows<OotDisposition>(transaction).Where(row => row.CalibrationRevisionId == previous?.RevisionId))
        {
            var id = NewRevisionId("cal-disposition");
            InsertValidatedRow(transaction, commandId, disposition with { RevisionId = id, EntityId = id, SupersedesRevisionId = null, CalibrationRevisionId = candidate.RevisionId });
        }
        // Service events and custom fields keep their EntityId and ExternalKey and supersede the
        // current row. They continue the same entity under the new calibration, unlike the other
        // copies here, which start new entities with no supersedes link.
        foreach (var service in ReadCurrentRows<ServiceEvent>(transaction)
            .Where(row => previous is not null && row.CalibrationRevisionId == previous.RevisionId))
            InsertValidatedRow(transaction, commandId, service with
            {
                RevisionId = NewRevisionId("cal-service"), SupersedesRevisionId = service.RevisionId, CalibrationRevisionId = candidate.RevisionId,
            });
        foreach (var custom in ReadCurrentRows<CustomFieldValue>(transaction)
            .Where(row => row.TargetKind == "CALIBRATION" && row.TargetRevisionId == previous?.RevisionId))
            InsertValidatedRow(transaction, commandId, custom with
            {
                RevisionId = NewRevisionId("cal-custom"), SupersedesRevisionId = custom.RevisionId, TargetRevisionId = candidate.RevisionId,
            });
    }
}
