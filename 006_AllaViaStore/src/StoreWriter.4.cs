/*
 * Validates a calibration record input and then copies its evidence into a new calibration
 * revision inside the caller's SQLite transaction. ValidateCalibrationInput rejects malformed
 * input with InvalidStoreCommandException before anything is written. CopyCalibrationEvidence then
 * freezes or copies plan points, their required standards, readings, repeats, attribute pairs,
 * limit evaluations, standard snapshots, procedures, environment observations, dispositions,
 * service events and custom fields. The first revision builds its frozen plan from live rows,
 * while a later revision copies the previous revision's frozen rows. Input collections left null
 * carry the previous values forward, and every write goes through InsertValidatedRow under one
 * commandId.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Checks the whole input up front and throws at the first broken rule, so
    /// CopyCalibrationEvidence starts from bounded counts and consistent identifiers.
    /// </summary>
    private static void ValidateCalibrationInput(CalibrationRecordInput input)
    {
        // A new record has neither EntityId nor ExpectedRevisionId, and an edit has both. The null
        // tests are compared, so a record with only one of the two set is rejected.
        if (input.RequestId == Guid.Empty || input.GageUuid == Guid.Empty ||
            input.PerformedOn == default || (input.EntityId is null) != (input.ExpectedRevisionId is null))
        {
            throw new InvalidStoreCommandException("Select a gage and a work date; an edit must include its saved revision.");
        }
        // A blank time is allowed. A non-blank time must match a format exactly, so "07:30" and
        // "07:30:15.25" pass, while "7:30" fails because HH needs two digits. FFFFFFF takes zero
        // to seven fraction digits.
        if (!string.IsNullOrWhiteSpace(input.PerformedLocalTime) &&
            !TimeOnly.TryParseExact(
                input.PerformedLocalTime, new[] { "HH:mm", "HH:mm:ss", "HH:mm:ss.FFFFFFF" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
        {
            throw new InvalidStoreCommandException("Use a shop-local HH:mm or HH:mm:ss time, optionally with up to seven fractional-second digits.");
        }
        // Only negative values are refused, so zero hours, cost or uncertainty passes.
        if (input.ActualHours < 0 || input.ActualCost < 0 || input.EstimatedHours < 0 ||
            input.EstimatedCost < 0 || input.UncertaintyValue < 0)
        {
            throw new InvalidStoreCommandException("Hours, costs, and uncertainty cannot be negative.");
        }
        // Reflection checks every public string property of the input in one pass. It covers only
        // the top-level record, so strings inside nested readings or observations are checked
        // elsewhere. Null strings skip the test.
        foreach (PropertyInfo property in typeof(CalibrationRecordInput).GetProperties().Where(property => property.PropertyType == typeof(string)))
        {
            if (property.GetValue(input) is string text && text.Length > 25_000)
            {
                throw new InvalidStoreCommandException("A calibration text field is too long (maximum 25,000 characters).");
            }
        }
        // A null collection counts as zero.
        if ((input.Environment?.Count ?? 0) > 100 || (input.Readings?.Count ?? 0) > 2_000)
        {
            throw new InvalidStoreCommandException("This record exceeds the supported observation or reading count.");
        }
        // Record-level standards and every reading's standards share one limit. The sum is taken
        // as long so the total cannot overflow. For example, 500 record standards plus three
        // readings with 500 each gives 2,000 and passes, and one more fails.
        long snapshotCount = (input.Standards?.Count ?? 0) +
            (input.Readings?.Sum(reading => (long)(reading.Standards?.Count ?? 0)) ?? 0);
        if (snapshotCount > 2_000)
        {
            throw new InvalidStoreCommandException("This record exceeds the supported count of 2,000 standard-use entries.");
        }
        // Record-level standards are checked with allowNull set to false, while reading standards
        // below use the method's default.
        ValidateStandardInputs(input.Standards, false);
        foreach (CalibrationEnvironmentInput observation in input.Environment ?? [])
        {
            // Kind and Unit must be non-blank and at most 160 and 80 characters. A null Note
            // passes because the null-conditional length never compares greater.
            if (string.IsNullOrWhiteSpace(observation.Kind) || string.IsNullOrWhiteSpace(observation.Unit) ||
                observation.Kind.Length > 160 || observation.Unit.Length > 80 || observation.Note?.Length > 25_000)
            {
                throw new InvalidStoreCommandException("Each environment observation needs a name and unit.");
            }
        }
        foreach (CalibrationReadingInput reading in input.Readings ?? [])
        {
            // Attribute readings are checked for the reading itself and for each of its repeats.
            ValidateAttributeInput(reading.AttributeReadings);
            foreach (var repeat in reading.Repeats ?? [])
            {
                ValidateAttributeInput(repeat.AttributeReadings);
            }
            ValidateStandardInputs(reading.Standards, true);
            // Precision must lie from 0 to 28, the sequence must not be negative, the limited-use
            // minimum must not exceed the maximum, and a reading may have at most 1,000 repeats.
            if (reading.OriginalPrecision is < 0 or > 28 ||
                reading.Sequence < 0 || reading.LimitedUseMinimum > reading.LimitedUseMaximum ||
                reading.Repeats?.Count > 1_000)
            {
                throw new InvalidStoreCommandException("Check the reading sequence, precision, limited-use range, and repeats.");
            }
            // Repeat numbers [1,2,2] give two distinct values against a count of three and are
            // rejected. [0] fails the positive test.
            if (reading.Repeats is not null &&
                (reading.Repeats.Any(repeat => repeat.RepeatNumber <= 0) ||
                 reading.Repeats.Select(repeat => repeat.RepeatNumber).Distinct().Count() != reading.Repeats.Count))
            {
                throw new InvalidStoreCommandException("Repeat numbers must be positive and unique within a reading.");
            }
        }
    }

    /// <summary>
    /// Writes every evidence row for candidate inside the given transaction. Each copy gets a fresh
    /// revision id, so nothing from previous is modified. Readings, repeats and standards come from
    /// the input when supplied, or from previous when they are null. When preserveEvaluations is
    /// true, saved limit evaluations are copied instead of being recomputed by AppendReadingLimits.
    /// </summary>
    private void CopyCalibrationEvidence(
        SqliteTransaction transaction, string commandId, CalibrationRevision? previous,
        CalibrationRevision candidate, CalibrationRecordInput input,
        bool preserveEvaluations = false)
    {
        // For a first revision, the plan is frozen from the current test point rows of the
        // calibration's template, each keeping its source row's id. For a later revision, the
        // previous revision's frozen points are reused.
        var points = previous is null
            ? ReadCurrentRows<TestPointRevision>(transaction).Where(row => row.TemplateRevisionId == candidate.TemplateRevisionId)
                .Select(row => new CalibrationPlanPointFreeze {
                    RevisionId = row.RevisionId, EntityId = row.RevisionId, ExternalKey = row.RevisionId, CalibrationRevisionId = candidate.RevisionId, SourceTestPointRevisionId = row.RevisionId,
                    DisplayOrder = row.DisplayOrder, Name = row.Name, Kind = row.Kind, Unit = row.Unit, DecimalPrecision = row.DecimalPrecision, Nominal = row.Nominal,
                    Minimum = row.Minimum, Maximum = row.Maximum, LowerTolerance = row.LowerTolerance, UpperTolerance = row.UpperTolerance,
                    ToleranceKind = row.ToleranceKind, Comments = row.Comments, FormulaText = row.FormulaText }).ToArray()
            : ReadRows<CalibrationPlanPointFreeze>(transaction)
                .Where(row => row.CalibrationRevisionId == previous.RevisionId).ToArray();
        // A first Verification Check keeps only the chosen points. With points {A,B}, [A] keeps A,
        // while [A,A], [C], or [] are rejected. An empty selection passes only when there are no
        // points at all.
        if (previous is null && candidate.WorkType == "Verification Check")
        {
            IReadOnlyList<string> selected = input.SelectedPointRevisionIds ?? [];
            if (selected.Distinct(StringComparer.Ordinal).Count() != selected.Count ||
                selected.Any(revisionId => points.All(point => point.SourceTestPointRevisionId != revisionId)) ||
                (points.Length > 0 && selected.Count == 0))
            {
                throw new InvalidStoreCommandException(
                    "Select at least one of this gage's measurement points for the check. Unknown or duplicate points are not allowed.");
            }
            points = points.Where(point => selected.Contains(point.SourceTestPointRevisionId, StringComparer.Ordinal)).ToArray();
        }
        // Maps each plan point's RevisionId to the id of its new copy. Readings find their point
        // through this map, so all points must be inserted before readings.
        var pointMap = new Dictionary<string, string>(StringComparer.Ordinal);
        // Current gage rows are keyed by GageUuid, and ToDictionary throws if two current rows
        // share a uuid. Their keys are the set that reading standards are checked against.
        var standardByUuid = ReadCurrentRows<GageRevision>(transaction).ToDictionary(row => row.GageUuid);
        var standardLinks = standardByUuid.Keys.ToHashSet();
        // Whole tables are read once into lookups, so the loops below need no further queries. A
        // missing key in an ILookup yields an empty sequence rather than throwing.
        ILookup<string, TestPointRequiredStandard> requiredByPoint =
            ReadRows<TestPointRequiredStandard>(transaction).ToLookup(row => row.TestPointRevisionId);
        ILookup<string, CalibrationPlanRequiredStandardFreeze> frozenRequiredByPoint =
            ReadRows<CalibrationPlanRequiredStandardFreeze>(transaction).ToLookup(row => row.CalibrationPlanPointRevisionId);
        ILookup<string, ReadingRepeat> repeatsByReading =
            ReadRows<ReadingRepeat>(transaction).ToLookup(row => row.ReadingRevisionId);
        // There is one attribute pair per reading, with a null repeat number, or per reading and
        // repeat. ToDictionary throws if two rows share the same owner key.
        Dictionary<(string ParentRevisionId, int? Repeat), ReadingAttributePair> pairsByOwner =
            ReadRows<ReadingAttributePair>(transaction).ToDictionary(row => (row.ReadingRevisionId, row.RepeatNumber));
        ILookup<string, ReadingStandardSnapshot> standardsByReading =
            ReadRows<ReadingStandardSnapshot>(transaction).ToLookup(row => row.ReadingRevisionId);
        // Saved evaluations are loaded only when they will be copied.
        ILookup<string, ReadingLimitEvaluation>? evaluationsByReading = preserveEvaluations
            ? ReadRows<ReadingLimitEvaluation>(transaction).ToLookup(row => row.ReadingRevisionId)
            : null;
        foreach (CalibrationPlanPointFreeze point in points)
        {
            string pointRevisionId = NewRevisionId("cal-point");
            pointMap[point.RevisionId] = pointRevisionId;
            // The copy takes a new id as both RevisionId and EntityId and has no
            // SupersedesRevisionId, so it is a separate entity tied to candidate.
            InsertValidatedRow(transaction, commandId, point with
            {
                RevisionId = pointRevisionId, EntityId = pointRevisionId,
                SupersedesRevisionId = null, CalibrationRevisionId = candidate.RevisionId
            });
            if (previous is null)
            {
                // A first revision snapshots each required standard's human id and traceability
                // identifier as they are now. The dictionary indexer throws if the required gage
                // has no current row.
                foreach (TestPointRequiredStandard required in requiredByPoint[point.SourceTestPointRevisionId])
                {
                    GageRevision standard = standardByUuid[required.StandardGageUuid];
                    string revisionId = NewRevisionId("cal-required");
                    InsertValidatedRow(transaction, commandId, new CalibrationPlanRequiredStandardFreeze
                    {
                        RevisionId = revisionId, EntityId = revisionId, ExternalKey = revisionId,
                        CalibrationPlanPointRevisionId = pointRevisionId, StandardGageUuid = standard.GageUuid,
                        HumanGageIdAtFreeze = standard.HumanGageId,
                        TraceabilityIdentifierAtFreeze = standard.TraceabilityIdentifier,
                        RequirementNote = required.RequirementNote
                    });
                }
            }
            else
            {
                // A later revision copies the already frozen requirements unchanged except for the
                // new ids and the link to the new point.
                foreach (CalibrationPlanRequiredStandardFreeze required in frozenRequiredByPoint[point.RevisionId])
                {
                    string revisionId = NewRevisionId("cal-required");
                    InsertValidatedRow(transaction, commandId, required with
                    {
                        RevisionId = revisionId, EntityId = revisionId, SupersedesRevisionId = null,
                        CalibrationPlanPointRevisionId = pointRevisionId
                    });
                }
            }
        }
        Reading[] existingReadings = previous is null
            ? []
            : ReadRows<Reading>(transaction).Where(row => row.CalibrationRevisionId == previous.RevisionId).ToArray();
        // A null Readings list carries every previous reading forward. A supplied list, even an
        // empty one, replaces them all.
        IReadOnlyList<CalibrationReadingInput> readings = input.Readings ??
            existingReadings.Select(CalibrationReadingInput.FromReading).ToArray();
        // Readings without a saved id are new and excluded from the check. Two entries naming the
        // same saved reading are rejected.
        if (readings.Where(reading => reading.ReadingRevisionId is not null)
                .Select(reading => reading.ReadingRevisionId).Distinct().Count() !=
            readings.Count(reading => reading.ReadingRevisionId is not null))
        {
            throw new InvalidStoreCommandException("A saved reading cannot appear twice in one revision.");
        }
        foreach (CalibrationReadingInput edit in readings)
        {
            if (!pointMap.TryGetValue(edit.PointRevisionId, out string? pointRevisionId))
            {
                throw new InvalidStoreCommandException("A reading names a point outside this calibration's frozen plan.");
            }
            Reading? existing = existingReadings.SingleOrDefault(row => row.RevisionId == edit.ReadingRevisionId);
            // A saved id that is absent from the previous revision leaves existing null, which
            // never equals the point id, so that case is rejected too.
            if (edit.ReadingRevisionId is not null && existing?.CalibrationPlanPointRevisionId != edit.PointRevisionId)
            {
                throw new InvalidStoreCommandException("A reading does not belong to this calibration point.");
            }
            // Every reading is inserted again under a new id, even when unchanged.
            string readingRevisionId = NewRevisionId("cal-reading");
            InsertValidatedRow(transaction, commandId, new Reading
            {
                RevisionId = readingRevisionId, EntityId = readingRevisionId, ExternalKey = readingRevisionId,
                CalibrationRevisionId = candidate.RevisionId, CalibrationPlanPointRevisionId = pointRevisionId,
                Sequence = edit.Sequence, AsFoundValue = edit.AsFoundValue, AsLeftValue = edit.AsLeftValue,
                AttributeResult = edit.AttributeResult, OriginalPrecision = edit.OriginalPrecision, Unit = edit.Unit,
                EvaluatedResult = edit.EvaluatedResult, LimitedUseMinimum = edit.LimitedUseMinimum,
                LimitedUseMaximum = edit.LimitedUseMaximum, LimitedUseReason = edit.LimitedUseReason
            });
            // Repeats come from the input when given, or otherwise from the matched saved reading.
            IReadOnlyList<CalibrationRepeatInput> repeats = edit.Repeats ?? repeatsByReading[existing?.RevisionId ?? string.Empty]
                .Select(CalibrationRepeatInput.FromRow).ToArray();
            // Single requires exactly one frozen point with this id and throws otherwise.
            CalibrationPlanPointFreeze planPoint = points.Single(point => point.RevisionId == edit.PointRevisionId);
            // The reading's own attribute pair is owned by a null repeat number. When the input
            // has none, the saved pair of the matched reading is reused.
            AppendAttributeReadings(transaction, commandId, readingRevisionId, null, planPoint.Kind,
                edit.AttributeReadings ??
                    pairsByOwner.GetValueOrDefault((existing?.RevisionId ?? string.Empty, null))?.ToInput());
            if (preserveEvaluations)
            {
                foreach (ReadingLimitEvaluation row in evaluationsByReading![existing?.RevisionId ?? string.Empty])
                {
                    string copyId = NewRevisionId("cal-evaluation-copy");
                    InsertValidatedRow(transaction, commandId, row with
                    {
                        RevisionId = copyId, EntityId = copyId, ExternalKey = copyId, SupersedesRevisionId = null,
                        ReadingRevisionId = readingRevisionId
                    });
                }
            }
            else
            {
                // The resolved repeats are passed in, so carried-forward repeats count toward the
                // recomputed limits.
                AppendReadingLimits(transaction, commandId, readingRevisionId, planPoint,
                    edit with { Repeats = repeats });
            }
            foreach (CalibrationRepeatInput repeat in repeats)
            {
                string repeatRevisionId = NewRevisionId("cal-repeat");
                InsertValidatedRow(transaction, commandId, new ReadingRepeat
                {
                    RevisionId = repeatRevisionId, EntityId = repeatRevisionId, ExternalKey = repeatRevisionId,
                    ReadingRevisionId = readingRevisionId, RepeatNumber = repeat.RepeatNumber,
                    AsFoundValue = repeat.AsFoundValue, AsLeftValue = repeat.AsLeftValue,
                    AttributeResult = repeat.AttributeResult
                });
                // Each repeat's attribute pair is keyed by the new reading id plus the repeat
                // number, and falls back to the saved pair for the same number.
                AppendAttributeReadings(transaction, commandId, readingRevisionId, repeat.RepeatNumber,
                    planPoint.Kind,
                    repeat.AttributeReadings ??
                        pairsByOwner.GetValueOrDefault((existing?.RevisionId ?? string.Empty, repeat.RepeatNumber))?.ToInput());
            }
            IReadOnlyList<CalibrationStandardInput> readingStandards = edit.Standards ??
                standardsByReading[existing?.RevisionId ?? string.Empty].Select(CalibrationStandardInput.FromReading).ToArray();
            foreach (CalibrationStandardInput snapshot in readingStandards)
            {
                // Each standard, whether from input or carried forward, must name a gage that has
                // a current row. A missing due state is stored as an empty string.
                ValidateStandardLink(snapshot.StandardGageUuid, standardLinks);
                string snapshotRevisionId = NewRevisionId("cal-standard");
                InsertValidatedRow(transaction, commandId, new ReadingStandardSnapshot
                {
                    RevisionId = snapshotRevisionId, EntityId = snapshotRevisionId, ExternalKey = snapshotRevisionId,
                    ReadingRevisionId = readingRevisionId, StandardGageUuid = snapshot.StandardGageUuid!.Value,
                    HumanGageIdAtUse = snapshot.HumanGageIdAtUse,
                    TraceabilityIdentifierAtUse = snapshot.TraceabilityIdentifierAtUse,
                    CertificateNumberAtUse = snapshot.CertificateNumberAtUse,
                    DueStateAtUse = snapshot.DueStateAtUse ?? string.Empty, DueDateAtUse = snapshot.DueDateAtUse
                });
            }
        }
        // The indexer below throws if a link names a procedure revision that is not in this table.
        Dictionary<string, ProcedureRevision> sourceProcedures = ReadRows<ProcedureRevision>(transaction)
            .ToDictionary(procedure => procedure.RevisionId);
        // A first revision freezes the gage revision's links whose procedure is not retired,
        // together with the procedure's document details. A later revision reuses the previous
        // frozen procedures.
        IEnumerable<CalibrationProcedureFreeze> procedures = previous is null
            ? ReadCurrentRows<GageProcedureLink>(transaction)
                .Where(link => link.GageRevisionId == candidate.GageRevisionId && sourceProcedures[link.ProcedureRevisionId].RetiredDate is null)
                .Select(link =>
                {
                    ProcedureRevision procedure = sourceProcedures[link.ProcedureRevisionId];
                    return new CalibrationProcedureFreeze {
                        RevisionId = link.RevisionId, EntityId = link.RevisionId, ExternalKey = link.RevisionId, CalibrationRevisionId = candidate.RevisionId,
                        SourceProcedureRevisionId = procedure.RevisionId, ProcedureIdentity = procedure.ProcedureIdentity, RevisionCode = procedure.RevisionCode,
                        Title = procedure.Title, MediaType = procedure.MediaType, FrozenContentSha256 = procedure.FrozenContentSha256 };
                })
            : ReadRows<CalibrationProcedureFreeze>(transaction)
                .Where(procedure => procedure.CalibrationRevisionId == previous.RevisionId);
        // ToArray fixes the set of procedures before any insert runs.
        foreach (CalibrationProcedureFreeze procedure in procedures.ToArray())
        {
            string revisionId = NewRevisionId("cal-procedure");
            InsertValidatedRow(transaction, commandId, procedure with
            {
                RevisionId = revisionId, EntityId = revisionId, SupersedesRevisionId = null,
                CalibrationRevisionId = candidate.RevisionId
            });
        }
        // A null Environment carries the previous observations forward; a first revision has
        // none to carry.
        IEnumerable<CalibrationEnvironmentInput> observations = input.Environment ?? ReadRows<EnvironmentObservation>(transaction)
            .Where(row => row.CalibrationRevisionId == previous?.RevisionId)
            .Select(CalibrationEnvironmentInput.FromRow);
        foreach (CalibrationEnvironmentInput observation in observations)
        {
            string revisionId = NewRevisionId("cal-environment");
            InsertValidatedRow(transaction, commandId, new EnvironmentObservation
            {
                RevisionId = revisionId, EntityId = revisionId, ExternalKey = revisionId,
                CalibrationRevisionId = candidate.RevisionId,
                Kind = observation.Kind, Value = observation.Value, Unit = observation.Unit, Note = observation.Note
            });
        }
        // Dispositions are copied as new entities with no superseded revision.
        foreach (OotDisposition source in ReadRows<OotDisposition>(transaction).Where(row => row.CalibrationRevisionId == previous?.RevisionId))
        {
            string revisionId = NewRevisionId("cal-disposition");
            InsertValidatedRow(transaction, commandId, source with
            {
                RevisionId = revisionId, EntityId = revisionId, SupersedesRevisionId = null,
                CalibrationRevisionId = candidate.RevisionId
            });
        }
        // Unlike the copies above, service events keep their EntityId and supersede the old row,
        // so they become new revisions of the same event pointed at candidate.
        foreach (ServiceEvent existing in ReadCurrentRows<ServiceEvent>(transaction).Where(row => previous is not null && row.CalibrationRevisionId == previous.RevisionId))
        {
            InsertValidatedRow(transaction, commandId, existing with
            {
                RevisionId = NewRevisionId("cal-service"), SupersedesRevisionId = existing.RevisionId,
                CalibrationRevisionId = candidate.RevisionId
            });
        }
        // Custom field values aimed at the previous calibration record are re-revised the same
        // way, with the target moved to candidate.
        foreach (CustomFieldValue custom in ReadCurrentRows<CustomFieldValue>(transaction)
            .Where(row => row.TargetRevisionId == previous?.RevisionId))
        {
            InsertValidatedRow(transaction, commandId, custom with
            {
                RevisionId = NewRevisionId("cal-custom"), SupersedesRevisionId = custom.RevisionId,
                TargetRevisionId = candidate.RevisionId
            });
        }
    }
}
