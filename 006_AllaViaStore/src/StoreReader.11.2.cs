using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    public static IReadOnlyList<ApprovalHistoryView> ReadApprovalHistory(
        string path,
        string calibrationRevisionId)
    {
        var calibrations = ReadHistory<CalibrationRevision>(path);
        // Single throws if the revision id is unknown. All revisions of the same calibration
        // entity are then gathered.
        var selected = calibrations.Single(c => c.RevisionId == calibrationRevisionId);
        var ids = calibrations
            .Where(c => c.EntityId == selected.EntityId)
            .Select(c => c.RevisionId)
            .ToHashSet();
        var decisions = ReadHistory<ManagerApprovalDecision>(path)
            .ToDictionary(d => d.RequestRevisionId);
        // This throws if the selected calibration has been superseded, because historical reads
        // are not allowed here.
        var recordFiles = ReadRecordFiles(path, "calibration", calibrationRevisionId);
        var currentGage = ReadCalibrationRecord(path, calibrationRevisionId).Record.ExpectedGageRevisionId;
        // A request counts as current only if it was made on this exact calibration revision,
        // against the gage revision the record now expects, and with the same files version. Any
        // later edit to one of these makes older requests non-current.
        return ReadHistory<ManagerApprovalRequest>(path)
            .Where(r => ids.Contains(r.CalibrationRevisionId))
            .OrderByDescending(r => r.RequestedAtUtc)
            .Select(request => new ApprovalHistoryView(
                request,
                decisions.GetValueOrDefault(request.RevisionId),
                request.CalibrationRevisionId == calibrationRevisionId &&
                    request.GageRevisionId == currentGage &&
                    request.FilesVersion == recordFiles.Version))
            .ToArray();
    }

    internal static long? ProcedureContentLength(
        SqliteConnection connection,
        ProcedureRevision procedure)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT length(bytes) FROM attachment_content WHERE content_sha256=$hash";
        command.Parameters.AddWithValue("$hash", procedure.FrozenContentSha256);
        // This is null when no content row matches the frozen hash.
        return command.ExecuteScalar() is long value ? value : null;
    }

    public static CalibrationInstructionDocument ReadProcedureDocument(
        string path,
        string entityId,
        string revisionId)
    {
        using var connection = Open(path);
        return ReadProcedureDocument(connection, null, entityId, revisionId);
    }

    private static CalibrationInstructionDocument ReadProcedureDocument(
        SqliteConnection connection,
        SqliteTransaction? transaction,
        string entityId,
        string revisionId)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        command.CommandText = """
SELECT p.revision_id, p.procedure_identity, p.revision_code, p.title, p.media_type,
       p.frozen_content_sha256, length(c.bytes)
FROM procedure_revision p LEFT JOIN attachment_content c ON c.content_sha256=p.frozen_content_sha256
WHERE p.entity_id=$entity AND p.revision_id=$revision;
""";
        command.Parameters.AddWithValue("$entity", entityId);
        command.Parameters.AddWithValue("$revision", revisionId);
        using var reader = command.ExecuteReader();
        // The revision must belong to the given entity, or no row is returned.
        if (!reader.Read()) throw new InvalidStoreCommandException("This version does not belong to the selected work instruction.");
        return new(reader.GetString(0), reader.GetString(1), reader.GetString(2),
            reader.GetString(3), reader.GetString(4), reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetInt64(6));
    }

    public static void CopyProcedureDocument(
        string path, string entityId, string revisionId, Stream destination)
    {
        using var connection = Open(path);
        // The deferred transaction keeps the metadata read and the content copy on one snapshot.
        using var transaction = connection.BeginTransaction(deferred: true);
        CopyProcedureDocument(connection, transaction, entityId, revisionId, destination);
    }

    internal static void CopyProcedureDocument(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string entityId,
        string revisionId,
        Stream destination)
        => CopyInstructionContent(connection, transaction,
            ReadProcedureDocument(connection, transaction, entityId, revisionId), destination);

    internal static bool HasEditableProcedureText(
        SqliteConnection connection,
        ProcedureRevision row,
        SqliteTransaction? transaction = null)
    {
        // Only plain text and Markdown can be edited in place.
        if (row.MediaType is not ("text/plain" or "text/markdown")) return false;
        using var command = connection.CreateCommand();
        if (transaction is not null) command.Transaction = transaction;
        command.CommandText = "SELECT bytes FROM attachment_content WHERE content_sha256=$hash";
        command.Parameters.AddWithValue("$hash", row.FrozenContentSha256);
        // Missing content, or more than 1,000,000 bytes, is not editable.
        if (command.ExecuteScalar() is not byte[] bytes || bytes.Length > 1_000_000)
            return false;
        // This decoder throws on invalid UTF-8, which makes the text non-editable. The limit is
        // 250,000 UTF-16 characters after decoding.
        try { return new UTF8Encoding(false, true)
                .GetString(bytes).Length <= 250_000; }
        catch (DecoderFallbackException) { return false; }
    }

    public static IReadOnlyList<ProcedureLibraryRecord> ReadProcedureHistory(
        string path, string entityId)
    {
        using var connection = Open(path);
        var selected = ReadRows<ProcedureRevision>(connection, false)
            .Where(row => row.EntityId == entityId).ToArray();
        if (selected.Length == 0)
            throw new InvalidStoreCommandException("The instruction no longer exists.");
        var actions = new Dictionary<string, (string Actor, DateTimeOffset Time)>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = """
SELECT p.revision_id, a.actor_display_name, a.occurred_at_utc FROM procedure_revision p
JOIN action_log a ON a.command_id=p.command_id WHERE p.entity_id=$entity
""";
            command.Parameters.AddWithValue("$entity", entityId);
            using var reader = command.ExecuteReader();
            // If one command has several log rows, the last row read wins.
            while (reader.Read()) actions[reader.GetString(0)] = (reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture));
        }
        var ordered = new List<ProcedureRevision>();
        // This needs exactly one row from Current. Each step adds the row named by the previous
        // one's SupersedesRevisionId, so the list runs newest first. The count cap ends the walk
        // even if the links form a cycle. SingleOrDefault throws if two rows share a revision id.
        var cursor = Current(selected).Single();
        while (cursor is not null && ordered.Count < selected.Length)
        {
            ordered.Add(cursor);
            cursor = selected.SingleOrDefault(row => row.RevisionId == cursor.SupersedesRevisionId);
        }
        return ordered.Select(row =>
        {
            // Only Active revisions expose their document, media type, hash, size and editability.
            var usable = row.State == RevisionState.Active;
            var document = usable ? ReadProcedureDocument(connection, null, row.EntityId, row.RevisionId) : null;
            return new ProcedureLibraryRecord(row.EntityId, row.RevisionId, row.ProcedureIdentity,
                row.RevisionCode, row.Title, usable, Current(selected).Contains(row),
                row.SupersedesRevisionId, row.EffectiveDate, row.State.ToString(),
                actions[row.RevisionId].Actor, actions[row.RevisionId].Time,
                usable ? row.MediaType : null, usable ? row.FrozenContentSha256 : null,
                ReadProcedureSourceNote(connection, row),
                usable && HasEditableProcedureText(connection, row),
                usable ? document?.ByteLength : null);
        }).ToArray();
    }

    private static string? ReadProcedureSourceNote(
        SqliteConnection connection,
        ProcedureRevision procedure,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand(); command.Transaction = transaction;
        // 'instruction:' is 12 characters, so substr(p.external_key,13) is the rest of the key.
        // For example, 'instruction:A7' is matched against warning key 'A7'. Any revision of this
        // entity with the same content hash counts.
        command.CommandText = """
SELECT EXISTS(SELECT 1 FROM procedure_revision p
    JOIN import_warning w ON w.command_id=p.command_id
    WHERE p.entity_id=$entity AND p.frozen_content_sha256=$content
      AND substr(p.external_key,1,12)='instruction:' AND w.affected_entity_type='procedures'
      AND w.affected_external_key=substr(p.external_key,13) AND w.code='INSTRUCTION_RICH_TEXT');
""";
        command.Parameters.AddWithValue("$entity", procedure.EntityId);
        command.Parameters.AddWithValue("$content", procedure.FrozenContentSha256);
        // EXISTS yields integer 0 or 1.
        bool imported = Convert.ToInt64(command.ExecuteScalar(), CultureInfo.InvariantCulture) != 0;
        var notes = new List<string>();
        if (procedure.EffectiveDate is null) notes.Add("No effective date recorded.");
        if (imported) notes.Add("Imported as plain text. Original saved in Import review.");
        // Notes are joined by a space. Null means there is nothing to show.
        return notes.Count == 0 ? null : string.Join(" ", notes);
    }

    public static RecordFileView ReadRecordFiles(
        string path,
        string targetType,
        string targetId,
        bool aggregate = false,
        bool allowHistorical = false)
    {
        using var connection = Open(path);
        // The reads share one deferred transaction, so they see a single snapshot.
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadRecordFiles(connection, targetType, targetId, aggregate, allowHistorical);
    }

    private static RecordFileView ReadRecordFiles(
        SqliteConnection connection,
        string targetType,
        string targetId,
        bool aggregate = false,
        bool allowHistorical = false)
    {
        var targets = new HashSet<string>(StringComparer.Ordinal);
        string direct;
        bool stale = false;
        if (targetType == "gage")
        {
            // Gage targets are addressed by UUID, so a non-GUID id throws FormatException.
            var gageUuid = Guid.Parse(targetId);
            var gageRows = ReadRows<GageRevision>(connection, historical: false);
            // Exactly one current revision must exist for the gage.
            direct = Current(gageRows).Single(gage => gage.GageUuid == gageUuid).RevisionId;
            targets.Add(direct);
            // Aggregate adds the current calibrations made against any revision of the gage.
            if (aggregate)
            {
                var gageRevisionIds = gageRows.Where(gage => gage.GageUuid == gageUuid)
                    .Select(gage => gage.RevisionId).ToHashSet(StringComparer.Ordinal);
                foreach (var calibration in Current(ReadRows<CalibrationRevision>(
                             connection, historical: false))
                             .Where(cal => gageRevisionIds.Contains(cal.GageRevisionId)))
                    targets.Add(calibration.RevisionId);
            }
        }
        else if (targetType == "calibration")
        {
            var calibrationRows = ReadRows<CalibrationRevision>(connection, historical: false);
            var calibration = calibrationRows.SingleOrDefault(
                cal => cal.RevisionId == targetId) ??
                throw new InvalidStoreCommandException("The calibration does not exist.");
            // A revision is stale once any row names it as superseded.
            stale = calibrationRows.Any(cal => cal.SupersedesRevisionId == targetId);
            if (stale && !allowHistorical)
                throw new InvalidStoreCommandException(
                    "This calibration changed. Reopen its files.");
            direct = calibration.RevisionId;
            targets.Add(direct);
        }
        else
            throw new InvalidStoreCommandException("Files must belong to a gage or calibration.");
        // A stale target keeps only the links Current picks among those on the target. Otherwise
        // links are read with historical rows included. Gage photos are never listed.
        var links = (stale ? Current(ReadRows<AttachmentLink>(connection, false)
                 .Where(link => targets.Contains(link.TargetRevisionId)).ToArray())
                 : ReadRows<AttachmentLink>(connection, historical: true))
            .Where(link => targets.Contains(link.TargetRevisionId) &&
                link.Purpose != "gage_photo").ToArray();
        var attachments = ReadRows<AttachmentRevision>(connection, false)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        // The files version covers only links on the requested revision, and it is taken before
        // removed links are filtered out, so removing a file changes the version. Calibration
        // links added by aggregate never affect it.
        return new(AttachmentIntake.Version(links.Where(link => link.TargetRevisionId == direct)),
            links.Where(link => link.Purpose != "removed")
                .Select(link =>
                {
                    // The indexer throws if a link points at an attachment revision that is not
                    // present.
                    var file = attachments[link.AttachmentRevisionId];
                    return new RecordFileInfo(link.RevisionId, file.RevisionId,
                        file.OriginalFilename, file.MimeType,
                        file.ByteLength ?? 0, file.ContentSha256,
                        link.TargetEntityType, link.TargetRevisionId,
                        link.Purpose, file.IsMissing);
                })
                .OrderBy(file => file.Filename,
                    StringComparer.OrdinalIgnoreCase).ToArray(), stale);
    }

    public static byte[] ReadAttachmentChunk(
        string path, string attachmentRevisionId, int offset, int count)
    {
        // The offset is zero-based, but SQLite substr is one-based, hence $offset + 1. For
        // example, offset 0 and count 4 read bytes 1 to 4. Each chunk is at most 262,144 bytes.
        if (offset < 0 || count is < 1 or > 262_144)
            throw new InvalidStoreCommandException("Invalid file chunk range.");
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT substr(c.bytes, $offset + 1, $count) FROM attachment_content c
JOIN attachment_revision a ON a.content_sha256=c.content_sha256
WHERE a.revision_id=$id AND a.is_missing=0;
""";
        command.Parameters.AddWithValue("$offset", offset);
        command.Parameters.AddWithValue("$count", count);
        command.Parameters.AddWithValue("$id", attachmentRevisionId);
        // An unknown id, or an attachment flagged missing, yields no row, so this throws.
        return command.ExecuteScalar() as byte[] ??
            throw new InvalidStoreCommandException("The attachment bytes are not available.");
    }

    internal static bool HasCurrentRestrictedEvidence(
        SqliteConnection connection, GageRevision gage)
    {
        if (gage.RestrictedUseApprovalRevisionId is not { } approvalId) return false;
        var release = ReadRows<ManagerApprovalRequest>(connection, false)
            .Single(r => r.RevisionId == approvalId);
        var approved = ReadRows<GageRevision>(connection, false)
            .Single(g => g.RevisionId == release.GageRevisionId);
        // Evidence holds only while the gage keeps the range and unit of the revision the release
        // approved, and the release's calibration completed with outcome "Fail". Units are
        // compared trimmed and case-insensitively, and two null units are equal.
        return gage.RangeMinimum == approved.RangeMinimum &&
            gage.RangeMaximum == approved.RangeMaximum &&
            StringComparer.OrdinalIgnoreCase.Equals(gage.MeasurementUnit?.Trim(), approved.MeasurementUnit?.Trim()) &&
            ReadRows<CalibrationRevision>(connection, true).Any(c =>
                c.RevisionId == release.CalibrationRevisionId &&
                c.State == CalibrationState.Completed && c.Outcome == "Fail");
    }

    private static RestrictedUseView? ReadRestrictedUse(
        SqliteConnection connection, GageRevision gage, string status)
    {
        if (gage.RestrictedUseApprovalRevisionId is not { } approvalId) return null;
        var record = ReadRows<ManagerApprovalRequest>(connection, historical: false)
            .Single(row => row.RevisionId == approvalId);
        var decision = ReadRows<ManagerApprovalDecision>(connection, historical: false)
            .SingleOrDefault(row => row.RequestRevisionId == approvalId);
        // "Today" is taken in the shop's time zone, which requires exactly one shop row. A
        // retirement dated today already ends the restricted use.
        var today = ShopClock.Today(ReadRows<ShopRevision>(connection, true).Single().TimeZoneId);
        return new(approvalId, record.CalibrationRevisionId, RestrictedUse.ReadRange(record),
            decision?.ManagerName ?? record.RequestedBy, record.EffectiveOn,
            status == "Restricted use" &&
                HasCurrentRestrictedEvidence(connection, gage) &&
                (gage.RetirementDate is not { } retirementDate || retirementDate > today));
    }

    internal static void ValidateSavedNames(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM sqlite_schema WHERE type='table' AND name='saved_term_change';";
        // Stores without the saved_term_change table skip the check.
        if (Convert.ToInt64(command.ExecuteScalar()) == 0) return;
        var history = ReadRows<SavedTermChange>(connection, false);
        // With no recorded changes there is nothing to check.
        if (history.Count == 0) return;
        try
        {
            SavedTermNames.Current(ReadRows<PersonRevision>(connection, false), history);
            SavedTermNames.Current(ReadRows<OrganizationRevision>(connection, false), history);
            SavedTermNames.Current(ReadRows<PlaceRevision>(connection, false), history);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or KeyNotFoundException)
        {
            throw new InvalidStoreCommandException("The saved-name relationships are inconsistent. No change was saved.", ex);
        }
    }

    private static Dictionary<string, T> CurrentSavedNames<T>(SqliteConnection connection)
        where T : RegisterRow
        => SavedTermNames.Current(ReadRows<T>(connection, false),
            ReadRows<SavedTermChange>(connection, false));

    private static GageRecordVersion WithCurrentSavedNames(
        SqliteConnection connection, GageRecordVersion record)
    {
        var people = CurrentSavedNames<PersonRevision>(connection);
        var organizations = CurrentSavedNames<OrganizationRevision>(connection);
        var places = CurrentSavedNames<PlaceRevision>(connection);
        // A "place" target is looked up only among places. Any other target tries organizations
        // first, then people. A null id gives null, so the stored label is kept.
        static RegisterRow? Saved(string? id, string target,
            Dictionary<string, PersonRevision> people,
            Dictionary<string, OrganizationRevision> organizations,
            Dictionary<string, PlaceRevision> places) => id is null ? null :
            target == "place" ? places.GetValueOrDefault(id) :
            (RegisterRow?)organizations.GetValueOrDefault(id) ??
            (RegisterRow?)people.GetValueOrDefault(id);
        var assignment = Saved(record.AssignmentRevisionId, record.AssignmentTargetType,
            people, organizations, places);
        var owner = Saved(record.OwnerRevisionId, record.OwnerTargetType,
            people, organizations, places);
        var manufacturer = Saved(record.ManufacturerRevisionId, "organization", people, organizations, places);
        var calibrator = Saved(record.CalibratorRevisionId, "organization", people, organizations, places);
        var supplier = Saved(record.SupplierRevisionId, "organization", people, organizations, places);
        var storage = Saved(record.StorageLocationRevisionId, "place", people, organizations, places);
        // When no saved row is found, the record keeps its own label and revision id.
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
    /// Every shop calendar in name order, active calendars first.
    /// </summary>
    public static IReadOnlyList<ShopCalendarView> ReadShopCalendars(string path)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var all = ReadRows<SkipCalendarRevision>(connection, historical: false);
        var dates = ReadRows<SkipCalendarDate>(connection, historical: false);
        var gages = ReadRows<GageRevision>(connection, historical: true)
            .Select(g => g.RevisionId).ToHashSet();
        var schedules = ReadRows<ScheduleRevision>(connection, historical: true)
            .Where(s => s.IsActive).ToArray();
        return Current(all)
            .OrderBy(c => c.IsRetired).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Select(c => new ShopCalendarView(c.RevisionId, c.EntityId, c.Name, c.Notes,
                !c.IsRetired, CalendarDates(c.RevisionId, dates),
                schedules.Where(s => gages.Contains(s.GageRevisionId) &&
                    s.AppliesOnWeekends && s.SkipCalendarRevisionId == c.RevisionId)
                    .OrderBy(s => s.GageRevisionId, StringComparer.Ordinal)
                    .Select(s => s.GageRevisionId).ToArray()))
            .ToArray();
    }

    /// <summary>
    /// Returns the closure dates of one calendar revision, oldest first.
    /// </summary>
    internal static ShopClosureInput[] CalendarDates(
        string id, IReadOnlyList<SkipCalendarDate> dates) => dates
        .Where(d => d.SkipCalendarRevisionId == id)
        .OrderBy(d => d.LocalDate)
        .Select(d => new ShopClosureInput(d.LocalDate, d.Name)).ToArray();
}
