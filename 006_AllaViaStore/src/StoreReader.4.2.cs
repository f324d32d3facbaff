using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Reads the source of truth without mutating or repairing it.</summary>
public static partial class StoreReader
{
    /// <summary>
    /// Builds the full view of one calibration revision by reading whole tables and filtering in
    /// memory.
    /// </summary>
    private static CalibrationRecordView ReadCalibrationRecord(SqliteConnection connection, SqliteTransaction transaction, string revisionId)
    {
        var rows = ReadRows<CalibrationRevision>(connection);
        // Throws for an unknown revision, and also throws if the id appears more than once.
        var row = rows.SingleOrDefault(r => r.RevisionId == revisionId) ?? throw new InvalidStoreCommandException("The calibration does not exist.");
        var allGages = ReadRows<GageRevision>(connection);
        // This is the gage revision the calibration was recorded against, used for the frozen id
        // and description fallbacks.
        var gage = allGages.Single(g => g.RevisionId == row.GageRevisionId);
        // This collects every revision id of the same gage, so calibrations recorded against
        // earlier gage revisions still count in the histories below.
        var gageRevisionIds = allGages.Where(g => g.GageUuid == row.GageUuid).Select(g => g.RevisionId).ToHashSet();
        var currentGage = ReadRows<GageRevision>(connection, true).Single(g => g.GageUuid == row.GageUuid);
        var currentStatus = ReadRows<StatusEvent>(connection, true).SingleOrDefault(s => s.GageUuid == row.GageUuid);
        var currentStatusName = ReadRows<StatusDefinitionRevision>(connection).SingleOrDefault(d => d.DefinitionId == currentStatus?.StatusDefinitionId)?.Name;
        RestrictedUseView? restricted = null;
        // The restricted-use view is read only when the current gage revision carries an approval.
        if (currentGage.RestrictedUseApprovalRevisionId != null) restricted = ReadRestrictedUse(connection, currentGage, currentStatusName);
        var workflow = ReadRows<CalibrationWorkflowRevision>(connection).SingleOrDefault(w => w.CalibrationRevisionId == revisionId);
        // Only the schedule created by this calibration is taken, not whichever schedule the gage
        // has now.
        var schedule = ReadRows<ScheduleRevision>(connection, true).SingleOrDefault(s => s.GageUuid == row.GageUuid && s.CreatedByCalibrationRevisionId == revisionId);
        var details = ReadRows<CalibrationDetailRevision>(connection).ToDictionary(d => d.CalibrationRevisionId);
        var detail = details.GetValueOrDefault(revisionId);
        var technicians = ReadRows<PersonRevision>(connection).ToDictionary(p => p.RevisionId);
        var providers = ReadRows<OrganizationRevision>(connection).ToDictionary(p => p.RevisionId);
        var departments = ReadRows<PickListItemRevision>(connection).ToDictionary(p => p.RevisionId);
        var readings = ReadChildren<Reading>(connection, "calibration_revision_id=$revision").OrderBy(r => r.Sequence).ToArray();
        var repeats = ReadChildren<ReadingRepeat>(connection, "reading_revision_id IN (SELECT revision_id FROM reading WHERE calibration_revision_id=$revision)");
        var attributes = ReadChildren<ReadingAttributePair>(connection, "reading_revision_id IN (SELECT revision_id FROM reading WHERE calibration_revision_id=$revision)").ToDictionary(r => (r.ReadingRevisionId, r.RepeatNumber));
        var standards = ReadChildren<ReadingStandardSnapshot>(connection, "reading_revision_id IN (SELECT revision_id FROM reading WHERE calibration_revision_id=$revision)").ToArray();
        // ExpectedGageRevisionId is the gage revision read now, not the one the calibration was
        // recorded against. A reading without a repeat group takes its own Value and must have
        // one; a grouped reading takes its repeats in RepeatNumber order. Group member attributes
        // follow RepeatGroupMemberIndex and are empty for an ungrouped reading. A referenced
        // person, organization or pick list item missing from its dictionary throws.
        var values = new CalibrationRecordInput { GageUuid = gage.GageUuid, EntityId = row.EntityId, ExpectedRevisionId = row.RevisionId, ExpectedGageRevisionId = currentGage.RevisionId, PerformedOn = row.PerformedOn, PerformedLocalTime = detail?.PerformedLocalTime, Performer = row.TechnicianPersonRevisionId == null ? null : new GageTermSelection { RevisionId = row.TechnicianPersonRevisionId, DisplayName = technicians[row.TechnicianPersonRevisionId].DisplayName, TargetType = "person" }, Provider = row.ProviderOrganizationRevisionId == null ? null : new GageTermSelection { RevisionId = row.ProviderOrganizationRevisionId, DisplayName = providers[row.ProviderOrganizationRevisionId].DisplayName, TargetType = "organization" }, Department = row.DepartmentPickListItemRevisionId == null ? null : new GageTermSelection { RevisionId = row.DepartmentPickListItemRevisionId, DisplayName = departments[row.DepartmentPickListItemRevisionId].DisplayName, TargetType = "pick_list_item" }, WorkType = row.WorkType, AsFoundCondition = row.AsFoundCondition, Outcome = row.Outcome, Findings = row.Findings, ActionRequired = row.ActionRequired, CertificateNumber = row.CertificateNumber, CertificateIssuer = row.CertificateIssuer, EstimatedHours = detail?.EstimatedHours, EstimatedCost = detail?.EstimatedCost, ActualHours = row.ActualHours, ActualCost = row.ActualCost, AccountReference = row.AccountReference, JobReference = row.JobReference, PurchaseOrder = row.PurchaseOrder, CustomerReference = row.CustomerReference, UncertaintyValue = row.UncertaintyValue, UncertaintyUnit = row.UncertaintyUnit, UncertaintyKind = row.UncertaintyKind, Adjusted = detail?.Adjusted ?? false, Standards = ReadChildren<CalibrationStandardSnapshot>(connection, "calibration_revision_id=$revision").OrderBy(s => s.DisplayOrder).Select(s => s.ToInput()).ToArray(), AffectedWorkReview = ReadRows<AffectedWorkReviewRevision>(connection).SingleOrDefault(r => r.CalibrationRevisionId == revisionId)?.ToInput(), Environment = ReadChildren<EnvironmentObservation>(connection, "calibration_revision_id=$revision").Select(e => new CalibrationEnvironmentInput(e.Kind, e.Value, e.Unit, e.Note)).ToArray(), Readings = readings.Select(r => new CalibrationReadingInput(r.LabelSnapshot, r.ControlMin, r.ControlMax, r.Sigma, r.ReferenceNominalReading, r.RepeatGroup, r.RepeatGroup == null ? [r.Value!.Value] : repeats.Where(x => x.ReadingRevisionId == r.RevisionId).OrderBy(x => x.RepeatNumber).Select(x => x.Value).ToArray(), r.RepeatGroup == null ? null : repeats.Where(x => x.ReadingRevisionId == r.RevisionId).OrderBy(x => x.RepeatNumber).Select(x => (double?)x.Display).ToArray(), attributes.GetValueOrDefault((r.RevisionId, (int?)null)) with { RepeatNumber = null }, readings.Where(x => x.RepeatGroup != null && x.RepeatGroup == r.RepeatGroup).OrderBy(x => x.RepeatGroupMemberIndex).Select(x => attributes[(x.RevisionId, (int?)null)] with { RepeatNumber = null }).ToArray(), standards.Where(x => x.ReadingRevisionId == r.RevisionId).Select(x => new CalibrationStandardSnapshotInput(x.SnapshotRole, x.DisplayOrder, x.HumanGageId, x.Manufacturer, x.Model, x.SerialNumber, x.Description, x.IsRestrictedUseSnapshot, x.SnapshotCertificateId, x.SnapshotCertificateNumber)).ToArray())).ToArray() };
        var required = ReadChildren<CalibrationPlanRequiredStandardFreeze>(connection, "calibration_plan_point_revision_id IN (SELECT revision_id FROM calibration_plan_point_freeze WHERE calibration_revision_id=$revision)");
        var pointRows = ReadChildren<CalibrationPlanPointFreeze>(connection, "calibration_revision_id=$revision").OrderBy(p => p.DisplayOrder).ToArray();
        var points = pointRows.Select(p => new CalibrationPointView(p.DisplayOrder, p.Label, p.Kind, p.Nominal, p.Min, p.Max, p.OutOfTolerancePolicy, p.Timestamp, required.Where(r => r.CalibrationPlanPointRevisionId == p.RevisionId).OrderBy(r => r.RequiredOrder).Select(r => new RequiredStandardView(r.RequiredOrder, r.RequiredRole, r.RequiredGageUuid, r.RequiredGageRevisionId, r.RequiredHumanGageId, r.RequiredManufacturer, r.RequiredModel, r.RequiredSerialNumber, r.RequiredDescription, r.IsRestrictedUse)).ToArray())).ToArray();
        var allSources = ReadRows<ProcedureRevision>(connection).ToDictionary(p => p.RevisionId);
        // Instructions keep the order the freeze rows are read in. A frozen procedure revision
        // that is missing throws.
        var dueInstructions = ReadRows<CalibrationProcedureFreeze>(connection).Where(i => i.CalibrationRevisionId == revisionId).Select(i => { var s = allSources[i.ProcedureRevisionId]; return new CalibrationInstructionView(i.DisplayOrder, s.Title, s.Description, s.DocumentIdentifier, s.DocumentRevision, s.DocumentHash, s.DocumentOriginalFilename, s.DocumentStoredFilename); }).ToArray();
        // All revisions sharing the entity id are the saved versions of this one calibration.
        var timeline = rows.Where(r => r.EntityId == row.EntityId).ToArray();
        var superseded = timeline.Select(r => r.SupersedesRevisionId).ToHashSet();
        var clipboard = ReadCalibrationAttribution(connection, timeline.Select(r => r.RevisionId));
        var supersession = clipboard.GetValueOrDefault(revisionId);
        var dateCorrections = ReadRows<CalibrationDateCorrection>(connection).Where(r => r.CalibrationRevisionId == revisionId).ToArray();
        var resultCorrections = ReadRows<ManagerApprovalRequest>(connection).Where(r => r.SourceRevisionId == revisionId).ToArray();
        var statusId = workflow?.PriorStatusDefinitionRevisionId;
        // The current flag is true when no revision supersedes this one. The later-calibration
        // list holds current rows of any revision of this gage that come strictly after this
        // record; a same-day tie goes to the ordinally greater revision id, so with revisions "a"
        // and "b" on one date, "b" counts as later than "a" but not the reverse. The
        // calibration-only list uses <=, so it includes this record itself when it is current. In
        // saved versions, OrderBy on a bool puts the other versions first and this revision last,
        // and only this revision carries Manufacturer.
        return new CalibrationRecordView(values, revisionId, row.State, row.FrozenHumanGageId ?? gage.HumanGageId, row.FrozenDescription ?? gage.Description, supersession?.ActorDisplayName, row.RecordedAtUtc, detail?.ShopTimeZoneId, row.DueDateAtCompletion, points, standards, dueInstructions, !rows.Any(r => r.SupersedesRevisionId == revisionId), row.State == CalibrationState.Draft && row.WorkType is "Calibration" or "Verification Check", statusId == null ? null : ReadRows<StatusDefinitionRevision>(connection).Single(d => d.RevisionId == statusId).Name, schedule?.IntervalValue, schedule?.IntervalUnit, [.. Current(rows).Where(r => gageRevisionIds.Contains(r.GageRevisionId)).Where(r => row.PerformedOn < r.PerformedOn || (row.PerformedOn == r.PerformedOn && string.CompareOrdinal(row.RevisionId, r.RevisionId) < 0)).OrderByDescending(r => r.PerformedOn).ThenByDescending(r => r.RecordedAtUtc).Select(r => new KnownGoodPointView(r.RevisionId, r.PerformedOn, r.WorkType, r.CertificateNumber))], [.. ReadRows<OotDisposition>(connection).Where(r => r.CalibrationRevisionId == revisionId)], [.. timeline.OrderBy(r => r.RevisionId == revisionId).ThenByDescending(r => r.RecordedAtUtc).ThenBy(r => r.RevisionId, StringComparer.Ordinal).Select(r => new CalibrationSavedVersion(r.RevisionId, revisionId, r.RecordedAtUtc, r.SupersedesRevisionId, r.PerformedOn, r.WorkType, r.CertificateNumber, clipboard.GetValueOrDefault(r.RevisionId)?.ActorDisplayName, r.RevisionId == revisionId, r.RevisionId == revisionId ? r.Manufacturer : null))], [.. ReadChildren<ReadingLimitEvaluation>(connection, "reading_revision_id IN (SELECT revision_id FROM reading WHERE calibration_revision_id=$revision)")], dateCorrections, [.. ReadRows<VerificationCheckRelease>(connection).Where(r => r.SourceRevisionId == revisionId)], [.. Current(rows).Where(c => gageRevisionIds.Contains(c.GageRevisionId) && c.WorkType == "Calibration" && row.PerformedOn <= c.PerformedOn).OrderByDescending(c => c.PerformedOn).Select(c => new KnownGoodPointView(c.RevisionId, c.PerformedOn, c.WorkType, c.CertificateNumber))], ReadRows<ManagerApprovalRequest>(connection).Where(r => r.Kind == "assignment" && (r.SourceRevisionId == revisionId || timeline.Any(c => c.RevisionId == r.SourceRevisionId))).Select(r => new ApprovalHistoryView(r.RevisionId, r.Kind, r.Status, r.CreatedAtUtc, r.ReviewedAtUtc, r.RejectionReason)).ToArray(), resultCorrections.Where(r => r.Kind != "assignment").Select(r => new ApprovalHistoryView(r.RevisionId, r.Kind, r.Status, r.CreatedAtUtc, r.ReviewedAtUtc, r.RejectionReason)).ToArray(), ReadImportedCompletionEvidence(row.DueInputsSnapshot), restricted, currentStatusName, ReadImportedCalibrationInstructionReferences(connection, transaction, timeline));
    }

    /// <summary>Captures selected values before the operator opens the save form.</summary>
    public static CalibrationRecordInput NewCalibrationRecord(string path, Guid gageUuid, DateOnly performedOn)
    {
        using var connection = Open(path);
        // A deferred transaction keeps both reads on one snapshot. It is never committed.
        using var tx = connection.BeginTransaction(deferred: true);
        var gage = ReadRows<GageRevision>(connection, true).SingleOrDefault(row => row.GageUuid == gageUuid)
            ?? throw new InvalidStoreCommandException("Select a saved gage for this calibration.");
        // This check runs before any input values are returned.
        DemandCalibrationStartAllowed(connection, gage);
        // EntityId and ExpectedRevisionId stay unset, which leaves a record with no prior
        // revision.
        return new CalibrationRecordInput { GageUuid = gageUuid, ExpectedGageRevisionId = gage.RevisionId, PerformedOn = performedOn, EstimatedHours = gage.EstimatedCalibrationHours, EstimatedCost = gage.EstimatedCalibrationCost };
    }

    internal static IReadOnlyList<CertificateDisposition> FindCertificateDispositions(
        SqliteConnection connection, SqliteTransaction? tx, string? certificateId, string? requestId = null)
    {
        var props = StoreSchema.StoredProperties(typeof(CertificateDisposition));
        using var cmd = connection.CreateCommand(); cmd.Transaction = tx;
        // The two halves of the OR are independent. A null argument binds SQL NULL, and "= NULL"
        // never matches, so passing null switches that half off. Ordering by revision_id after
        // recorded_at_utc keeps equal timestamps in a stable order.
        cmd.CommandText = "SELECT " + string.Join(",", props.Select(StoreSchema.ColumnName)) +
            " FROM certificate_disposition WHERE certificate_id=$certificate OR revision_id=$request ORDER BY recorded_at_utc, revision_id;";
        cmd.Parameters.AddWithValue("$certificate", certificateId is null ? DBNull.Value : certificateId);
        cmd.Parameters.AddWithValue("$request", requestId is null ? DBNull.Value : requestId);
        using var reader = cmd.ExecuteReader();
        var rows = new List<CertificateDisposition>();
        // Values are read by position, which matches the order of props in the SELECT list.
        while (reader.Read()) { var row = new CertificateDisposition(); for (var i = 0; i < props.Count; i++) props[i].SetValue(row, StoreValues.FromDatabase(props[i], reader.GetValue(i))); rows.Add(row); }
        return rows;
    }

    internal static CertificateHistoryItem WithCertificateDisposition(
        SqliteConnection connection, SqliteTransaction? tx, CertificateHistoryItem item)
    {
        var dispositions = FindCertificateDispositions(connection, tx, item.RevisionId);
        using var cmd = connection.CreateCommand(); cmd.Transaction = tx;
        // Each scalar subquery yields NULL when nothing matches. The first gives the number of the
        // certificate that replaces this one, the second the number of the one this replaces.
        cmd.CommandText = """
SELECT (SELECT certificate_number FROM issued_calibration_certificate WHERE replaces_certificate_id=$id),
       (SELECT old.certificate_number FROM issued_calibration_certificate current
        JOIN issued_calibration_certificate old ON old.revision_id=current.replaces_certificate_id WHERE current.revision_id=$id);
""";
        cmd.Parameters.AddWithValue("$id", item.RevisionId);
        // A SELECT with no FROM returns exactly one row, so Read always lands on a row here.
        using var reader = cmd.ExecuteReader(); reader.Read();
        var replacedBy = reader.IsDBNull(0) ? null : reader.GetString(0);
        // Replaced outranks Withdrawn, and Issued is the fallback. The version hash changes when
        // the current flag or the set of disposition revisions changes, so equal values mean equal
        // inputs.
        return item with
        {
            Disposition = replacedBy is not null ? "Replaced" : dispositions.Any(r => r.Kind == "withdraw") ? "Withdrawn" : "Issued",
            DispositionVersion = CertificateHash(item.RevisionId + "|" + item.IsCurrentCalibrationRevision + "|" + string.Join("|", dispositions.Select(r => r.RevisionId))),
            ReplacedByNumber = replacedBy,
            ReplacesNumber = reader.IsDBNull(1) ? null : reader.GetString(1),
            Events = dispositions.Select(r => new CertificateDispositionEvent(r.Kind, r.Reason, r.RequestedBy, r.ManagerName, r.RecordedAtUtc)).ToArray()
        };
    }

    /// <summary>Reads one issued PDF's state in its store without applying a disposition.</summary>
    public static CertificateHistoryItem ReadCertificateDisposition(string path, string certificateId)
    {
        using var connection = Open(path); using var tx = connection.BeginTransaction(deferred: true);
        // Throws both when the certificate is absent and when it appears more than once.
        var old = FindIssuedCertificates(connection, tx, certificateId).SingleOrDefault()
            ?? throw new InvalidStoreCommandException("The issued certificate does not exist in this database.");
        return CertificateState(connection, tx, old);
    }

    internal static CertificateHistoryItem CertificateState(SqliteConnection connection, SqliteTransaction? tx, IssuedCalibrationCertificate row)
    {
        using var cmd = connection.CreateCommand(); cmd.Transaction = tx;
        // NOT EXISTS returns the integer 0 or 1, so 1 means no later revision supersedes the
        // calibration.
        cmd.CommandText = "SELECT NOT EXISTS(SELECT 1 FROM calibration_revision WHERE supersedes_revision_id=$revision);";
        cmd.Parameters.AddWithValue("$revision", row.CalibrationRevisionId);
        return WithCertificateDisposition(connection, tx, new CertificateHistoryItem(row.RevisionId, row.CalibrationRevisionId, row.CertificateNumber, row.Filename, row.PdfSha256, row.IssuedBy, row.IssuedAtUtc, Convert.ToInt64(cmd.ExecuteScalar()) == 1));
    }

    /// <summary>Previews the exact reversal without changing the database.</summary>
    public static CertificateDispositionReview PreviewCertificateDisposition(
        string path, CertificateDispositionProposal proposal, string? verifiedLicenseCompany = null)
    {
        // The transaction is never committed, and disposing it rolls back anything done inside the
        // context.
        using var connection = Open(path); using var tx = connection.BeginTransaction(deferred: true);
        return CertificateDispositionContext(connection, tx, proposal, verifiedLicenseCompany).Review;
    }
}
