/*
 * Builds a small SQLite file in the exchange table layout and checks ForeignDatabaseReader on it.
 * Inspect reports each table's columns and row count, and Read maps the rows to gage and
 * calibration records. A path whose folder does not exist is reported with
 * SourceNotFoundException.
 */
using AllaVia.ForeignDb;
using Microsoft.Data.Sqlite;

namespace AllaVia.Tests;

public sealed class ForeignDbTests
{
    /// <summary>
    /// Each call makes its own temporary folder, so tests never share an exchange file.
    /// </summary>
    private static string MakeExchangeDatabase()
    {
        var folder = Directory.CreateTempSubdirectory("allavia-foreign-").FullName;
        var path = Path.Combine(folder, "exchange.db");
        // Pooling is off, so disposing the connection at method end closes the file and leaves it
        // free for the reader.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // The readings table is created but left empty. The manifest row carries a schema key and
        // version 1.
        command.CommandText = """
            CREATE TABLE gk_exchange_manifest (schema_key TEXT, schema_version INTEGER);
            CREATE TABLE gk_exchange_gages (gage_key TEXT PRIMARY KEY, display_name TEXT, serial_code TEXT, description TEXT);
            CREATE TABLE gk_exchange_calibrations (calibration_key TEXT PRIMARY KEY, gage_key TEXT, performed_at TEXT, outcome TEXT, technician TEXT);
            CREATE TABLE gk_exchange_readings (reading_key TEXT PRIMARY KEY, calibration_key TEXT, reading_name TEXT, reading_value TEXT, reading_unit TEXT);
            INSERT INTO gk_exchange_manifest VALUES ('allavia.exchange.v1', 1);
            INSERT INTO gk_exchange_gages VALUES ('G1', 'Caliper 6in', 'SN-1', 'Digital'), ('G2', 'Micrometer', 'SN-2', 'Outside');
            INSERT INTO gk_exchange_calibrations VALUES ('C1', 'G1', '2026-01-05T08:00:00.0000000+00:00', 'Pass', 'Ann');
            """;
        // One command runs every statement in the script, in order.
        command.ExecuteNonQuery();
        return path;
    }

    [Fact]
    public void InspectsAndReadsAnExchangeDatabase()
    {
        var path = MakeExchangeDatabase();
        var reader = new ForeignDatabaseReader();

        var inspection = reader.Inspect(path);
        var gages = inspection.Tables.Single(t => t.Name == "gk_exchange_gages");
        // Row counts come from the data: two gages.
        Assert.Equal(2, gages.RowCount);
        // Columns are reported in their declared order.
        Assert.Equal(["gage_key", "display_name", "serial_code", "description"], gages.Columns.Select(c => c.Name));

        var records = reader.Read(path);
        // Gage names come from display_name, in row order.
        Assert.Equal(["Caliper 6in", "Micrometer"], records.Gages.Select(g => g.Name));
        // The single calibration keeps its gage_key, G1, as GageId.
        Assert.Equal("G1", Assert.Single(records.Calibrations).GageId);
    }

    [Fact]
    public void MissingSourceIsNotFound()
    {
        // A fresh GUID folder that was never created, so neither the folder nor the file exists.
        var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "none.db");
        Assert.Throws<SourceNotFoundException>(() => new ForeignDatabaseReader().Inspect(missing));
    }
}
