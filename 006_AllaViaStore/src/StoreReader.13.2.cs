#nullable enable
using System.IO;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Read-only projections of the register.</summary>
public static partial class StoreReader
{
    /// <summary>Reads the original receipt for an exact import request.</summary>
    public static (ImportDescriptor Descriptor, ImportResult Result)? ReadImportReceipt(
        string path,
        string correlationId)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT b.import_batch_id, b.source_system, b.mapping_version, b.content_sha256, a.command_id
FROM import_batch b JOIN action_log a ON a.import_batch_id=b.import_batch_id
WHERE b.correlation_id=$id AND a.command_type='register.import' AND a.outcome='accepted';
""";
        command.Parameters.AddWithValue("$id", correlationId);
        string importBatchId, sourceSystem, mappingVersion, contentSha256, commandId;
        using (var reader = command.ExecuteReader())
        {
            if (!reader.Read()) return null;
            importBatchId = reader.GetString(0);
            sourceSystem = reader.GetString(1);
            mappingVersion = reader.GetString(2);
            contentSha256 = reader.GetString(3);
            commandId = reader.GetString(4);
            // Two accepted imports under one correlation id are treated as a corrupt register
            // rather than picking one.
            if (reader.Read())
                throw new InvalidDataException("The import receipt is ambiguous.");
        }

        command.CommandText = "SELECT source_name, sha256 FROM import_source_hash WHERE import_batch_id=$batch;";
        // The command is reused, so $id must be removed before binding $batch.
        command.Parameters.Clear();
        command.Parameters.AddWithValue("$batch", importBatchId);
        using var hashes = command.ExecuteReader();
        var sources = new Dictionary<string, string>(StringComparer.Ordinal);
        while (hashes.Read())
            sources.Add(hashes.GetString(0), hashes.GetString(1));
        var descriptor = new ImportDescriptor(
            sourceSystem,
            mappingVersion,
            sources,
            contentSha256,
            correlationId);
        return (descriptor, new ImportResult(importBatchId, true, 0, commandId));
    }

    /// <summary>Reads every current table used to calculate overdue dates.</summary>
    public static RegisterSnapshot ReadDueSnapshot(string path)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        return new RegisterSnapshot
        {
            Shops = ReadRows<ShopRevision>(connection, false),
            Gages = ReadRows<GageRevision>(connection, false),
            StatusEvents = ReadRows<StatusEvent>(connection, false),
            StatusDefinitions = ReadRows<StatusDefinitionRevision>(connection, false),
            Schedules = ReadRows<ScheduleRevision>(connection, false),
            PostedDueDates = ReadRows<PostedDueDate>(connection, false),
            Calibrations = ReadRows<CalibrationRevision>(connection, false),
            AssignmentEvents = ReadRows<AssignmentEvent>(connection, false),
            People = ReadRows<PersonRevision>(connection, false),
            Organizations = ReadRows<OrganizationRevision>(connection, false),
            Places = ReadRows<PlaceRevision>(connection, false),
            SavedTermChanges = ReadRows<SavedTermChange>(connection, false)
        };
    }

    /// <summary>Reads every current table.</summary>
    public static RegisterSnapshot ReadSnapshot(string path, bool includeImportEvidence = true)
    {
        using var connection = Open(path);
        var snapshot = new RegisterSnapshot();
        foreach (var property in typeof(RegisterSnapshot).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            // Skipped properties keep whatever the RegisterSnapshot initializer gives them.
            if (!includeImportEvidence && property.Name is nameof(RegisterSnapshot.UnmappedLeftovers) or nameof(RegisterSnapshot.ImportWarnings))
                continue;
            // Every public instance property must be a collection with exactly one generic
            // argument; otherwise Single throws.
            var rowType = property.PropertyType.GetGenericArguments().Single();
            // ReadRows is private and generic, so it is found by name and closed over each row
            // type at run time.
            var rows = typeof(StoreReader)
                .GetMethod(nameof(ReadRows), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .MakeGenericMethod(rowType)
                .Invoke(null, [connection, false])!;
            property.SetValue(snapshot, rows);
        }
        return snapshot;
    }

    /// <summary>Reads all append-only revisions for one table, including superseded revisions.</summary>
    public static IReadOnlyList<T> ReadHistory<T>(string path) where T : RegisterRow
    {
        using var connection = Open(path);
        return ReadRows<T>(connection, false);
    }

    /// <summary>Reads only the current head of each revision chain for one current table.</summary>
    public static IReadOnlyList<T> ReadCurrent<T>(string path) where T : RegisterRow
    {
        using var connection = Open(path);
        return ReadRows<T>(connection, true);
    }

    /// <summary>Reads the append-only action log in deterministic order.</summary>
    public static IReadOnlyList<StoreAction> ReadActions(string path)
    {
        using var connection = Open(path);
        using var command = connection.CreateCommand();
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
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                DateTimeOffset.Parse(reader.GetString(3), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind),
                reader.GetString(4),
                reader.GetString(5),
                reader.GetString(6),
                reader.IsDBNull(7) ? null : reader.GetString(7),
                reader.GetString(8),
                reader.IsDBNull(9) ? null : reader.GetString(9),
                reader.IsDBNull(10) ? null : reader.GetString(10),
                reader.IsDBNull(11) ? null : reader.GetString(11)));
        }
        return actions;
    }

    private static IReadOnlyList<T> ReadRows<T>(SqliteConnection connection, bool currentOnly)
        where T : RegisterRow
    {
        var type = typeof(T);
        var table = StoreSchema.TableName(type);
        var properties = StoreSchema.StoredProperties(type);
        using var command = connection.CreateCommand();
        // A revision is current when no other row in the same table supersedes it. Heads come back
        // in revision_id order.
        command.CommandText = currentOnly
            ? $"SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(table)} current WHERE NOT EXISTS (SELECT 1 FROM {Quote(table)} later WHERE later.supersedes_revision_id=current.revision_id) ORDER BY current.revision_id;"
            : $"SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} FROM {Quote(table)} ORDER BY revision_id;";
        return ReadRowValues<T>(command, properties);
    }

    private static IReadOnlyList<T> ReadCalibrationRows<T>(SqliteConnection connection, SqliteTransaction transaction, string predicate, string revisionId)
        where T : RegisterRow
    {
        var properties = StoreSchema.StoredProperties(typeof(T));
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The predicate is inserted as SQL text; its only bound value is $revision.
        command.CommandText = $"SELECT {string.Join(",", properties.Select(p => Quote(StoreSchema.ColumnName(p))))} FROM {Quote(StoreSchema.TableName(typeof(T)))} WHERE {predicate} ORDER BY revision_id;";
        command.Parameters.AddWithValue("$revision", revisionId);
        return ReadRowValues<T>(command, properties);
    }

    private static IReadOnlyList<T> ReadRowValues<T>(
        SqliteCommand command,
        IReadOnlyList<System.Reflection.PropertyInfo> properties)
        where T : RegisterRow
    {
        using var reader = command.ExecuteReader();
        var rows = new List<T>();
        while (reader.Read())
        {
            // Row types need a public parameterless constructor.
            var row = Activator.CreateInstance(typeof(T)) as T
                      ?? throw new InvalidOperationException($"Could not construct register row {typeof(T).Name}.");
            for (var index = 0; index < properties.Count; index++)
                properties[index].SetValue(row, StoreValues.FromDatabase(properties[index], reader.GetValue(index)));
            rows.Add(row);
        }
        return rows;
    }

    private static SqliteConnection Open(string path)
    {
        var safePath = StorePathGuard.DemandLocal(path);
        if (!File.Exists(safePath))
            throw new StoreFileNotFoundException(safePath);
        var version = StoreFileValidation.ValidateForOpen(safePath);
        // Only schema 26 is projected. Newer files are rejected outright. Older files need the
        // writer, because this connection is read-only and cannot migrate.
        if (version > 26)
            throw new FutureStoreSchemaException(version, 26);
        if (version != 26)
            throw new InvalidStoreFileException($"Schema {version} requires migration through StoreWriter.Open before it can be projected.");
        var builder = new SqliteConnectionStringBuilder { DataSource = safePath, Mode = SqliteOpenMode.ReadOnly, Pooling = false, Cache = SqliteCacheMode.Private };
        var connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();
        StoreSchema.ConfigureReadOnly(connection);
        return connection;
    }

    /// <summary>
    /// Embedded double quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string identifier) => $"\"{identifier.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    public static UsageView ReadUsage(string path, Guid uuid)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadUsageContext(connection, uuid);
    }
    internal static UsageView ReadUsageContext(SqliteConnection connection, Guid uuid)
    {
        var gagesAll = ReadRows<GageRevision>(connection, false);
        // SingleOrDefault throws if two current revisions share the uuid. Only a missing gage gets
        // the friendly message.
        var gage = Current(gagesAll).SingleOrDefault(g => g.GageUuid == uuid) ?? throw new InvalidStoreCommandException("Select a saved gage before recording usage.");
        var usages = ReadRows<UsageRevision>(connection, false).Where(r => r.GageUuid == uuid).ToArray();
        // None means no usage plan exists, which is projected as "Not configured".
        var head = Current(usages).SingleOrDefault();
        var history = new List<UsageRevision>();
        // Walks from the current head back through supersedes links, so history is newest first.
        // Single throws if a linked revision is missing or duplicated.
        for (var row = head; row is not null; row = row.SupersedesRevisionId is null ? null : usages.Single(r => r.RevisionId == row.SupersedesRevisionId)) history.Add(row);
        // Calibrations point at a gage revision rather than the gage uuid, so every revision of
        // the gage, superseded ones included, has to match.
        var ids = gagesAll.Where(g => g.GageUuid == uuid).Select(g => g.RevisionId).ToHashSet(StringComparer.Ordinal);
        var calibrations = ReadRows<CalibrationRevision>(connection, false).Where(c => ids.Contains(c.GageRevisionId)).ToArray();
        // Only the newest current completed calibration is considered. A later failing calibration
        // therefore hides an older passing one, and no choice is offered.
        var passed = Current(calibrations).Where(c => c.State == CalibrationState.Completed && c.WorkType == "Calibration").OrderByDescending(c => c.PerformedOn).ThenByDescending(c => c.RecordedAtUtc).FirstOrDefault();
        var choices = passed?.Outcome == "Pass" ? new[] { new UsageCalibrationChoice(passed.RevisionId, passed.PerformedOn) } : [];
        return new UsageView(uuid, gage.HumanGageId, head, ProjectUsage(head, calibrations), history, choices);
    }
    internal static UsageSummary ProjectUsage(UsageRevision? head, IReadOnlyList<CalibrationRevision> calibrations)
    {
        if (head is null) return new UsageSummary("Not configured", null, null, null, null);
        var compatible = false;
        if (head.BaselineCalibrationRevisionId is string baselineId)
        {
            var baseline = calibrations.SingleOrDefault(c => c.RevisionId == baselineId);
            if (baseline is not null)
            {
                var chain = calibrations.Where(c => c.EntityId == baseline.EntityId).ToArray();
                var current = Current(chain).SingleOrDefault();
                // The baseline counts only if every revision from the chain's current head back to
                // the baseline is a completed, passing calibration. A later fail, check or
                // reopened state on top of it makes usage unknown instead of reusing an outdated
                // baseline.
                while (current is not null && current.State == CalibrationState.Completed && current.WorkType == "Calibration" && current.Outcome == "Pass")
                {
                    if (current.RevisionId == baselineId) { compatible = true; break; }
                    var prior = current.SupersedesRevisionId;
                    current = prior is null ? null : chain.Single(c => c.RevisionId == prior);
                }
            }
        }
        // Used is the reading minus the baseline plus carried usage. For example, reading 1500,
        // baseline 1200 and carried 300 give 600 used. Any missing text or an incompatible
        // baseline leaves it null.
        var used = compatible && head.MeterReading is string reading && head.BaselineReading is string baseText && head.CarriedUsage is string carried ? UsageNumbers.Parse(reading, head.Unit) - UsageNumbers.Parse(baseText, head.Unit) + UsageNumbers.Parse(carried, head.Unit) : (decimal?)null;
        // With a limit of 1000 and 600 used, remaining is 400. Remaining can go negative once the
        // meter passes the limit.
        var remaining = used is null ? (decimal?)null : UsageNumbers.Parse(head.Limit, head.Unit) - used.Value;
        // Disabled is checked before anything numeric, so a disabled plan never reports "Usage at
        // limit".
        var status = !head.Enabled ? "Disabled" : used is null ? "Usage unknown" : remaining <= 0 ? "Usage at limit" : "Within usage limit";
        // A warning is given only when an enabled plan enforces "block" and usage is either
        // unknown or has no remaining margin. A remaining value of exactly zero already blocks.
        var warning = head.Enabled && head.Enforcement == "block" && (used is null || remaining <= 0) ? used is null ? "Usage is unknown. This shop's usage rule blocks production checkout until the baseline and reading are reviewed." : "The usage limit has been reached. This shop's usage rule blocks production checkout." : null;
        return new UsageSummary(status, used is null ? null : UsageNumbers.Text(used.Value), remaining is null ? null : UsageNumbers.Text(remaining.Value), head.Unit, warning);
    }

    internal static UsageRevision? ValidateCompletionUsage(SqliteConnection connection, CalibrationRecordInput input)
    {
        var head = ReadRows<UsageRevision>(connection, true).SingleOrDefault(r => r.GageUuid == input.GageUuid);
        var choice = input.CompletionUsage;
        // With no explicit choice, the current head is returned unchanged, with no checks on work
        // type or outcome.
        if (choice is null) return head;
        if (input.WorkType != "Calibration" || input.Outcome != "Pass" || head is null || !head.Enabled)
            throw new InvalidStoreCommandException("Only a passing full calibration with an enabled usage plan can adopt an explicit usage baseline. Fail and checks leave usage unchanged.");
        // The caller must have reviewed exactly the current usage head. Any newer revision rejects
        // the adoption rather than overwriting it.
        if (head.RevisionId != choice.ExpectedRevisionId)
            throw new InvalidStoreCommandException("The usage plan or reading changed. Refresh completion review before adopting a baseline.");
        var parsed = UsageNumbers.Parse(choice.Reading, head.Unit);
        // A reading equal to the last one is accepted. Only a strictly lower one is rejected, for
        // example 1400 after 1500.
        if (head.MeterReading is string last && parsed < UsageNumbers.Parse(last, head.Unit))
            throw new InvalidStoreCommandException("The completion meter reading is below the last reading. Review a meter correction or replacement first; no usage was reset.");
        return head;
    }
    internal static IReadOnlyList<CalibrationRevision> PendingVerificationFailures(SqliteConnection connection, Guid uuid)
    {
        var calibrations = ReadRows<CalibrationRevision>(connection, false);
        var gages = ReadRows<GageRevision>(connection, false).Where(g => g.GageUuid == uuid).Select(g => g.RevisionId).ToHashSet(StringComparer.Ordinal);
        var released = ReadRows<VerificationCheckRelease>(connection, false).Select(r => r.CalibrationRevisionId).ToHashSet(StringComparer.Ordinal);
        // A release names one calibration revision. The whole chain behind that revision counts as
        // released, so a failure that is later revised does not reappear as pending.
        var entities = calibrations.Where(c => released.Contains(c.RevisionId)).Select(c => c.EntityId).ToHashSet(StringComparer.Ordinal);
        return Current(calibrations).Where(c => c.WorkType == "Verification Check" && c.State == CalibrationState.Completed && c.Outcome == "Fail" && gages.Contains(c.GageRevisionId) && !entities.Contains(c.EntityId)).OrderBy(c => c.RevisionId, StringComparer.Ordinal).ToArray();
    }
    public static VerificationReleaseReview PreviewVerificationRelease(string path, VerificationReleaseProposal input)
    {
        using var connection = Open(path);
        using var transaction = connection.BeginTransaction(deferred: true);
        return ReadVerificationReleaseContext(connection, transaction, input).Review;
    }
}
