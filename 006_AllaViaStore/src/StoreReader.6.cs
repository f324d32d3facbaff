/*
 * Answers read-only questions about one gage from the SQLite store: whether it can be checked out
 * and every reason it cannot, what a report or a label batch needs, and which logged actions
 * touched the gage. ReadCustodyContext works on a connection the caller already holds. The
 * label-batch and evidence readers open their own connection and a deferred transaction, so all of
 * their reads come from one snapshot. Before returning anything, the readers compare the revision
 * id the caller saw with the current one and throw InvalidStoreCommandException when they differ.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public static partial class StoreReader {
  /// <summary>
  /// Builds the custody screen in one pass: the current gage, its open checkout if any, one state
  /// label and the full list of reasons that block use. It throws when the uuid has no current
  /// gage.
  /// </summary>
  internal static (GageRevision Gage, CustodyView Custody) ReadCustodyContext(SqliteConnection connection, Guid uuid) {
    var gageRows = ReadRows<GageRevision>(connection, false);
    var gage = Current(gageRows).SingleOrDefault(g => g.GageUuid == uuid)
      ?? throw new InvalidStoreCommandException("Select a saved gage before recording custody.");
    // Holds every revision id ever recorded for this uuid, not only the current one, so
    // calibrations and legacy custody rows attached to older revisions still count.
    var gageIds = gageRows.Where(g => g.GageUuid == uuid).Select(g => g.RevisionId).ToHashSet();
    var transactions = ReadRows<CustodyTransaction>(connection, false).Where(r => r.GageUuid == uuid).ToArray();
    var current = Current(transactions).SingleOrDefault();
    var checkoutId = current?.CheckoutRevisionId;
    // Single throws if the checkout revision named by the current transaction is not among this
    // gage's own transactions.
    var checkout = checkoutId is null ? null : transactions.Single(t => t.RevisionId == checkoutId);
    var shop = ReadRows<ShopRevision>(connection, true).Single();
    // Due comparisons below use this shop-local date, not the machine's clock.
    var today = ShopClock.Today(shop.TimeZoneId);
    // Takes the latest status effective on or before today for the current revision, so
    // future-dated events are ignored. When two events share a date, the ordinally greatest
    // revision id wins, so the choice is the same on every run.
    var status = ReadRows<StatusEvent>(connection, true)
      .Where(s => s.GageRevisionId == gage.RevisionId && s.EffectiveOn <= today)
      .OrderByDescending(s => s.EffectiveOn)
      .ThenByDescending(s => s.RevisionId, StringComparer.Ordinal)
      .FirstOrDefault();
    var statusDefinition = status is null ? null : ReadRows<StatusDefinitionRevision>(connection, false)
      .Single(s => s.RevisionId == status.StatusDefinitionRevisionId);
    var calibrations = ReadRows<CalibrationRevision>(connection, true).Where(c => gageIds.Contains(c.GageRevisionId)).ToArray();
    var schedule = ReadRows<ScheduleRevision>(connection, true).SingleOrDefault(s => s.GageRevisionId == gage.RevisionId);
    var dueDate = ReadGageRecord(connection, uuid).Current.NextDueDate;
    // The first matching check wins, so a retired gage with a draft calibration reads "Retired". A
    // Scheduled gage with no due date reads "Never calibrated". Example: due in 10 days with a
    // 14-day horizon gives 10 <= 14, "Due soon". A null or negative horizon clamps to 0, so any
    // future date reads "Not yet due".
    string state =
      GageRetirement.IsRetired(gage, statusDefinition, today) ? "Retired" :
      calibrations.Any(c => c.State == CalibrationState.Draft) ? "In progress" :
      statusDefinition is { ParticipatesInDueList: false } ? "Not in due list" :
      schedule?.PausedOn is not null ? "Paused — resume before use" :
      schedule is null ? "No schedule" :
      schedule.Meaning switch {
        ScheduleMeaning.NotApplicable => "Not applicable",
        ScheduleMeaning.NoSchedule => "No schedule",
        ScheduleMeaning.NeverCalibrated => "Never calibrated",
        _ => dueDate is null ? "Never calibrated" :
          dueDate < today ? "Overdue" :
          dueDate == today ? "Due today" :
          dueDate.Value.DayNumber - today.DayNumber <= Math.Max(0, shop.DueListHorizonDays ?? 0) ? "Due soon" : "Not yet due"
      };
    // Unlike the state label, every check that applies adds a reason here. The order of these
    // lines decides which reason becomes blockReason.
    var reasons = new List<string>();
    if (GageRetirement.IsRetired(gage, statusDefinition, today)) reasons.Add("This gage is retired.");
    if (calibrations.Any(c => c.State == CalibrationState.Draft)) reasons.Add("A calibration or spot check is in progress.");
    // An unresolved hold only adds a reason; it does not change the state label.
    if (PendingVerificationFailures(connection, uuid).Count > 0) reasons.Add("A failed spot check has an unresolved hold.");
    if (schedule?.PausedOn is not null) reasons.Add("The calibration schedule is paused.");
    // A missing status or an unverified import always blocks. Otherwise the name is trimmed and
    // matched without regard to case, so " out of tolerance " matches.
    if (statusDefinition is null || statusDefinition.Meaning == "unverified_import") reasons.Add("The gage's availability is not recorded or is unverified.");
    else if (new[] { "Out of Tolerance", "Out for Calibration", "Failed verification check", "Awaiting initial calibration" }
      .Contains(statusDefinition.Name.Trim(), StringComparer.OrdinalIgnoreCase)) reasons.Add($"Current status: {statusDefinition.Name}.");
    // A current restricted-use review still adds a reason, listing its range and conditions.
    // Invariant formatting keeps the numbers independent of the user's culture. If no review is
    // found but the status is named "Restricted use", a reason is added anyway.
    var restricted = ReadRestrictedUse(connection, gage, statusDefinition?.Name);
    if (restricted is not null) reasons.Add(restricted.Available
      ? FormattableString.Invariant($"Restricted use: {restricted.Range.Minimum} to {restricted.Range.Maximum} {restricted.Range.Unit}. Conditions: {restricted.Range.Conditions}")
      : "The earlier restricted-use review is no longer current. Review the gage before use.");
    else if (string.Equals(statusDefinition?.Name.Trim(), "Restricted use", StringComparison.OrdinalIgnoreCase))
      reasons.Add("Current status: Restricted use. No reviewed range or conditions are recorded.");
    // With no due date the lifted comparison is false, so nothing is added. "Due today" does not
    // block.
    if (dueDate < today) reasons.Add($"Calibration was due on {dueDate:yyyy-MM-dd}.");
    if (schedule?.Meaning == ScheduleMeaning.NeverCalibrated) reasons.Add("No completed calibration is recorded.");
    var usage = ReadUsageContext(connection, uuid);
    if (usage.Summary.ProductionBlockReason is { } usageReason) reasons.Add(usageReason);
    var blockReason = reasons.FirstOrDefault();
    // These lookups are keyed by revision id; ToDictionary throws if an id repeats.
    var people = ReadRows<PersonRevision>(connection, false).ToDictionary(r => r.RevisionId, r => r.DisplayName);
    var organizations = ReadRows<OrganizationRevision>(connection, false).ToDictionary(r => r.RevisionId, r => r.DisplayName);
    var places = ReadRows<PlaceRevision>(connection, false).ToDictionary(r => r.RevisionId, r => r.DisplayName);
    // Merges legacy custody events and observations from all revisions into one list, newest
    // first. Each event joins only its non-blank parts with " · ". Example: an event with just a
    // person and a note becomes the fixed prefix, then the person, then the note.
    var legacy = ReadRows<CustodyEvent>(connection, false).Where(r => gageIds.Contains(r.GageRevisionId))
      .Select(r => new LegacyCustodyFact(r.RevisionId, r.OccurredAt,
        string.Join(" · ", new[] {
          "Historical custody · direction unknown",
          Name(r.CustodianPersonRevisionId, people), Name(r.CustodianOrganizationRevisionId, organizations),
          Name(r.FromPlaceRevisionId, places) is { } from ? "From: " + from : null,
          Name(r.ToPlaceRevisionId, places) is { } to ? "To: " + to : null,
          r.JobReference, r.Note
        }.Where(v => !string.IsNullOrWhiteSpace(v)))))
      .Concat(ReadRows<CustodyObservation>(connection, false).Where(r => gageIds.Contains(r.GageRevisionId))
        .Select(r => new LegacyCustodyFact(r.RevisionId, r.ObservedAt, "Historical observation · " + r.Observation)))
      .OrderByDescending(r => r.OccurredAt).ToArray();
    // Walks the supersedes chain back from the current transaction, so history is newest first and
    // stays empty when there is no current entry. Single throws if a superseded id is not among
    // this gage's transactions.
    var history = new List<CustodyTransaction>();
    for (var entry = current; entry is not null; entry = entry.SupersedesRevisionId is null ? null :
      transactions.Single(t => t.RevisionId == entry.SupersedesRevisionId)) history.Add(entry);
    return (gage, new CustodyView(uuid, gage.HumanGageId, current?.RevisionId, checkout,
      statusDefinition?.Name, dueDate, state, blockReason, history, legacy, usage.Summary, reasons));
  }

  /// <summary>
  /// The whole request is checked before the store is opened, and any failure aborts the batch.
  /// Example: 8 gages × 32 copies = 256 passes, but 10 × 32 = 320 fails. The short-circuit means
  /// the product is only computed once both factors are in range, so it cannot overflow.
  /// </summary>
  public static IReadOnlyList<GageEvidenceSnapshot> ReadGageLabelBatch(string path,
    IReadOnlyList<GageLabelSelection> selection, int copies) {
    if (selection is null || selection.Count < 1 || selection.Count > 256 || copies is < 1 or > 32 || selection.Count * copies > 256)
      throw new InvalidStoreCommandException("Choose at least one gage and 1-32 copies per gage, with at most 256 labels per PDF. Nothing was omitted.");
    foreach (var item in selection) {
      if (item is null || item.GageUuid == Guid.Empty) throw new InvalidStoreCommandException("A selected gage has no saved identity. Refresh the list; no labels were prepared.");
      if (string.IsNullOrWhiteSpace(item.RevisionId)) throw new InvalidStoreCommandException($"Selected gage {item.GageUuid:D} has no saved revision. Refresh the list; no labels were prepared.");
    }
    // Each gage may appear only once; the first repeated uuid is named in the error.
    var duplicate = selection.GroupBy(s => s.GageUuid).FirstOrDefault(g => g.Count() > 1);
    if (duplicate is not null) throw new InvalidStoreCommandException($"Selected gage {duplicate.Key:D} appears more than once. No labels were prepared.");
    using var connection = Open(path);
    // Only reads happen here, and the transaction is disposed without a commit.
    using var transaction = connection.BeginTransaction(deferred: true);
    var shop = ReadRows<ShopRevision>(connection, true).Single();
    var evidence = new List<GageEvidenceSnapshot>();
    // ToDictionary throws if these rows hold the same uuid twice.
    var gagesByUuid = ReadRows<GageRevision>(connection, true).ToDictionary(g => g.GageUuid);
    foreach (var requested in selection) {
      if (!gagesByUuid.TryGetValue(requested.GageUuid, out var gage)) throw new InvalidStoreCommandException($"Selected gage {requested.GageUuid:D} is missing. Refresh the list; no labels were prepared.");
      // If the gage was edited after the list was shown, the whole batch stops rather than
      // printing labels from stale data.
      if (gage.RevisionId != requested.RevisionId) throw new InvalidStoreCommandException($"Gage {gage.HumanGageId} changed. Refresh the list and review the batch; no labels were prepared.");
      var record = ReadGageRecord(connection, requested.GageUuid);
      // Labels get no attachment list: the file slot holds a not-requested marker and an empty
      // array, so no files are read.
      evidence.Add(new(record, shop, new("not-requested-for-label", Array.Empty<RecordFileInfo>(), false)));
    }
    return evidence;
  }

  public static GageEvidenceSnapshot ReadGageEvidence(string path, Guid gageUuid, string expectedRevisionId) {
    using var connection = Open(path);
    using var transaction = connection.BeginTransaction(deferred: true);
    // The revision check runs before the shop row and files are read, so a stale draft fails
    // before more work is done.
    var record = ReadGageRecord(connection, gageUuid, false);
    if (record.Current.RevisionId != expectedRevisionId)
      throw new InvalidStoreCommandException("This gage changed. Reopen its current saved record before preparing a report. Your draft has not been saved or discarded.");
    var shop = ReadRows<ShopRevision>(connection, true).Single();
    return new(record, shop, ReadRecordFiles(connection, "gage", gageUuid.ToString("D"), false));
  }

  /// <summary>
  /// Collects one action across the several query rows it spans. The sets keep each revision id
  /// only once when rows repeat.
  /// </summary>
  sealed class GageActivityBuilder(GageActivityEntry value) {
    public GageActivityEntry Value { get; } = value;
    public List<GageActivityFact> Facts { get; } = [];
    public HashSet<string> Gages { get; } = new(StringComparer.Ordinal);
    public HashSet<string> Calibrations { get; } = new(StringComparer.Ordinal);
  }

  /// <summary>
  /// Runs one query that returns a row for each pair of an action and a record that belongs to this
  /// gage. The rows are then folded into one entry per command id.
  /// </summary>
  static IReadOnlyList<GageActivityEntry> ReadGageActivity(SqliteConnection connection, Guid gageUuid) {
    using var command = connection.CreateCommand();
    // Bound once and reused by every CTE that filters on the uuid, in hyphenated "D" form.
    command.Parameters.AddWithValue("$uuid", gageUuid.ToString("D"));
    // gages covers every revision of the uuid. owned lists each record that belongs to the gage,
    // with a readable fact or NULL when the record is only tracked. In SQLite a NULL in || makes
    // the whole COALESCE part NULL, so optional pieces simply drop out. The attachment CASE hides
    // photo changes, repeated removals and unchanged links. owned is MATERIALIZED because events
    // reads it twice. events also pulls in commands that only targeted an owned record through
    // action_target, and UNION removes duplicate rows.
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
    using var reader = command.ExecuteReader();
    var actions = new Dictionary<string, GageActivityBuilder>(StringComparer.Ordinal);
    while (reader.Read()) {
      var id = reader.GetString(0);
      // The first row for a command id creates the entry with empty arrays; later rows for that id
      // only add facts and ids.
      if (!actions.TryGetValue(id, out var action)) {
        // The timestamp text is parsed with invariant culture, so the result does not depend on
        // the machine's locale. The reason column may be NULL.
        action = new GageActivityBuilder(new(id, reader.GetString(1),
          DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture), reader.GetString(3),
          reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5), Array.Empty<GageActivityFact>(),
          Array.Empty<string>(), Array.Empty<string>()));
        actions.Add(id, action);
      }
      var kind = reader.GetString(6);
      var revisionId = reader.GetString(7);
      // Revision ids are kept even when the fact is NULL, so an action that only targeted a gage
      // or calibration revision stays linked to it.
      if (kind == "GageRevision") action.Gages.Add(revisionId);
      if (kind == "CalibrationRevision") action.Calibrations.Add(revisionId);
      // Facts are kept only when the query produced text for the row.
      if (!reader.IsDBNull(8)) action.Facts.Add(new(kind, revisionId, reader.GetString(8)));
    }
    // Dictionary order is not relied on. Entries are sorted again, newest first with the command
    // id breaking ties, and facts and ids are sorted ordinally so the output is the same on every
    // run.
    return actions.Values
      .Select(e => e.Value with {
        Facts = e.Facts.OrderBy(f => f.Kind, StringComparer.Ordinal).ThenBy(f => f.RevisionId, StringComparer.Ordinal).ToArray(),
        GageRevisionIds = e.Gages.Order(StringComparer.Ordinal).ToArray(),
        CalibrationRevisionIds = e.Calibrations.Order(StringComparer.Ordinal).ToArray()
      })
      .OrderByDescending(e => e.RecordedAtUtc).ThenBy(e => e.CommandId, StringComparer.Ordinal).ToArray();
  }
}
