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
        bool includeHistoricalPhotoBytes = false,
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
        var statusEvents = ReadRows<StatusEvent>(connection).Where(r => revisionIds.Contains(r.GageRevisionId)).ToArray();
        var statusDefinitions = ReadRows<StatusDefinitionRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var assignments = ReadRows<AssignmentEvent>(connection).Where(r => revisionIds.Contains(r.GageRevisionId)).ToArray();
        var people = ReadRows<PersonRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var organizations = ReadRows<OrganizationRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var places = ReadRows<PlaceRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var kinds = ReadRows<PickListItemRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var schedules = ReadRows<ScheduleRevision>(connection).Where(r => revisionIds.Contains(r.GageRevisionId)).ToArray();
        var details = ReadRows<GageDetailRevision>(connection).Where(r => revisionIds.Contains(r.GageRevisionId)).ToArray();
        var determinations = ReadRows<IntervalDeterminationRevision>(connection).Where(r => revisionIds.Contains(r.GageRevisionId)).ToArray();
        var postedDueDates = ReadRows<PostedDueDate>(connection);
        var dueDates = postedDueDates.Where(r => revisionIds.Contains(r.GageRevisionId)).ToArray();
        var templates = ReadRows<TemplateRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var testPoints = ReadRows<TestPointRevision>(connection);
        var requiredStandards = ReadRows<TestPointRequiredStandard>(connection);
        // Required standards are grouped per test point in stored order.
        var requiredStandardsByPoint = requiredStandards
            .GroupBy(r => r.TestPointRevisionId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.ToArray(), StringComparer.Ordinal);
        var procedureLinks = ReadRows<GageProcedureLink>(connection).Where(r => revisionIds.Contains(r.GageRevisionId)).ToArray();
        var procedures = ReadRows<ProcedureRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customDefinitions = ReadRows<CustomFieldDefinitionRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customAllowedItems = ReadRows<CustomFieldAllowedItem>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customValues = ReadRows<CustomFieldValue>(connection).Where(r => revisionIds.Contains(r.TargetRevisionId)).ToArray();
        var calibrations = ReadRows<CalibrationRevision>(connection);
        // Performed date, then logged time, then revision id give a fixed newest-first order even
        // when two calibrations share a day.
        var calibrationHistory = Current(calibrations).Where(r => revisionIds.Contains(r.GageRevisionId)).OrderByDescending(r => r.PerformedOn)
            .ThenByDescending(r => r.RecordedAtUtc).ThenByDescending(r => r.RevisionId, StringComparer.Ordinal).ToArray();
        var calibrationAttribution = ReadCalibrationAttribution(connection, calibrationHistory.Select(r => r.RevisionId));
        var skipCalendars = ReadRows<SkipCalendarRevision>(connection).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var skipDates = ReadRows<SkipCalendarDate>(connection);
        var links = ReadRows<AttachmentLink>(connection).Where(r => revisionIds.Contains(r.TargetRevisionId) && r.Purpose == "gage_photo").ToArray();
        var attachmentIds = links.Select(r => r.AttachmentRevisionId).ToHashSet(StringComparer.Ordinal);
        // Attachments are limited to those linked to this gage and are keyed by revision id.
        var attachments = ReadRows<AttachmentRevision>(connection).Where(r => attachmentIds.Contains(r.RevisionId))
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var attribution = ReadGageAttribution(connection, gageUuid);
        // ToDictionary throws if two current rows share a gage UUID.
        var currentGagesByUuid = Current(gageRevisions).ToDictionary(r => r.GageUuid);
        // This covers every revision of every gage, so revision ids must be unique across the
        // whole table.
        var allGageRevisionToUuid = gageRevisions.ToDictionary(r => r.RevisionId, r => r.GageUuid, StringComparer.Ordinal);
        var postedDue = Current(postedDueDates);
        var calibrationDue = Current(calibrations);
        // For each gage, the latest posted due date wins, and ties go to the lowest revision id.
        var postedDueByGage = postedDue.Where(r => currentGagesByUuid.ContainsKey(allGageRevisionToUuid[r.GageRevisionId]))
            .GroupBy(r => allGageRevisionToUuid[r.GageRevisionId])
            .ToDictionary(group => group.Key, group => group
                .OrderByDescending(r => r.PostedOn)
                .ThenBy(r => r.RevisionId, StringComparer.Ordinal)
                .Select(r => r.LocalDueDate)
                .First());
        var calibrationDueByGage = calibrationDue.Where(r => r.DueDateAtCompletion != null && currentGagesByUuid.ContainsKey(allGageRevisionToUuid[r.GageRevisionId]))
            .GroupBy(r => allGageRevisionToUuid[r.GageRevisionId])
            .ToDictionary(group => group.Key, group => group
                .OrderByDescending(r => r.PerformedOn)
                .ThenByDescending(r => r.RecordedAtUtc).ThenBy(r => r.RevisionId, StringComparer.Ordinal)
                .Select(r => r.DueDateAtCompletion!.Value).First());
        var projection = new GageVersionProjection(connection, current, includeContent, includeHistoricalPhotoBytes,
            statusEvents, statusDefinitions, assignments, people, organizations, places, kinds, schedules, details,
            determinations, dueDates, templates, testPoints, requiredStandardsByPoint, procedureLinks, procedures,
            customDefinitions, customAllowedItems, customValues, calibrationHistory, calibrationAttribution, skipCalendars,
            skipDates, links, attachments, attribution, currentGagesByUuid, postedDueByGage, calibrationDueByGage);
        var revisions = gageRows.OrderByDescending(r => attribution[r.RevisionId].OccurredAtUtc)
            .ThenByDescending(r => r.RevisionId, StringComparer.Ordinal)
            .Select(projection.ToVersion).ToArray();
        // Calibrations keep the newest-first order of calibrationHistory.
        var history = calibrationHistory.Select(projection.ToCalibrationHistoryRecord).ToArray();
        var currentVersion = WithCurrentSavedNames(connection, revisions.Single(r => r.IsCurrent));
        // Only the current version keeps its photo bytes unless historical bytes are requested.
        // This keeps large payloads off older versions.
        var returnedRevisions = includeHistoricalPhotoBytes ? revisions
            : revisions.Select(r => r with { Photo = r.IsCurrent || r.Photo is null ? r.Photo : r.Photo with { Bytes = null } }).ToArray();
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

    /// <summary>
    /// The lookups ReadGageRecord loads once for one gage, joined to each of its revisions by
    /// revision id.
    /// </summary>
    private sealed partial class GageVersionProjection(
        SqliteConnection connection, GageRevision current, bool includeContent, bool includeHistoricalPhotoBytes,
        StatusEvent[] statusEvents, Dictionary<string, StatusDefinitionRevision> statusDefinitions, AssignmentEvent[] assignments,
        Dictionary<string, PersonRevision> people, Dictionary<string, OrganizationRevision> organizations,
        Dictionary<string, PlaceRevision> places, Dictionary<string, PickListItemRevision> kinds, ScheduleRevision[] schedules,
        GageDetailRevision[] details, IntervalDeterminationRevision[] determinations, PostedDueDate[] dueDates,
        Dictionary<string, TemplateRevision> templates, IReadOnlyList<TestPointRevision> testPoints,
        Dictionary<string, TestPointRequiredStandard[]> requiredStandardsByPoint, GageProcedureLink[] procedureLinks,
        Dictionary<string, ProcedureRevision> procedures, Dictionary<string, CustomFieldDefinitionRevision> customDefinitions,
        Dictionary<string, CustomFieldAllowedItem> customAllowedItems, CustomFieldValue[] customValues,
        CalibrationRevision[] calibrationHistory, IReadOnlyDictionary<string, StoreAction> calibrationAttribution,
        Dictionary<string, SkipCalendarRevision> skipCalendars, IReadOnlyList<SkipCalendarDate> skipDates,
        AttachmentLink[] links, Dictionary<string, AttachmentRevision> attachments, IReadOnlyDictionary<string, StoreAction> attribution,
        Dictionary<Guid, GageRevision> currentGagesByUuid, Dictionary<Guid, DateOnly> postedDueByGage,
        Dictionary<Guid, DateOnly> calibrationDueByGage)
    {
        /// <summary>The required standards of one test point, or none.</summary>
        IEnumerable<TestPointRequiredStandard> ReadRequiredStandards(string testPointRevisionId) =>
            requiredStandardsByPoint.TryGetValue(testPointRevisionId, out var rows) ? rows : [];

        /// <summary>
        /// A gage's posted due date first, then the due date of its latest calibration, otherwise
        /// null.
        /// </summary>
        DateOnly? CurrentDueOn(Guid gageUuid) => postedDueByGage.TryGetValue(gageUuid, out var posted) ? posted
            : calibrationDueByGage.TryGetValue(gageUuid, out var calibrated) ? calibrated : null;

        /// <summary>The revision id of whichever assignee the event names.</summary>
        static string? AssignmentRevision(AssignmentEvent? assignment) =>
            assignment?.AssigneePersonRevisionId ?? assignment?.AssigneeOrganizationRevisionId ?? assignment?.AssigneePlaceRevisionId;

        static string? AssignmentTargetType(AssignmentEvent? assignment) =>
            assignment?.AssigneePersonRevisionId is not null ? "person"
            : assignment?.AssigneeOrganizationRevisionId is not null ? "organization"
            : assignment?.AssigneePlaceRevisionId is not null ? "place" : null;

        /// <summary>
        /// The revision id of the measurement-unit pick list item with the gage's unit name, or
        /// null when the unit is not on that list.
        /// </summary>
        string? UnitRevision(string? unit) => unit is null ? null : Current(kinds.Values)
            .Where(item => unitLists.Contains(item.PickListRevisionId) && item.DisplayName == unit)
            .Select(item => item.RevisionId).FirstOrDefault();

        /// <summary>The current measurement-unit pick lists, read once per gage record.</summary>
        readonly HashSet<string> unitLists = Current(ReadRows<PickListRevision>(connection))
            .Where(list => list.Purpose == "measurement_unit").Select(list => list.RevisionId).ToHashSet(StringComparer.Ordinal);
    }

    private sealed partial class GageVersionProjection
    {
        /// <summary>
        /// Builds the version record for one gage revision from the loaded lookups; the result
        /// depends on the projection's current revision and its content flags.
        /// </summary>
        internal GageRecordVersion ToVersion(GageRevision gage)
        {
            // The newest status event wins: first by greatest EffectiveOn, with no cutoff against
            // any date, then by revision id compared as an ordinal string. For example, two events
            // on the same day resolve to the one whose revision id sorts last.
            var currentStatus = statusEvents.Where(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId)).OrderByDescending(row => row.EffectiveOn).ThenByDescending(row => row.RevisionId, StringComparer.Ordinal).FirstOrDefault();
            // A missing event or unknown definition leaves status null. Status then becomes null
            // and due-list participation defaults to true.
            StatusDefinitionRevision status = currentStatus != null && statusDefinitions.TryGetValue(currentStatus.StatusDefinitionRevisionId, out var statusDefinition) ? statusDefinition : null;
            // Chosen by the same ordering as status: latest EffectiveOn, then the revision id that
            // sorts last.
            var currentAssignment = assignments.Where(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId)).OrderByDescending(row => row.EffectiveOn).ThenByDescending(row => row.RevisionId, StringComparer.Ordinal).FirstOrDefault();
            // An assignment whose EffectiveThrough is earlier than its EffectiveOn, such as one
            // starting on day 10 and ending on day 5, is treated as no assignment. The display,
            // revision id and target type then all come from null.
            if (currentAssignment?.EffectiveThrough is { } futureThrough && futureThrough < currentAssignment.EffectiveOn)
            {
                currentAssignment = null;
            }
            // SingleOrDefault throws if more than one row matches, so each revision may have at
            // most one schedule, detail, determination, posted due date and photo link.
            var schedule = schedules.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));
            var detail = details.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));
            var determination = determinations.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));
            var posted = dueDates.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));
            var link = links.SingleOrDefault(row => StringComparer.Ordinal.Equals(row.TargetRevisionId, gage.RevisionId));
            // Photo bytes are requested only when content is wanted and the revision is current,
            // unless historical photo bytes were asked for. Older revisions pass false for bytes.
            var photo = link != null && attachments.TryGetValue(link.AttachmentRevisionId, out var attachment) ? ReadPhoto(connection, attachment, includeContent && (includeHistoricalPhotoBytes || StringComparer.Ordinal.Equals(gage.RevisionId, current.RevisionId))) : null;
            // Optional lookups: a null id or an id missing from the dictionary yields null rather
            // than throwing.
            PickListItemRevision kind = gage.TypePickListItemRevisionId != null && kinds.TryGetValue(gage.TypePickListItemRevisionId, out var kindRevision) ? kindRevision : null;
            OrganizationRevision manufacturer = gage.ManufacturerOrganizationRevisionId != null && organizations.TryGetValue(gage.ManufacturerOrganizationRevisionId, out var manufacturerRevision) ? manufacturerRevision : null;
            // Looked up with no fallback, unlike the optional lookups around it; the record's
            // timestamp, actor and reason come from this entry.
            var recordAction = attribution[gage.RevisionId];
            var unitRevisionId = UnitRevision(gage.MeasurementUnit);
            TemplateRevision template = gage.TemplateRevisionId != null && templates.TryGetValue(gage.TemplateRevisionId, out var templateRevision) ? templateRevision : null;
            // Test points come from the revision's template, not from the gage row. They are
            // ordered by DisplayOrder, then by name. Required standards are kept only if their
            // gage has a current revision, and their due date comes from CurrentDueOn. Without a
            // template the array is empty.
            var versionTestPoints = template == null ? Array.Empty<GageTestPointRecord>() : testPoints.Where(row => StringComparer.Ordinal.Equals(row.TemplateRevisionId, template.RevisionId)).OrderBy(row => row.DisplayOrder).ThenBy(row => row.Name, StringComparer.Ordinal).Select(row => new GageTestPointRecord
            {
                RevisionId = row.RevisionId, Name = row.Name, Kind = row.Kind, Unit = row.Unit, DecimalPrecision = row.DecimalPrecision, Nominal = row.Nominal, Minimum = row.Minimum, Maximum = row.Maximum,
                LowerTolerance = row.LowerTolerance, UpperTolerance = row.UpperTolerance, ToleranceKind = row.ToleranceKind, Comments = row.Comments,
                Standards = ReadRequiredStandards(row.RevisionId)
                    .Where(link => currentGagesByUuid.ContainsKey(link.StandardGageUuid))
                    .Select(link => { var standard = currentGagesByUuid[link.StandardGageUuid]; return new GageTestPointStandardRecord(standard.GageUuid, standard.HumanGageId, standard.SerialNumber, CurrentDueOn(standard.GageUuid), standard.TraceabilityIdentifier, link.RequirementNote); })
                    .OrderBy(row => row.HumanGageId, StringComparer.OrdinalIgnoreCase).ToArray()
            }).ToArray();
            // Links to procedure revisions that are not loaded are dropped. Text and source note
            // are read through the connection only when content is wanted, and the results are
            // sorted by title, then revision code.
            var versionProcedures = procedureLinks
                .Where(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId))
                .Where(row => procedures.ContainsKey(row.ProcedureRevisionId))
                .Select(row => { var procedure = procedures[row.ProcedureRevisionId]; return new GageProcedureRecord(procedure.RevisionId, procedure.ProcedureIdentity, procedure.RevisionCode, procedure.Title, row.Purpose, procedure.MediaType, includeContent ? ReadProcedureText(connection, procedure) : "", includeContent ? ReadProcedureSourceNote(connection, procedure, null) : null); })
                .OrderBy(row => row.Title, StringComparer.Ordinal).ThenBy(row => row.RevisionCode, StringComparer.Ordinal).ToArray();
            // Values targeting this revision are kept only when their definition is loaded. Each
            // value carries the unretired allowed items of its definition, and the fields are
            // sorted by name ignoring case.
            var versionCustomFields = customValues
                .Where(row => StringComparer.Ordinal.Equals(row.TargetRevisionId, gage.RevisionId))
                .Where(row => customDefinitions.ContainsKey(row.DefinitionRevisionId))
                .Select(row => { var definition = customDefinitions[row.DefinitionRevisionId]; var allowedItems = customAllowedItems.Values
                    .Where(item => StringComparer.Ordinal.Equals(item.DefinitionRevisionId, definition.RevisionId) && !item.IsRetired)
                    .OrderBy(item => item.DisplayOrder)
                    .Select(item => new GageCustomFieldAllowedItem(item.RevisionId, item.DisplayName))
                    .ToArray();
     // CustomFieldDisplay receives the whole item dictionary, not the filtered AllowedItems, so
     // formatting can still see retired items.
     return new GageCustomFieldRecord { DefinitionRevisionId = definition.RevisionId, Name = definition.Name, FieldType = definition.FieldType, Unit = definition.Unit, TextValue = row.TextValue, NumberValue = row.NumberValue, DateValue = row.DateValue, ListItemRevisionId = row.ListItemRevisionId, BooleanValue = row.BooleanValue, DisplayValue = CustomFieldDisplay(row, definition, customAllowedItems), AllowedItems = allowedItems }; })
                .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase).ToArray();
            // Takes the first matching row in calibrationHistory's existing order, with no sorting
            // here, so that order decides which calibration counts as latest.
            var latestCalibration = calibrationHistory.FirstOrDefault(row => StringComparer.Ordinal.Equals(row.GageRevisionId, gage.RevisionId));

            var isCurrent = StringComparer.Ordinal.Equals(gage.RevisionId, current.RevisionId);
            // Precedence is the determination's NextDueDate, then the posted due date, then the
            // schedule's manual date, then CurrentDueOn for the current revision only. A posted
            // row ends the chain even when its LocalDueDate is null. For example, a null
            // determination and a posted row with no date give null, even if the schedule has a
            // manual date.
            var nextDue = determination?.NextDueDate ?? (posted != null ? posted.LocalDueDate : schedule?.ManualDueDate ?? (isCurrent ? CurrentDueOn(gage.GageUuid) : null));
            // An after-pass pause clears the due date for every revision. This runs before the
            // current-revision adjustment, which then receives null.
            if (schedule?.PauseKind == "after-pass") nextDue = null;
            // Only the current revision passes through CurrentScheduleDue; historical revisions
            // keep the value from the chain.
            if (isCurrent) nextDue = CurrentScheduleDue(schedule, nextDue);
            // Attribution for the latest calibration is optional; without it,
            // LastCalibrationRecorder stays null.
            var latestCalibrationAction = latestCalibration != null && calibrationAttribution.TryGetValue(latestCalibration.RevisionId, out var latestCalibrationAction2) ? latestCalibrationAction2 : null;
            // LastCalibrationDate prefers the determination and falls back to the latest
            // calibration only for the current revision. Calibrator, supplier, department and
            // storage location become display names through RevisionDisplay. LastCalibratedBy
            // prefers the technician and falls back to the provider organization.
            // ProjectedDueDates is built from the final nextDue, so an after-pass pause passes
            // null into it.
            return new GageRecordVersion
            {
                GageUuid = gage.GageUuid,
                RevisionId = gage.RevisionId,
                SupersedesRevisionId = gage.SupersedesRevisionId,
                StatusEffectiveOn = currentStatus?.EffectiveOn,
                IsCurrent = isCurrent,
                HumanGageId = gage.HumanGageId,
                Description = gage.Description,
                Notes = gage.Notes,
                Status = status?.Name,
                RestrictedUse = ReadRestrictedUse(connection, gage, status?.Name),
                StatusRevisionId = status?.RevisionId,
                StatusParticipatesInDueList = status?.ParticipatesInDueList ?? true,
                Kind = kind?.DisplayName,
                KindRevisionId = kind?.RevisionId,
                Assignment = AssignmentDisplay(currentAssignment, people, organizations, places),
                AssignmentRevisionId = AssignmentRevision(currentAssignment),
                AssignmentTargetType = AssignmentTargetType(currentAssignment),
                Manufacturer = manufacturer?.DisplayName,
                ManufacturerRevisionId = manufacturer?.RevisionId,
                Department = RevisionDisplay(gage.DepartmentPickListItemRevisionId, kinds),
                DepartmentRevisionId = gage.DepartmentPickListItemRevisionId,
                Model = gage.Model,
                SerialNumber = gage.SerialNumber,
                AssetNumber = gage.AssetNumber,
                TraceabilityIdentifier = gage.TraceabilityIdentifier,
                IsReferenceStandard = gage.IsReferenceStandard,
                StorageLocation = RevisionDisplay(gage.HomePlaceRevisionId, places),
                StorageLocationRevisionId = gage.HomePlaceRevisionId,
                InServiceDate = gage.ServiceDate,
                RetirementDate = gage.RetirementDate,
                Owner = OwnerDisplay(gage, people, organizations),
                OwnerRevisionId = gage.OwnerPersonRevisionId ?? gage.OwnerOrganizationRevisionId,
                OwnerTargetType = gage.OwnerPersonRevisionId != null ? "person" : gage.OwnerOrganizationRevisionId != null ? "organization" : null,
                OwnershipKind = gage.OwnershipKind,
                Calibrator = RevisionDisplay(gage.DefaultProviderOrganizationRevisionId, organizations),
                CalibratorRevisionId = gage.DefaultProviderOrganizationRevisionId,
                EstimatedCalibrationHours = gage.EstimatedCalibrationHours,
                EstimatedCalibrationCost = gage.EstimatedCalibrationCost,
                DrawingNumber = detail?.DrawingNumber,
                DrawingDate = detail?.DrawingDate,
                ChangeLevel = detail?.ChangeLevel,
                PurchaseDate = detail?.PurchaseDate,
                PurchaseCost = detail?.PurchaseCost,
                Supplier = RevisionDisplay(detail?.SupplierOrganizationRevisionId, organizations),
                SupplierRevisionId = detail?.SupplierOrganizationRevisionId,
                GracePeriodDays = detail?.GracePeriodDays,
                MeasurementUnit = gage.MeasurementUnit,
                MeasurementUnitRevisionId = unitRevisionId,
                RangeMinimum = gage.RangeMinimum,
                RangeMaximum = gage.RangeMaximum,
                Resolution = gage.Resolution,
                ClonedFromGageUuid = gage.ClonedFromGageUuid,
                TestPoints = versionTestPoints,
                Procedures = versionProcedures,
                CustomFields = versionCustomFields,
                ScheduleMeaning = schedule?.Meaning ?? ScheduleMeaning.NoSchedule,
                IntervalValue = schedule?.IntervalValue,
                IntervalUnit = schedule?.IntervalUnit,
                CalendarAnchorDate = schedule?.CalendarAnchorDate,
                PausedOn = schedule?.PausedOn,
                PauseKind = schedule?.PauseKind,
                PauseAfterPass = schedule?.PauseAfterPass == true,
                HasLegacyScheduleRules = schedule != null && ScheduleDates.HasLegacyRules(schedule),
                LastCalibrationDate = determination?.LastCalibrationDate ?? (isCurrent ? latestCalibration?.PerformedOn : null),
                NextDueDate = nextDue,
                SkipDirection = EffectiveSkipDirection(schedule, skipCalendars),
                CalendarRevisionId = schedule?.SkipCalendarRevisionId,
                CalendarEntityId = schedule?.SkipCalendarRevisionId != null ? skipCalendars.GetValueOrDefault(schedule.SkipCalendarRevisionId)?.EntityId : null,
                CalendarName = schedule?.SkipCalendarRevisionId != null ? skipCalendars.GetValueOrDefault(schedule.SkipCalendarRevisionId)?.Name : null,
                CalendarDirectionOverride = schedule?.SkipDirection,
                ProjectedDueDates = ProjectDueDates(nextDue, schedule, skipCalendars, skipDates),
                LastCalibratedBy = latestCalibration != null ? RevisionDisplay(latestCalibration.TechnicianPersonRevisionId, people) ?? RevisionDisplay(latestCalibration.ProviderOrganizationRevisionId, organizations) : null,
                LastCalibrationRecorder = latestCalibrationAction?.ActorDisplayName,
                IntervalDeterminationKind = determination?.DeterminationKind,
                OfferedIntervalValue = determination?.OfferedIntervalValue,
                OfferedIntervalUnit = determination?.OfferedIntervalUnit,
                IntervalCitation = determination?.Citation,
                IntervalCitationUri = determination?.CitationUri,
                Photo = photo,
                RecordedAtUtc = recordAction.OccurredAtUtc,
                ActorDisplayName = recordAction.ActorDisplayName,
                ActorWindowsSid = recordAction.ActorWindowsSid,
                RevisionReason = recordAction.Reason
            };
        }

        /// <summary>
        /// Builds one history entry from a calibration revision; missing attribution is allowed and
        /// marks the entry as imported.
        /// </summary>
        internal GageCalibrationHistoryRecord ToCalibrationHistoryRecord(CalibrationRevision calibration)
        {
            // The return value is ignored; when no action exists, calibrationAction is null and
            // RecordedBy uses the fallback text. PerformedBy prefers the technician's display name
            // and falls back to the provider organization, while Provider always shows the
            // organization.
            calibrationAttribution.TryGetValue(calibration.RevisionId, out var calibrationAction);
            return new GageCalibrationHistoryRecord
            {
                RevisionId = calibration.RevisionId,
                State = calibration.State,
                PerformedOn = calibration.PerformedOn,
                PerformedBy = RevisionDisplay(calibration.TechnicianPersonRevisionId, people) ?? RevisionDisplay(calibration.ProviderOrganizationRevisionId, organizations),
                Provider = RevisionDisplay(calibration.ProviderOrganizationRevisionId, organizations),
                RecordedAtUtc = calibration.RecordedAtUtc,
                RecordedBy = calibrationAction?.ActorDisplayName ?? "Imported record",
                WorkType = calibration.WorkType,
                AsFoundCondition = calibration.AsFoundCondition,
                Outcome = calibration.Outcome,
                CertificateNumber = calibration.CertificateNumber,
                ActualHours = calibration.ActualHours,
                ActualCost = calibration.ActualCost,
                Findings = calibration.Findings
            };
        }
    }
}
