/*
 * Reads a SQLite calibration register in read-only mode and turns its revisioned tables into
 * snapshots, trace reports, status-rule views and the action log. Every public reader goes through
 * Open, which refuses any file whose schema is not exactly the supported version, and most then
 * run their queries inside one deferred transaction so they all see the same state. ReadRows is
 * the shared loader: it builds a SELECT from the row type's stored properties and returns either
 * every revision or only the revisions no later row supersedes, and the trace and status logic
 * join those lists in memory by revision id.
 */
using Microsoft.Data.Sqlite;
using System.Text;
using System.Text.Json;

namespace AllaVia.Store;

public static partial class StoreReader
{
    public static StandardsTraceabilitySnapshot ReadStandardsTraceability(
        string path,
        StandardsTraceabilityOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The 1000-character limit is checked before trimming, so surrounding spaces count toward
        // it. A blank date passes because a null DateOnly? never equals default(DateOnly); only an
        // explicit minimum date is rejected. A From later than Through fails only when both dates
        // are set.
        if ((options.Query?.Length ?? 0) > 1000 ||
            options.FromDate == default(DateOnly) || options.ThroughDate == default(DateOnly) ||
            options.FromDate is { } from && options.ThroughDate is { } through && from > through)
        {
            throw new InvalidStoreCommandException(
                "Use a search up to 1000 characters and a From date no later than Through. Dates may stay blank.");
        }
        var query = options.Query?.Trim() ?? "";
        // The returned snapshot carries this trimmed copy of the options, not the caller's
        // original query text.
        options = options with { Query = query };

        using var connection = Open(path);
        // A deferred transaction takes no lock until the first read, then keeps every later
        // ReadRows call in this method on the same database state.
        using var transaction = connection.BeginTransaction(deferred: true);
        var calibrations = ReadRows<CalibrationRevision>(connection, currentOnly: false);
        // Every calibration revision is kept, superseded ones included. This set marks which of
        // them Current returns, so each use can say whether its calibration is the live one.
        var current = Current(calibrations).Select(c => c.RevisionId).ToHashSet(StringComparer.Ordinal);
        // Both date bounds are inclusive and a missing bound leaves that side open. Ordering by
        // date, then ordinal revision id, keeps the output stable when two calibrations share a
        // day.
        var matchingCalibrations = calibrations
            .Where(c => options.FromDate is not { } from || c.PerformedOn >= from)
            .Where(c => options.ThroughDate is not { } through || c.PerformedOn <= through)
            .OrderBy(c => c.PerformedOn)
            .ThenBy(c => c.RevisionId, StringComparer.Ordinal)
            .ToArray();
        // This is keyed by all gage revisions, not just current ones, so a calibration that points
        // at an older gage revision still resolves. A missing id makes the indexer on the gage
        // lookup below throw.
        var gages = ReadRows<GageRevision>(connection, currentOnly: false)
            .ToDictionary(g => g.RevisionId);
        // Lookups return an empty sequence for an unknown key, so a calibration with no standards
        // rows simply adds nothing.
        var calibrationStandards = ReadRows<CalibrationStandardSnapshot>(connection, currentOnly: false)
            .ToLookup(s => s.CalibrationRevisionId);
        var readings = ReadRows<Reading>(connection, currentOnly: false)
            .ToLookup(r => r.CalibrationRevisionId);
        var readingStandards = ReadRows<ReadingStandardSnapshot>(connection, currentOnly: false)
            .ToLookup(s => s.ReadingRevisionId);
        var points = ReadRows<CalibrationPlanPointFreeze>(connection, currentOnly: false)
            .ToDictionary(p => p.RevisionId);
        var uses = new List<StandardUseEvidence>();
        var calibrationsWithoutStandards = 0;
        foreach (var calibration in matchingCalibrations)
        {
            var calibrationUses = new List<StandardUseEvidence>();
            var gage = gages[calibration.GageRevisionId];
            var humanGageId = gage.HumanGageId;
            var gageUuid = gage.GageUuid;
            var state = current.Contains(calibration.RevisionId);
            // Calibration-level standards are listed first in display order, then reading-level
            // standards in reading sequence. For these rows the checkpoint name, sequence and
            // reading id stay null.
            foreach (var standard in calibrationStandards[calibration.RevisionId]
                .OrderBy(s => s.DisplayOrder)
                .ThenBy(s => s.RevisionId, StringComparer.Ordinal))
            {
                calibrationUses.Add(new StandardUseEvidence(
                    calibration,
                    gageUuid,
                    state,
                    standard.RevisionId,
                    standard.ToInput(),
                    PointName: null,
                    ReadingSequence: null,
                    ReadingRevisionId: null,
                    humanGageId));
            }
            foreach (var reading in readings[calibration.RevisionId]
                .OrderBy(r => r.Sequence)
                .ThenBy(r => r.RevisionId, StringComparer.Ordinal))
            {
                foreach (var standard in readingStandards[reading.RevisionId]
                    .OrderBy(s => s.RevisionId, StringComparer.Ordinal))
                {
                    calibrationUses.Add(new StandardUseEvidence(
                        calibration,
                        gageUuid,
                        state,
                        standard.RevisionId,
                        CalibrationStandardInput.FromReading(standard),
                        points.GetValueOrDefault(reading.CalibrationPlanPointRevisionId)?.Name,
                        reading.Sequence,
                        reading.RevisionId,
                        humanGageId));
                }
            }
            if (calibrationUses.Count == 0)
            {
                calibrationsWithoutStandards++;
            }
            // The counts above are taken before the filter, so a calibration hidden by the search
            // still counts as selected and supported.
            uses.AddRange(calibrationUses.Where(item => MatchesStandard(item, options)));
        }
        // Single throws unless exactly one current shop revision exists.
        return new StandardsTraceabilitySnapshot(
            ReadRows<ShopRevision>(connection, currentOnly: true).Single(),
            options,
            matchingCalibrations.Length,
            calibrationsWithoutStandards,
            uses);
    }

    // Earlier versions pass only with IncludeEarlier. An empty query keeps every use; otherwise
    // the standard ID, traceability number or certificate must contain it, ignoring case, or it
    // must be the standard's record number, which finds the standard even if its ID changed.
    static bool MatchesStandard(StandardUseEvidence item, StandardsTraceabilityOptions options)
    {
        var query = options.Query ?? "";
        var standard = item.Standard;
        return (options.IncludeEarlier || item.IsCurrent) && (query.Length == 0
            || new[] { standard.HumanGageIdAtUse, standard.TraceabilityIdentifierAtUse, standard.CertificateNumberAtUse }
                .Any(text => text?.Contains(query, StringComparison.OrdinalIgnoreCase) == true)
            || standard.StandardGageUuid is { } uuid && Guid.TryParse(query, out var record) && uuid == record);
    }

    public static StatusRuleView ReadStatusRule(
        string path,
        string revisionId,
        Guid? requestId = null)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        // RequestRecorded is true only when a status definition revision with id "status-rule:"
        // plus the request GUID in D format (lowercase, hyphenated) already exists. A null
        // requestId always gives false.
        return StatusRuleContext(connection, revisionId) with
        {
            RequestRecorded = requestId is { } id &&
                ReadRows<StatusDefinitionRevision>(connection, currentOnly: false).Any(
                    s => s.RevisionId == "status-rule:" + id.ToString("D"))
        };
    }

    static StatusRuleView StatusRuleContext(
        SqliteConnection connection,
        string revisionId)
    {
        var definitions = ReadRows<StatusDefinitionRevision>(connection, currentOnly: false)
            .ToDictionary(s => s.RevisionId);
        // An unknown revision id is reported as a missing status rather than a lookup exception.
        if (!definitions.TryGetValue(revisionId, out var selected))
        {
            throw new InvalidStoreCommandException("That status is missing. Reload Settings.");
        }
        // The head is the current revision of the selected status's entity, so it can differ from
        // the revision the caller passed. ReviewStatusRule relies on that difference to detect a
        // stale view. Single throws if the entity has no current revision or more than one.
        var head = Current(definitions.Values.Where(s => s.EntityId == selected.EntityId).ToArray()).Single();
        var allGages = ReadRows<GageRevision>(connection, currentOnly: false).ToDictionary(g => g.RevisionId);
        var currentGages = Current(allGages.Values.ToArray()).ToDictionary(g => g.RevisionId);
        // Current status events match by entity, not by exact revision. A gage whose event names
        // an older revision of this status is still listed.
        var gagesInStatus = ReadRows<StatusEvent>(connection, currentOnly: true)
            .Where(s => definitions.TryGetValue(s.StatusDefinitionRevisionId, out var status) &&
                status.EntityId == head.EntityId)
            .Select(s =>
            {
                // If the event's gage revision is still current, that revision is used. Otherwise
                // the historical revision the event names is used, not the gage's newest one.
                var gage = currentGages.GetValueOrDefault(s.GageRevisionId)
                    ?? allGages[s.GageRevisionId];
                return new StatusRuleGage(gage.GageUuid, gage.HumanGageId, gage.RevisionId,
                    s.RevisionId, s.EffectiveOn);
            })
            .OrderBy(g => g.GageUuid)
            .ToArray();
        var pendingCalibrations = ReadRows<CalibrationRevision>(connection, currentOnly: true)
            .Where(c => c.State == CalibrationState.Draft)
            .ToDictionary(c => c.RevisionId);
        // Only current workflow rows are kept, and only if their calibration is a current Draft
        // that supersedes an earlier revision. A first-time draft with no prior revision is left
        // out.
        var returned = ReadRows<CalibrationWorkflowRevision>(connection, currentOnly: true)
            .Where(w => pendingCalibrations.TryGetValue(w.CalibrationRevisionId, out var draft) &&
                draft.SupersedesRevisionId is not null)
            .Select(w =>
            {
                var draft = pendingCalibrations[w.CalibrationRevisionId];
                var gage = currentGages.GetValueOrDefault(draft.GageRevisionId)
                    ?? allGages[draft.GageRevisionId];
                return new StatusRuleReturn(
                    gage.HumanGageId,
                    w.CalibrationRevisionId);
            })
            .OrderBy(w => w.CalibrationRevisionId, StringComparer.Ordinal)
            .ToArray();
        // The lock reason has three outcomes. A retired term gets the retired message. A
        // retirement status, one of the three named calibration-workflow statuses, or the
        // reviewed_restricted_use meaning gets the workflow message. Anything else is null and can
        // be edited.
        return new StatusRuleView(
            head,
            head.IsRetired
                ? "This pick-list term is retired. Existing records keep it; no new rule can be set here."
                : GageRetirement.IsRetiredStatus(head) ||
                    head.Name is "Out for Calibration" or "Out of Tolerance" or
                    "Failed verification check" || head.Meaning == "reviewed_restricted_use"
                    ? "This status is controlled by retirement or calibration workflow. Change the gage through that workflow, not its due-list rule."
                    : null,
            gagesInStatus,
            returned);
    }

    public static StatusRuleReview PreviewStatusRule(
        string path,
        StatusRuleInput input)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReviewStatusRule(connection, input);
    }

    internal static StatusRuleReview ReviewStatusRule(
        SqliteConnection connection,
        StatusRuleInput input)
    {
        // The checks run in order: request and reason, then staleness, then lock, then no-op. Each
        // throws with its own message, so the first failing rule is the one the user sees.
        if (input.RequestId == Guid.Empty ||
            string.IsNullOrWhiteSpace(input.Reason) || input.Reason.Length > 5000)
        {
            throw new InvalidStoreCommandException(
                "Give a reason for this due-list change (up to 5,000 characters).");
        }
        var context = StatusRuleContext(connection, input.StatusRevisionId);
        // StatusRuleContext always returns the head. A caller holding an older revision id reaches
        // this branch and must reload before reviewing.
        if (context.Definition.RevisionId != input.StatusRevisionId)
        {
            throw new InvalidStoreCommandException(
                "The status changed. Reopen its current rule before reviewing.");
        }
        if (context.LockedReason is { } locked)
        {
            throw new InvalidStoreCommandException(locked);
        }
        // Saving the due-list flag it already has is refused, so a review always describes a real
        // change.
        if (context.Definition.ParticipatesInDueList == input.ParticipatesInDueList)
        {
            throw new InvalidStoreCommandException(
                "The due-list rule is unchanged. Nothing needs saving.");
        }
        // The subject is derived from JSON holding both the input and the full before-context. Any
        // change to the gages, returns or definition between preview and save changes the subject
        // too.
        var subject = AccessPasswords.Subject(
            JsonSerializer.Serialize(new { input, before = context }));
        return new(input, context, subject);
    }

    internal static StatusDefinitionRevision CurrentStatusForAssignment(
        SqliteConnection connection,
        string revisionId)
    {
        // Single on the next line throws if the revision id is not in the history.
        var rows = ReadRows<StatusDefinitionRevision>(connection, currentOnly: false);
        var prior = rows.Single(s => s.RevisionId == revisionId);
        var head = Current(
                rows.Where(s => s.EntityId == prior.EntityId).ToArray())
            .Single();
        // The head is returned only when its name and meaning still match the requested revision.
        // For example, if the term was renamed in a later revision, the assignment stays on the
        // revision the caller picked.
        return head.Name == prior.Name && head.Meaning == prior.Meaning ? head : prior;
    }

    public static (ImportDescriptor Descriptor, ImportResult Result)? ReadImportReceipt(
        string path,
        string correlationId)
    {
        // These locals are filled from the first query so the second query and the result can use
        // them after that reader is closed.
        string batchId;
        string source;
        string mapping;
        string contentHash;
        string commandId;
        using (var connection = Open(path))
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT b.import_batch_id, b.source_system, b.mapping_version, b.content_sha256, a.command_id
FROM import_batch b JOIN action_log a ON a.import_batch_id=b.import_batch_id
WHERE b.correlation_id=$id AND a.command_type='register.import' AND a.outcome='accepted';
""";
            command.Parameters.AddWithValue("$id", correlationId);
            // The using block closes this reader before the same command is given new SQL and
            // parameters below.
            using (var reader = command.ExecuteReader())
            {
                // Without an accepted register.import action for this correlation id there is no
                // receipt, and null is returned.
                if (!reader.Read())
                {
                    return null;
                }
                (batchId, source, mapping, contentHash, commandId) = (
                    reader.GetString(0), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3), reader.GetString(4));
                // A second matching row means the correlation id maps to more than one accepted
                // import, so the method refuses to pick one.
                if (reader.Read())
                {
                    throw new InvalidDataException("The import receipt is ambiguous.");
                }
            }
            command.CommandText = "SELECT source_name, sha256 FROM import_source_hash WHERE import_batch_id=$batch;";
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$batch", batchId);
            using var sourceReader = command.ExecuteReader();
            var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
            while (sourceReader.Read())
            {
                // Dictionary.Add throws if the batch has two hash rows with the same source name.
                hashes.Add(sourceReader.GetString(0), sourceReader.GetString(1));
            }
            return (new ImportDescriptor(source, mapping, hashes, contentHash, correlationId),
                new ImportResult(batchId, true, 0, commandId));
        }
    }

    public static RegisterSnapshot ReadDueSnapshot(string path)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        // Every table here is loaded as full history inside one transaction, so the due
        // calculation sees a consistent set of revisions.
        return new RegisterSnapshot
        {
            Shops = ReadRows<ShopRevision>(connection, currentOnly: false),
            Gages = ReadRows<GageRevision>(connection, currentOnly: false),
            StatusEvents = ReadRows<StatusEvent>(connection, currentOnly: false),
            StatusDefinitions = ReadRows<StatusDefinitionRevision>(connection, currentOnly: false),
            Schedules = ReadRows<ScheduleRevision>(connection, currentOnly: false),
            PostedDueDates = ReadRows<PostedDueDate>(connection, currentOnly: false),
            Calibrations = ReadRows<CalibrationRevision>(connection, currentOnly: false),
            AssignmentEvents = ReadRows<AssignmentEvent>(connection, currentOnly: false),
            People = ReadRows<PersonRevision>(connection, currentOnly: false),
            Organizations = ReadRows<OrganizationRevision>(connection, currentOnly: false),
            Places = ReadRows<PlaceRevision>(connection, currentOnly: false),
            SavedTermChanges = ReadRows<SavedTermChange>(connection, currentOnly: false),
            GageDetails = ReadRows<GageDetailRevision>(connection, currentOnly: false)
        };
    }
    public static RegisterSnapshot ReadSnapshot(
        string path,
        bool includeImportEvidence = true)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        var snapshot = new RegisterSnapshot();
        // Every public instance property of RegisterSnapshot is filled through ReadRows<T>, with T
        // taken from the property's single generic argument. A property that is not generic with
        // exactly one type argument makes Single throw.
        foreach (var property in typeof(RegisterSnapshot).GetProperties(
                     System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
        {
            // When import evidence is excluded, these two properties keep whatever value a new
            // RegisterSnapshot gives them.
            if (!includeImportEvidence &&
                property.Name is "UnmappedLeftovers" or "ImportWarnings")
            {
                continue;
            }
            var rowType = property.PropertyType.GetGenericArguments().Single();
            // ReadRows is private and generic, so it is found by name through reflection and
            // closed over the row type before invoking. The false argument requests full history.
            var rows = typeof(StoreReader)
                .GetMethod(nameof(ReadRows), System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.NonPublic)!
                .MakeGenericMethod(rowType)
                .Invoke(null, [connection, false])!;
            property.SetValue(snapshot, rows);
        }
        return snapshot;
    }

    public static IReadOnlyList<T> ReadHistory<T>(string path) where T : RegisterRow
    {
        using var connection = Open(path);
        return ReadRows<T>(connection, currentOnly: false);
    }

    public static IReadOnlyList<T> ReadCurrent<T>(string path) where T : RegisterRow
    {
        using var connection = Open(path);
        return ReadRows<T>(connection, currentOnly: true);
    }

    public static IReadOnlyList<StoreAction> ReadActions(string path)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        // Rows come back ordered by the stored timestamp text, then command id, so actions with
        // equal timestamps still have a fixed order.
        command.CommandText = """
SELECT command_id, command_type, command_version, occurred_at_utc,
       actor_windows_sid, actor_display_name, machine_name,
       import_batch_id, outcome, reason, correlation_id, actor_account_revision_id
FROM action_log ORDER BY occurred_at_utc, command_id;
""";
        using var reader = command.ExecuteReader();
        var actions = new List<StoreAction>();
        while (reader.Read())
        {
            actions.Add(new StoreAction(
                reader.GetString(0), reader.GetString(1), reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind), reader.GetString(4),
                reader.GetString(5), reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.GetString(8), reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }
        return actions;
    }

    static IReadOnlyList<T> ReadRows<T>(
        SqliteConnection connection,
        bool currentOnly = false) where T : RegisterRow
    {
        var type = typeof(T);
        var table = StoreSchema.TableName(type);
        var properties = StoreSchema.StoredProperties(type);
        using var command = connection.CreateCommand();
        // In current mode a row is kept only if no row in the same table names it in
        // supersedes_revision_id. For example, with A superseded by B and B superseded by C, only
        // C is returned. Both modes sort by revision_id.
        command.CommandText = currentOnly
            ? $"""
SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(table)} current
WHERE NOT EXISTS (
    SELECT 1 FROM {Quote(table)} later
    WHERE later.supersedes_revision_id=current.revision_id
) ORDER BY current.revision_id;
"""
            : $"""
SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(table)}
ORDER BY revision_id;
""";
        // The column list is built from the same properties list in the same order, which lets
        // ReadRowValues match column index to property index.
        return ReadRowValues<T>(command, properties);
    }

    static IReadOnlyList<T> ReadCalibrationRows<T>(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string predicate,
        string revisionId) where T : RegisterRow
    {
        var properties = StoreSchema.StoredProperties(typeof(T));
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The predicate is pasted into the SQL as written and should use the $revision parameter
        // bound below. The command joins the caller's transaction so it reads the same state as
        // the caller's other queries.
        command.CommandText = $"""
SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(StoreSchema.TableName(typeof(T)))}
WHERE {predicate} ORDER BY revision_id;
""";
        command.Parameters.AddWithValue("$revision", revisionId);
        return ReadRowValues<T>(command, properties);
    }

    static IReadOnlyList<T> ReadRowValues<T>(
        SqliteCommand command,
        IReadOnlyList<System.Reflection.PropertyInfo> properties) where T : RegisterRow
    {
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            // Each row type needs a public parameterless constructor, since Activator creates it
            // before the properties are set.
            var row = (T)(Activator.CreateInstance(typeof(T)) ??
                          throw new InvalidOperationException($"Could not construct register row {typeof(T).Name}."));
            for (var index = 0; index < properties.Count; index++)
            {
                // StoreValues.FromDatabase converts each raw column value according to its target
                // property before it is assigned.
                properties[index].SetValue(row, StoreValues.FromDatabase(properties[index], reader.GetValue(index)));
            }
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Returns the on-disk schema version of a local store file, refusing one that is newer
    /// than this build supports.
    /// </summary>
    public static int InspectSchemaVersion(string path)
    {
        var full = StorePathGuard.DemandLocal(path);
        if (!File.Exists(full))
        {
            throw new StoreFileNotFoundException(full);
        }
        var schemaVersion = StoreFileValidation.ValidateForOpen(full);
        // Any version up to the supported one is returned here, including older ones that Open
        // will refuse until they are migrated.
        if (schemaVersion > 33)
        {
            throw new FutureStoreSchemaException(schemaVersion, 33);
        }
        return schemaVersion;
    }

    static SqliteConnection Open(string path)
    {
        var full = StorePathGuard.DemandLocal(path);
        if (!File.Exists(full))
        {
            throw new StoreFileNotFoundException(full);
        }
        var schemaVersion = StoreFileValidation.ValidateForOpen(full);
        if (schemaVersion > 33)
        {
            throw new FutureStoreSchemaException(schemaVersion, 33);
        }
        // Only the exact supported version can be read; older files must go through
        // StoreWriter.Open first.
        if (schemaVersion != 33)
        {
            throw new InvalidStoreFileException(
                $"Schema {schemaVersion} requires migration through StoreWriter.Open " +
                $"before it can be projected.", null);
        }
        // Read-only mode keeps these readers from writing to the file. With pooling off, disposing
        // the connection actually closes the file instead of returning it to a pool.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = full,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        };
        var connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();
        StoreSchema.ConfigureReadOnly(connection);
        return connection;
    }
    // Double embedded quote characters inside a name so any identifier is a safe SQL quote.
    static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>Is this exact Tool &amp; Kit request already recorded?</summary>
    public static bool IsToolKitRequestSaved(string path, ToolKitInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // A match needs both the revision id built from the request GUID and the value
        // AccessPasswords.Subject derives from the serialized input. Reusing a request id with
        // different content returns false.
        var id = "tool-kit:" + input.RequestId.ToString("D");
        var hash = AccessPasswords.Subject(JsonSerializer.Serialize(input));
        return ReadHistory<ToolKitRevision>(path).Any(
            row => row.RevisionId == id && row.RequestHash == hash);
    }
}
