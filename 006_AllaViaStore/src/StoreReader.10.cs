/*
 * Assembles the read model of one gage from the SQLite store. ReadGageRecord loads each register
 * table in full through ReadRows, filters rows to the requested gage in memory, and joins them
 * through revision-id dictionaries into a version history, a calibration history and a current
 * record. Attribution for gage and calibration revisions comes from action_log joined on
 * command_id. Photo and procedure bytes come from attachment_content, keyed by SHA-256 hash. Every
 * method works on the open connection it is given, and the remaining helpers turn revision ids
 * into display text and project upcoming due dates from a schedule and its skip calendar.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Builds the full view of one gage. includeHistoricalPhotoBytes decides whether photo bytes
    /// are read for older revisions and for calibrations; the current revision's photos are always
    /// read. includeContent decides whether procedure text and the activity feed are loaded, or
    /// replaced by a placeholder string and null. Throws InvalidStoreCommandException when the gage
    /// has no revisions.
    /// </summary>
    private static GageRecordView ReadGageRecord(
        SqliteConnection connection,
        Guid gageUuid,
        bool includeHistoricalPhotoBytes,
        bool includeContent = true)
    {
        // Tables are read whole and filtered by gage uuid in memory, so lookups below never issue
        // per-row queries except for content bytes and attribution.
        var rows = ReadRows<GageRevision>(connection, false);
        var gages = rows.Where(r => r.GageUuid == gageUuid).ToArray();
        // An unknown uuid yields no rows at all, and this is the only not-found check; every later
        // step assumes at least one revision exists.
        if (gages.Length == 0)
        {
            throw new InvalidStoreCommandException($"Gage '{gageUuid:D}' does not exist.");
        }

        // The current revision is the one that no other revision of this gage supersedes, and
        // Single throws unless exactly one such head exists. Example: B supersedes A and C
        // supersedes B, so the superseded set is {A, B} and C is current.
        var superseded = gages.Where(r => r.SupersedesRevisionId is not null)
            .Select(r => r.SupersedesRevisionId!).ToHashSet(StringComparer.Ordinal);
        var current = gages.Single(r => !superseded.Contains(r.RevisionId));
        var revisionIds = gages.Select(r => r.RevisionId).ToHashSet(StringComparer.Ordinal);
        // Status events are kept as a list rather than indexed, because status is replayed
        // separately for each version below.
        var statusEvents = ReadRows<StatusEvent>(connection, false).Where(r => r.GageUuid == gageUuid).ToArray();
        var statusDefinitions = ReadRows<StatusDefinitionRevision>(connection, false)
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var assignments = ReadRows<AssignmentEvent>(connection, false).Where(r => r.GageUuid == gageUuid).ToArray();
        // People, organisations and places are indexed by revision id across all records, since
        // gage revisions point at specific revisions of them.
        var people = ReadRows<PersonRevision>(connection, false).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var organizations = ReadRows<OrganizationRevision>(connection, false)
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var places = ReadRows<PlaceRevision>(connection, false).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var kinds = ReadRows<PickListItemRevision>(connection, false).ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var schedules = ReadRows<ScheduleRevision>(connection, false).Where(r => r.GageUuid == gageUuid).ToArray();
        var details = ReadRows<GageDetailRevision>(connection, false).Where(r => r.GageUuid == gageUuid).ToArray();
        var determinations = ReadRows<IntervalDeterminationRevision>(connection, false)
            .Where(r => r.GageUuid == gageUuid).ToArray();
        var dueRows = ReadRows<PostedDueDate>(connection, false);
        var dueDates = dueRows.Where(r => r.GageUuid == gageUuid).ToArray();
        var templates = ReadRows<TemplateRevision>(connection, false)
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var testPoints = ReadRows<TestPointRevision>(connection, false);
        var requiredStandardRows = ReadRows<TestPointRequiredStandard>(connection, false);
        // Required standards are grouped per test-point revision so each test point gets its list
        // in one lookup; points with none get an empty array below.
        var requiredStandardsByPoint = requiredStandardRows.GroupBy(
                r => r.TestPointRevisionId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.Ordinal);
        var procedureLinks = ReadRows<GageProcedureLink>(connection, false)
            .Where(r => r.GageUuid == gageUuid).ToArray();
        var procedures = ReadRows<ProcedureRevision>(connection, false)
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customDefinitions = ReadRows<CustomFieldDefinitionRevision>(connection, false)
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customAllowedItems = ReadRows<CustomFieldAllowedItem>(connection, false)
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var customValues = ReadRows<CustomFieldValue>(connection, false)
            .Where(r => r.GageUuid == gageUuid).ToArray();
        var calibrationRows = ReadRows<CalibrationRevision>(connection, false);
        // Only the rows Current returns for this gage are kept, newest calibration date first;
        // ties fall back to creation time and then ordinal revision id, so the order is
        // deterministic.
        var calibrationHistory = Current(calibrationRows)
            .Where(r => r.GageUuid == gageUuid)
            .OrderByDescending(r => r.CalibrationDate)
            .ThenByDescending(r => r.CreatedAtUtc)
            .ThenByDescending(r => r.RevisionId, StringComparer.Ordinal)
            .ToArray();
        // Attribution is requested only for the calibration revisions just selected.
        var calibrationAttribution = ReadCalibrationAttribution(
            connection, calibrationHistory.Select(r => r.RevisionId));
        var skipCalendars = ReadRows<SkipCalendarRevision>(connection, false)
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var skipDates = ReadRows<SkipCalendarDate>(connection, false);
        var links = ReadRows<AttachmentLink>(connection, false).Where(r => r.GageUuid == gageUuid).ToArray();
        // Attachment revisions are limited to those named by this gage's links and keyed by
        // revision id, so a link resolves to the exact revision it holds.
        var attachmentIds = links.Select(r => r.AttachmentUuid).ToHashSet(StringComparer.Ordinal);
        var attachments = ReadRows<AttachmentRevision>(connection, false)
            .Where(r => attachmentIds.Contains(r.AttachmentUuid))
            .ToDictionary(r => r.RevisionId, StringComparer.Ordinal);
        var attribution = ReadGageAttribution(connection, gageUuid);
        var currentGagesByUuid = Current(rows).ToDictionary(r => r.GageUuid);
        // Maps every gage revision id, of any gage, to its uuid; used below to recognise a
        // performer id that is a gage revision rather than a person revision.
        var allGageRevisionToUuid = rows.ToDictionary(r => r.RevisionId, r => r.GageUuid, StringComparer.Ordinal);
        var currentDueRows = Current(dueRows);
        var currentCalibrationRows = Current(calibrationRows);
        var postedDueByGage = currentDueRows
            .Where(r => r.PostedReason == PostedDueReason.External)
            .GroupBy(r => r.GageUuid)
            .ToDictionary(g => g.Key, g => g.Select(r => r.DueDate).Max());
        var calibrationDueByGage = currentCalibrationRows
            .Where(r => r.Result == CalibrationResult.Pass)
            .GroupBy(r => r.GageUuid)
            .ToDictionary(g => g.Key, g => g.Select(r => r.CalibrationDate).Max());
        // Each gage revision becomes one version. Details, test points, procedures, custom values
        // and photos are matched on HeldAtRevisionId, so a version shows what was held at that
        // revision. Status comes from replaying events up to the version's RecordCreatedAtUtc.
        // Owner and location names are null when the id is absent or does not resolve. Versions
        // end up newest first, with ties broken by descending ordinal revision id.
        var history = gages.Select(r => new GageRecordVersion(
            r,
            attribution.TryGetValue(r.RevisionId, out var action) ? action : null,
            r.OwnerPersonRevisionId is null || !people.TryGetValue(r.OwnerPersonRevisionId, out var person) ? null
                : person.DisplayName,
            r.OwnerOrganizationRevisionId is null || !organizations.TryGetValue(r.OwnerOrganizationRevisionId, out var org) ? null
                : org.DisplayName,
            places.TryGetValue(r.CurrentLocationRevisionId, out var pl) ? pl.DisplayName : null,
            ReplaySupport.ReplayCurrentStatus(statusEvents, statusDefinitions, r.RecordCreatedAtUtc),
            details.Where(d => d.HeldAtRevisionId == r.RevisionId).ToArray(),
            testPoints.Where(p => p.HeldAtRevisionId == r.RevisionId)
                .Select(p => new GageTestPoint(
                    p,
                    p.TemplateRevisionId is not null && templates.TryGetValue(p.TemplateRevisionId, out var t)
                        ? t.DisplayName
                        : null,
                    requiredStandardsByPoint.TryGetValue(p.RevisionId, out var s) ? s : Array.Empty<TestPointRequiredStandard>(),
                    p.RevisionId == r.CurrentTestPointRevisionId))
                .ToArray(),
            procedureLinks
                .Where(p => p.HeldAtRevisionId == r.RevisionId
                    && procedures.ContainsKey(p.ProcedureRevisionId))
                .Select(p =>
                {
                    // The Where above already dropped links whose procedure revision is not
                    // loaded, so this indexer always finds its entry.
                    var procedure = procedures[p.ProcedureRevisionId];
                    // With includeContent false the text is a fixed placeholder, which skips one
                    // content query per procedure.
                    return new GageHeldProcedure(
                        p,
                        procedure.DisplayName,
                        procedure.FrozenContentSha256,
                        procedure.MediaType,
                        procedure.OriginalFilename,
                        includeContent
                            ? ReadProcedureText(connection, procedure)
                            : "Procedure text is loaded on demand.");
                })
                .ToArray(),
            customValues.Where(v => v.HeldAtRevisionId == r.RevisionId).Select(v =>
            {
                // Each value must reference a loaded definition revision; the indexer throws
                // KeyNotFoundException otherwise.
                var definition = customDefinitions[v.DefinitionRevisionId];
                // The second argument is true when the value's GageRevisionId is this version's
                // revision id. Allowed items are restricted to those of this definition revision
                // that have no DeactivatedAtRevisionId.
                return new GageCustomFieldValue(
                    v,
                    r.RevisionId == v.GageRevisionId,
                    definition.Label,
                    definition.FieldType,
                    definition.IsRequired,
                    definition.ValidationRule,
                    definition.Unit,
                    CustomFieldDisplay(v, definition, customAllowedItems),
                    definition.AllowedItems.Where(i => i.DefinitionRevisionId == definition.RevisionId
                        && i.DeactivatedAtRevisionId is null).ToArray());
            }).ToArray(),
            links.Where(l => l.HeldAtRevisionId == r.RevisionId && attachments.ContainsKey(l.AttachmentRevisionId)).Select(l =>
            {
                // Bytes are read for the current revision always and for older ones only when
                // includeHistoricalPhotoBytes is set; ReadPhoto throws if the needed content row
                // is absent.
                var photo = ReadPhoto(connection, attachments[l.AttachmentRevisionId],
                    includeHistoricalPhotoBytes || r.RevisionId == current.RevisionId);
                return new GageAttachmentSummary(
                    l.AttachmentUuid, photo.Filename, photo.MimeType, photo.ByteLength, photo.ContentSha256,
                    photo.IsMissing) with { Bytes = photo.Bytes };
            }).ToArray(),
            people,
            organizations,
            places,
            allowedItems: customAllowedItems,
            customFields: customDefinitions))
            .OrderByDescending(v => v.Revision.RecordCreatedAtUtc)
            .ThenByDescending(v => v.Revision.RevisionId, StringComparer.Ordinal)
            .ToArray();
        // Calibration photos are links held at the calibration revision id, and their bytes depend
        // on includeHistoricalPhotoBytes alone, with no exception for the latest calibration.
        var calibrationHistoryRecords = calibrationHistory.Select(r =>
        {
            var photos = links.Where(l => l.HeldAtRevisionId == r.RevisionId
                    && attachments.ContainsKey(l.AttachmentRevisionId))
                .Select(l =>
                {
                    var photo = ReadPhoto(connection, attachments[l.AttachmentRevisionId],
                        includeHistoricalPhotoBytes);
                    return new GageAttachmentSummary(
                        l.AttachmentUuid, photo.Filename, photo.MimeType, photo.ByteLength, photo.ContentSha256,
                        photo.IsMissing) with { Bytes = photo.Bytes };
                }).ToArray();
            // The saved name is the person revision recorded on a Completed calibration; every
            // other result, or an id that does not resolve, gives null.
            var savedDisplayName = r.Result == CalibrationResult.Completed
                && r.PerformedByPersonRevisionId is not null
                && people.TryGetValue(r.PerformedByPersonRevisionId, out var savedPerson)
                ? savedPerson.DisplayName : null;
            // Also limited to Completed results whose gage has a current row. It takes the
            // recorded person's name, or, when the performer id is instead a revision of this same
            // gage, the name of the current gage's owner person. Example: the performer id equals
            // an earlier revision id of this gage and the current gage's owner is person P, so P's
            // name is shown.
            var currentDisplayName = r.Result == CalibrationResult.Completed
                && r.PerformedByPersonRevisionId is not null
                && currentGagesByUuid.TryGetValue(r.GageUuid, out var historyGage)
                && (people.TryGetValue(r.PerformedByPersonRevisionId, out var historicalPerson)
                    || (allGageRevisionToUuid.TryGetValue(
                            r.PerformedByPersonRevisionId, out var historicalGageUuid)
                        && historicalGageUuid == r.GageUuid
                        && historyGage.OwnerPersonRevisionId is not null
                        && people.TryGetValue(historyGage.OwnerPersonRevisionId, out historicalPerson)))
                    ? historicalPerson.DisplayName : null;
            // A vendor organisation name is filled in only for Vendor results.
            var organization = r.Result == CalibrationResult.Vendor
                && r.PerformedByOrganizationRevisionId is not null
                && organizations.TryGetValue(r.PerformedByOrganizationRevisionId, out var vendor)
                ? vendor.DisplayName : null;
            return new GageCalibrationHistoryRecord(
                r,
                calibrationAttribution.TryGetValue(r.RevisionId, out var action) ? action : null,
                currentDisplayName,
                savedDisplayName,
                organization,
                r.LocationRevisionId is null || !places.TryGetValue(r.LocationRevisionId, out var place)
                    ? null : place.DisplayName,
                photos);
        }).ToArray();
        // The current record is taken from the versions before the byte stripping below, then
        // passed through WithCurrentSavedNames.
        var current2 = WithCurrentSavedNames(connection, history.Single(r => r.IsCurrent));
        // When historical bytes were not requested, every version's attachment summaries have
        // Bytes set to null, the current version's entry in this list included.
        var historyPhotos = includeHistoricalPhotoBytes
            ? history
            : history.Select(record => record with
            {
                Attachments = record.Attachments.Select(photo => photo with { Bytes = null }).ToArray(),
            }).ToArray();
        // The activity feed is read only for full-content requests; otherwise the view carries
        // null.
        GageActivity? activity = includeContent
            ? ReadGageActivity(connection, gageUuid)
            : null;
        return new GageRecordView(current2, historyPhotos, calibrationHistoryRecords, activity);
    }

    /// <summary>
    /// Maps each revision id of the gage to the action_log entry of the command that wrote it.
    /// Revisions whose command has no log row are absent from the result, and Dictionary.Add throws
    /// ArgumentException if the join yields one revision id twice.
    /// </summary>
    private static IReadOnlyDictionary<string, StoreAction> ReadGageAttribution(
        SqliteConnection connection, Guid gageUuid)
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
        // The uuid is bound in D format, hyphenated with no braces, which has to match how
        // gage_uuid is stored for the WHERE clause to find rows.
        command.Parameters.AddWithValue("$uuid", gageUuid.ToString("D"));
        using var reader = command.ExecuteReader();
        var actions = new Dictionary<string, StoreAction>(StringComparer.Ordinal);
        while (reader.Read())
        {
            // The timestamp is parsed with the invariant culture and RoundtripKind so its stored
            // offset is kept; columns 8, 10 and 11 may be NULL, the rest are read as required
            // strings.
            actions.Add(reader.GetString(0), new StoreAction(
                reader.GetString(1), reader.GetString(2), reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                reader.GetString(5), reader.GetString(6), reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8), reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }

        return actions;
    }

    /// <summary>
    /// Returns photo metadata, plus the content bytes when includeBytes is set and the attachment
    /// is neither marked missing nor without a hash.
    /// </summary>
    private static GagePhotoRecord ReadPhoto(
        SqliteConnection connection, AttachmentRevision attachment, bool includeBytes = true)
    {
        byte[]? bytes = null;
        if (includeBytes && !attachment.IsMissing && attachment.ContentSha256 is not null)
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT bytes FROM attachment_content WHERE content_sha256=$hash;";
            command.Parameters.AddWithValue("$hash", attachment.ContentSha256);
            // A hash with no content row makes ExecuteScalar return null, which becomes
            // InvalidStoreFileException.
            bytes = command.ExecuteScalar() as byte[]
                ?? throw new InvalidStoreFileException("A gage photo references missing content bytes.");
        }

        // A null ByteLength is reported as 0.
        return new GagePhotoRecord(
            attachment.RevisionId, attachment.OriginalFilename, attachment.MimeType,
            attachment.ByteLength ?? 0, attachment.ContentSha256, bytes, attachment.IsMissing);
    }

    /// <summary>
    /// Maps the given calibration revision ids to the action_log entries of the commands that wrote
    /// them.
    /// </summary>
    private static IReadOnlyDictionary<string, StoreAction> ReadCalibrationAttribution(
        SqliteConnection connection, IEnumerable<string> revisionIds)
    {
        var ids = revisionIds.ToHashSet(StringComparer.Ordinal);
        // An empty id set returns an empty map without running the query.
        if (ids.Count == 0)
        {
            return new Dictionary<string, StoreAction>(StringComparer.Ordinal);
        }

        // The query has no WHERE clause: every calibration row is read and those outside ids are
        // skipped in the loop. Assignment through the indexer means a repeated revision id keeps
        // its last row instead of throwing.
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT c.revision_id, a.command_id, a.command_type, a.command_version,
                   a.occurred_at_utc, a.actor_windows_sid, a.actor_display_name,
                   a.machine_name, a.import_batch_id, a.outcome, a.reason, a.correlation_id
            FROM calibration_revision c
            JOIN action_log a ON a.command_id = c.command_id;
            """;
        using var reader = command.ExecuteReader();
        var actions = new Dictionary<string, StoreAction>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var revisionId = reader.GetString(0);
            if (!ids.Contains(revisionId))
            {
                continue;
            }

            actions[revisionId] = new StoreAction(
                reader.GetString(1), reader.GetString(2), reader.GetString(3),
                DateTimeOffset.Parse(reader.GetString(4), CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind),
                reader.GetString(5), reader.GetString(6), reader.GetString(7),
                reader.IsDBNull(8) ? null : reader.GetString(8), reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11));
        }

        return actions;
    }

    /// <summary>
    /// Returns a procedure's text for display, or a fixed message when it is not inline text or its
    /// content is absent.
    /// </summary>
    private static string ReadProcedureText(SqliteConnection connection, ProcedureRevision procedure)
    {
        // Any media type starting with text/ in any letter case, such as text/plain or
        // TEXT/Markdown, counts as inline text.
        if (!procedure.MediaType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
        {
            return "This procedure is stored as an attached document rather than inline text.";
        }

        using var command = connection.CreateCommand();
        command.CommandText = "SELECT bytes FROM attachment_content WHERE content_sha256=$hash;";
        command.Parameters.AddWithValue("$hash", procedure.FrozenContentSha256);
        // Bytes are decoded as UTF-8; a hash without a content row returns a message instead of
        // throwing.
        return command.ExecuteScalar() is byte[] bytes
            ? System.Text.Encoding.UTF8.GetString(bytes)
            : "Procedure text is missing from the store.";
    }

    /// <summary>
    /// Looks up a revision id and returns display text chosen by row type; a null id, an unknown id
    /// or an unlisted row type gives null. Status definitions supply Name rather than DisplayName.
    /// </summary>
    private static string? RevisionDisplay<T>(string? revisionId, IReadOnlyDictionary<string, T> rows)
        where T : RegisterRow
        => revisionId is not null && rows.TryGetValue(revisionId, out var row)
            ? row switch
            {
                PersonRevision person => person.DisplayName,
                OrganizationRevision organization => organization.DisplayName,
                PlaceRevision place => place.DisplayName,
                PickListItemRevision kind => kind.DisplayName,
                StatusDefinitionRevision label => label.Name,
                _ => null,
            }
            : null;

    /// <summary>
    /// Prefers the owner person's name and falls back to the organisation's, so a person id that
    /// does not resolve still shows the organisation when one is set.
    /// </summary>
    private static string? OwnerDisplay(
        GageRevision gage,
        IReadOnlyDictionary<string, PersonRevision> people,
        IReadOnlyDictionary<string, OrganizationRevision> organizations)
        => RevisionDisplay(gage.OwnerPersonRevisionId, people)
            ?? RevisionDisplay(gage.OwnerOrganizationRevisionId, organizations);

    /// <summary>
    /// Formats a value by the definition's field type using the invariant culture. Example: a
    /// Number 12.5 with unit mm shows as "12.5 mm", and without a unit as "12.5". Dates show as
    /// yyyy-MM-dd, booleans as Yes or No, list values as the allowed item's name. Unset values,
    /// unresolved list items and other types give null.
    /// </summary>
    private static string? CustomFieldDisplay(
        CustomFieldValue value, CustomFieldDefinitionRevision definition,
        IReadOnlyDictionary<string, CustomFieldAllowedItem> allowedItems)
        => definition.FieldType switch
        {
            CustomFieldType.Text => value.TextValue,
            CustomFieldType.Number => value.NumberValue is null
                ? null
                : value.NumberValue.Value.ToString(CultureInfo.InvariantCulture)
                    + (definition.Unit is null ? string.Empty : " " + definition.Unit),
            CustomFieldType.Date => value.DateValue?.ToString(
                "yyyy-MM-dd", CultureInfo.InvariantCulture),
            CustomFieldType.List => value.ListItemRevisionId is not null
                && allowedItems.TryGetValue(value.ListItemRevisionId, out var item)
                ? item.DisplayName : null,
            CustomFieldType.Boolean => value.BooleanValue is null ? null
                : value.BooleanValue.Value ? "Yes" : "No",
            _ => null,
        };

    /// <summary>
    /// Lists up to six upcoming due dates, starting with nextDueDate as given.
    /// </summary>
    private static IReadOnlyList<DateOnly> ProjectDueDates(
        DateOnly? nextDueDate,
        ScheduleRevision? schedule,
        IReadOnlyDictionary<string, SkipCalendarRevision> calendars,
        IReadOnlyList<SkipCalendarDate> skipDates)
    {
        // Projection needs a next due date and a schedule with both interval value and unit that
        // is not paused and has no legacy rules; otherwise the list is empty.
        if (nextDueDate is null || schedule?.IntervalValue is null
            || schedule.IntervalUnit is null
            || schedule.PausedOn is not null || ScheduleDates.HasLegacyRules(schedule))
        {
            return [];
        }

        // The first date is used unchanged; the skip calendar applies only to the dates generated
        // after it.
        var dates = new List<DateOnly> { nextDueDate.Value };
        var candidate = nextDueDate.Value;
        const int horizon = 6;
        // The horizon counts the first date, so the loop adds at most five more.
        for (var index = 1; index < horizon; index++)
        {
            try
            {
                // Each step advances from the raw date, not the skip-adjusted one, so calendar
                // shifts never accumulate; the previous raw date goes in as anchor. Example: if
                // step 2 lands on a skipped day and is moved, step 3 is still computed from step
                // 2's unmoved date.
                var anchor = candidate;
                candidate = ScheduleDates.RawNext(candidate, schedule);
                dates.Add(ApplySkipCalendar(
                    candidate, schedule, calendars, skipDates, anchor));
            }
            catch (Exception exception) when (exception is ArgumentOutOfRangeException
                or InvalidStoreCommandException)
            {
                // An out-of-range date or a store command error ends the projection early, keeping
                // the dates already listed; any other exception propagates.
                break;
            }
        }

        return dates;
    }

    /// <summary>
    /// The schedule's own SkipDirection wins; otherwise the linked skip calendar's DefaultDirection
    /// is used. The result is null when there is no schedule, no calendar id or the calendar
    /// revision is not loaded.
    /// </summary>
    private static string? EffectiveSkipDirection(
        ScheduleRevision? schedule, IReadOnlyDictionary<string, SkipCalendarRevision> calendars)
    {
        if (schedule is null)
        {
            return null;
        }

        if (schedule.SkipDirection is not null)
        {
            return schedule.SkipDirection;
        }

        return schedule.SkipCalendarRevisionId is not null
            && calendars.TryGetValue(schedule.SkipCalendarRevisionId, out var calendar)
            ? calendar.DefaultDirection : null;
    }
}
