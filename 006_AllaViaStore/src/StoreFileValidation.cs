/*
 * Checks that a file is a readable AllaVia store and returns its schema version. The path
 * overloads open a private, unpooled read-only connection and check the application id and that
 * user_version is positive. For a full check they also run the connection overload, which performs
 * SQLite's integrity and foreign-key checks and then ValidateSavedNames, inside a caller's
 * transaction when one is given.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

internal static class StoreFileValidation
{
    internal static int ValidateForOpen(string path)
        => ValidateReadOnly(path, full: false);

    internal static int ValidateFull(string path)
        => ValidateReadOnly(path, full: true);

    internal static void ValidateFull(SqliteConnection connection, SqliteTransaction? transaction = null)
    {
        using var integrity = connection.CreateCommand();
        integrity.Transaction = transaction;
        integrity.CommandText = "PRAGMA integrity_check;";
        // ExecuteScalar yields only the first row, which reads "ok" for a healthy file; otherwise
        // that first problem goes into the error.
        var result = integrity.ExecuteScalar() as string;
        if (!StringComparer.OrdinalIgnoreCase.Equals(result, "ok"))
        {
            throw new StoreIntegrityException("The shop file failed its integrity check: " + (result ?? "no result") + ".");
        }
        using var foreignKeys = connection.CreateCommand();
        foreignKeys.Transaction = transaction;
        foreignKeys.CommandText = "PRAGMA foreign_key_check;";
        using var violations = foreignKeys.ExecuteReader();
        if (violations.Read())
        {
            throw new StoreIntegrityException("The shop file has a broken link between records.");
        }
        // The reader is closed before ValidateSavedNames reuses the connection.
        violations.Dispose();
        StoreReader.ValidateSavedNames(connection);
    }

    private static int ValidateReadOnly(string path, bool full)
    {
        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = path,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
                Cache = SqliteCacheMode.Private
            }.ConnectionString);
            connection.Open();
            StoreSchema.ConfigureReadOnly(connection);
            // Any other application id means a different SQLite database.
            if (ScalarInt(connection, "PRAGMA application_id;") != 1196118868)
            {
                throw new InvalidStoreFileException("This file is a database, but it is not a AllaVia shop file.");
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
            // Store exceptions pass through unchanged. SQLite errors become an invalid-file error,
            // and file-system errors become an I/O error, both naming the path.
            throw;
        }
        catch (SqliteException exception)
        {
            throw new InvalidStoreFileException("'" + path + "' is not a readable AllaVia store.", exception);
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
        return Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
    }
}
