using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;
public static partial class StoreReader
{
    /// <summary>
    /// Builds the custody view for the current revision of a gage. Throws when the gage has no
    /// current revision.
    /// </summary>
    internal static (GageRevision Gage, CustodyView View) ReadCustodyContext(SqliteConnection connection, Guid uuid)
    {
        var gages = ReadRows<GageRevision>(connection, false);
        var gage = Current(gages).SingleOrDefault(g => g.GageUuid == uuid) ?? throw new InvalidStoreCommandException("Select a saved gage before recording custody.");
        // This holds every revision of the gage, current or superseded. Calibrations and legacy
        // custody facts match any of them, while status and schedule match only the current
        // revision.
        var ids = gages.Where(g => g.GageUuid == uuid).Select(g => g.RevisionId).ToHashSet();
        var records = ReadRows<CustodyTransaction>(connection, false).Where(t => t.GageUuid == uuid).ToArray();
        var currentRecord = Current(records).SingleOrDefault();
        var checkoutId = currentRecord?.CheckoutRevisionId;
        // Single throws if the checkout id points at a record outside this gage's transactions.
        var currentCheckout = checkoutId is null ? null : records.Single(t => t.RevisionId == checkoutId);
        var shop = ReadRows<ShopRevision>(connection, true).Single();
        var today = ShopClock.Today(shop.TimeZoneId);
        // Statuses dated after shop-local today are ignored. On the same effective date, the
        // highest revision id (ordinal) wins.
        var status = ReadRows<StatusEvent>(connection, true).Where(s => s.GageRevisionId == gage.RevisionId && s.EffectiveOn <= today).OrderByDescending(s => s.EffectiveOn).ThenByDescending(s => s.RevisionId, StringComparer.Ordinal).FirstOrDefault();
        var statusType = status is null ? null : ReadRows<StatusDefinitionRevision>(connection, false).Single(s => s.RevisionId == status.StatusDefinitionRevisionId);
        var calibrations = ReadRows<CalibrationRevision>(connection, true).Where(c => ids.Contains(c.GageRevisionId)).ToArray();
        var schedule = ReadRows<ScheduleRevision>(connection, true).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
        var due = ReadGageRecord(connection, uuid, false, false).Current.NextDueDate;
        // Checks run in a fixed order, and the first match wins. Retired comes first, then a draft
        // calibration, then a status outside the due list, then a paused schedule, then the
        // schedule meaning, then the due date. For example, with a 14-day horizon, a due date 10
        // days out reads "Due soon". A null or negative horizon counts as 0, so any date after
        // today reads "Not yet due".
        string currentState = GageRetirement.IsRetired(gage, statusType, today) ? "Retired" : calibrations.Any(c => c.State == CalibrationState.Draft) ? "In progress" : statusType is not null && !statusType.ParticipatesInDueList ? "Not in due list" : schedule?.PausedOn is not null ? "Paused — resume before use" : schedule switch {
            null => "No schedule", { Meaning: ScheduleMeaning.NotApplicable } => "Not applicable", { Meaning: ScheduleMeaning.NoSchedule } => "No schedule",
            { Meaning: ScheduleMeaning.NeverCalibrated } => "Never calibrated", _ when due is null => "Never calibrated", _ when due < today => "Overdue", _ when due == today => "Due today",
            _ when due.Value.DayNumber - today.DayNumber <= Math.Max(0, shop.DueListHorizonDays ?? 0) => "Due soon", _ => "Not yet due" };
        // The first matching reason is the one shown, so an open checkout is reported before
        // anything else. Status names are trimmed and compared ignoring case. A status whose
        // meaning is unverified_import skips the name list and lands on the final "unverified"
        // branch. Null means none of these checks block.
        string? scheduleBlock = currentCheckout is not null ? "A checkout is already recorded. Return it before checking it out again." :
            GageRetirement.IsRetired(gage, statusType, today) ? "This gage is retired. Reactivate it before production checkout." :
            calibrations.Any(c => c.State == CalibrationState.Draft) ? "Calibration or verification is in progress. Production checkout is unavailable." :
            PendingVerificationFailures(connection, uuid).Count > 0 ? "A failed verification check still has an unreleased hold." :
            schedule?.PausedOn is not null ? "The calibration schedule is paused. Resume it explicitly before production checkout." :
            statusType?.Name.Trim() is { } statusName && !statusType.Meaning.Equals("unverified_import", StringComparison.Ordinal) && new[] { "Out of Tolerance", "Out for Calibration", "Failed verification check", "Awaiting initial calibration" }
            .Contains(statusName, StringComparer.OrdinalIgnoreCase) ? "The gage's current status prevents production checkout." :
            statusType is null || statusType.Meaning.Equals("unverified_import", StringComparison.Ordinal) ? "Availability is not recorded or is unverified. Review and save the gage's status first." : null;
        var usage = ReadUsageContext(connection, uuid).Summary;
        // The usage reason surfaces only when every check above passed.
        scheduleBlock ??= usage.ProductionBlockReason;
        // ToDictionary throws if a revision id repeats.
        var people = ReadRows<PersonRevision>(connection, false).ToDictionary(r => r.RevisionId, r => r.DisplayName);
        var organizations = ReadRows<OrganizationRevision>(connection, false).ToDictionary(r => r.RevisionId, r => r.DisplayName);
        var places = ReadRows<PlaceRevision>(connection, false).ToDictionary(r => r.RevisionId, r => r.DisplayName);
        // Missing or blank parts are dropped before joining, so no empty " · " separators appear.
        // Legacy facts from both tables are merged and sorted newest first.
        var legacy = ReadRows<CustodyEvent>(connection, false).Where(r => ids.Contains(r.GageRevisionId)).Select(r => new LegacyCustodyFact(r.RevisionId, r.OccurredAt, string.Join(" · ", new[] { "Historical custody · direction unknown", Name(r.CustodianPersonRevisionId, people), Name(r.CustodianOrganizationRevisionId, organizations),
            Name(r.FromPlaceRevisionId, places) is { } fromPlace ? "From: " + fromPlace : null, Name(r.ToPlaceRevisionId, places) is { } toPlace ? "To: " + toPlace : null, r.JobReference, r.Note }.Where(v => !string.IsNullOrWhiteSpace(v)))))
            .Concat(ReadRows<CustodyObservation>(connection, false).Where(r => ids.Contains(r.GageRevisionId)).Select(r => new LegacyCustodyFact(r.RevisionId, r.ObservedAt, "Historical observation · " + r.Observation)))
            .OrderByDescending(r => r.OccurredAt).ToArray();
        // This walks supersedes links from the current record backwards, so the chain is newest
        // first. Single throws if a link leaves this gage's records.
        var chain = new List<CustodyTransaction>(); for (var c = currentRecord; c is not null; c = c.SupersedesRevisionId is null ? null : records.Single(t => t.RevisionId == c.SupersedesRevisionId)) chain.Add(c);
        return (gage, new(uuid, gage.HumanGageId, currentRecord?.RevisionId, currentCheckout, statusType?.Name,
            due, currentState, scheduleBlock, chain, legacy, usage));
    }
    /// <summary>
    /// Returns one entry per audit command that created or targeted any row belonging to this gage,
    /// newest first.
    /// </summary>
    private static IReadOnlyList<GageActivityEntry> ReadGageActivity(SqliteConnection connection, Guid gageUuid)
    {
        using var command = connection.CreateCommand(); command.Parameters.AddWithValue("$uuid", gageUuid.ToString("D"));
        // owned is MATERIALIZED because events reads it twice. The action_target arm carries a
        // NULL fact, so it links a command to a row without adding a fact line. UNION drops a
        // target row only when the owning command also targeted it with a NULL fact. In the
        // attachment arm, gage_photo changes, repeated removals and unchanged re-links give a NULL
        // fact, so they add no fact line. IS compares purposes so that two NULLs count as equal.
        command.CommandText = """
WITH gages AS (SELECT * FROM gage_revision WHERE gage_uuid=$uuid),
calibrations AS (SELECT c.* FROM calibration_revision c JOIN gages g ON g.revision_id=c.gage_revision_id),
files AS (SELECT l.* FROM attachment_link l WHERE
    (l.target_entity_type='GageRevision' AND l.target_revision_id IN (SELECT revision_id FROM gages)) OR
    (l.target_entity_type='CalibrationRevision' AND l.target_revision_id IN (SELECT revision_id FROM calibrations))),
owned(kind, revision_id, command_id, fact) AS MATERIALIZED (
    SELECT 'GageRevision', revision_id, command_id, 'Gage ID: ' || human_gage_id FROM gages
    UNION ALL
    SELECT 'CalibrationRevision', revision_id, command_id,
        work_type || ' · Performed: ' || performed_on || ' · ' ||
        CASE state WHEN 0 THEN 'In progress' WHEN 1 THEN 'Completed' WHEN 2 THEN 'Voided' WHEN 3 THEN 'Superseded' ELSE 'Unknown state' END ||
        ' · Outcome: ' || CASE WHEN outcome='' THEN 'Not recorded' ELSE outcome END FROM calibrations
    UNION ALL
    SELECT 'StatusEvent', s.revision_id, s.command_id, 'Status: ' || d.name || ' · Effective: ' || s.effective_on
        FROM status_event s JOIN status_definition_revision d ON d.revision_id=s.status_definition_revision_id
        WHERE s.gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'AssignmentEvent', s.revision_id, s.command_id, 'Assignment effective: ' || s.effective_on ||
        COALESCE(' · ' || p.display_name, ' · ' || o.display_name, ' · ' || l.display_name, '')
        FROM assignment_event s LEFT JOIN person_revision p ON p.revision_id=s.assignee_person_revision_id
        LEFT JOIN organization_revision o ON o.revision_id=s.assignee_organization_revision_id
        LEFT JOIN place_revision l ON l.revision_id=s.assignee_place_revision_id
        WHERE s.gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'ScheduleRevision', revision_id, command_id, 'Schedule: ' ||
        CASE meaning WHEN 0 THEN 'Scheduled' WHEN 1 THEN 'No schedule' WHEN 2 THEN 'Never calibrated' WHEN 3 THEN 'Not applicable' ELSE 'Unknown' END ||
        COALESCE(' · Interval: ' || interval_value || ' ' || interval_unit, '')
        FROM schedule_revision WHERE gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'PostedDueDate', revision_id, command_id, 'Posted due: ' || local_due_date || ' · ' || provenance
        FROM posted_due_date WHERE gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'GageDetailRevision', revision_id, command_id, NULL FROM gage_detail_revision WHERE gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'IntervalDeterminationRevision', revision_id, command_id, NULL FROM interval_determination_revision WHERE gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'GageProcedureLink', revision_id, command_id, NULL FROM gage_procedure_link WHERE gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'CustodyTransaction', revision_id, command_id, 'Custody: ' || kind ||
        COALESCE(' · Holder: ' || holder, '') || COALESCE(' · Destination: ' || destination, '') || COALESCE(' · Job: ' || job_reference, '')
        FROM custody_transaction WHERE gage_uuid=$uuid
    UNION ALL
    SELECT 'CustodyEvent', revision_id, command_id, 'Legacy custody fact · Source time: ' || occurred_at || COALESCE(' · ' || note, '')
        FROM custody_event WHERE gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'CustodyObservation', revision_id, command_id, 'Legacy custody observation · Source time: ' || observed_at || ' · ' || observation
        FROM custody_observation WHERE gage_revision_id IN (SELECT revision_id FROM gages)
    UNION ALL
    SELECT 'UsageRevision', revision_id, command_id, 'Usage: ' || kind || ' · Unit: ' || unit ||
        COALESCE(' · Reading: ' || meter_reading, '') || ' · Limit: ' || "limit" || ' · Counts: ' || counting_rule
        FROM usage_revision WHERE gage_uuid=$uuid
    UNION ALL
    SELECT 'AffectedWorkReviewRevision', revision_id, command_id, 'Affected-work review' || COALESCE(' · Cause: ' || cause, '') ||
        COALESCE(' · Incident: ' || incident_on, '') FROM affected_work_review_revision WHERE calibration_revision_id IN (SELECT revision_id FROM calibrations)
    UNION ALL
    SELECT 'AttachmentRevision', a.revision_id, a.command_id, NULL FROM attachment_revision a
        WHERE a.revision_id IN (SELECT attachment_revision_id FROM files)
    UNION ALL
    SELECT 'AttachmentLink', f.revision_id, f.command_id,
        CASE
        WHEN f.purpose='gage_photo' OR old.purpose='gage_photo' THEN NULL
        WHEN f.purpose='removed' AND old.purpose='removed' THEN NULL
        WHEN f.purpose='removed' THEN 'File removed: ' || COALESCE(oldfile.original_filename, a.original_filename) ||
            ' · Original purpose: ' || COALESCE(old.purpose, 'Not recorded')
        WHEN old.revision_id IS NULL THEN 'File added: ' || a.original_filename
        WHEN f.attachment_revision_id=old.attachment_revision_id AND f.purpose IS old.purpose THEN NULL
        WHEN a.supersedes_revision_id=old.attachment_revision_id AND a.original_filename<>oldfile.original_filename
            THEN 'File renamed: ' || oldfile.original_filename || ' → ' || a.original_filename
        ELSE 'File reference changed: ' || a.original_filename END
        FROM files f JOIN attachment_revision a ON a.revision_id=f.attachment_revision_id
        LEFT JOIN files old ON old.revision_id=f.supersedes_revision_id
        LEFT JOIN attachment_revision oldfile ON oldfile.revision_id=old.attachment_revision_id
), events(command_id, kind, revision_id, fact) AS (
    SELECT command_id, kind, revision_id, fact FROM owned
    UNION
    SELECT t.command_id, o.kind, o.revision_id, NULL FROM action_target t
        JOIN owned o ON o.kind=t.target_entity_type AND o.revision_id=t.target_revision_id
)
SELECT a.command_id, a.command_type, a.occurred_at_utc, a.actor_display_name, a.outcome, a.reason,
       e.kind, e.revision_id, e.fact
FROM events e JOIN action_log a ON a.command_id=e.command_id
ORDER BY a.occurred_at_utc DESC, a.command_id, e.kind, e.revision_id;
""";
        using var reader = command.ExecuteReader(); var groups = new Dictionary<string, GageActivityBuilder>(StringComparer.Ordinal);
        while (reader.Read())
        {
            var id = reader.GetString(0);
            // The header comes from the first row of each command. Every row of a command joins
            // the same action_log row, so later rows carry the same values. The timestamp is
            // parsed with the invariant culture.
            var builder = groups.TryGetValue(id, out var existing) ? existing : groups[id] = new GageActivityBuilder(new(id, reader.GetString(1),
                DateTimeOffset.Parse(reader.GetString(2), System.Globalization.CultureInfo.InvariantCulture),
                reader.GetString(3), reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5), [], [], []));
            var kind = reader.GetString(6); var revisionId = reader.GetString(7);
            if (kind == "GageRevision") builder.Gages.Add(revisionId);
            if (kind == "CalibrationRevision") builder.Calibrations.Add(revisionId);
            // Rows with a NULL fact still record the gage or calibration revision touched, but add
            // no fact line.
            if (!reader.IsDBNull(8)) builder.Facts.Add(new(kind, revisionId, reader.GetString(8)));
        }
        // Facts and ids are sorted ordinally, so output does not depend on the order SQLite
        // returns rows. Equal timestamps fall back to command id.
        return [.. groups.Values.Select(e => e.Value with { Facts = [.. e.Facts.OrderBy(f => f.Kind, StringComparer.Ordinal).ThenBy(f => f.RevisionId, StringComparer.Ordinal)],
            GageRevisionIds = [.. e.Gages.Order(StringComparer.Ordinal)], CalibrationRevisionIds = [.. e.Calibrations.Order(StringComparer.Ordinal)] })
            .OrderByDescending(e => e.RecordedAtUtc).ThenBy(e => e.CommandId, StringComparer.Ordinal)];
    }
    public static IReadOnlyList<GageEvidenceSnapshot> ReadGageLabelBatch(string path, IReadOnlyList<GageLabelSelection> selection, int copies)
    {
        // Limits are 1–256 gages, 1–32 copies, and at most 256 labels in total. For example, 8
        // gages × 32 copies = 256 passes, while 9 × 32 = 288 is rejected.
        if (selection is null || selection.Count is < 1 or > 256 || copies is < 1 or > 32 || selection.Count * copies > 256)
            throw new InvalidStoreCommandException("Choose at least one gage and 1-32 copies per gage, with at most 256 labels per PDF. Nothing was omitted.");
        // The whole selection is validated before the store is opened, so a bad batch never
        // reaches the database.
        foreach (var item in selection)
        {
            if (item is null || item.GageUuid == Guid.Empty)
                throw new InvalidStoreCommandException("A selected gage has no saved identity. Refresh the list; no labels were prepared.");
            if (string.IsNullOrWhiteSpace(item.RevisionId))
                throw new InvalidStoreCommandException($"Selected gage {item.GageUuid:D} has no saved revision. Refresh the list; no labels were prepared.");
        }
        // A repeated gage is rejected rather than merged.
        var duplicate = selection.GroupBy(s => s.GageUuid).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new InvalidStoreCommandException($"Selected gage {duplicate.Key:D} appears more than once. No labels were prepared.");
        // Every snapshot is read inside one transaction, so all labels reflect the same saved
        // state.
        using var connection = Open(path); using var tx = connection.BeginTransaction(true);
        var shop = ReadRows<ShopRevision>(connection, true).Single();
        var snapshots = new List<GageEvidenceSnapshot>();
        var gages = ReadRows<GageRevision>(connection, true).ToDictionary(g => g.GageUuid);
        foreach (var item in selection)
        {
            if (!gages.TryGetValue(item.GageUuid, out var gage))
                throw new InvalidStoreCommandException($"Selected gage {item.GageUuid:D} is missing. Refresh the list; no labels were prepared.");
            // A single stale revision rejects the whole batch, so labels are all-or-nothing.
            if (gage.RevisionId != item.RevisionId)
                throw new InvalidStoreCommandException($"Gage {gage.HumanGageId} changed. Refresh the list and review the batch; no labels were prepared.");
            var view = ReadGageRecord(connection, item.GageUuid, false, false);
            // Label snapshots carry no record files.
            snapshots.Add(new(view, shop, new("not-requested-for-label", [], false)));
        }
        return snapshots;
    }
    public static GageEvidenceSnapshot ReadGageEvidence(string path, Guid gageUuid, string expectedRevisionId)
    {
        using var connection = Open(path); using var tx = connection.BeginTransaction(true);
        var view = ReadGageRecord(connection, gageUuid, false, false);
        // The revision is compared after reading, inside the same transaction, so the report
        // matches exactly the revision the caller reviewed.
        if (view.Current.RevisionId != expectedRevisionId)
            throw new InvalidStoreCommandException("This gage changed. Reopen its current saved record before preparing a report. Your draft has not been saved or discarded.");
        var shop = ReadRows<ShopRevision>(connection, true).Single();
        return new(view, shop, ReadRecordFiles(connection, "gage", gageUuid.ToString("D"), false, false));
    }
    /// <summary>
    /// Every gage_revision row counts as occupied, including superseded ones.
    /// </summary>
    internal static CertificateNumberPreview FindAvailableGageNumber(SqliteConnection connection, SqliteTransaction tx, string prefix, int width, long next)
    {
        using var command = connection.CreateCommand(); command.Transaction = tx;
        command.CommandText = "SELECT human_gage_id FROM gage_revision";
        // Comparison ignores case, so "ab-7" counts as taken when "AB-7" exists.
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var reader = command.ExecuteReader(); while (reader.Read()) occupied.Add(reader.GetString(0));
        var preview = FindAvailableNumber(occupied, prefix, width, next, "gage");
        // The length is checked after the number is padded to width, because prefix plus digits
        // can pass 80 characters even when the prefix alone does not.
        if (preview.Number.Length > 80)
            throw new InvalidStoreCommandException("The numbered Gage ID exceeds 80 characters. Shorten the prefix before allocating an ID.");
        return preview;
    }
}
