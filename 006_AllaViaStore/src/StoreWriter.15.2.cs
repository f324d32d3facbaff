using System.Globalization;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Transactional local store writer. Every call executes exactly one audited action.</summary>
public sealed partial class StoreWriter : IDisposable
{
    public string AppendCorrection(RegisterRow correction, ActorSnapshot actor, string reason, string? correlationId = null)
    {
        // A call on a disposed writer fails here, before any argument is checked or any
        // transaction starts.
        ObjectDisposedException.ThrowIf(this.disposed, this);
        ArgumentNullException.ThrowIfNull(correction);
        ValidateActor(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(reason);
        if (correction is SavedTermChange)
        {
            throw new InvalidStoreCommandException("Saved-name changes are permanent audit records; use Edit or Merge for a new change.");
        }
        if (correction is IssuedCalibrationCertificate or CertificateDisposition)
        {
            throw new InvalidStoreCommandException("Issued certificates and their dispositions are immutable. Use the explicit certificate withdrawal or replacement workflow.");
        }
        if (string.IsNullOrWhiteSpace(correction.SupersedesRevisionId))
        {
            throw new InvalidStoreCommandException("A correction must name the revision it supersedes.");
        }
        Type type = correction.GetType();
        if (!StoreSchemaManifest.TablesByType.ContainsKey(type))
        {
            throw new InvalidStoreCommandException($"Type {type.Name} is not in the register schema.");
        }
        ValidateSnapshot([(type, correction)]);
        using var transaction = this.connection.BeginTransaction();
        // The superseded row is read inside the transaction, so the entity id check and the insert
        // both see the same state.
        string existingEntityId = ReadExistingEntityId(transaction, type, correction.SupersedesRevisionId!);
        DemandRecordAccess(transaction, actor, true);
        // A correction must add a revision to the same entity. It can never move data to another
        // entity id.
        if (!StringComparer.Ordinal.Equals(existingEntityId, correction.EntityId))
        {
            throw new InvalidStoreCommandException("A correction must keep the superseded row's stable entity id.");
        }
        if (correction is GageRevision gage)
        {
            using var command = this.connection.CreateCommand(); command.Transaction = transaction;
            command.CommandText = "SELECT gage_uuid FROM gage_revision WHERE revision_id=$revision;"; command.Parameters.AddWithValue("$revision", correction.SupersedesRevisionId!);
            string? existingUuid = command.ExecuteScalar() as string;
            // UUIDs are compared without regard to case in "D" form, so a stored upper-case value
            // still matches.
            if (!StringComparer.OrdinalIgnoreCase.Equals(existingUuid, gage.GageUuid.ToString("D"))) throw new InvalidStoreCommandException("A gage correction cannot change the immutable gage UUID.");
        }
        if (correction is CalibrationRevision calibration)
        {
            // Single needs the superseded revision to be among the current rows. A revision that
            // is already superseded, or that does not exist, throws here instead of being
            // corrected.
            var existing = this.ReadRows<CalibrationRevision>(transaction, includeSuperseded: false).Single(row => row.RevisionId == correction.SupersedesRevisionId);
            // For a completed calibration only the performed date, outcome, work type and due date
            // at completion are locked. Other fields can still be corrected through this path.
            if (existing.State == CalibrationState.Completed && (existing.PerformedOn != calibration.PerformedOn ||
                existing.Outcome != calibration.Outcome || existing.WorkType != calibration.WorkType || existing.DueDateAtCompletion != calibration.DueDateAtCompletion))
            {
                throw new InvalidStoreCommandException("Completed date, due date and result corrections must use their owning calibration workflow, not an isolated row replacement.");
            }
        }
        // The action row is written first because the inserted register row and the action target
        // both carry its command id.
        string commandId = StoreSchema.InsertAction(this.connection, transaction, actor, "register.correct", "1", null, "accepted", reason, correlationId);
        InsertRow(transaction, commandId, type, correction, ignoreExisting: false);
        if (correction is PersonRevision or OrganizationRevision or PlaceRevision)
        {
            // Saved names are checked after the insert and inside the transaction. A failure here
            // leaves the transaction uncommitted, and disposing it discards the new row.
            StoreReader.ValidateSavedNames(this.connection);
        }
        InsertActionTarget(transaction, commandId, type.Name, correction.EntityId, correction.RevisionId);
        CommitDomainCommand(transaction);
        return commandId;
    }

    /// <summary>Creates a complete SQLite backup without copying the live WAL files directly.</summary>
    public string Backup(string destinationPath, ActorSnapshot actor) => this.Backup(destinationPath, actor, null);

    internal string Backup(string destinationPath, ActorSnapshot actor, IStorePathProbe? pathProbe)
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        ValidateActor(actor);
        string normalized = StorePathGuard.Normalize(destinationPath, pathProbe);
        // The backup never overwrites an existing file. Only files this call creates are deleted
        // on failure.
        if (File.Exists(normalized))
        {
            throw new StoreFileAlreadyExistsException(normalized);
        }

        // The audit must precede the completed snapshot. This leaves one ordinary
        // live WAL transaction that must end before the restorable backup is written.
        // If validation still fails after that audit, no backup exists but the failed
        // attempt remains recorded for the operator.
        using (var transaction = this.connection.BeginTransaction())
        {
            string commandId = StoreSchema.InsertAction(this.connection, transaction,
                actor, "store.backup", "1", null, "accepted",
                $"SQLite backup snapshot requested as {System.IO.Path.GetFileName(normalized)}.");
            InsertActionTarget(transaction, commandId, "store", this.Path, null);
            transaction.Commit();
        }
        try
        {
            using var destination = OpenBackupDestination(normalized);
            this.connection.BackupDatabase(destination);
            // The destination intentionally contains only the completed snapshot generation.
            // Physically applying the source's journal mode costs one more copy, but leaves
            // no transient sidecar pair and lets read-only restore verification complete.
            StoreSchema.Execute(destination, null, "PRAGMA wal_checkpoint(TRUNCATE);");
            StoreSchema.Execute(destination, null, "PRAGMA journal_mode=DELETE;");
            StoreFileValidation.ValidateFull(destination);
            return normalized;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException)
        {
            // Only the listed I/O and SQLite failures delete the partial destination. The
            // committed audit row stays either way.
            DeleteNewStoreFiles(normalized);
            throw new StoreIoException("Could not back up store to '" + normalized + "'.", exception);
        }
    }

    /// <summary>Exports the directly controlled mirror from the local SQLite authority.</summary>
    public void ExportBundle(string directoryPath, ActorSnapshot actor)
    {
        ObjectDisposedException.ThrowIf(this.disposed, this);
        ValidateActor(actor);
        ArgumentException.ThrowIfNullOrWhiteSpace(directoryPath);
        // The export audit is committed before any file is written. A failed export still leaves
        // its accepted action recorded.
        using (var transaction = this.connection.BeginTransaction())
        {
            DemandRecordAccess(transaction, actor, true);
            string commandId = StoreSchema.InsertAction(this.connection, transaction, actor, "store.export",
                "1", null, "accepted");
            InsertActionTarget(transaction, commandId, "store", this.Path, null);
            transaction.Commit();
        }
        // Record access is checked again inside each export transaction, so the check at the start
        // does not cover the whole export.
        StoreExporter.Export(this.connection, directoryPath, null, null, null, transaction => DemandRecordAccess(transaction, actor, true));
    }

    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }
        try
        {
            // Truncating the WAL folds it into the main file before closing. The finally block
            // still disposes the connection and sets the flag if the checkpoint throws, so a
            // second Dispose returns at once.
            StoreSchema.Execute(this.connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
        finally
        {
            this.connection.Dispose();
            this.disposed = true;
        }
    }

    private static SqliteConnection OpenWritable(string path, bool create)
    {
        var modeValue = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite;
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = modeValue, Pooling = false, Cache = SqliteCacheMode.Private }.ConnectionString);
        try
        {
            connection.Open();
            StoreSchema.ConfigureWritable(connection);
        }
        catch
        {
            connection.Dispose();
            throw;
        }
        return connection;
    }

    private static SqliteConnection OpenBackupDestination(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        { DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false, Cache = SqliteCacheMode.Private }.ConnectionString);
        connection.Open();
        return connection;
    }

    private string? FindExistingBatch(ImportDescriptor descriptor, SqliteTransaction transaction)
    {
        using var command = this.connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT import_batch_id FROM import_batch WHERE source_system=$source AND content_sha256=$hash;";
        command.Parameters.AddWithValue("$source", descriptor.SourceSystem);
        // Hashes are stored and looked up in upper case, so a lower-case descriptor hash still
        // finds the same batch.
        command.Parameters.AddWithValue("$hash", descriptor.ContentSha256.ToUpperInvariant());
        return command.ExecuteScalar() as string;
    }

    private void InsertImportBatch(SqliteTransaction transaction, string batchId, ImportDescriptor descriptor)
    {
        using (var command = this.connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO import_batch(
    import_batch_id, source_system, mapping_version, content_sha256, correlation_id, imported_at_utc)
VALUES ($id, $source, $mapping, $hash, $correlation, $at);";
            command.Parameters.AddWithValue("$id", batchId);
            command.Parameters.AddWithValue("$source", descriptor.SourceSystem);
            command.Parameters.AddWithValue("$mapping", descriptor.MappingVersion);
            command.Parameters.AddWithValue("$hash", descriptor.ContentSha256.ToUpperInvariant());
            command.Parameters.AddWithValue("$correlation", (object?)descriptor.CorrelationId ?? DBNull.Value);
            // The round-trip "O" format keeps the full precision and the zero offset in text form.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }

        // Ordinal ordering makes the insert order of source hashes independent of dictionary
        // order.
        foreach (var source in descriptor.SourceSha256.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            using var command = this.connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = @"INSERT INTO import_source_hash(source_hash_id, import_batch_id, source_name, sha256)
VALUES ($id, $batch, $name, $hash);";
            command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$name", source.Key);
            command.Parameters.AddWithValue("$hash", source.Value.ToUpperInvariant());
            command.ExecuteNonQuery();
        }
    }

    private void EnsureExternalIdentity(SqliteTransaction transaction, string sourceSystem, string batchId, Type rowType, RegisterRow row)
    {
        using (var lookup = this.connection.CreateCommand())
        {
            lookup.Transaction = transaction;
            lookup.CommandText = @"SELECT entity_id FROM external_identity
WHERE source_system=$source AND entity_type=$type AND external_key=$key;";
            lookup.Parameters.AddWithValue("$source", sourceSystem);
            lookup.Parameters.AddWithValue("$type", rowType.Name);
            lookup.Parameters.AddWithValue("$key", row.ExternalKey);
            // The triple of source system, entity type name and external key maps to exactly one
            // stable entity. A repeat that maps to the same entity is a no-op.
            if (lookup.ExecuteScalar() is string existing)
            {
                if (!StringComparer.Ordinal.Equals(existing, row.EntityId))
                {
                    throw new InvalidStoreCommandException($"External key '{row.ExternalKey}' for {rowType.Name} was previously mapped to a different stable entity.");
                }
                return;
            }
        }

        using var insert = this.connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = @"INSERT INTO external_identity(
    external_identity_id, source_system, entity_type, external_key, entity_id, first_seen_import_batch_id)
VALUES ($id, $source, $type, $key, $entity, $batch);";
        insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
        insert.Parameters.AddWithValue("$source", sourceSystem);
        insert.Parameters.AddWithValue("$type", rowType.Name);
        insert.Parameters.AddWithValue("$key", row.ExternalKey);
        insert.Parameters.AddWithValue("$entity", row.EntityId);
        // Only the batch that first introduces a key is recorded. Later batches never update it.
        insert.Parameters.AddWithValue("$batch", batchId);
        insert.ExecuteNonQuery();
    }

    private void EnsureGageIdentity(SqliteTransaction transaction, string commandId, GageRevision gage)
    {
        string uuid = gage.GageUuid.ToString("D");
        using (var lookup = this.connection.CreateCommand())
        {
            lookup.Transaction = transaction;
            // Matching on either column catches a UUID or an entity that is already bound on its
            // own. If UUID U is bound to entity A, importing U with entity B, or A with another
            // UUID, throws.
            lookup.CommandText = "SELECT gage_uuid, entity_id FROM gage_identity WHERE gage_uuid=$uuid OR entity_id=$entity;";
            lookup.Parameters.AddWithValue("$uuid", uuid);
            lookup.Parameters.AddWithValue("$entity", gage.EntityId);
            using var reader = lookup.ExecuteReader();
            if (reader.Read())
            {
                // Only the first matching row is compared. Any row that disagrees in either column
                // is rejected.
                if (!StringComparer.OrdinalIgnoreCase.Equals(reader.GetString(0), uuid) || !StringComparer.Ordinal.Equals(reader.GetString(1), gage.EntityId))
                {
                    throw new InvalidStoreCommandException($"Gage entity '{gage.EntityId}' and UUID '{uuid}' do not identify the same stable gage root.");
                }
                return;
            }
        }
        using var insert = this.connection.CreateCommand(); insert.Transaction = transaction;
        insert.CommandText = "INSERT INTO gage_identity(gage_uuid, entity_id, first_seen_command_id) VALUES ($uuid, $entity, $command);";
        insert.Parameters.AddWithValue("$uuid", uuid); insert.Parameters.AddWithValue("$entity", gage.EntityId); insert.Parameters.AddWithValue("$command", commandId);
        insert.ExecuteNonQuery();
    }

    private int InsertRow(SqliteTransaction transaction, string commandId, Type rowType, RegisterRow row, bool ignoreExisting)
    {
        string tableName = StoreSchema.TableName(rowType);
        IReadOnlyList<PropertyInfo> properties = StoreSchema.StoredProperties(rowType);
        var columns = properties.Select(StoreSchema.ColumnName).Append("command_id").ToArray();
        // The command id always takes the last parameter. For 3 stored properties there are 4
        // columns, $p0 to $p3, and $p3 holds the command id.
        var parameterNames = Enumerable.Range(0, columns.Length).Select(index => "$p" + index.ToString(CultureInfo.InvariantCulture)).ToArray();
        using var command = this.connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"INSERT {(ignoreExisting ? "OR IGNORE " : string.Empty)}INTO \"{tableName}\"({string.Join(",", columns.Select(Quote))}) VALUES ({string.Join(",", parameterNames)});";
        for (int index = 0; index < properties.Count; index++)
        {
            command.Parameters.AddWithValue(parameterNames[index], StoreValues.ToDatabase(properties[index], properties[index].GetValue(row)));
        }
        command.Parameters.AddWithValue(parameterNames[^1], commandId);
        int inserted = command.ExecuteNonQuery();
        // OR IGNORE turns a unique conflict into zero inserted rows. That case is accepted only if
        // the stored revision is identical.
        if (ignoreExisting && inserted == 0)
        {
            this.EnsureExistingRevisionMatches(rowType, row, properties, transaction);
        }
        return inserted;
    }

    private void EnsureExistingRevisionMatches(Type rowType, RegisterRow row, IReadOnlyList<PropertyInfo> properties, SqliteTransaction transaction)
    {
        using var command = this.connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT {string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))))} " +
            $"FROM {Quote(StoreSchema.TableName(rowType))} WHERE revision_id=$revision;";
        command.Parameters.AddWithValue("$revision", row.RevisionId);
        using var reader = command.ExecuteReader();
        // No row with this revision id means some other unique key caused the ignore, so the row
        // is not a replay.
        if (!reader.Read())
        {
            throw new InvalidStoreCommandException($"A {rowType.Name} row was not inserted because another unique identity already exists.");
        }
        for (int index = 0; index < properties.Count; index++)
        {
            object? expected = StoreValues.ToDatabase(properties[index], properties[index].GetValue(row));
            object actual = reader.GetValue(index);
            // Both sides go through the same database conversion. Arrays are compared by content
            // because Equals on arrays compares references.
            bool matches = expected is DBNull
                ? actual is DBNull
                : expected is byte[] expectedBytes && actual is byte[] actualBytes ? expectedBytes.AsSpan().SequenceEqual(actualBytes) : Equals(expected, actual);
            if (!matches)
            {
                throw new InvalidStoreCommandException($"Revision '{row.RevisionId}' for {rowType.Name} already exists with different content; import a superseding revision.");
            }
        }
    }

    private string ReadExistingEntityId(SqliteTransaction transaction, Type rowType, string revisionId)
    {
        using var command = this.connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = $"SELECT entity_id FROM {Quote(StoreSchema.TableName(rowType))} WHERE revision_id=$revision;";
        command.Parameters.AddWithValue("$revision", revisionId);
        // A missing row and a NULL entity id are both reported as a missing superseded revision.
        return command.ExecuteScalar() as string ?? throw new InvalidStoreCommandException($"Superseded revision '{revisionId}' does not exist.");
    }

    private void InsertActionTarget(SqliteTransaction transaction, string commandId, string targetType, string targetEntityId, string? targetRevisionId)
    {
        using var command = this.connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = @"INSERT INTO action_target(action_target_id, command_id, target_entity_type, target_entity_id, target_revision_id)
VALUES ($id, $command, $type, $entity, $revision);";
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
        command.Parameters.AddWithValue("$command", commandId);
        command.Parameters.AddWithValue("$type", targetType);
        command.Parameters.AddWithValue("$entity", targetEntityId);
        // Store-level targets such as backup and export have no revision, so they store NULL.
        command.Parameters.AddWithValue("$revision", (object?)targetRevisionId ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
}
