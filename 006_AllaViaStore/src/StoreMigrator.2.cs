using System.IO;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

internal static class StoreMigrator
{
    /// <summary>
    /// Returns the backup path, or an empty string when the store is already at version 26. The
    /// original file is replaced only after the migrated candidate passes full validation.
    /// </summary>
    internal static string MigrateToCurrent(
        string path,
        ActorSnapshot actor,
        Action? beforeCommit = null)
    {
        // Full validation runs first, so a corrupt source is never backed up or migrated.
        var version = StoreFileValidation.ValidateFull(path);
        if (version > 26)
        {
            throw new FutureStoreSchemaException(version, 26);
        }
        if (version == 26)
        {
            // Even the steady-state open performs this bounded audit, so it
            // must not copy or rewrite a database only to discover there is no
            // work.
            return string.Empty;
        }
        if (version < 1)
        {
            throw new InvalidStoreFileException($"No forward migration exists from schema version {version}.");
        }

        var backupPath = UniqueBackupPath(path, version);
        // The candidate sits beside the original, so File.Replace swaps files within one
        // directory.
        var candidatePath = path + ".migration-" + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // The SQLite API creates a backup-consistent file even while another
            // connection owns the source handle. The SHA-256 sidecar
            // lets a later operator mechanically verify that this is the exact
            // pre-migration evidence copy.
            BackupWithSqliteApi(path, backupPath);
            var sha256 = HashFile(backupPath);
            File.WriteAllText(backupPath + ".sha256", sha256 + Environment.NewLine, new System.Text.UTF8Encoding(false));
            // The backup is hashed again after the sidecar is written. A mismatch means the
            // evidence copy changed, so migration stops before touching anything.
            if (!StringComparer.Ordinal.Equals(sha256, HashFile(backupPath)))
            {
                throw new StoreIntegrityException("The pre-migration backup changed before migration began.");
            }

            // The candidate is copied from the verified backup rather than the live file, so the
            // migrated store derives from exactly the hashed bytes.
            BackupWithSqliteApi(backupPath, candidatePath);
            using (var connection = OpenWritable(candidatePath))
            {
                StoreSchema.ApplyMigrations(
                    connection,
                    version,
                    26,
                    actor,
                    "store.migrate",
                    beforeCommit);
                // Truncating the WAL folds every change into the main file before the connection
                // closes, so File.Replace moves a complete database and not a stale one.
                StoreSchema.Execute(connection, null, "PRAGMA wal_checkpoint(TRUNCATE);");
            }
            StoreFileValidation.ValidateFull(candidatePath);
            // No third file is kept here, because the SQLite backup taken above is the retained
            // copy.
            File.Replace(candidatePath, path, null, ignoreMetadataErrors: true);
            // The original's -wal and -shm files describe the replaced database and must not be
            // replayed onto the migrated one.
            File.Delete(path + "-wal");
            File.Delete(path + "-shm");
            return backupPath;
        }
        catch (StoreException exception)
        {
            throw new StoreMigrationException(
                "Migration of '" + path + "' failed; the original store was not replaced.",
                exception);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            throw new StoreMigrationException(
                "Migration of '" + path + "' failed; the original store was not replaced.",
                exception);
        }
        finally
        {
            // This also runs after success. The swapped-out candidate no longer exists, and any
            // leftover -wal or -shm files are removed.
            DeleteStage(candidatePath);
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

    private static void BackupWithSqliteApi(string sourcePath, string destinationPath)
    {
        var sourceBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = sourcePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        };
        var destinationBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = destinationPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        };
        using var source = new SqliteConnection(sourceBuilder.ConnectionString);
        using var destination = new SqliteConnection(destinationBuilder.ConnectionString);
        source.Open();
        destination.Open();
        source.BackupDatabase(destination);
    }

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

    /// <summary>
    /// For store.db at version 3 this gives store.db.pre-v3.gkbackup. If that file already exists,
    /// a UTC stamp in yyyyMMddHHmmssfff form is added so an earlier backup is never overwritten.
    /// </summary>
    private static string UniqueBackupPath(string path, int version)
    {
        var candidate = path + $".pre-v{version}.gkbackup";
        return File.Exists(candidate)
            ? path + $".pre-v{version}-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.gkbackup"
            : candidate;
    }

    /// <summary>
    /// File.Delete does not throw for a missing file. I/O and access errors are swallowed so that
    /// cleanup never hides the migration result.
    /// </summary>
    private static void DeleteStage(string path)
    {
        foreach (var suffix in new[] { string.Empty, "-wal", "-shm" })
        {
            try
            {
                File.Delete(path + suffix);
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
