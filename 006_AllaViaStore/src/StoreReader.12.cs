/*
 * Reads the shop's saved SQLite records and shapes them into views: restricted-use approvals,
 * stored names replaced by their SavedTermNames mappings, scan-code matches, closure calendars,
 * settings history, equipment templates and spreadsheet import receipts. Public readers take a
 * store path, open a connection and, when several tables are involved, a deferred transaction so
 * every query sees one consistent snapshot. Private helpers take that open connection and build on
 * ReadRows and Current. Failures of shop rules surface as InvalidStoreCommandException with a
 * user-facing message, while broken relationships such as missing rows surface as LINQ or
 * dictionary exceptions.
 */
namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Returns null when the gage has no approval revision id. Otherwise the request must exist
    /// exactly once, or Single throws. The decision is optional, and without one the requester's
    /// name is shown. The final flag is true only when status is exactly "Restricted use", current
    /// restricted evidence exists, and the retirement date is either absent or later than today. A
    /// gage retiring today is therefore not active.
    /// </summary>
    private static RestrictedUseView ReadRestrictedUse(Microsoft.Data.Sqlite.SqliteConnection connection, GageRevision gage, string status)
    {
        var approvalRevisionId = gage.RestrictedUseApprovalRevisionId;
        if (approvalRevisionId is null) return null;
        var request = ReadRows<ManagerApprovalRequest>(connection).Single(r => r.RevisionId == approvalRevisionId);
        var decision = ReadRows<ManagerApprovalDecision>(connection).SingleOrDefault(d => d.RequestRevisionId == approvalRevisionId);
        // "Today" uses the shop's own time zone, and Single throws unless exactly one current shop
        // revision exists.
        var today = ShopClock.Today(ReadRows<ShopRevision>(connection, currentOnly: true).Single().TimeZoneId);
        return new(approvalRevisionId, request.CalibrationRevisionId, RestrictedUse.ReadRange(request), decision?.ManagerName ?? request.RequestedBy, request.EffectiveOn, status == "Restricted use" && HasCurrentRestrictedEvidence(connection, gage) && (gage.RetirementDate is null || gage.RetirementDate > today));
    }
    /// <summary>
    /// Resolves names for all three kinds only to see whether resolution throws, and discards the
    /// results. It does nothing when the saved_term_change table does not exist or has no rows.
    /// </summary>
    internal static void ValidateSavedNames(Microsoft.Data.Sqlite.SqliteConnection connection)
    {
        using var probe = connection.CreateCommand();
        probe.CommandText = "SELECT count(*) FROM sqlite_schema WHERE type='table' AND name='saved_term_change';";
        if (Convert.ToInt64(probe.ExecuteScalar()) == 0) return;
        var changes = ReadRows<SavedTermChange>(connection);
        if (changes.Count == 0) return;
        try
        {
            SavedTermNames.Current(ReadRows<PersonRevision>(connection), changes);
            SavedTermNames.Current(ReadRows<OrganizationRevision>(connection), changes);
            SavedTermNames.Current(ReadRows<PlaceRevision>(connection), changes);
        }
        catch (Exception error) when (error is InvalidDataException or ArgumentException or KeyNotFoundException)
        {
            // Only these three exception types are turned into a store-command error. Any other
            // exception passes through unchanged.
            throw new InvalidStoreCommandException("The saved-name relationships are inconsistent. No change was saved.", error);
        }
    }
    /// <summary>
    /// Each call rereads the change table, so WithCurrentSavedNames reads it three times.
    /// </summary>
    private static Dictionary<string, T> CurrentSavedNames<T>(Microsoft.Data.Sqlite.SqliteConnection connection) where T : RegisterRow => SavedTermNames.Current(ReadRows<T>(connection), ReadRows<SavedTermChange>(connection));
    private static GageRecordVersion WithCurrentSavedNames(Microsoft.Data.Sqlite.SqliteConnection connection, GageRecordVersion record)
    {
        var people = CurrentSavedNames<PersonRevision>(connection);
        var organizations = CurrentSavedNames<OrganizationRevision>(connection);
        var places = CurrentSavedNames<PlaceRevision>(connection);
        // A null id or an unknown target type gives null, which leaves that field as stored.
        // Assignment and owner use their saved target type, while the manufacturer, calibrator and
        // supplier are always organizations and storage is always a place.
        RegisterRow Current(string id, string type) => id is null ? null : type switch
        {
            "person" => people.GetValueOrDefault(id),
            "organization" => organizations.GetValueOrDefault(id),
            "place" => places.GetValueOrDefault(id),
            _ => null
        };
        var assignment = Current(record.AssignmentRevisionId, record.AssignmentTargetType);
        var owner = Current(record.OwnerRevisionId, record.OwnerTargetType);
        var manufacturer = Current(record.ManufacturerRevisionId, "organization");
        var calibrator = Current(record.CalibratorRevisionId, "organization");
        var supplier = Current(record.SupplierRevisionId, "organization");
        var storage = Current(record.StorageLocationRevisionId, "place");
        // The label and revision id of each pair change together, and only when a mapping was
        // found. A label is never paired with an id from another row.
        return record with
        {
            Assignment = assignment is null ? record.Assignment : SavedTermNames.Label(assignment),
            AssignmentRevisionId = assignment?.RevisionId ?? record.AssignmentRevisionId,
            Owner = owner is null ? record.Owner : SavedTermNames.Label(owner),
            OwnerRevisionId = owner?.RevisionId ?? record.OwnerRevisionId,
            Manufacturer = manufacturer is null ? record.Manufacturer : SavedTermNames.Label(manufacturer),
            ManufacturerRevisionId = manufacturer?.RevisionId ?? record.ManufacturerRevisionId,
            Calibrator = calibrator is null ? record.Calibrator : SavedTermNames.Label(calibrator),
            CalibratorRevisionId = calibrator?.RevisionId ?? record.CalibratorRevisionId,
            Supplier = supplier is null ? record.Supplier : SavedTermNames.Label(supplier),
            SupplierRevisionId = supplier?.RevisionId ?? record.SupplierRevisionId,
            StorageLocation = storage is null ? record.StorageLocation : SavedTermNames.Label(storage),
            StorageLocationRevisionId = storage?.RevisionId ?? record.StorageLocationRevisionId
        };
    }
    /// <summary>
    /// Active codes come first because false sorts before true. Ties are broken by kind, then by
    /// value ignoring case.
    /// </summary>
    public static IReadOnlyList<ScanCodeRevision> ReadScanCodes(string path) =>
        ReadCurrent<ScanCodeRevision>(path).OrderBy(row => row.IsRetired).ThenBy(row => row.Kind).ThenBy(row => row.Value, StringComparer.OrdinalIgnoreCase).ToArray();
    public static ScanCodeMatch ResolveScanCode(string path, string code, string kind = null)
    {
        // An unsupported kind is rejected before the store is opened.
        if (kind is not (null or "person" or "job")) throw new InvalidStoreCommandException("Choose an employee badge or job barcode.");
        // The input is trimmed and compared with each saved code ignoring case. For example, "
        // ab12 " matches a saved "AB12".
        var all = ReadScanCodes(path).Where(row => StringComparer.OrdinalIgnoreCase.Equals(row.Code, code.Trim()) && (kind is null || row.Kind == kind)).ToArray();
        var active = all.Where(row => !row.IsRetired).ToArray();
        // One active match gives "matched" and several give "ambiguous". With no active match,
        // "retired" is returned if only retired rows matched, and "not-found" if nothing matched.
        // Those last two outcomes return an empty list.
        return active.Length switch
        {
            1 => new("matched", active, "Barcode found."),
            > 1 => new("ambiguous", active, "This barcode has more than one saved match. Choose its Scan type, or edit duplicate mappings in Manage barcodes."),
            _ when all.Length != 0 => new("retired", Array.Empty<ScanCodeRevision>(), "This barcode is retired. Update it in Manage barcodes before using it."),
            _ => new("not-found", Array.Empty<ScanCodeRevision>(), "No employee or job uses this barcode. Add it in Manage barcodes.")
        };
    }
    /// <summary>
    /// True only when a history row has the revision id "scan-code:" plus the request id in D
    /// format, and a RequestHash equal to the hash of this input's JSON. Reusing the same request
    /// id with different contents therefore returns false.
    /// </summary>
    public static bool IsScanCodeRequestSaved(string path, ScanCodeInput input) => ReadHistory<ScanCodeRevision>(path).Any(row => row.RevisionId == "scan-code:" + input.RequestId.ToString("D") && row.RequestHash == AccessPasswords.Subject(System.Text.Json.JsonSerializer.Serialize(input)));
    public static IReadOnlyList<ShopCalendarView> ReadShopCalendars(string path)
    {
        using var connection = Open(path); using var transaction = connection.BeginTransaction(deferred: true);
        var all = ReadRows<SkipCalendarRevision>(connection); var dates = ReadRows<SkipCalendarDate>(connection);
        // Holds the current gage revision ids, so schedules that still point at an older gage
        // revision are not counted.
        var gages = ReadRows<GageRevision>(connection, currentOnly: true).Select(g => g.RevisionId).ToHashSet();
        // Only current schedules that name a calendar and belong to a current gage count toward
        // usage.
        var schedules = ReadRows<ScheduleRevision>(connection, currentOnly: true).Where(s => s.SkipCalendarRevisionId is not null && gages.Contains(s.GageRevisionId)).ToArray();
        // The history walks the supersedes links back from the current revision, current first.
        IEnumerable<ShopCalendarVersion> History(SkipCalendarRevision c)
        {
            for (var row = c; row is not null; row = all.FirstOrDefault(h => h.RevisionId == row.SupersedesRevisionId))
                yield return new ShopCalendarVersion(row, CalendarDates(row.RevisionId, dates));
        }
        return Current(all).OrderBy(c => c.IsRetired).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).Select(c => new ShopCalendarView(new ShopCalendarVersion(c, CalendarDates(c.RevisionId, dates)), schedules.Count(s => s.SkipCalendarRevisionId == c.RevisionId), History(c).ToArray())).ToArray();
    }
    /// <summary>
    /// Returns the calendar's closures sorted by local date, or an empty array when it has none.
    /// </summary>
    internal static ShopClosureInput[] CalendarDates(string id, IReadOnlyList<SkipCalendarDate> dates) => dates.Where(d => d.SkipCalendarRevisionId == id).OrderBy(d => d.LocalDate).Select(d => new ShopClosureInput(d.LocalDate, d.Name)).ToArray();
    /// <summary>
    /// A schedule without a calendar is returned unchanged. Otherwise the referenced calendar
    /// revision is found by id, and all revisions of the same calendar entity are narrowed by
    /// Current. The schedule is returned pointing at the single current revision, so due dates are
    /// calculated against the latest closures. Zero or several current revisions throw.
    /// </summary>
    internal static ScheduleRevision CurrentCalculationCalendar(ScheduleRevision schedule, IReadOnlyDictionary<string, SkipCalendarRevision> calendars)
    {
        var id = schedule.SkipCalendarRevisionId; if (id is null) return schedule;
        if (!calendars.TryGetValue(id, out var referenced)) throw new InvalidStoreCommandException("The schedule calendar is missing. Review its calendar before calculating a due date.");
        var current = Current(calendars.Values.Where(c => c.EntityId == referenced.EntityId).ToArray());
        return current.Count == 1 ? schedule with { SkipCalendarRevisionId = current[0].RevisionId } : throw new InvalidStoreCommandException("The schedule calendar has conflicting versions. Review it before calculating a due date.");
    }
    public static ShopSettingsView ReadShopSettings(string path)
    {
        using var connection = Open(path); using var transaction = connection.BeginTransaction(deferred: true);
        // Single throws unless exactly one current shop revision exists.
        var all = ReadRows<ShopRevision>(connection); var current = Current(all).Single();
        var provenance = new Dictionary<string, (string Name, DateTimeOffset At)>();
        using (var command = connection.CreateCommand())
        {
            // The command joins the open transaction so that provenance comes from the same
            // snapshot as the rows.
            command.Transaction = transaction;
            command.CommandText = "SELECT s.revision_id, a.actor_display_name, a.occurred_at_utc FROM shop_revision s JOIN action_log a ON a.command_id=s.command_id WHERE s.entity_id=$entity";
            command.Parameters.AddWithValue("$entity", current.EntityId);
            using var reader = command.ExecuteReader();
            while (reader.Read()) provenance[reader.GetString(0)] = (reader.GetString(1), DateTimeOffset.Parse(reader.GetString(2), System.Globalization.CultureInfo.InvariantCulture));
        }
        var history = new List<ShopSettingsVersion>(); var cursor = current;
        // Follows SupersedesRevisionId back from the current row, so revisions r3→r2→r1 yield the
        // history r3, r2, r1. The count bound stops the walk after as many steps as there are
        // rows. A revision without an action-log entry makes the provenance lookup throw
        // KeyNotFoundException.
        while (cursor is not null && history.Count < all.Count) { var item = provenance[cursor.RevisionId]; history.Add(new(cursor, item.Name, item.At)); cursor = all.SingleOrDefault(s => s.RevisionId == cursor.SupersedesRevisionId); }
        // Certificate and gage numbering are read inside the same transaction.
        return new(current, history, ReadCertificateNumbering(connection, transaction), ReadNumbering(connection, transaction, "gage"));
    }
    public static IReadOnlyList<ShopTemplateView> ReadShopTemplates(string path)
    {
        using var connection = Open(path); using var transaction = connection.BeginTransaction(deferred: true);
        var all = ReadRows<ShopTemplateRevision>(connection);
        // Holds a version for every template revision, so lookups for both current and historical
        // rows succeed.
        var versions = ShopTemplateVersions(connection, all);
        // Ordering uses active first, then name ignoring case, then revision id as an ordinal
        // tie-breaker. Each view's history covers all revisions of the same entity, newest
        // recorded first.
        return Current(all).OrderBy(t => t.IsRetired).ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ThenBy(t => t.RevisionId, StringComparer.Ordinal)
            .Select(t => new ShopTemplateView(versions[t.RevisionId], all.Where(h => h.EntityId == t.EntityId).Select(h => versions[h.RevisionId]).OrderByDescending(h => h.RecordedAtUtc).ThenBy(h => h.Template.RevisionId, StringComparer.Ordinal).ToArray())).ToArray();
    }
    public static ShopTemplatePreview ReadShopTemplate(string path, string revisionId)
    {
        using var connection = Open(path); using var transaction = connection.BeginTransaction(deferred: true);
        var all = ReadRows<ShopTemplateRevision>(connection);
        // Accepts any revision, not just the current one.
        var template = all.SingleOrDefault(t => t.RevisionId == revisionId) ?? throw new InvalidStoreCommandException("The saved template is missing. Reload the library.");
        var source = ReadRows<GageRevision>(connection).Single(g => g.RevisionId == template.SourceGageRevisionId);
        // The source gage record is read without its history or satellite attachments. Single
        // throws unless exactly one entry matches the source revision.
        var record = ReadGageRecord(connection, source.GageUuid, false, false).History.Single(g => g.RevisionId == source.RevisionId);
        var procedures = ReadRows<ProcedureRevision>(connection).ToDictionary(p => p.RevisionId);
        // Test points are copied into new input objects. Their standards keep only the gage UUID
        // and the requirement note. Each procedure gets its text loaded from the matching
        // procedure revision.
        var setup = new ShopTemplateSetup(SetupTerm(record.Kind, record.KindRevisionId), SetupTerm(record.MeasurementUnit, record.MeasurementUnitRevisionId), record.RangeMinimum, record.RangeMaximum, record.Resolution, record.TestPoints.Select(p => new GageTestPointInput { Name = p.Name, Kind = p.Kind, Unit = p.Unit, DecimalPrecision = p.DecimalPrecision, Nominal = p.Nominal, Minimum = p.Minimum, Maximum = p.Maximum, LowerTolerance = p.LowerTolerance, UpperTolerance = p.UpperTolerance, ToleranceKind = p.ToleranceKind, Comments = p.Comments, Standards = p.Standards.Select(s => new GageTestPointStandardInput(s.StandardGageUuid, s.RequirementNote)).ToArray() }).ToArray(), record.Procedures.Select(p => p with { Text = ReadProcedureText(connection, procedures[p.RevisionId]) }).ToArray());
        // The final flag is true only for an unretired revision that no other revision supersedes.
        return new(ShopTemplateVersions(connection, new[] { template })[template.RevisionId], setup, !template.IsRetired && !all.Any(h => h.SupersedesRevisionId == template.RevisionId));
    }
    /// <summary>
    /// Loads metadata for every template row in the store, then builds versions only for the
    /// requested templates. The inner joins drop any template that lacks a source gage or an
    /// action-log row, and a later lookup for it throws KeyNotFoundException. Duplicate join rows
    /// make Add throw.
    /// </summary>
    private static Dictionary<string, ShopTemplateVersion> ShopTemplateVersions(Microsoft.Data.Sqlite.SqliteConnection connection, IReadOnlyList<ShopTemplateRevision> templates)
    {
        var metadata = new Dictionary<string, (string Human, string Actor, DateTimeOffset At)>(StringComparer.Ordinal);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT t.revision_id, g.human_gage_id, a.actor_display_name, a.occurred_at_utc\nFROM shop_template_revision t JOIN gage_revision g ON g.revision_id=t.source_gage_revision_id\nJOIN action_log a ON a.command_id=t.command_id;";
        using var reader = command.ExecuteReader();
        while (reader.Read()) metadata.Add(reader.GetString(0), (reader.GetString(1), reader.GetString(2), DateTimeOffset.Parse(reader.GetString(3), System.Globalization.CultureInfo.InvariantCulture)));
        return templates.ToDictionary(t => t.RevisionId, t => new ShopTemplateVersion(t, metadata[t.RevisionId].Human, metadata[t.RevisionId].Actor, metadata[t.RevisionId].At), StringComparer.Ordinal);
    }
    /// <summary>
    /// Receipts are kept as JSON in current leftover rows whose source type is
    /// "spreadsheet_receipt". They are deserialized and returned newest import first.
    /// </summary>
    public static IReadOnlyList<SpreadsheetImportReceipt> ReadSpreadsheetImports(string path) => ReadCurrent<UnmappedLeftover>(path)
        .Where(r => r.SourceEntityType == "spreadsheet_receipt")
        .Select(r => System.Text.Json.JsonSerializer.Deserialize<SpreadsheetImportReceipt>(r.RawValue)!)
        .OrderByDescending(r => r.ImportedAt)
        .ToArray();
}
