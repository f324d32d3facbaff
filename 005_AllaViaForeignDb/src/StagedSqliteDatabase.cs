using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AllaVia.ForeignDb;

internal static class StagedSqliteDatabase
{
    /// <summary>
    /// 16 bytes, including the trailing NUL.
    /// </summary>
    private static readonly byte[] SqliteHeader = Encoding.ASCII.GetBytes("SQLite format 3\0");
    private static readonly IReadOnlyDictionary<string, string[]> RequiredSchema = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["gk_exchange_manifest"] = ["schema_key", "schema_version"],
        ["gk_exchange_gages"] = ["gage_key", "display_name", "serial_code", "description"],
        ["gk_exchange_calibrations"] = ["calibration_key", "gage_key", "performed_at", "outcome", "technician"],
        ["gk_exchange_readings"] = ["reading_key", "calibration_key", "reading_name", "reading_value", "reading_unit"],
    };

    /// <summary>
    /// Reads the exchange tables of a recognised version-one schema into gages, calibrations and
    /// readings, or throws a ForeignDatabaseException type.
    /// </summary>
    internal static ForeignDatabaseRecords Read(StagedDatabasePath databasePath, IForeignDatabaseReadObserver observer)
    {
        try
        {
            VerifyHeader(databasePath.Value);
            using var connection = OpenReadOnly(databasePath, observer);
            if (!HasRecognisedSchema(connection))
                throw new SchemaNotRecognisedException("The staged database does not use a supported schema.");
            return Map(connection);
        }
        catch (ForeignDatabaseException)
        {
            // ForeignDatabaseException types pass through unchanged; SQLite and file errors below
            // become UnreadableOrEncryptedDatabaseException.
            throw;
        }
        catch (SqliteException exception)
        {
            throw new UnreadableOrEncryptedDatabaseException("The staged database could not be read and may be damaged or encrypted.", exception);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new UnreadableOrEncryptedDatabaseException("The staged database could not be read.", exception);
        }
    }

    /// <summary>
    /// On success the caller owns the returned connection and must dispose it.
    /// </summary>
    internal static SqliteConnection OpenReadOnly(StagedDatabasePath databasePath, IForeignDatabaseReadObserver? observer = null)
    {
        var uri = BuildReadOnlyUri(databasePath);
        observer?.SqliteOpening(uri);
        // With pooling off, disposing the connection closes the file, so the staging directory can
        // be deleted afterwards.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = uri, Pooling = false }.ConnectionString);
        try
        {
            connection.Open();    
            using var configure = connection.CreateCommand();
            // Both policies are set immediately, so views and triggers cannot later reintroduce content scripts.
            configure.CommandText = "PRAGMA trusted_schema=OFF; PRAGMA query_only=ON;";
            configure.ExecuteNonQuery();
            return connection;
        }
        catch
        {
            // A connection that failed to open or configure is disposed here.
            connection.Dispose();
            throw;
        }
    }

    internal static string BuildReadOnlyUri(StagedDatabasePath databasePath)
    {
        var fileUri = new Uri(databasePath.Value, UriKind.Absolute);
        // Needs an absolute path, which StagedDatabasePath gives. A path with a space is escaped
        // to %20 in the URI.
        return fileUri.AbsoluteUri + "?mode=ro";
    }

    internal static void VerifyHeader(string path)
    {
        Span<byte> header = stackalloc byte[SqliteHeader.Length];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, SqliteHeader.Length, FileOptions.SequentialScan);
        // A file shorter than 16 bytes fails the same way as a wrong header.
        if (stream.Read(header) != SqliteHeader.Length || !header.SequenceEqual(SqliteHeader))
            throw new NotSqliteFileException("The source does not have a SQLite database header.");
    }

    private static bool HasRecognisedSchema(SqliteConnection connection)
    {
        var tables = new HashSet<string>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            // Extra tables are allowed; only the required ones are checked.
            command.CommandText = "SELECT name FROM sqlite_schema WHERE type = 'table';";
            using var reader = command.ExecuteReader();
            while (reader.Read()) tables.Add(reader.GetString(0));
        }
        // Exact table names, column names, and column order prevent lookalike or unsupported schemas from being treated as AllaVia data.
        foreach (var (table, columns) in RequiredSchema)
        {
            if (!tables.Contains(table)) return false;
            using var command = connection.CreateCommand();
            // The name comes only from the fixed dictionary keys, never from the file.
            command.CommandText = $"PRAGMA table_info(\"{table}\");";
            using var reader = command.ExecuteReader();
            var actual = new List<string>();
            while (reader.Read()) actual.Add(reader.GetString(1));
            if (!actual.SequenceEqual(columns, StringComparer.Ordinal)) return false;
        }
        using var version = connection.CreateCommand();
        // Version one is the only shape whose semantics this reader knows how to interpret as gages, readings, and a timeline.
        version.CommandText = "SELECT schema_version FROM gk_exchange_manifest WHERE schema_key = 'allavia.exchange.v1';";
        // The value must be stored as an integer: text '1', real 1.0 or a missing manifest row all
        // give false.
        return version.ExecuteScalar() is long value && value == 1;
    }

    private static ForeignDatabaseRecords Map(SqliteConnection connection)
    {
        // Wrong or null field types and bad values become SchemaNotRecognisedException, so nothing
        // partial is returned.
        try
        {
            var gages = ReadGages(connection);
            var calibrations = ReadCalibrations(connection);
            var readings = ReadReadings(connection);
            return new(Array.AsReadOnly(gages.ToArray()), Array.AsReadOnly(calibrations.ToArray()), Array.AsReadOnly(readings.ToArray()));
        }
        catch (FormatException exception)
        {
            throw new SchemaNotRecognisedException("A supported schema contains invalid field values.", exception);
        }
        catch (Exception exception) when (exception is InvalidCastException or InvalidOperationException or OverflowException)
        {
            throw new SchemaNotRecognisedException("A supported schema contains invalid field types.", exception);
        }
    }

    private static List<ForeignGage> ReadGages(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // Ordering by key keeps the output order the same for identical data.
        command.CommandText = """
            SELECT gage_key, display_name, serial_code, description
            FROM gk_exchange_gages
            ORDER BY gage_key;
            """;
        using var reader = command.ExecuteReader();
        var result = new List<ForeignGage>();
        while (reader.Read())
            result.Add(new(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3)));
        return result;
    }

    private static List<ForeignCalibration> ReadCalibrations(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // The offset suffix is required so that chronologically identical instants with different offsets remain distinct.
        command.CommandText = """
            SELECT calibration_key, gage_key, performed_at, outcome, technician
            FROM gk_exchange_calibrations
            ORDER BY calibration_key;
            """;
        using var reader = command.ExecuteReader();
        var result = new List<ForeignCalibration>();
        while (reader.Read())
            result.Add(new(
                reader.GetString(0),
                reader.GetString(1),
                ParseInstantWithOffset(reader.GetString(2)),
                reader.GetString(3),
                reader.GetString(4)));
        return result;
    }

    private static DateTimeOffset ParseInstantWithOffset(string text)
    {
        // A round-trip value without an offset suffix parses as unspecified and is rejected.
        if (DateTime.ParseExact(text, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).Kind == DateTimeKind.Unspecified)
            throw new FormatException("The timestamp has no offset suffix.");
        return DateTimeOffset.ParseExact(text, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
    }

    private static List<ForeignReading> ReadReadings(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT reading_key, calibration_key, reading_name, reading_value, reading_unit
            FROM gk_exchange_readings
            ORDER BY reading_key;
            """;
        using var reader = command.ExecuteReader();
        var result = new List<ForeignReading>();
        while (reader.Read())
            result.Add(new(
                reader.GetString(0),
                reader.GetString(1),
                reader.GetString(2),
                decimal.Parse(reader.GetString(3), NumberStyles.Number, CultureInfo.InvariantCulture),
                reader.GetString(4)));
        return result;
    }
}
