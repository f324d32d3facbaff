/*
 * Read-only queries against the SQLite store behind the calibration records. Each public method
 * opens its own connection from the path. Where several reads must agree, it also takes a deferred
 * transaction so they all come from one snapshot. The internal and private overloads take the
 * caller's connection, and optionally its transaction, so other store code can run the same reads
 * inside its own transaction. The inventory report validates its options, narrows the gage
 * register, then sorts. ReadRecordFiles turns a gage or calibration into a set of target revision
 * ids, then joins the attachment links to attachment revisions.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Example: Scope "live" with Status "due" keeps register rows that are not archived and whose
    /// status equals "due" ignoring case, and describes the filters as "Current gages; Status:
    /// due".
    /// </summary>
    public static GageInventorySnapshot ReadGageInventory(
        string path, GageInventoryOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Scope must be one of four exact lowercase strings, so a null or differently cased scope
        // is rejected here.
        if (options.Scope is not ("live" or "archive" or "all" or "selection"))
            throw new InvalidStoreCommandException(
                "Choose current gages, retired gages, all gages, or the current Gages filter.");
        foreach (var v in new[] { options.GageId, options.Status, options.Assignment,
            options.StorageLocation })
        {
            // Null filters pass because both tests are false for null; any other value must be at
            // most 1000 characters with no control characters.
            if (v?.Length > 1000 || v is not null && v.Any(char.IsControl))
                throw new InvalidStoreCommandException(
                    "A report filter contains unsupported text.");
        }
        // A selection must be supplied exactly when the scope is "selection", and never otherwise.
        if (options.Scope == "selection" && options.Selection is null ||
            options.Scope != "selection" && options.Selection is not null)
            throw new InvalidStoreCommandException(
                "Refresh the Gages list before using its current filter.");

        using var connection = Open(path);
        // The shop revision, the clock and the register below all come from this one deferred
        // read, so they describe the same state.
        using var read = connection.BeginTransaction(deferred: true);

        // Single throws unless the store holds exactly one shop revision row.
        var revision = ReadRows<ShopRevision>(connection, currentOnly: true).Single();
        // The date is taken in the shop's own time zone, and the register uses it to work out
        // status.
        var today = ShopClock.Today(revision.TimeZoneId);
        var view = ReadGageRegister(connection, today);
        IEnumerable<GageRegisterRow> rows = view.Rows;
        // The default arm only ever sees "all", because the scope was checked above.
        var filters = new List<string>
        {
            options.Scope switch
            {
                "live" => "Current gages",
                "archive" => "Retired gages",
                "selection" => "Current Gages filter",
                _ => "All gages",
            }
        };

        if (options.Selection is not null)
        {
            // Rejects null entries, empty Guids and blank revision ids, and finds duplicates by
            // comparing the distinct count with the total; two entries sharing a Guid among three
            // give 2 against 3.
            if (options.Selection.Any(s => s is null || s.GageUuid == Guid.Empty ||
                string.IsNullOrWhiteSpace(s.RevisionId)) ||
                options.Selection.Select(s => s.GageUuid).Distinct().Count()
                != options.Selection.Count)
                throw new InvalidStoreCommandException(
                    "The selected gages contain a missing or duplicate identity. " +
                    "Refresh the Gages list.");
            // This uses the unfiltered register rows so every selected gage can be checked.
            // ToDictionary throws if two rows share a GageUuid.
            var visible = view.Rows.ToDictionary(r => r.GageUuid);
            // A selected gage that is missing, or whose revision id differs from the listed one,
            // rejects the whole request instead of being dropped from the report.
            foreach (var selected in options.Selection)
                if (!visible.TryGetValue(selected.GageUuid, out var row) ||
                    row.RevisionId != selected.RevisionId)
                    throw new InvalidStoreCommandException(
                        "A selected gage changed. Refresh the Gages list and review " +
                        "the report selection.");
            // A selection replaces the live or archive test, so archived gages in it are kept.
            var ids = options.Selection.Select(s => s.GageUuid).ToHashSet();
            rows = rows.Where(r => ids.Contains(r.GageUuid));
        }
        else if (options.Scope != "all")
            rows = rows.Where(r => r.IsArchived == (options.Scope == "archive"));
        // Gage ID is a case-insensitive substring match and is skipped when blank or whitespace.
        // The other three filters apply to any non-empty value and need a whole-value match.
        if (!string.IsNullOrWhiteSpace(options.GageId))
        {
            rows = rows.Where(r => r.HumanGageId.Contains(options.GageId,
                StringComparison.OrdinalIgnoreCase));
            filters.Add($"Gage ID contains: {options.GageId}");
        }
        if (!string.IsNullOrEmpty(options.Status))
        {
            rows = rows.Where(r => string.Equals(r.Status, options.Status,
                StringComparison.OrdinalIgnoreCase));
            filters.Add($"Status: {options.Status}");
        }
        if (!string.IsNullOrEmpty(options.Assignment))
        {
            rows = rows.Where(r => string.Equals(r.Assignment, options.Assignment,
                StringComparison.OrdinalIgnoreCase));
            filters.Add($"Current assignment: {options.Assignment}");
        }
        if (!string.IsNullOrEmpty(options.StorageLocation))
        {
            rows = rows.Where(r => string.Equals(r.StorageLocation,
                options.StorageLocation, StringComparison.OrdinalIgnoreCase));
            filters.Add($"Storage location: {options.StorageLocation}");
        }

        // The Where calls only run here, when the sorted rows are copied to an array.
        return new(revision, today, string.Join("; ", filters),
            rows.OrderBy(r => r.HumanGageId, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Gathers every revision of the calibration's entity and lists approval requests against any
    /// of them, newest first, each paired with its decision if there is one. A request is flagged
    /// current only when it is for this exact revision, names the gage revision this calibration
    /// currently expects, and matches its present files version.
    /// </summary>
    public static IReadOnlyList<ApprovalHistoryView> ReadApprovalHistory(
        string path, string calibrationRevisionId)
    {
        var calibrations = ReadHistory<CalibrationRevision>(path);
        // Single throws for an unknown revision id.
        var cal = calibrations.Single(c => c.RevisionId == calibrationRevisionId);
        var ids = calibrations.Where(c => c.EntityId == cal.EntityId)
            .Select(c => c.RevisionId).ToHashSet();
        // ToDictionary throws if two decisions name the same request, so at most one decision per
        // request is allowed.
        var decisions = ReadHistory<ManagerApprovalDecision>(path)
            .ToDictionary(d => d.RequestRevisionId);
        // ReadRecordFiles refuses a calibration revision that has been superseded, so asking for
        // the history of an older revision throws here.
        var files = ReadRecordFiles(path, "calibration",
            calibrationRevisionId).Version;
        var currentGage = ReadCalibrationRecord(path, calibrationRevisionId)
            .Record.ExpectedGageRevisionId;
        return ReadHistory<ManagerApprovalRequest>(path)
            .Where(r => ids.Contains(r.CalibrationRevisionId))
            .OrderByDescending(r => r.RequestedAtUtc)
            .Select(r => new ApprovalHistoryView(r,
                decisions.GetValueOrDefault(r.RevisionId),
                r.CalibrationRevisionId == calibrationRevisionId &&
                r.GageRevisionId == currentGage && r.FilesVersion == files))
            .ToArray();
    }

    /// <summary>
    /// Returns null both when no content row matches the hash and when its bytes are null, since
    /// ExecuteScalar then does not yield a long.
    /// </summary>
    internal static long? ProcedureContentLength(SqliteConnection connection,
        ProcedureRevision procedure)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT length(bytes) FROM attachment_content " +
            "WHERE content_sha256=$hash";
        command.Parameters.AddWithValue("$hash", procedure.FrozenContentSha256);
        return command.ExecuteScalar() is long bytes ? bytes : null;
    }

    public static CalibrationInstructionDocument ReadProcedureDocument(
        string path, string entityId, string revisionId)
    {
        using var connection = Open(path);
        return ReadProcedureDocument(connection, null, entityId, revisionId);
    }

    /// <summary>
    /// Both entity and revision must match, so a revision id belonging to another instruction
    /// throws. The LEFT JOIN still returns the document when its content row is absent, with a null
    /// length.
    /// </summary>
    private static CalibrationInstructionDocument ReadProcedureDocument(
        SqliteConnection connection, SqliteTransaction? transaction,
        string entityId, string revisionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT p.revision_id, p.procedure_identity, p.revision_code, p.title, p.media_type,
       p.frozen_content_sha256, length(c.bytes)
FROM procedure_revision p LEFT JOIN attachment_content c ON c.content_sha256=p.frozen_content_sha256
WHERE p.entity_id=$entity AND p.revision_id=$revision;
""";
        command.Parameters.AddWithValue("$entity", entityId);
        command.Parameters.AddWithValue("$revision", revisionId);
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            throw new InvalidStoreCommandException(
                "This version does not belong to the selected work instruction.");
        return new(reader.GetString(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetInt64(6));
    }

    /// <summary>
    /// One deferred transaction covers both the metadata lookup and the content copy, so they read
    /// the same state.
    /// </summary>
    public static void CopyProcedureDocument(string path, string entityId,
        string revisionId, Stream destination)
    {
        using var connection = Open(path);
        using var read = connection.BeginTransaction(deferred: true);
        CopyProcedureDocument(connection, read, entityId, revisionId, destination);
    }

    internal static void CopyProcedureDocument(SqliteConnection connection,
        SqliteTransaction transaction, string entityId, string revisionId,
        Stream destination) => CopyInstructionContent(connection, transaction,
            ReadProcedureDocument(connection, transaction, entityId, revisionId),
            destination);

    /// <summary>
    /// Text counts as editable only when four tests pass. The media type is plain text or markdown,
    /// the stored bytes are at most 1,000,000, they decode as strict UTF-8, and the decoded string
    /// is at most 250,000 UTF-16 characters. Example: 1,000,000 bytes of four-byte characters
    /// decode to 500,000 chars, so the result is false.
    /// </summary>
    internal static bool HasEditableProcedureText(SqliteConnection connection,
        ProcedureRevision row, SqliteTransaction? transaction = null)
    {
        if (row.MediaType is not ("text/plain" or "text/markdown")) return false;
        using var command = connection.CreateCommand();
        if (transaction is not null) command.Transaction = transaction;
        command.CommandText = "SELECT bytes FROM attachment_content " +
            "WHERE content_sha256=$hash";
        command.Parameters.AddWithValue("$hash", row.FrozenContentSha256);
        // A missing content row yields null rather than a byte array, so it also returns false.
        if (command.ExecuteScalar() is not byte[] value ||
            value.Length > 1000000) return false;
        try
        {
            // The second argument makes invalid byte sequences throw instead of being replaced,
            // and the catch turns that into false.
            return new System.Text.UTF8Encoding(false, true)
                .GetString(value).Length <= 250000;
        }
        catch (System.Text.DecoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the instruction's revisions from the current one backwards through the supersedes
    /// links. Each revision carries its actor and time from the action log, its lifecycle state,
    /// summary and source note.
    /// </summary>
    public static IReadOnlyList<ProcedureLibraryRecord> ReadProcedureHistory(
        string path, string entityId)
    {
        using var connection = Open(path);
        var rows = ReadRows<ProcedureRevision>(connection, false)
            .Where(r => r.EntityId == entityId).ToArray();
        if (rows.Length == 0)
            throw new InvalidStoreCommandException("The instruction no longer exists.");
        var actions = new Dictionary<string, (string Actor, DateTimeOffset Occurred)>(
            StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT p.revision_id, a.actor_display_name, a.occurred_at_utc " +
                "FROM procedure_revision p JOIN action_log a ON a.command_id=p.command_id " +
                "WHERE p.entity_id=$entity";
            command.Parameters.AddWithValue("$entity", entityId);
            using var reader = command.ExecuteReader();
            // Dates are parsed with the invariant culture. If one revision has several log
            // entries, the last one read wins.
            while (reader.Read()) actions[reader.GetString(0)] = (reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture));
        }
        var ordered = new List<ProcedureRevision>();
        // Single throws unless Current yields exactly one row for this entity.
        var cursor = Current(rows).Single();
        // Example: A current, superseding B, superseding C gives A, B, C. The count limit stops a
        // cycle from looping forever, and revisions off this chain are left out.
        while (cursor is not null && ordered.Count < rows.Length)
        {
            ordered.Add(cursor);
            cursor = rows.SingleOrDefault(r => r.RevisionId == cursor.SupersedesRevisionId);
        }
        // With no log entry the actor and time stay null.
        return ordered.Select(r => new ProcedureLibraryRecord
        {
            EntityId = r.EntityId, RevisionId = r.RevisionId, ProcedureIdentity = r.ProcedureIdentity,
            RevisionCode = r.RevisionCode, Title = r.Title, EffectiveDate = r.EffectiveDate, RetiredDate = r.RetiredDate,
            MediaType = r.MediaType, Text = ReadProcedureText(connection, r) ?? "",
            EditableText = HasEditableProcedureText(connection, r), ByteLength = ProcedureContentLength(connection, r),
            RecordedBy = actions.TryGetValue(r.RevisionId, out var action) ? action.Actor : null,
            RecordedAtUtc = actions.TryGetValue(r.RevisionId, out var logged) ? logged.Occurred : null,
            SourceNote = ReadProcedureSourceNote(connection, r)
        }).ToArray();
    }

    private static string? ReadProcedureSourceNote(SqliteConnection connection,
        ProcedureRevision procedure, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        if (transaction is not null) command.Transaction = transaction;
        // "instruction:" is twelve characters, so substr from 13 gives the rest of the key.
        // "instruction:WI-7" is compared against a warning key of "WI-7" raised by the same import
        // command.
        command.CommandText = """
SELECT EXISTS(SELECT 1 FROM procedure_revision p
    JOIN import_warning w ON w.command_id=p.command_id
    WHERE p.entity_id=$entity AND p.frozen_content_sha256=$content
      AND substr(p.external_key,1,12)='instruction:' AND w.affected_entity_type='procedures'
      AND w.affected_external_key=substr(p.external_key,13) AND w.code='INSTRUCTION_RICH_TEXT');
""";
        command.Parameters.AddWithValue("$entity", procedure.EntityId);
        command.Parameters.AddWithValue("$content", procedure.FrozenContentSha256);
        // EXISTS yields 0 or 1.
        bool lossy = Convert.ToInt64(command.ExecuteScalar(),
            CultureInfo.InvariantCulture) != 0;
        var notes = new List<string>();
        if (!procedure.EffectiveDate.HasValue) notes.Add("No effective date recorded.");
        if (lossy) notes.Add("Imported as plain text. Original saved in Import review.");
        // Null means there is nothing to note; otherwise the notes are joined with spaces.
        return notes.Count == 0 ? null : string.Join(" ", notes);
    }

    public static RecordFileView ReadRecordFiles(string path, string targetType,
        string targetId, bool aggregate = false, bool allowHistorical = false)
    {
        using var connection = Open(path);
        using var read = connection.BeginTransaction(deferred: true);
        return ReadRecordFiles(connection, targetType, targetId, aggregate,
            allowHistorical);
    }

    private static RecordFileView ReadRecordFiles(SqliteConnection connection,
        string targetType, string targetId, bool aggregate = false,
        bool allowHistorical = false)
    {
        var targets = new HashSet<string>(StringComparer.Ordinal);
        string direct;
        var containsHistorical = false;
        // Guid.Parse throws on a malformed id, and Single throws when the gage has no current
        // revision.
        if (targetType == "gage")
        {
            Guid uuid = Guid.Parse(targetId);
            var gages = ReadRows<GageRevision>(connection, false);
            direct = Current(gages).Single(gage => gage.GageUuid == uuid).RevisionId;
            targets.Add(direct);
            // Aggregation adds current calibrations made against any revision of the gage, so
            // their files are listed alongside the gage's.
            if (aggregate)
            {
                var revisions = gages.Where(gage => gage.GageUuid == uuid)
                    .Select(gage => gage.RevisionId).ToHashSet(StringComparer.Ordinal);
                foreach (var cal in Current(ReadRows<CalibrationRevision>(connection, false))
                    .Where(cal => revisions.Contains(cal.GageRevisionId)))
                    targets.Add(cal.RevisionId);
            }
        }
        else if (targetType == "calibration")
        {
            var calibrations = ReadRows<CalibrationRevision>(connection, false);
            var cal = calibrations.SingleOrDefault(cal => cal.RevisionId == targetId)
                ?? throw new InvalidStoreCommandException("The calibration does not exist.");
            // A calibration is historical when another revision supersedes it. Callers must opt in
            // with allowHistorical to read it.
            containsHistorical = calibrations.Any(cal =>
                cal.SupersedesRevisionId == targetId);
            if (containsHistorical && !allowHistorical)
                throw new InvalidStoreCommandException(
                    "This calibration changed. Reopen its files.");
            direct = cal.RevisionId;
            targets.Add(direct);
        }
        else
            throw new InvalidStoreCommandException(
                "Files must belong to a gage or calibration.");
        // For a historical calibration, the links are narrowed to the targets before Current picks
        // their latest state. Gage photos are excluded either way.
        var links = (containsHistorical
            ? Current(ReadRows<AttachmentLink>(connection, false)
                .Where(link => targets.Contains(link.TargetRevisionId)).ToArray())
            : ReadRows<AttachmentLink>(connection, currentOnly: true))
            .Where(link => targets.Contains(link.TargetRevisionId) &&
                link.Purpose != "gage_photo").ToArray();
        var attachments = ReadRows<AttachmentRevision>(connection, false)
            .ToDictionary(row => row.RevisionId, StringComparer.Ordinal);
        // The version is computed over the direct target's links, removed ones included, while the
        // list leaves out removed links. Aggregated calibration files therefore never change the
        // version. The dictionary lookup throws if a link names an unknown attachment revision,
        // and a null byte length is shown as 0.
        return new(AttachmentIntake.Version(links.Where(link =>
            link.TargetRevisionId == direct)),
            links.Where(link => link.Purpose != "removed").Select(link =>
            {
                AttachmentRevision row = attachments[link.AttachmentRevisionId];
                return new RecordFileInfo(link.RevisionId, row.RevisionId,
                    row.OriginalFilename, row.MimeType, row.ByteLength.GetValueOrDefault(),
                    row.ContentSha256, link.TargetEntityType, link.TargetRevisionId,
                    link.Purpose, row.IsMissing);
            }).OrderBy(file => file.Filename, StringComparer.OrdinalIgnoreCase)
              .ToArray(), containsHistorical);
    }

    public static byte[] ReadAttachmentChunk(string path, string attachmentRevisionId,
        int offset, int count)
    {
        // Chunks are at most 262,144 bytes and must start at or after offset zero.
        if (offset < 0 || count < 1 || count > 262144)
            throw new InvalidStoreCommandException("Invalid file chunk range.");
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        // SQLite substr counts from 1, hence the +1: offset 0 and count 4 read the first four
        // bytes. Attachments marked missing return no row and so throw below.
        command.CommandText = """
SELECT substr(c.bytes, $offset + 1, $count) FROM attachment_content c
JOIN attachment_revision a ON a.content_sha256=c.content_sha256
WHERE a.revision_id=$id AND a.is_missing=0;
""";
        command.Parameters.AddWithValue("$offset", offset);
        command.Parameters.AddWithValue("$count", count);
        command.Parameters.AddWithValue("$id", attachmentRevisionId);
        return command.ExecuteScalar() as byte[]
            ?? throw new InvalidStoreCommandException("The attachment bytes are not available.");
    }

    /// <summary>
    /// Evidence counts only when three things hold. The gage names a restricted-use approval. The
    /// gage revision that approval covered has the same range and unit as this gage. The approval's
    /// calibration is a completed calibration whose outcome is "Fail".
    /// </summary>
    internal static bool HasCurrentRestrictedEvidence(SqliteConnection connection,
        GageRevision gage)
    {
        var id = gage.RestrictedUseApprovalRevisionId;
        if (id is null) return false;
        // Single throws if the approval or its gage revision cannot be found.
        var release = ReadRows<ManagerApprovalRequest>(connection, false)
            .Single(r => r.RevisionId == id);
        var approved = ReadRows<GageRevision>(connection, false)
            .Single(g => g.RevisionId == release.GageRevisionId);
        // Example: units " mm" and "MM" match after trimming and ignoring case, but minimums of 0
        // and 0.5 make the evidence stale.
        if (gage.RangeMinimum != approved.RangeMinimum ||
            gage.RangeMaximum != approved.RangeMaximum ||
            !StringComparer.OrdinalIgnoreCase.Equals(gage.MeasurementUnit?.Trim(),
                approved.MeasurementUnit?.Trim())) return false;
        return ReadRows<CalibrationRevision>(connection, true).Any(c =>
            c.RevisionId == release.CalibrationRevisionId &&
            c.State == CalibrationState.Completed && c.Outcome == "Fail");
    }
}
