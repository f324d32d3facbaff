/*
 * Upgrades a store file to schema 33 and leaves the original untouched until a migrated copy
 * passes full validation. MigrateToCurrent first folds any write-ahead log into the main file. It
 * makes a hashed backup through the SQLite backup API, copies that backup to a staging file and
 * migrates the copy. Then it checkpoints and validates the stage, removes the original's empty log
 * files and swaps the stage in with File.Replace. The stage is deleted on every exit.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

internal static class StoreMigrator
{
    /// <summary>
    /// Returns the backup path, or an empty string when the file is already at version 33 and
    /// nothing changed.
    /// </summary>
    internal static string MigrateToCurrent(string path, ActorSnapshot actor, Action? beforeCommit = null)
    {
        var sourceVersion = StoreFileValidation.ValidateFull(path);
        if (sourceVersion > 33)
        {
            throw new FutureStoreSchemaException(sourceVersion, 33);
        }
        if (sourceVersion == 33)
        {
            return string.Empty;
        }
        if (sourceVersion < 1)
        {
            throw new InvalidStoreFileException($"No forward migration exists from schema version {sourceVersion}.");
        }

        // For shop.gk at version 12 this is shop.gk.pre-v12.gkbackup, or a UTC
        // millisecond-timestamped name if that exists.
        var backup = UniqueBackupPath(path, sourceVersion);
        var stage = path + ".migration-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Pending log pages are checkpointed first so the main file holds every committed
            // change before backup and replacement.
            CheckpointSourceWal(path);
            BackupWithSqliteApi(path, backup);
            var backupHash = HashFile(backup);
            File.WriteAllText(backup + ".sha256", backupHash + Environment.NewLine, new UTF8Encoding(false));
            // Rehashing after the .sha256 sidecar is written confirms the recorded hash still
            // describes the backup.
            if (!StringComparer.Ordinal.Equals(backupHash, HashFile(backup)))
            {
                throw new StoreIntegrityException("The pre-migration backup changed before migration began.");
            }
            // Migrations run on a copy of the verified backup, never on the original.
            BackupWithSqliteApi(backup, stage);
            using (var connection = OpenWritable(stage))
            {
                StoreSchema.ApplyMigrations(connection, sourceVersion, 33,
                    actor, "store.migrate", beforeCommit);
                // Truncating the stage's log leaves every migrated page in its main file, the only
                // file File.Replace moves.
                StoreSchema.Execute(connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
            }
            StoreFileValidation.ValidateFull(stage);
            RemoveStaleWal(path);
            // With no backup argument, the replace keeps no copy; the .gkbackup file holds the old
            // contents.
            File.Replace(stage, path, null, ignoreMetadataErrors: true);
            return backup;
        }
        catch (StoreMigrationException)
        {
            // Migration errors pass through; every other failure except out-of-memory and stack
            // overflow is wrapped with the path.
            throw;
        }
        catch (StoreException exception)
        {
            throw new StoreMigrationException("Migration of '" + path + "' failed; the original store was not replaced.", exception);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            throw new StoreMigrationException("Migration of '" + path + "' failed; the original store was not replaced.", exception);
        }
        finally
        {
            DeleteStage(stage);
        }
    }

    internal static void CreateVersionOneForTest(string path, ActorSnapshot actor)
    {
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        }.ConnectionString);
        connection.Open();
        StoreSchema.CreateVersionOne(connection, actor);
        StoreSchema.Execute(connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
    }

    /// <summary>
    /// A checkpoint failure is remembered rather than thrown; migration stops only if the log still
    /// holds data, with that failure as cause.
    /// </summary>
    private static void CheckpointSourceWal(string path)
    {
        var wal = path + "-wal";
        if (!File.Exists(wal))
        {
            return;
        }
        Exception? checkpointFailure = null;
        try
        {
            using var connection = OpenWritable(path);
            StoreSchema.Execute(connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException)
        {
            checkpointFailure = exception;
        }
        if (WalIsNonEmpty(wal))
        {
            throw NonEmptyWal(path, wal, checkpointFailure);
        }
    }

    private static bool WalIsNonEmpty(string wal)
        => File.Exists(wal) && new FileInfo(wal).Length > 0;

    private static StoreMigrationException NonEmptyWal(string path, string wal, Exception? cause)
        => new($"Migration of '{path}' stopped because '{Path.GetFileName(wal)}' is not empty. " +
            "SQLite would replay those pages onto the migrated store. The original store was not replaced.",
            cause ?? new IOException(wal));

    /// <summary>
    /// The log is checked again right before the replace because it may have gained pages since the
    /// first checkpoint.
    /// </summary>
    private static void RemoveStaleWal(string path)
    {
        var wal = path + "-wal";
        if (WalIsNonEmpty(wal))
        {
            throw NonEmptyWal(path, wal, null);
        }

        // Only an empty committed wal/shm pair is removable.
        foreach (var candidate in new[] { "-wal", "-shm" })
        {
            var sidecar = path + candidate;
            if (File.Exists(sidecar))
            {
                File.Delete(sidecar);
            }
        }
    }

    private static void BackupWithSqliteApi(string sourcePath, string destinationPath)
    {
        using var source = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        }.ConnectionString);
        using var destination = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        }.ConnectionString);
        source.Open();
        destination.Open();
        source.BackupDatabase(destination);
    }

    /// <summary>
    /// ReadWrite without Create, so a missing file fails instead of creating an empty database; the
    /// caller disposes the connection.
    /// </summary>
    private static SqliteConnection OpenWritable(string path)
    {
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        }.ConnectionString);
        connection.Open();
        StoreSchema.ConfigureWritable(connection);
        return connection;
    }

    private static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static string UniqueBackupPath(string path, int version)
    {
        var primary = path + ".pre-v" + version + ".gkbackup";
        if (!File.Exists(primary))
        {
            return primary;
        }
        return path + ".pre-v" + version + "-" +
            DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmssfff") + ".gkbackup";
    }

    /// <summary>
    /// Removes the stage and its -wal and -shm sidecars, ignoring deletion errors so cleanup never
    /// masks the outcome.
    /// </summary>
    private static void DeleteStage(string path)
    {
        foreach (var candidate in new[] { string.Empty, "-wal", "-shm" })
        {
            try
            {
                File.Delete(path + candidate);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
