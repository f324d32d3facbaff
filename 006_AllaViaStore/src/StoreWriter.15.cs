/*
 * Writes gage register data into a SQLite store, with every helper running on the instance's
 * connection inside a transaction the caller passes in. Import batches are keyed by source system
 * and upper-cased content hash, which lets a repeated file be found before anything is written.
 * Identity helpers record the first mapping of an outside key or gage UUID and reject later data
 * that contradicts it by throwing InvalidStoreCommandException. Row inserts are built from
 * StoreSchema's stored properties. When an insert is skipped as a duplicate, the stored revision
 * is re-read and must match column by column.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

public sealed partial class StoreWriter : IDisposable
{
    /// <summary>
    /// Pooling is off, so disposing the connection closes the file. When create is false, ReadWrite
    /// mode makes Open fail if the database file does not exist rather than creating an empty one.
    /// StoreSchema.ConfigureWritable runs on every writable connection right after it opens.
    /// </summary>
    private static SqliteConnection OpenWritable(string path, bool create = false)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = create ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite,
            Pooling = false,
            Cache = SqliteCacheMode.Private,
        };
        var connection = new SqliteConnection(builder.ConnectionString);
        try
        {
            connection.Open();
            StoreSchema.ConfigureWritable(connection);
            return connection;
        }
        catch
        {
            connection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Uses the same connection settings as OpenWritable but always allows the file to be created,
    /// and it skips ConfigureWritable.
    /// </summary>
    private static SqliteConnection OpenBackupDestination(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            Cache = SqliteCacheMode.Private,
        };
        var connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Returns the batch id of an earlier import with the same source system and content hash, or
    /// null when there is none. The hash is upper-cased here and on insert, so hex digits in either
    /// case find the same batch.
    /// </summary>
    private string? FindExistingBatch(ImportDescriptor descriptor, SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            "SELECT import_batch_id FROM import_batch WHERE source_system=$source AND content_sha256=$hash;";
        command.Parameters.AddWithValue("$source", descriptor.SourceSystem);
        command.Parameters.AddWithValue("$hash", descriptor.ContentSha256.ToUpperInvariant());
        return command.ExecuteScalar() as string;
    }

    /// <summary>
    /// Writes the batch header first, then one import_source_hash row per named source file, all in
    /// the caller's transaction. If any insert throws, the caller's rollback discards the whole
    /// batch.
    /// </summary>
    private void InsertImportBatch(SqliteTransaction transaction, string batchId, ImportDescriptor descriptor)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText =
                @"INSERT INTO import_batch(
    import_batch_id, source_system, mapping_version, content_sha256, correlation_id, imported_at_utc)
VALUES ($id, $source, $mapping, $hash, $correlation, $at);";
            command.Parameters.AddWithValue("$id", batchId);
            command.Parameters.AddWithValue("$source", descriptor.SourceSystem);
            command.Parameters.AddWithValue("$mapping", descriptor.MappingVersion);
            command.Parameters.AddWithValue("$hash", descriptor.ContentSha256.ToUpperInvariant());
            // A null correlation id is bound as DBNull, so the column stores NULL.
            command.Parameters.AddWithValue("$correlation", (object?)descriptor.CorrelationId ?? DBNull.Value);
            // The round-trip "O" format stores a sortable ISO 8601 UTC timestamp.
            command.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            command.ExecuteNonQuery();
        }


        // Ordinal ordering by source name makes the insert order independent of the dictionary's
        // enumeration order. An empty dictionary writes no hash rows.
        foreach (var source in descriptor.SourceSha256.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText =
                @"INSERT INTO import_source_hash(source_hash_id, import_batch_id, source_name, sha256)
VALUES ($id, $batch, $name, $hash);";
            command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
            command.Parameters.AddWithValue("$batch", batchId);
            command.Parameters.AddWithValue("$name", source.Key);
            command.Parameters.AddWithValue("$hash", source.Value.ToUpperInvariant());
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// The first import that sees an outside key records which stable entity it maps to. Later rows
    /// must carry that same entity id. For example, if key "G-17" was first stored with entity E1,
    /// a later row with "G-17" and E2 throws, while "G-17" with E1 returns without writing.
    /// </summary>
    private void EnsureExternalIdentity(
        SqliteTransaction transaction,
        string sourceSystem,
        string batchId,
        Type rowType,
        RegisterRow row)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = @"SELECT entity_id FROM external_identity
WHERE source_system=$source AND entity_type=$type AND external_key=$key;";
            command.Parameters.AddWithValue("$source", sourceSystem);
            // The entity type is the short CLR type name, so the mapping is scoped per row type as
            // well as per source system.
            command.Parameters.AddWithValue("$type", rowType.Name);
            command.Parameters.AddWithValue("$key", row.ExternalKey);
            if (command.ExecuteScalar() is string existingEntityId)
            {
                // The comparison is ordinal, so entity ids that differ only in case count as
                // different entities.
                if (!StringComparer.Ordinal.Equals(existingEntityId, row.EntityId))
                {
                    throw new InvalidStoreCommandException(
                        $"External key '{row.ExternalKey}' for {rowType.Name} was previously mapped to a different stable entity.");
                }

                return;
            }
        }

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText =
            @"INSERT INTO external_identity(
    external_identity_id, source_system, entity_type, external_key, entity_id, first_seen_import_batch_id)
VALUES ($id, $source, $type, $key, $entity, $batch);";
        insert.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
        insert.Parameters.AddWithValue("$source", sourceSystem);
        insert.Parameters.AddWithValue("$type", rowType.Name);
        insert.Parameters.AddWithValue("$key", row.ExternalKey);
        insert.Parameters.AddWithValue("$entity", row.EntityId);
        insert.Parameters.AddWithValue("$batch", batchId);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds a gage's UUID and entity id together on first sight and rejects any later pairing that
    /// reuses one of them with a different partner.
    /// </summary>
    private void EnsureGageIdentity(
        SqliteTransaction transaction,
        string commandId,
        GageRevision gage)
    {
        // The "D" format gives hyphenated lowercase text. Stored UUIDs are compared ignoring case,
        // so an upper-case stored value still matches.
        var gageUuid = gage.GageUuid.ToString("D");

        using var existingIdentity = connection.CreateCommand();
        existingIdentity.Transaction = transaction;
        existingIdentity.CommandText =
            "SELECT gage_uuid, entity_id FROM gage_identity WHERE gage_uuid=$uuid OR entity_id=$entity;";
        existingIdentity.Parameters.AddWithValue("$uuid", gageUuid);
        existingIdentity.Parameters.AddWithValue("$entity", gage.EntityId);
        using (var reader = existingIdentity.ExecuteReader())
        {
            // Only the first returned row is examined. No row means neither value is known yet,
            // and the pair is inserted below.
            if (reader.Read())
            {
                var identityMatches =
                    StringComparer.OrdinalIgnoreCase.Equals(reader.GetString(0), gageUuid) &&
                    StringComparer.Ordinal.Equals(reader.GetString(1), gage.EntityId);
                if (!identityMatches)
                {
                    throw new InvalidStoreCommandException(
                        $"Gage entity '{gage.EntityId}' and UUID '{gageUuid}' do not identify the same stable gage root.");
                }

                return;
            }
        }

        using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText =
            "INSERT INTO gage_identity(gage_uuid, entity_id, first_seen_command_id) VALUES ($uuid, $entity, $command);";
        insert.Parameters.AddWithValue("$uuid", gageUuid);
        insert.Parameters.AddWithValue("$entity", gage.EntityId);
        insert.Parameters.AddWithValue("$command", commandId);
        insert.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds one INSERT from the stored properties plus a trailing command_id. With three
    /// properties, the columns are the three column names and command_id, and the placeholders are
    /// $p0 to $p3. Returns the number of rows changed: 1 when the row was written, and 0 when OR
    /// IGNORE skipped it after the existing revision was verified.
    /// </summary>
    private int InsertRow(
        SqliteTransaction transaction,
        string commandId,
        Type rowType,
        RegisterRow row,
        bool ignoreExisting = false)
    {
        var tableName = StoreSchema.TableName(rowType);
        var properties = StoreSchema.StoredProperties(rowType);
        var columns = properties
            .Select(StoreSchema.ColumnName)
            .Append("command_id")
            .ToArray();
        var parameters = Enumerable.Range(0, columns.Length)
            .Select(index => "$p" + index.ToString(CultureInfo.InvariantCulture))
            .ToArray();

        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // With ignoreExisting, a clash on any unique constraint yields zero changes instead of an
        // exception. The check below then decides whether that is a harmless re-import.
        command.CommandText =
            $"INSERT {(ignoreExisting ? "OR IGNORE " : string.Empty)}INTO \"{tableName}\"" +
            $"({string.Join(",", columns.Select(Quote))}) VALUES ({string.Join(",", parameters)});";
        for (var index = 0; index < properties.Count; index++)
        {
            command.Parameters.AddWithValue(parameters[index], StoreValues.ToDatabase(properties[index], properties[index].GetValue(row)));
        }

        // parameters[^1] is the placeholder for the appended command_id column, which has no
        // matching property.
        command.Parameters.AddWithValue(parameters[^1], commandId);
        var changed = command.ExecuteNonQuery();
        if (ignoreExisting && changed == 0)
        {
            EnsureExistingRevisionMatches(rowType, row, properties, transaction);
        }

        return changed;
    }

    /// <summary>
    /// Selects the columns in the same order as properties, so reader index i lines up with
    /// property i. Any column that differs makes the re-import fail, so changed content must arrive
    /// as a new revision.
    /// </summary>
    private void EnsureExistingRevisionMatches(
        Type rowType,
        RegisterRow row,
        IReadOnlyList<System.Reflection.PropertyInfo> properties,
        SqliteTransaction transaction)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        var selectedColumns = string.Join(",", properties.Select(property => Quote(StoreSchema.ColumnName(property))));
        command.CommandText =
            $"SELECT {selectedColumns} " +
            $"FROM {Quote(StoreSchema.TableName(rowType))} WHERE revision_id=$revision;";
        command.Parameters.AddWithValue("$revision", row.RevisionId);
        using var reader = command.ExecuteReader();
        // No row with this revision id means the ignored insert clashed on some other unique
        // column.
        if (!reader.Read())
        {
            throw new InvalidStoreCommandException(
                $"A {rowType.Name} row was not inserted because another unique identity already exists.");
        }

        for (var index = 0; index < properties.Count; index++)
        {
            var expected = StoreValues.ToDatabase(properties[index], properties[index].GetValue(row));
            var actual = reader.GetValue(index);
            // NULLs match only NULLs and blobs are compared byte by byte. Everything else uses
            // object.Equals on the boxed values, which needs the converted value and the value
            // read back to have the same type and value.
            var equal = expected switch
            {
                DBNull => actual is DBNull,
                byte[] expectedBytes when actual is byte[] actualBytes => expectedBytes.AsSpan().SequenceEqual(actualBytes),
                _ => Equals(expected, actual),
            };
            if (!equal)
            {
                throw new InvalidStoreCommandException(
                    $"Revision '{row.RevisionId}' for {rowType.Name} already exists with different content; " +
                    "import a superseding revision.");
            }
        }
    }

    /// <summary>
    /// Looks up the entity a superseded revision belongs to and throws when that revision id is
    /// absent from the row type's table.
    /// </summary>
    private string ReadExistingEntityId(SqliteTransaction transaction, Type rowType, string revisionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT entity_id FROM " + Quote(StoreSchema.TableName(rowType)) + " WHERE revision_id=$revision;";
        command.Parameters.AddWithValue("$revision", revisionId);
        return command.ExecuteScalar() as string
               ?? throw new InvalidStoreCommandException($"Superseded revision '{revisionId}' does not exist.");
    }

    /// <summary>
    /// Records one target of a command. A null revision id is stored as NULL.
    /// </summary>
    private void InsertActionTarget(
        SqliteTransaction transaction,
        string commandId,
        string targetType,
        string targetEntityId,
        string? targetRevisionId = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText =
            @"INSERT INTO action_target(action_target_id, command_id, target_entity_type, target_entity_id, target_revision_id)
VALUES ($id, $command, $type, $entity, $revision);";
        command.Parameters.AddWithValue("$id", Guid.NewGuid().ToString("D"));
        command.Parameters.AddWithValue("$command", commandId);
        command.Parameters.AddWithValue("$type", targetType);
        command.Parameters.AddWithValue("$entity", targetEntityId);
        command.Parameters.AddWithValue("$revision", (object?)targetRevisionId ?? DBNull.Value);
        command.ExecuteNonQuery();
    }
}
