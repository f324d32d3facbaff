using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader
{
    /// <summary>
    /// Swaps the schedule's calendar revision for the single current revision of the same calendar.
    /// A due date is therefore always calculated with the latest calendar. A schedule without a
    /// calendar is returned unchanged.
    /// </summary>
    internal static ScheduleRevision CurrentCalculationCalendar(
        ScheduleRevision schedule,
        IReadOnlyDictionary<string, SkipCalendarRevision> calendars)
    {
        if (schedule.SkipCalendarRevisionId is not { } calendarId)
        {
            return schedule;
        }

        if (!calendars.TryGetValue(calendarId, out var referenced))
        {
            throw new InvalidStoreCommandException(
                "The schedule calendar is missing. Review its calendar before calculating a due date.");
        }

        var matches = Current(calendars.Values.Where(c => c.EntityId == referenced.EntityId).ToArray());
        // Zero current revisions, or several conflicting ones, both block the calculation.
        return matches.Count != 1
            ? throw new InvalidStoreCommandException(
                "The schedule calendar has conflicting versions. Review it before calculating a due date.")
            : schedule with { SkipCalendarRevisionId = matches[0].RevisionId };
    }

    public static ShopSettingsView ReadShopSettings(string path)
    {
        using var connection = Open(path);
        // Deferred, so no database lock is taken until the first read.
        using var transaction = connection.BeginTransaction(deferred: true);
        var all = ReadRows<ShopRevision>(connection, false);
        // Exactly one current shop revision must exist, or Single throws.
        var head = Current(all).Single();
        var actors = new Dictionary<string, (string Actor, DateTimeOffset Recorded)>();
        using var actor = connection.CreateCommand();
        actor.Transaction = transaction;
        actor.CommandText = """
            SELECT s.revision_id, a.actor_display_name, a.occurred_at_utc
            FROM shop_revision s JOIN action_log a ON a.command_id=s.command_id
            WHERE s.entity_id=$entity
            """;
        actor.Parameters.AddWithValue("$entity", head.EntityId);
        using (var reader = actor.ExecuteReader())
        {
            while (reader.Read())
            {
                // The indexer lets a later row for the same revision id replace an earlier one
                // rather than throw.
                actors[reader.GetString(0)] = (reader.GetString(1),
                    DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture));
            }
        }

        var versions = new List<ShopSettingsVersion>();
        var cursor = head;
        // Walks the supersedes chain from the head back, newest first. The count bound stops a
        // cyclic chain from looping forever.
        while (cursor is not null && versions.Count < all.Count)
        {
            // Every revision on the chain needs an action_log row, or this lookup throws.
            var metadata = actors[cursor.RevisionId];
            versions.Add(new ShopSettingsVersion(cursor, metadata.Actor, metadata.Recorded));
            // A null or unmatched SupersedesRevisionId gives null and ends the walk. Two rows with
            // the same revision id throw.
            cursor = all.SingleOrDefault(s => s.RevisionId == cursor.SupersedesRevisionId);
        }

        return new ShopSettingsView(
            head,
            versions,
            ReadCertificateNumbering(connection, transaction),
            ReadNumbering(connection, transaction, "gage"));
    }

    public static IReadOnlyList<ShopTemplateView> ReadShopTemplates(string path)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var all = ReadRows<ShopTemplateRevision>(connection, false);
        var versions = ShopTemplateVersions(connection, all);
        // Active templates sort before retired ones (false before true), then by name ignoring
        // case. Revision id breaks ties so the order is stable.
        return Current(all)
            .OrderBy(t => t.IsRetired)
            .ThenBy(t => t.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(t => t.RevisionId, StringComparer.Ordinal)
            .Select(t => new ShopTemplateView(
                versions[t.RevisionId],
                all.Where(h => h.EntityId == t.EntityId)
                    .Select(h => versions[h.RevisionId])
                    .OrderByDescending(h => h.RecordedAtUtc)
                    .ThenBy(h => h.Template.RevisionId, StringComparer.Ordinal)
                    .ToArray()))
            .ToArray();
    }

    public static ShopTemplatePreview ReadShopTemplate(string path, string revisionId)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var captures = ReadRows<ShopTemplateRevision>(connection, false);
        var template = captures.SingleOrDefault(t => t.RevisionId == revisionId)
            ?? throw new InvalidStoreCommandException("The saved template is missing. Reload the library.");
        var source = ReadRows<GageRevision>(connection, false).Single(g => g.RevisionId == template.SourceGageRevisionId);
        // Takes the gage exactly as it was at the captured revision, not its current state.
        var record = ReadGageRecord(connection, source.GageUuid).History.Single(g => g.RevisionId == source.RevisionId);
        var procedures = ReadRows<ProcedureRevision>(connection, false)
            .ToDictionary(p => p.RevisionId);
        var setup = new ShopTemplateSetup(
            View(record.Kind, record.KindRevisionId),
            View(record.MeasurementUnit, record.MeasurementUnitRevisionId),
            record.RangeMinimum,
            record.RangeMaximum,
            record.Resolution,
            record.TestPoints.Select(p => new GageTestPointInput
            {
                Name = p.Name,
                Kind = p.Kind,
                Unit = p.Unit,
                DecimalPrecision = p.DecimalPrecision,
                Nominal = p.Nominal,
                Minimum = p.Minimum,
                Maximum = p.Maximum,
                LowerTolerance = p.LowerTolerance,
                UpperTolerance = p.UpperTolerance,
                ToleranceKind = p.ToleranceKind,
                Comments = p.Comments,
                Standards = p.Standards
                    .Select(s => new GageTestPointStandardInput(s.StandardGageUuid, s.RequirementNote))
                    .ToArray()
            }).ToArray(),
            record.Procedures.Select(p => p with
            {
                Text = ReadProcedureText(connection, procedures[p.RevisionId])
            }).ToArray());

        var snapshot = ShopTemplateVersions(connection, [template])[template.RevisionId];
        return new ShopTemplatePreview(
            snapshot,
            setup,
            !template.IsRetired && !captures.Any(t => t.SupersedesRevisionId == template.RevisionId));
    }

    private static Dictionary<string, ShopTemplateVersion> ShopTemplateVersions(
        SqliteConnection connection,
        IReadOnlyList<ShopTemplateRevision> templates)
    {
        var metadata = new Dictionary<string, (string GageNumber, string Actor, DateTimeOffset Recorded)>(StringComparer.Ordinal);
        using var history = connection.CreateCommand();
        // Reads every template revision, even when only one is wanted.
        history.CommandText = """
            SELECT t.revision_id, g.human_gage_id, a.actor_display_name, a.occurred_at_utc
            FROM shop_template_revision t
            JOIN gage_revision g ON g.revision_id=t.source_gage_revision_id
            JOIN action_log a ON a.command_id=t.command_id;
            """;
        using var reader = history.ExecuteReader();
        while (reader.Read())
        {
            // Add throws if the join yields a revision id twice, for example several action_log
            // rows for one command.
            metadata.Add(reader.GetString(0), (
                reader.GetString(1),
                reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3), CultureInfo.InvariantCulture)));
        }

        // Templates dropped by the inner joins have no metadata entry, so the lookup throws for
        // them.
        return templates.ToDictionary(
            t => t.RevisionId,
            t => new ShopTemplateVersion(
                t,
                metadata[t.RevisionId].GageNumber,
                metadata[t.RevisionId].Actor,
                metadata[t.RevisionId].Recorded),
            StringComparer.Ordinal);
    }

    public static StandardsTraceabilitySnapshot ReadStandardsTraceability(
        string path,
        StandardsTraceabilityOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Length is checked before trimming, so leading and trailing spaces count toward 1000. A
        // null query passes. Blank dates are allowed, but default(DateOnly) is rejected. The order
        // check applies only when both dates are set, because comparing with a null Through is
        // false.
        if (options.Query?.Length > 1000
            || options.FromDate == default(DateOnly)
            || options.ThroughDate == default(DateOnly)
            || options.FromDate is { } f && f > options.ThroughDate)
        {
            throw new InvalidStoreCommandException(
                "Use a search up to 1000 characters and a From date no later than Through. Dates may stay blank.");
        }

        var query = options.Query?.Trim() ?? "";
        // The trimmed query is stored back so the snapshot echoes the text actually matched.
        options = options with { Query = query };
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var calibrations = ReadRows<CalibrationRevision>(connection, false);
        var current = Current(calibrations).Select(c => c.RevisionId)
            .ToHashSet(StringComparer.Ordinal);
        // Keeps every calibration revision in the date range, superseded ones too. isCurrent marks
        // which is the head.
        var selected = calibrations
            .Where(c => OnOrAfter(c.PerformedOn, options.FromDate)
                && OnOrBefore(c.PerformedOn, options.ThroughDate))
            .OrderBy(c => c.PerformedOn).ThenBy(c => c.RevisionId, StringComparer.Ordinal).ToArray();
        var gagesByRevision = ReadRows<GageRevision>(connection, false)
            .ToDictionary(g => g.RevisionId);
        var standardsByCalibration = ReadRows<CalibrationStandardSnapshot>(connection, false)
            .ToLookup(s => s.CalibrationRevisionId);
        var readingsByCalibration = ReadRows<Reading>(connection, false)
            .ToLookup(r => r.CalibrationRevisionId);
        var readingStandardsByReading = ReadRows<ReadingStandardSnapshot>(connection, false)
            .ToLookup(s => s.ReadingRevisionId);
        var frozenByRevision = ReadRows<CalibrationPlanPointFreeze>(connection, false)
            .ToDictionary(p => p.RevisionId);
        var evidence = new List<StandardUseEvidence>();
        // Counts selected calibrations with no standard at either level. The count is taken before
        // the search filter, so a calibration hidden by the query still counts as supported.
        var unsupported = 0;
        foreach (var calibration in selected)
        {
            var calibrationEvidence = new List<StandardUseEvidence>();
            var gageRevision = gagesByRevision[calibration.GageRevisionId];
            var identity = gageRevision.GageUuid;
            var isCurrent = current.Contains(calibration.RevisionId);
            // Calibration-level standards come first in display order. Reading-level standards
            // follow in reading sequence, with revision id breaking ties.
            foreach (var standard in standardsByCalibration[calibration.RevisionId]
                         .OrderBy(s => s.DisplayOrder).ThenBy(s => s.RevisionId, StringComparer.Ordinal))
            {
                calibrationEvidence.Add(new StandardUseEvidence(calibration, identity, isCurrent,
                    standard.RevisionId, standard.ToInput(), null, null, null,
                    gageRevision.HumanGageId));
            }

            foreach (var reading in readingsByCalibration[calibration.RevisionId]
                         .OrderBy(r => r.Sequence).ThenBy(r => r.RevisionId, StringComparer.Ordinal))
            {
                foreach (var standard in readingStandardsByReading[reading.RevisionId]
                             .OrderBy(s => s.RevisionId, StringComparer.Ordinal))
                {
                    calibrationEvidence.Add(new StandardUseEvidence(calibration, identity, isCurrent,
                        standard.RevisionId, CalibrationStandardInput.FromReading(standard),
                        frozenByRevision.GetValueOrDefault(reading.CalibrationPlanPointRevisionId)?.Name,
                        reading.Sequence, reading.RevisionId,
                        gageRevision.HumanGageId));
                }
            }

            if (calibrationEvidence.Count == 0)
            {
                unsupported++;
            }

            evidence.AddRange(calibrationEvidence.Where(item => MatchesStandard(item, options)));
        }

        return new StandardsTraceabilitySnapshot(
            ReadRows<ShopRevision>(connection, true).Single(), options, selected.Length, unsupported, evidence);
    }

    public static StatusRuleView ReadStatusRule(string path, string revisionId, Guid? requestId = null)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        // True only when a request id is given and a status revision with the id
        // StatusRuleCommand.RevisionId derives from it already exists.
        return StatusRuleContext(connection, revisionId) with
        {
            RequestRecorded = requestId is { } id && ReadRows<StatusDefinitionRevision>(connection, false)
                .Any(s => s.RevisionId == StatusRuleCommand.RevisionId(id))
        };
    }

    private static StatusRuleView StatusRuleContext(SqliteConnection connection, string revisionId)
    {
        var definitions = ReadRows<StatusDefinitionRevision>(connection, false)
            .ToDictionary(s => s.RevisionId);
        if (!definitions.TryGetValue(revisionId, out var selected))
        {
            throw new InvalidStoreCommandException("That status is missing. Reload Settings.");
        }

        // The view always describes the head of the entity, even when an older revision id is
        // passed. ReviewStatusRule relies on this: stale input then differs from the head id and
        // is rejected.
        var head = Current(definitions.Values.Where(s => s.EntityId == selected.EntityId).ToArray()).Single();
        var allGages = ReadRows<GageRevision>(connection, false).ToDictionary(g => g.RevisionId);
        var currentGages = Current(allGages.Values.ToArray()).ToDictionary(g => g.RevisionId);
        // Gages that once took this status but whose revision is no longer current. Events naming
        // an unknown gage revision are dropped.
        var nonexistent = ReadRows<StatusEvent>(connection, true)
            .Where(e => e.NewStatusRevisionId == head.RevisionId && e.GageRevisionId is not null
                && allGages.ContainsKey(e.GageRevisionId) && !currentGages.ContainsKey(e.GageRevisionId))
            .Select(e =>
            {
                var history = allGages[e.GageRevisionId!];
                return new StatusRuleGage(history.GageUuid, history.Display);
            })
            .OrderBy(g => g.GageUuid)
            .ToArray();
        var pending = ReadRows<CalibrationRevision>(connection, true)
            .Where(c => c.State == CalibrationState.Draft)
            .ToDictionary(c => c.RevisionId);
        // Results requests made under this status on calibrations still in draft.
        var returned = ReadRows<CalibrationWorkflowRevision>(connection, true)
            .Where(w => w.StatusRevisionId == head.RevisionId
                && w.Action == CalibrationWorkflowAction.ResultsRequested
                && pending.ContainsKey(w.CalibrationRevisionId))
            .Select(w => new StatusRuleReturn(
                pending[w.CalibrationRevisionId].Display, w.OccurredAtUtc))
            .OrderBy(w => w.CalibrationRevisionId, StringComparer.Ordinal)
            .ToArray();
        // A retired term is checked first, so its message wins. Workflow names match exactly,
        // including case.
        var lockedReason = head.IsRetired
            ? "This pick-list term is retired. Existing records keep it; no new rule can be set here."
            : GageRetirement.IsRetiredStatus(head)
                || head.Name is "Out for Calibration" or "Out of Tolerance" or "Failed verification check"
                || head.Meaning == "reviewed_restricted_use"
                ? "This status is controlled by retirement or calibration workflow. Change the gage through that workflow, not its due-list rule."
                : null;
        return new StatusRuleView(head, lockedReason, nonexistent, returned);
    }

    public static StatusRuleReview PreviewStatusRule(string path, StatusRuleInput input)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReviewStatusRule(connection, input);
    }

    internal static StatusRuleReview ReviewStatusRule(SqliteConnection connection, StatusRuleInput input)
    {
        // RequestId must be non-empty. The reason must not be blank and may be at most 5000
        // characters, whitespace included.
        if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.Reason)
                || input.Reason.Length > 5000)
        {
            throw new InvalidStoreCommandException(
                "Give a reason for this due-list change (up to 5,000 characters).");
        }

        var view = StatusRuleContext(connection, input.StatusRevisionId);
        if (view.Definition.RevisionId != input.StatusRevisionId)
        {
            throw new InvalidStoreCommandException("The status changed. Reopen its current rule before reviewing.");
        }

        if (view.LockedReason is { } locked)
        {
            throw new InvalidStoreCommandException(locked);
        }

        // A request that leaves the rule as it is gets rejected rather than saved as an empty
        // change.
        if (view.Definition.ParticipatesInDueList == input.ParticipatesInDueList)
        {
            throw new InvalidStoreCommandException("The due-list rule is unchanged. Nothing needs saving.");
        }

        // Subject receives the JSON of the input together with the whole view, not the input
        // alone.
        return new StatusRuleReview(input, view,
            AccessPasswords.Subject(JsonSerializer.Serialize(new { input, view })));
    }

    internal static StatusDefinitionRevision CurrentStatusForAssignment(
        SqliteConnection connection,
        string revisionId)
    {
        var all = ReadRows<StatusDefinitionRevision>(connection, false);
        var prior = all.Single(s => s.RevisionId == revisionId);
        var head = Current(all.Where(s => s.EntityId == prior.EntityId).ToArray()).Single();
        // An assignment moves to the latest revision only when its name and meaning both still
        // match the picked revision. A rename or a new meaning keeps the picked revision, so the
        // status a user chose is never silently swapped for a different one.
        return head.Name == prior.Name && head.Meaning == prior.Meaning ? head : prior;
    }
}
