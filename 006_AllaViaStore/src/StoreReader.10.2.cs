using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    private static GageRecordView ReadGageRecord(
        SqliteConnection connection,
        Guid gageUuid,
        bool includeHistoricalPhotoBytes,
        bool includeContent = true)
    {
        var gageRevisions = ReadRows<GageRevision>(connection);
        var gageRows = gageRevisions.Where(r => r.GageUuid == gageUuid).ToArray();
        if (gageRows.Length == 0) throw new InvalidStoreCommandException($"Gage '{gageUuid:D}' does not exist.");
        var superseded = gageRows.Where(r => r.SupersedesRevisionId is not null).Select(r => r.SupersedesRevisionId!)
            .ToHashSet(StringComparer.Ordinal);
        // The current revision is the one no other row of this gage supersedes. Single throws when
        // the chain has no such head or more than one.
        var current = gageRows.Single(r => !superseded.Contains(r.RevisionId));
        var revisionIds = gageRows.Select(r => r.RevisionId).ToHashSet(StringComparer.Ordinal);
        var statusEvents = ReadRows<StatusEvent>(connection).Where(r => r.GageUuid == gageUuid).ToArray();
        var statusDefinitions = ReadRows<StatusDefinitionRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var assignments = ReadRows<AssignmentEvent>(connection).Where(r => r.GageUuid == gageUuid).ToArray();
        var people = ReadRows<PersonRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var organizations = ReadRows<OrganizationRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var places = ReadRows<PlaceRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var kinds = ReadRows<PickListItemRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var schedules = ReadRows<ScheduleRevision>(connection).Where(r => r.GageUuid == gageUuid).ToArray();
        var details = ReadRows<GageDetailRevision>(connection).Where(r => r.GageUuid == gageUuid).ToArray();
        var determinations = ReadRows<IntervalDeterminationRevision>(connection).Where(r => r.GageUuid == gageUuid).ToArray();
        var postedDueDates = ReadRows<PostedDueDate>(connection);
        var dueDates = postedDueDates.Where(r => r.GageUuid == gageUuid).ToArray();
        var templates = ReadRows<TemplateRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var testPoints = ReadRows<TestPointRevision>(connection);
        var requiredStandards = ReadRows<TestPointRequiredStandard>(connection);
        // Required standards are grouped per test point and sorted by SortOrder.
        var requiredStandardsByPoint = requiredStandards
            .GroupBy(r => r.TestPointRevisionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.OrderBy(r => r.SortOrder).ToArray(), StringComparer.Ordinal);
        var procedureLinks = ReadRows<GageProcedureLink>(connection).Where(r => r.GageUuid == gageUuid).ToArray();
        var procedures = ReadRows<ProcedureRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customDefinitions = ReadRows<CustomFieldDefinitionRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customAllowedItems = ReadRows<CustomFieldAllowedItem>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customValues = ReadRows<CustomFieldValue>(connection).Where(r => r.GageUuid == gageUuid).ToArray();
        var calibrations = ReadRows<CalibrationRevision>(connection);
        // Performed date, then logged time, then revision id give a fixed newest-first order even
        // when two calibrations share a day.
        var calibrationHistory = Current(calibrations).Where(r => r.GageUuid == gageUuid).OrderByDescending(r => r.PerformedOn)
            .ThenByDescending(r => r.LoggedAt).ThenByDescending(r => r.RevisionId, StringComparer.Ordinal).ToArray();
        var calibrationAttribution = ReadCalibrationAttribution(connection, calibrationHistory.Select(r => r.RevisionId));
        var skipCalendars = ReadRows<SkipCalendarRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var skipDates = ReadRows<SkipCalendarDate>(connection);
        var links = ReadRows<AttachmentLink>(connection).Where(r => r.GageUuid == gageUuid).ToArray();
        var attachmentIds = links.Select(r => r.AttachmentId).ToHashSet(StringComparer.Ordinal);
        // Attachments are limited to those linked to this gage and are keyed by revision id.
        var attachments = ReadRows<AttachmentRevision>(connection).Where(r => attachmentIds.Contains(r.AttachmentId))
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var attributionfile = ReadGageAttribution(connection, gageUuid);
        // ToDictionary throws if two current rows share a gage UUID.
        var currentGagesByUuid = Current(gageRevisions).ToDictionary(r => r.GageUuid);
        // This covers every revision of every gage, so revision ids must be unique across the
        // whole table.
        var allGageRevisionToUuid = gageRevisions.ToDictionary(r => r.RevisionId, r => r.GageUuid, StringComparer.Ordinal);
        var postedDue = Current(postedDueDates);
        var calibrationDue = Current(calibrations);
        // For each gage, the posted due date with the highest revision number wins, and ties go to
        // the lowest revision id.
        var postedDueByGage = postedDue.Where(r => currentGagesByUuid.ContainsKey(r.GageUuid))
            .GroupBy(r => r.GageUuid)
            .ToDictionary(group => group.Key, group => group
                .OrderByDescending(r => r.RevisionNumber)
                .ThenBy(r => r.RevisionId, StringComparer.Ordinal)
                .Select(r => r.DueDate)
                .First());
        var calibrationDueByGage = calibrationDue.Where(r => currentGagesByUuid.ContainsKey(r.GageUuid))
            .GroupBy(r => r.GageUuid)
            .ToDictionary(group => group.Key, group => group
                .Where(r => r.NextDueDate != null).OrderByDescending(r => r.PerformedOn)
                .ThenByDescending(r => r.LoggedAt).ThenBy(r => r.RevisionId, StringComparer.Ordinal)
                .Select(r => r.NextDueDate!.Value).First());
        var revisions = gageRows.OrderByDescending(r => r.OccurredAt)
            .ThenByDescending(r => r.RevisionId, StringComparer.Ordinal)
            .Select(r => new GageRecordVersion(r, r.RevisionId == current.RevisionId,
                attributionfile.GetValueOrDefault(r.RevisionId))).ToArray();
        // calibrationHistory[0] is only read inside the projection, so an empty history never
        // indexes it. The first entry, the newest, is flagged as latest.
        var history = calibrationHistory.Select(r => new GageCalibrationHistoryRecord(r,
            r.RevisionId == calibrationHistory[0].RevisionId, CalibrationPhoto(r, current.GageUuid, attachments, links),
            calibrationAttribution.GetValueOrDefault(r.RevisionId), r.PhotoRole)).ToArray();
        var currentVersion = WithCurrentSavedNames(connection, revisions.Single(r => r.IsCurrent));
        // Only the current version keeps its photo bytes unless historical bytes are requested.
        // This keeps large payloads off older versions.
        var returnedRevisions = includeHistoricalPhotoBytes ? revisions
            : revisions.Select(r => r with { Photo = r.IsCurrent ? r.Photo : r.Photo with { Bytes = null } }).ToArray();
        // Activity is read only when includeContent is true; otherwise it is null.
        return new GageRecordView(currentVersion, returnedRevisions, history, includeContent ? ReadGageActivity(connection, gageUuid) : null);
    }

    private static IReadOnlyDictionary<string, StoreAction> ReadGageAttribution(SqliteConnection connection, Guid gageUuid)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT g.revision_id, a.command_id, a.command_type, a.command_version,
       a.occurred_at_utc, a.actor_windows_sid, a.actor_display_name,
       a.machine_name, a.import_batch_id, a.outcome, a.reason, a.correlation_id
FROM gage_revision g
JOIN action_log a ON a.command_id = g.command_id
WHERE g.gage_uuid=$uuid;
""";
        // The UUID is matched as text in "D" format, so it must be stored the same way.
        command.Parameters.AddWithValue("$uuid", gageUuid.ToString("D"));
        using var reader = command.ExecuteReader();
        var values = new Dictionary<string, StoreAction>(StringComparer.Ordinal);
        while (reader.Read())
        {
            // Add throws if one gage revision joins more than one action_log row.
            values.Add(reader.GetString(0), new StoreAction(
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind),
                reader.GetString(5),
                reader.GetString(6),
                reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8),
                reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }
        return values;
    }

    private static GagePhotoRecord ReadPhoto(SqliteConnection connection, AttachmentRevision attachment, bool includeBytes = true)
    {
        byte[]? bytes = null;
        // Bytes are fetched only when requested, when the photo is not flagged missing, and when
        // it has a hash. Otherwise Bytes stays null.
        if (includeBytes && !attachment.IsMissing && attachment.ContentSha256 is not null)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT bytes FROM attachment_content WHERE content_sha256=$hash;";
            command.Parameters.AddWithValue("$hash", attachment.ContentSha256);
            // A hash that names no content row is treated as a corrupt store, not as a missing
            // photo.
            bytes = command.ExecuteScalar() as byte[] ?? throw new InvalidStoreFileException("A gage photo references missing content bytes.");
        }

        // An unknown byte length is reported as 0.
        return new GagePhotoRecord(attachment.RevisionId, attachment.OriginalFilename, attachment.MimeType,
            attachment.ByteLength.GetValueOrDefault(), attachment.ContentSha256, bytes, attachment.IsMissing);
    }


    /// <summary>
    /// Reads every calibration attribution and filters in memory. An empty wanted set returns at
    /// once without a query.
    /// </summary>
    private static IReadOnlyDictionary<string, StoreAction> ReadCalibrationAttribution(SqliteConnection connection, IEnumerable<string> revisionIds)
    {
        var wanted = revisionIds.ToHashSet(StringComparer.Ordinal);
        if (wanted.Count == 0)
        {
            return new Dictionary<string, StoreAction>(StringComparer.Ordinal);
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT c.revision_id, a.command_id, a.command_type, a.command_version,
       a.occurred_at_utc, a.actor_windows_sid, a.actor_display_name,
       a.machine_name, a.import_batch_id, a.outcome, a.reason, a.correlation_id
FROM calibration_revision c
JOIN action_log a ON a.command_id = c.command_id;
""";
        using var reader = command.ExecuteReader();
        var values = new Dictionary<string, StoreAction>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var revisionId = reader.GetString(0);
            if (wanted.Contains(revisionId))
            {
                // The indexer is used here, so a later row for the same revision replaces an
                // earlier one.
                values[revisionId] = new StoreAction(
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    DateTimeOffset.Parse(reader.GetString(4), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind),
                    reader.GetString(5),
                    reader.GetString(6),
                    reader.GetString(7),
                    reader.IsDBNull(8) ? null : reader.GetString(8),
                    reader.GetString(9),
                    reader.IsDBNull(10) ? null : reader.GetString(10),
                    reader.IsDBNull(11) ? null : reader.GetString(11));
            }
        }
        return values;
    }

    private static string? ReadProcedureText(SqliteConnection connection, ProcedureRevision procedure)
    {
        // Media types that are not text are not decoded; a fixed notice is returned instead.
        if (!procedure.MediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
        {
            return "This procedure is stored as an attached document rather than inline text.";
        }

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT bytes FROM attachment_content WHERE content_sha256=$hash;";
        command.Parameters.AddWithValue("$hash", procedure.FrozenContentSha256);
        // Unlike photos, missing procedure content gives a message instead of an exception.
        // Content is decoded as UTF-8.
        return command.ExecuteScalar() is byte[] bytes ? Encoding.UTF8.GetString(bytes) : "Procedure text is missing from the store.";
    }

    /// <summary>
    /// A null or unknown revision id, or a row type not listed below, gives null.
    /// </summary>
    private static string? RevisionDisplay<T>(string? revisionId, IReadOnlyDictionary<string, T> rows) where T : RegisterRow =>
        revisionId is not null && rows.TryGetValue(revisionId, out var row) ? row switch
        {
            PersonRevision r => r.DisplayName,
            OrganizationRevision r => r.DisplayName,
            PlaceRevision r => r.DisplayName,
            PickListItemRevision r => r.DisplayName,
            StatusDefinitionRevision r => r.Name,
            _ => null
        } : null;

    private static string? OwnerDisplay(GageRevision gage, IReadOnlyDictionary<string, PersonRevision> people,
        IReadOnlyDictionary<string, OrganizationRevision> organizations) =>
        RevisionDisplay(gage.OwnerPersonRevisionId, people) ?? RevisionDisplay(gage.OwnerOrganizationRevisionId, organizations);

    /// <summary>
    /// Numbers use the invariant culture plus the unit, e.g. 12.5 with unit "mm" gives "12.5 mm".
    /// Dates use yyyy-MM-dd. An unknown list item gives null.
    /// </summary>
    private static string? CustomFieldDisplay(CustomFieldValue value, CustomFieldDefinitionRevision definition,
        IReadOnlyDictionary<string, CustomFieldAllowedItem> allowedItems) => definition.FieldType switch
        {
            CustomFieldType.Text => value.TextValue,
            CustomFieldType.Number => value.NumberValue is null ? null : value.NumberValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                (definition.Unit is null ? string.Empty : " " + definition.Unit),
            CustomFieldType.Date => value.DateValue?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            CustomFieldType.List => value.ListItemRevisionId is not null && allowedItems.TryGetValue(value.ListItemRevisionId, out var item) ? item.DisplayName : null,
            CustomFieldType.Boolean => value.BooleanValue is null ? null : value.BooleanValue.Value ? "Yes" : "No",
            _ => null
        };

    /// <summary>
    /// Returns up to six dates: nextDueDate as given, then at most five more. Returns an empty list
    /// when there is no due date, no interval value or unit, the schedule is paused, or it uses
    /// legacy rules.
    /// </summary>
    private static IReadOnlyList<DateOnly> ProjectDueDates(DateOnly? nextDueDate, ScheduleRevision? schedule,
        IReadOnlyDictionary<string, SkipCalendarRevision> calendars, IReadOnlyList<SkipCalendarDate> skipDates)
    {
        if (nextDueDate is null || schedule?.IntervalValue is null || schedule.IntervalUnit is null ||
            schedule.PausedOn is not null || ScheduleDates.HasLegacyRules(schedule)) return [];
        var dates = new List<DateOnly> { nextDueDate.Value };
        var cursor = nextDueDate.Value;
        for (var index = 1; index < 6; index++)
        {
            try
            {
                // The cursor steps from the raw date, so a skip-calendar shift on one date never
                // carries into the next.
                cursor = ScheduleDates.RawNext(cursor, schedule);
                // Only the projected dates go through the skip calendar; the first entry stays
                // unadjusted.
                dates.Add(ApplySkipCalendar(cursor, schedule, calendars, skipDates));
            }
            catch (Exception exception) when (exception is ArgumentOutOfRangeException or InvalidStoreCommandException)
            {
                // Projection stops at the first date that can't be computed and keeps the dates
                // gathered so far.
                break;
            }
        }
        return dates;
    }

    /// <summary>
    /// The schedule's own direction overrides the calendar default. The result is null when there
    /// is no schedule or the calendar id is unknown.
    /// </summary>
    private static string? EffectiveSkipDirection(ScheduleRevision? schedule,
        IReadOnlyDictionary<string, SkipCalendarRevision> calendars)
    {
        if (schedule is null) return null;
        if (schedule.SkipDirection is not null) return schedule.SkipDirection;
        return schedule.SkipCalendarRevisionId is not null && calendars.TryGetValue(schedule.SkipCalendarRevisionId, out var calendar)
            ? calendar.DefaultDirection : null;
    }
}
