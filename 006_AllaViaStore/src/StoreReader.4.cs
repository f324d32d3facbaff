/*
 * Builds read-only views over the calibration store, each public entry point opening its own
 * connection and a deferred transaction that is never committed. ReadCalibrationRecord loads most
 * tables whole through ReadRows and joins them in memory, while per-calibration child rows come
 * from RowsForCalibration with SQL conditions bound to the calibration's revision ID. The result
 * is an editable CalibrationRecordInput wrapped in a CalibrationRecordView, plus history, frozen
 * plan points and approvals. Certificate reads flow from ReadCertificateDisposition through
 * CertificateState, which decides whether the certificate's calibration is still current, into
 * WithCertificateDisposition, which adds the disposition events found by
 * FindCertificateDispositions and the replacement links.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Throws InvalidStoreCommandException when no calibration revision has the given ID. The
    /// transaction argument is used for the frozen instruction reads.
    /// </summary>
    static CalibrationRecordView ReadCalibrationRecord(SqliteConnection connection, SqliteTransaction transaction, string revisionId)
    {
        // Every calibration revision is kept in rows because later steps need the whole set, such
        // as checking whether anything supersedes this revision and collecting known-good points
        // from other calibrations.
        var rows = ReadRows<CalibrationRevision>(connection);
        var row = rows.SingleOrDefault(r => r.RevisionId == revisionId)
            ?? throw new InvalidStoreCommandException("The calibration does not exist.");
        // The gage revision the calibration was recorded against is found first. Collecting every
        // revision with the same gage UUID then lets calibrations recorded against earlier or
        // later edits of the gage be matched.
        var gages = ReadRows<GageRevision>(connection);
        var gage = gages.Single(g => g.RevisionId == row.GageRevisionId);
        var gageRevisionIds = gages.Where(g => g.GageUuid == gage.GageUuid).Select(g => g.RevisionId).ToHashSet();
        // The flagged read must yield exactly one row for the gage UUID, or Single throws. This
        // current revision, not the recorded one, becomes ExpectedGageRevisionId, so an edit is
        // checked against the gage as it stands now.
        var currentGage = ReadRows<GageRevision>(connection, true).Single(g => g.GageUuid == gage.GageUuid);
        var currentStatus = ReadRows<StatusEvent>(connection, true).SingleOrDefault(s => s.GageRevisionId == currentGage.RevisionId);
        var statusName = ReadRows<StatusDefinitionRevision>(connection)
            .SingleOrDefault(s => s.RevisionId == currentStatus?.StatusDefinitionRevisionId)?.Name;
        // Restricted-use details are read only when the current gage revision points at a
        // restricted-use approval; otherwise the view gets null.
        RestrictedUseView? restrictedUse = null;
        if (currentGage.RestrictedUseApprovalRevisionId is not null)
        {
            restrictedUse = ReadRestrictedUse(connection, currentGage, statusName);
        }
        var workflow = ReadRows<CalibrationWorkflowRevision>(connection)
            .SingleOrDefault(w => w.CalibrationRevisionId == revisionId);
        var recalibrationSchedule = ReadRows<ScheduleRevision>(connection, true)
            .SingleOrDefault(s => s.GageRevisionId == currentGage.RevisionId);
        // Details are keyed by calibration revision so the same dictionary serves this record and
        // the saved-versions list. ToDictionary throws if two details share a calibration
        // revision.
        var details = ReadRows<CalibrationDetailRevision>(connection).ToDictionary(d => d.CalibrationRevisionId);
        var detail = details.GetValueOrDefault(revisionId);
        // These lookups are indexed directly when building the selections, so a technician,
        // provider or department ID with no matching revision throws KeyNotFoundException instead
        // of yielding a null name.
        var persons = ReadRows<PersonRevision>(connection).ToDictionary(p => p.RevisionId);
        var organizations = ReadRows<OrganizationRevision>(connection).ToDictionary(p => p.RevisionId);
        var terms = ReadRows<PickListItemRevision>(connection).ToDictionary(p => p.RevisionId);
        // Each child query is a WHERE condition that refers to this calibration as $revision, so
        // child tables reached only through readings use a subquery on reading.
        T[] Child<T>(string condition) where T : RegisterRow => ReadCalibrationRows<T>(connection, transaction, condition, revisionId).ToArray();
        // Readings are ordered by Sequence so repeats, attributes and standards line up with the
        // order the readings were entered.
        var readings = Child<Reading>("calibration_revision_id=$revision")
            .OrderBy(r => r.Sequence).ToArray();
        var repeats = Child<ReadingRepeat>(
            "reading_revision_id IN (SELECT revision_id FROM reading WHERE calibration_revision_id=$revision)");
        // Attribute rows are keyed by reading and repeat number: a null repeat number holds the
        // reading-level attribute, and repeat numbers 0 and 1 fill the two further attribute slots
        // passed to CalibrationReadingInput. A duplicate pair throws.
        var attributes = Child<ReadingAttributePair>(
                "reading_revision_id IN (SELECT revision_id FROM reading WHERE calibration_revision_id=$revision)")
            .ToDictionary(r => (r.ReadingRevisionId, r.RepeatNumber));
        var standards = Child<ReadingStandardSnapshot>(
            "reading_revision_id IN (SELECT revision_id FROM reading WHERE calibration_revision_id=$revision)");
        // Rebuilds the record as an input that can be saved again: ExpectedRevisionId is this
        // revision and Adjusted defaults to false when no detail row exists. Enum.Parse throws if
        // a stored RepeatCountMode is not a CalibrationRepeatCountMode name. Per-reading standards
        // are copied into new snapshots with a null first argument. Standards follow DisplayOrder
        // and repeat values follow RepeatNumber.
        var input = new CalibrationRecordInput
        {
            GageUuid = gage.GageUuid,
            EntityId = row.EntityId,
            ExpectedRevisionId = row.RevisionId,
            ExpectedGageRevisionId = currentGage.RevisionId,
            PerformedOn = row.PerformedOn,
            PerformedLocalTime = detail?.PerformedLocalTime,
            Performer = row.TechnicianPersonRevisionId is null ? null :
                new GageTermSelection
                {
                    RevisionId = row.TechnicianPersonRevisionId,
                    DisplayName = persons[row.TechnicianPersonRevisionId].DisplayName,
                    TargetType = "person"
                },
            Provider = row.ProviderOrganizationRevisionId is null ? null :
                new GageTermSelection
                {
                    RevisionId = row.ProviderOrganizationRevisionId,
                    DisplayName = organizations[row.ProviderOrganizationRevisionId].DisplayName,
                    TargetType = "organization"
                },
            Department = row.DepartmentPickListItemRevisionId is null ? null :
                new GageTermSelection
                {
                    RevisionId = row.DepartmentPickListItemRevisionId,
                    DisplayName = terms[row.DepartmentPickListItemRevisionId].DisplayName,
                    TargetType = "pick_list_item"
                },
            WorkType = row.WorkType,
            AsFoundCondition = row.AsFoundCondition,
            Outcome = row.Outcome,
            Findings = row.Findings,
            ActionRequired = row.ActionRequired,
            CertificateNumber = row.CertificateNumber,
            CertificateIssuer = row.CertificateIssuer,
            EstimatedHours = detail?.EstimatedHours,
            EstimatedCost = detail?.EstimatedCost,
            ActualHours = row.ActualHours,
            ActualCost = row.ActualCost,
            AccountReference = row.AccountReference,
            JobReference = row.JobReference,
            PurchaseOrder = row.PurchaseOrder,
            CustomerReference = row.CustomerReference,
            UncertaintyValue = row.UncertaintyValue,
            UncertaintyUnit = row.UncertaintyUnit,
            UncertaintyKind = row.UncertaintyKind,
            Adjusted = detail?.Adjusted ?? false,
            Standards = Child<CalibrationStandardSnapshot>("calibration_revision_id=$revision")
                .OrderBy(s => s.DisplayOrder).Select(s => s.ToInput()).ToArray(),
            AffectedWorkReview = ReadRows<AffectedWorkReviewRevision>(connection)
                .SingleOrDefault(d => d.CalibrationRevisionId == revisionId)?.ToInput(),
            Environment = Child<EnvironmentObservation>("calibration_revision_id=$revision")
                .Select(CalibrationEnvironmentInput.FromRow).ToArray(),
            Readings = readings.Select(r => CalibrationReadingInput.FromReading(r) with
            {
                AttributeReadings = attributes.GetValueOrDefault((r.RevisionId, (int?)null))?.ToInput(),
                Repeats = repeats.Where(p => p.ReadingRevisionId == r.RevisionId).OrderBy(p => p.RepeatNumber)
                    .Select(p => CalibrationRepeatInput.FromRow(p) with
                    { AttributeReadings = attributes.GetValueOrDefault((r.RevisionId, p.RepeatNumber))?.ToInput() }).ToArray(),
                Standards = standards.Where(s => s.ReadingRevisionId == r.RevisionId).Select(CalibrationStandardInput.FromReading).ToArray()
            }).ToArray()
        };
        // Required standards belong to the plan points frozen for this calibration and are matched
        // to each point by plan point revision ID below.
        var required = Child<CalibrationPlanRequiredStandardFreeze>(
            "calibration_plan_point_revision_id IN (SELECT revision_id FROM calibration_plan_point_freeze WHERE calibration_revision_id=$revision)");
        // Frozen points are ordered by DisplayOrder, and each point's required standards by
        // SourceOrder, so the view shows the procedure as it was when the calibration was planned.
        var points = Child<CalibrationPlanPointFreeze>("calibration_revision_id=$revision")
            .OrderBy(p => p.DisplayOrder).Select(p => new CalibrationPointView(p,
                required.Where(r => r.CalibrationPlanPointRevisionId == p.RevisionId).ToArray())).ToArray();
         // Every procedure revision is indexed so each frozen procedure can be compared with its
         // source row.
         var instructionSources = ReadRows<ProcedureRevision>(connection)
             .ToDictionary(p => p.RevisionId);
        // The last flag is true only when the source procedure revision still exists and its
        // identifier, authority group, revision identifier and approval date all equal the frozen
        // copy. For example, a source approved on a different date gives false.
        var instructions = ReadRows<CalibrationProcedureFreeze>(connection)
            .Where(p => p.CalibrationRevisionId == revisionId).Select(p =>
        {
            var source = instructionSources.GetValueOrDefault(p.SourceProcedureRevisionId ?? "");
            var (text, length) = ReadFrozenInstruction(connection, transaction, p);
            return new CalibrationInstructionView(p.ProcedureIdentity, p.RevisionCode,
                p.Title, p.MediaType, text, p.RevisionId, length,
                source is null ? null : ReadProcedureSourceNote(connection, source));
        }).ToArray();
        // Only calibrations recorded against the same gage revision count as versions of this
        // record. These feed attribution and the saved-versions list.
        var revisions = rows.Where(r => r.GageRevisionId == gage.RevisionId).ToArray();
        // Holds every revision ID that some later revision replaces, so superseded entries can be
        // left out of the known-good list.
        var superseded = revisions.Where(r => r.SupersedesRevisionId is not null)
                                  .Select(r => r.SupersedesRevisionId!).ToHashSet();
        var attribution = ReadCalibrationAttribution(connection, revisions.Select(r => r.RevisionId));
        var actorName = attribution.GetValueOrDefault(revisionId)?.ActorDisplayName;
        var dateCorrections = ReadRows<CalibrationDateCorrection>(connection)
            .Where(r => r.CalibrationRevisionId == revisionId).ToArray();
        // Result-correction approval requests that affect this calibration. Only those whose
        // target is also this calibration are passed to the view.
        var resultCorrections = ReadRows<ManagerApprovalRequest>(connection)
            .Where(r => r.CalibrationRevisionId == revisionId && r.Kind == "result-correction").ToArray();
        // Each request is shown with its decision, and matches the current evidence while it still
        // names the current gage revision and the calibration's files version.
        var decisions = ReadRows<ManagerApprovalDecision>(connection).ToDictionary(d => d.RequestRevisionId);
        var filesVersion = ReadRecordFiles(connection, "calibration", revisionId, false, true).Version;
        ApprovalHistoryView ApprovalView(ManagerApprovalRequest a) => new(a, decisions.GetValueOrDefault(a.RevisionId),
            a.GageRevisionId == currentGage.RevisionId && a.FilesVersion == filesVersion);
        // Frozen gage ID and description fall back to the gage's own values when not frozen. The
        // calibration counts as latest when no revision supersedes it. The next flag holds only
        // for a Draft whose work type is Calibration or Verification Check. A prior status ID that
        // matches no definition makes Single throw. The first known-good list uses current
        // calibrations on any revision of this gage with a different work type, newest first.
        // Saved versions put unsuperseding rows first, then newest recorded, then ordinal ID, and
        // mark the loaded one. The release evidence list takes this gage's current completed passing
        // records performed on or after this one, as the verification release accepts. Exactly one
        // shop row must exist for the temperature unit.
        return new CalibrationRecordView(
            input, row.RevisionId, row.State, row.FrozenHumanGageId ?? gage.HumanGageId,
            row.FrozenDescription ?? gage.Description, actorName, row.RecordedAtUtc,
            detail?.ShopTimeZoneId,
            row.DueDateAtCompletion,
            points, standards, instructions,
            !rows.Any(r => r.SupersedesRevisionId == row.RevisionId),
            row.State == CalibrationState.Draft && row.WorkType is "Calibration" or "Verification Check",
            workflow?.PriorStatusDefinitionRevisionId is null ? null :
                ReadRows<StatusDefinitionRevision>(connection)
                    .Single(s => s.RevisionId == workflow.PriorStatusDefinitionRevisionId).Name,
            recalibrationSchedule?.IntervalValue,
            recalibrationSchedule?.IntervalUnit,
            Current(rows).Where(r => gageRevisionIds.Contains(r.GageRevisionId))
                .Where(r => r.RevisionId != row.RevisionId && !superseded.Contains(r.RevisionId)
                    && string.CompareOrdinal(r.WorkType, row.WorkType) != 0)
                .OrderByDescending(r => r.PerformedOn)
                .ThenByDescending(r => r.RecordedAtUtc)
                .Select(r => new KnownGoodPointView(r.RevisionId, r.PerformedOn, r.WorkType, r.CertificateNumber))
                .ToArray(),
            ReadRows<OotDisposition>(connection).Where(d => d.CalibrationRevisionId == revisionId).ToArray(),
            revisions.OrderBy(r => r.SupersedesRevisionId is not null)
                .ThenByDescending(r => r.RecordedAtUtc).ThenBy(r => r.RevisionId, StringComparer.Ordinal)
                .Select(r => new CalibrationSavedVersion(r.RevisionId, r.SupersedesRevisionId, r.State, r.PerformedOn,
                    r.RecordedAtUtc, attribution.GetValueOrDefault(r.RevisionId)?.ActorDisplayName ?? "",
                    details.GetValueOrDefault(r.RevisionId)?.RevisionReason ?? "",
                    r.RevisionId == revisionId))
                .ToArray(),
            Child<ReadingLimitEvaluation>(
                "reading_revision_id IN (SELECT revision_id FROM reading WHERE calibration_revision_id=$revision)"),
            dateCorrections,
            ReadRows<VerificationCheckRelease>(connection).Where(r => r.CalibrationRevisionId == revisionId).ToArray(),
            Current(rows).Where(r => gageRevisionIds.Contains(r.GageRevisionId) && r.State == CalibrationState.Completed
                    && r.Outcome == "Pass" && r.PerformedOn >= row.PerformedOn)
                .OrderByDescending(r => r.PerformedOn)
                .Select(r => new KnownGoodPointView(r.RevisionId, r.PerformedOn, r.WorkType, r.CertificateNumber))
                .ToArray(),
            ReadRows<ManagerApprovalRequest>(connection)
                .Where(a => a.CalibrationRevisionId == revisionId)
                .Select(ApprovalView).ToArray(),
            resultCorrections
                .Where(a => a.CalibrationRevisionId == revisionId)
                .Select(ApprovalView).ToArray(),
            ReadImportedCompletionEvidence(row.DueInputsSnapshot),
            restrictedUse,
            statusName,
            ReadImportedCalibrationInstructionReferences(connection, transaction, revisions.Where(r => r.EntityId == row.EntityId)));
    }

    /// <summary>
    /// A frozen instruction's content length, and its text when it is stored as plain text. Both
    /// are null when the content row is missing.
    /// </summary>
    static (string? Text, long? Length) ReadFrozenInstruction(SqliteConnection connection, SqliteTransaction transaction,
        CalibrationProcedureFreeze procedure)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT length(bytes), CASE WHEN $text=1 THEN bytes END FROM attachment_content WHERE content_sha256=$hash;";
        command.Parameters.AddWithValue("$hash", procedure.FrozenContentSha256);
        command.Parameters.AddWithValue("$text", procedure.MediaType == "text/plain" ? 1 : 0);
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return (null, null);
        return (reader.IsDBNull(1) ? null : System.Text.Encoding.UTF8.GetString((byte[])reader.GetValue(1)),
            reader.IsDBNull(0) ? null : reader.GetInt64(0));
    }

    /// <summary>
    /// Only the gage UUID, the current gage revision, the date and the gage's estimated hours and
    /// cost are set, and every other member keeps its default. A UUID with no current gage revision
    /// throws InvalidStoreCommandException.
    /// </summary>
    public static CalibrationRecordInput NewCalibrationRecord(string path, Guid gageUuid, DateOnly performedOn)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(true);
        var gage = ReadRows<GageRevision>(connection, true)
            .SingleOrDefault(row => row.GageUuid == gageUuid)
            ?? throw new InvalidStoreCommandException("Select a saved gage for this calibration.");
        return new CalibrationRecordInput
        {
            GageUuid = gageUuid,
            ExpectedGageRevisionId = gage.RevisionId,
            PerformedOn = performedOn,
            EstimatedHours = gage.EstimatedCalibrationHours,
            EstimatedCost = gage.EstimatedCalibrationCost
        };
    }

    /// <summary>
    /// Columns are selected in the order of the stored properties, so reader column i always fills
    /// properties[i]. Rows match the certificate ID or a revision ID equal to requestId. When
    /// requestId is null, revision_id=NULL is never true in SQL, so only the certificate match
    /// applies. Ordering by time and then revision ID keeps events in a stable sequence.
    /// </summary>
    internal static IReadOnlyList<CertificateDisposition> FindCertificateDispositions(
        SqliteConnection connection, SqliteTransaction? tx, string certificateId, string? requestId = null)
    {
        var properties = StoreSchema.StoredProperties(typeof(CertificateDisposition));
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT " + string.Join(",", properties.Select(StoreSchema.ColumnName))
            + " FROM certificate_disposition WHERE certificate_id=$certificate OR revision_id=$request ORDER BY recorded_at_utc, revision_id;";
        command.Parameters.AddWithValue("$certificate", (object?)certificateId ?? DBNull.Value);
        command.Parameters.AddWithValue("$request", (object?)requestId ?? DBNull.Value);
        using var reader = command.ExecuteReader();
        var rows = new List<CertificateDisposition>();
        while (reader.Read())
        {
            var row = new CertificateDisposition();
            // Each raw column value passes through StoreValues.FromDatabase with its property, so
            // type conversion is kept in one place.
            for (var i = 0; i < properties.Count; i++) properties[i].SetValue(row, StoreValues.FromDatabase(properties[i], reader.GetValue(i)));
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// A SELECT with no FROM always returns one row, so the single Read is sure to land on a row.
    /// The two scalar subqueries yield the number of the certificate that replaces this one and the
    /// number of the certificate this one replaces, each null when there is none.
    /// </summary>
    internal static CertificateHistoryItem WithCertificateDisposition(
        SqliteConnection connection, SqliteTransaction? tx, CertificateHistoryItem item)
    {
        var events = FindCertificateDispositions(connection, tx, item.RevisionId);
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = """
            SELECT (SELECT certificate_number FROM issued_calibration_certificate WHERE replaces_certificate_id=$id),
                   (SELECT old.certificate_number FROM issued_calibration_certificate current
                    JOIN issued_calibration_certificate old ON old.revision_id=current.replaces_certificate_id WHERE current.revision_id=$id);
            """;
        command.Parameters.AddWithValue("$id", item.RevisionId);
        using var reader = command.ExecuteReader();
        reader.Read();
        var replacedBy = reader.IsDBNull(0) ? null : reader.GetString(0);
        // Replacement outranks withdrawal: a certificate that was both withdrawn and replaced
        // reads as Replaced. The version string joins the revision ID, the current flag and the
        // event IDs, such as c1|True|e1|e2, so it changes when an event is added or the
        // calibration is superseded.
        return item with
        {
            Disposition = replacedBy is not null ? "Replaced"
                : events.Any(e => e.Kind == "withdraw") ? "Withdrawn" : "Issued",
            DispositionVersion = CertificateHash(item.RevisionId + "|" + item.IsCurrentCalibrationRevision + "|" +
                string.Join("|", events.Select(e => e.RevisionId))),
            ReplacedByNumber = replacedBy,
            ReplacesNumber = reader.IsDBNull(1) ? null : reader.GetString(1),
            Events = events.Select(e => new CertificateDispositionEvent(
                e.Kind, e.Reason, e.RequestedBy, e.ManagerName, e.RecordedAtUtc)).ToArray()
        };
    }

    /// <summary>
    /// Throws InvalidStoreCommandException when no issued certificate has the ID. SingleOrDefault
    /// also throws if more than one is found.
    /// </summary>
    public static CertificateHistoryItem ReadCertificateDisposition(string path, string certificateId)
    {
        using var connection = Open(path); using var tx = connection.BeginTransaction(true);
        var certificate = FindIssuedCertificates(connection, tx, certificateId, null).SingleOrDefault()
            ?? throw new InvalidStoreCommandException("The issued certificate does not exist in this database.");
        return CertificateState(connection, tx, certificate);
    }

    /// <summary>
    /// NOT EXISTS yields 1 or 0, so the certificate's calibration counts as current only when no
    /// calibration revision supersedes it. Convert.ToInt64 reads the scalar as SQLite's integer
    /// type.
    /// </summary>
    internal static CertificateHistoryItem CertificateState(
        SqliteConnection connection, SqliteTransaction? tx, IssuedCalibrationCertificate row)
    {
        using var command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT NOT EXISTS(SELECT 1 FROM calibration_revision WHERE supersedes_revision_id=$revision);";
        command.Parameters.AddWithValue("$revision", row.CalibrationRevisionId);
        return WithCertificateDisposition(connection, tx, new CertificateHistoryItem(
            row.RevisionId, row.CalibrationRevisionId, row.CertificateNumber, row.Filename,
            row.PdfSha256, row.IssuedBy, row.IssuedAtUtc,
            Convert.ToInt64(command.ExecuteScalar()) == 1));
    }

    /// <summary>
    /// Returns only the review element of the context tuple. The transaction is disposed without
    /// Commit, so anything done under it is rolled back and the preview leaves the database
    /// unchanged.
    /// </summary>
    public static CertificateDispositionReview PreviewCertificateDisposition(
        string path, CertificateDispositionProposal proposal, string? verifiedLicenseCompany = null)
    {
        using var connection = Open(path); using var tx = connection.BeginTransaction(true);
        return CertificateDispositionContext(connection, tx, proposal, verifiedLicenseCompany).Item1;
    }
}
