using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// Checks that a path is a AllaVia store without ever writing to it, so callers can inspect a
/// file before anything is backed up or migrated.
/// </summary>
internal static class StoreFileValidation
{
    internal static int ValidateForOpen(string path)
    {
        // File-open validation must not create, migrate, or rewrite rows in
        // an external upgrade candidate before the operator has a backup.
        return ValidateReadOnly(path, full: false);
    }

    internal static int ValidateFull(string path)
    {
        return ValidateReadOnly(path, full: true);
    }

    /// <summary>
    /// Works on an open connection so it can run inside a caller's transaction. Every failure
    /// throws StoreIntegrityException rather than returning a flag.
    /// </summary>
    internal static void ValidateFull(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA integrity_check;";
            var integrity = command.ExecuteScalar() as string;
            // A clean database yields the single text "ok"; any other text, or no result, counts
            // as corruption.
            if (!StringComparer.OrdinalIgnoreCase.Equals(integrity, "ok"))
            {
                throw new StoreIntegrityException(
                    "SQLite integrity check failed: " + (integrity ?? "no result") + ".");
            }
        }

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = "PRAGMA foreign_key_check;";
            using var reader = command.ExecuteReader();
            // Each returned row is one violation, so a single row is enough to reject the file.
            if (reader.Read())
            {
                throw new StoreIntegrityException(
                    "SQLite foreign-key check found an invalid relationship.");
            }
        }

        StoreReader.ValidateSavedNames(connection);
    }

    private static int ValidateReadOnly(string path, bool full)
    {
        try
        {
            // Read-only, unpooled and private-cache, so inspection never changes the file and
            // leaves no pooled handle on it.
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
                Cache = SqliteCacheMode.Private
            }.ConnectionString);
            connection.Open();
            StoreSchema.ConfigureReadOnly(connection);
            if (ScalarInt(connection, "PRAGMA application_id;") != 1196118868)
            {
                throw new InvalidStoreFileException(
                    "The file is SQLite, but it is not a AllaVia store.");
            }
            var version = ScalarInt(connection, "PRAGMA user_version;");
            if (version < 1)
            {
                throw new InvalidStoreFileException($"AllaVia store schema version {version} is invalid.");
            }
            if (full)
            {
                ValidateFull(connection);
            }
            return version;
        }
        catch (StoreException)
        {
            throw;
        }
        catch (SqliteException exception)
        {
            throw new InvalidStoreFileException(
                "'" + path + "' is not a readable AllaVia store.",
                exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new StoreIoException("Could not inspect store '" + path + "'.", exception);
        }
    }

    private static int ScalarInt(SqliteConnection connection, string sql)
    {
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        // A null result converts to 0, which both callers reject.
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
