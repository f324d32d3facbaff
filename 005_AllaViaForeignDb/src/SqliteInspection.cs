using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace AllaVia.ForeignDb;

internal static class SqliteInspection
{
    internal static ForeignDatabaseInspection Read(
        StagedDatabasePath path,
        IForeignDatabaseReadObserver observer,
        long rowLimit = 200_000,
        long byteLimit = 256L * 1024 * 1024,
        IReadOnlySet<string>? selectedTables = null,
        Action<ForeignTableInspection, IReadOnlyDictionary<string, ForeignCell>>? onRow = null,
        bool metadataOnly = false)
    {
        try
        {
            // The file header is checked before SQLite opens the file, so a file that is not
            // SQLite fails before any connection exists.
            StagedSqliteDatabase.VerifyHeader(path.Value);
            using var connection = StagedSqliteDatabase.OpenReadOnly(path, observer);
            // The encoding is checked only when rows go to a callback; inspection alone hashes
            // text as raw stored bytes and decodes nothing.
            if (onRow is not null)
            {
                using var encodingCommand = connection.CreateCommand();
                encodingCommand.CommandText = "PRAGMA encoding;";
                if (!string.Equals(encodingCommand.ExecuteScalar() as string, "UTF-8", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Typed transfer currently requires UTF-8 database encoding. No text was guessed.");
            }
            using var integrityCommand = connection.CreateCommand();
            // With a limit of 1, quick_check stops at the first problem and returns the single
            // value "ok" only when it finds none.
            integrityCommand.CommandText = "PRAGMA quick_check(1);";
            if (!string.Equals(integrityCommand.ExecuteScalar() as string, "ok", StringComparison.Ordinal))
                throw new InvalidDataException("The staged database failed its integrity check.");
            var tables = new List<(string Name, string Type)>();
            using var tableCommand = connection.CreateCommand();
            // Internal sqlite_ tables are skipped, and binary name order keeps the table order,
            // and so the result, the same for two copies.
            tableCommand.CommandText = """
                SELECT name, type FROM pragma_table_list
                WHERE schema = 'main' AND substr(name, 1, 7) <> 'sqlite_'
                ORDER BY name COLLATE BINARY LIMIT 1001;
                """;
            using (var reader = tableCommand.ExecuteReader())
                while (reader.Read()) tables.Add((reader.GetString(0), reader.GetString(1)));
            if (tables.Count > 1_000) throw new InvalidDataException("Inspection table limit exceeded; no partial result returned.");
            var result = new List<ForeignTableInspection>();
            // One budget covers every table, so the limits apply to the whole database, not to
            // each table.
            var budget = new InspectionBudget(rowLimit, byteLimit);
            foreach (var (name, type) in tables)
            {
                // A null selection means every table is inspected.
                if (selectedTables is not null && !selectedTables.Contains(name))
                {
                    result.Add(new ForeignTableInspection(name, type, Array.Empty<ForeignColumnDefinition>(), Array.Empty<ForeignRelationship>(), "Not selected for transfer"));
                    continue;
                }
                if (type != "table")
                {
                    // Views and virtual tables execute host logic or depend on other schemas.
                    result.Add(new ForeignTableInspection(name, type, Array.Empty<ForeignColumnDefinition>(), Array.Empty<ForeignRelationship>(), "Only ordinary stored tables are inspected"));
                    continue;
                }
                var columns = ReadColumns(connection, name);
                var relationships = ReadRelationships(connection, name);
                // The hidden column of table_xinfo is nonzero for generated and hidden columns,
                // which a plain SELECT would not list in the same way.
                var rejectionReason = columns.Any(c => c.Hidden != 0) ? "Generated or hidden columns require separate review" : null;
                var inspected = new ForeignTableInspection(name, type, columns, relationships, rejectionReason);
                // Columns and relationships are still returned when rows are skipped for
                // metadataOnly.
                if (rejectionReason is null && !metadataOnly) ReadRows(connection, inspected, budget, onRow);
                result.Add(inspected);
            }
            return new ForeignDatabaseInspection((IReadOnlyList<ForeignTableInspection>)result.AsReadOnly());
        }
        catch (ForeignDatabaseException)
        {
            // ForeignDatabaseException types pass through unchanged so they are not wrapped a
            // second time below.
            throw;
        }
        catch (Exception exception) when (exception is SqliteException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            throw new UnreadableOrEncryptedDatabaseException("Inspection could not finish safely; no partial comparison or import was produced.", exception);
        }
    }

    private static IReadOnlyList<ForeignColumnDefinition> ReadColumns(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        // table_xinfo also lists hidden and generated columns, and ordering by cid fixes the cell
        // order used by the row hash.
        command.CommandText = "SELECT name, type, [notnull], pk, hidden FROM pragma_table_xinfo($table, 'main') ORDER BY cid;";
        command.Parameters.AddWithValue("$table", table);
        using var reader = command.ExecuteReader();
        var columns = new List<ForeignColumnDefinition>();
        while (reader.Read())
            columns.Add(new ForeignColumnDefinition(reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0, reader.GetInt32(3), reader.GetInt32(4)));
        // A table with no visible columns, or more than 500, is rejected rather than partly read.
        if (columns.Count is > 500 or 0) throw new InvalidDataException("Inspection column limit exceeded.");
        return columns.AsReadOnly();
    }

    /// <summary>
    /// Counts down from the limits; with 200,000 rows the 200,001st row throws.
    /// </summary>
    private sealed class InspectionBudget(long rows, long bytes)
    {
        internal void TakeRow() { if (--rows < 0) throw new InvalidDataException("Inspection row limit exceeded; no partial result returned."); }
        /// <summary>
        /// A single cell over 16 MiB fails even when the total budget would allow it.
        /// </summary>
        internal void TakeBytes(long count) { if (count > 16L * 1024 * 1024 || (bytes -= count) < 0) throw new InvalidDataException("Inspection byte limit exceeded; no partial result returned."); }
    }

    private static IReadOnlyList<ForeignRelationship> ReadRelationships(SqliteConnection connection, string table)
    {
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT id, seq, [table], [from], [to] FROM pragma_foreign_key_list($table, 'main') ORDER BY id, seq;
            """;
        command.Parameters.AddWithValue("$table", table);
        using var reader = command.ExecuteReader();
        var result = new List<ForeignRelationship>();
        while (reader.Read())
            result.Add(new ForeignRelationship(reader.GetInt32(0), reader.GetInt32(1), reader.GetString(2), reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4)));
        return result.AsReadOnly();
    }

    private static void ReadRows(SqliteConnection connection, ForeignTableInspection table, InspectionBudget budget, Action<ForeignTableInspection, IReadOnlyDictionary<string, ForeignCell>>? onRow)
    {
        // Key column positions are sorted by their place in the declared key, so composite keys
        // hash in declared order, not table order.
        var primaryKeyColumns = table.Columns.Select((column, index) => (column, index)).Where(p => p.column.PrimaryKeyOrder > 0).OrderBy(p => p.column.PrimaryKeyOrder).Select(p => p.index).ToArray();
        table.HasUsablePrimaryKey = primaryKeyColumns.Length > 0;
        // Per column: slots 0 to 4 count the storage tags null, integer, real, text and blob; slot
        // 5 counts empty text; slot 6 holds the longest byte length.
        var columnCounters = table.Columns.Select(_ => new long[7]).ToArray();
        using var command = connection.CreateCommand();
        // Each column gives three values: storage type, byte length and value. Column 2 reads from
        // ordinals 6, 7 and 8.
        command.CommandText = "SELECT " + string.Join(", ", table.Columns.Select(c =>
        {
            var qualified = Quote(c.Name);
            // Text is cast to BLOB so its stored bytes are read without decoding.
            return $"typeof({qualified}), length(CAST({qualified} AS BLOB)), CASE WHEN typeof({qualified})='text' THEN CAST({qualified} AS BLOB) ELSE {qualified} END";
        })) + $" FROM main.{Quote(table.Name)};";
        using var reader = command.ExecuteReader();
        var rowCount = 0L;
        while (reader.Read())
        {
            budget.TakeRow();
            rowCount++;
            using var rowHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var primaryKey = new Dictionary<int, (byte Tag, byte[] Bytes)>();
            var row = onRow is null ? null : new Dictionary<string, ForeignCell>(StringComparer.Ordinal);
            var hasNumericPrimaryKey = false;
            for (var i = 0; i < table.Columns.Count; i++)
            {
                var type = reader.GetString(i * 3);
                var (tag, bytes) = ReadCell(reader, i * 3 + 2, type, budget);
                columnCounters[i][tag]++;
                if (type == "text" && bytes.Length == 0) columnCounters[i][5]++;
                columnCounters[i][6] = Math.Max(columnCounters[i][6], bytes.Length);
                AppendCell(rowHash, tag, bytes);
                if (row is not null) row[table.Columns[i].Name] = ForeignCell.FromBytes(tag, bytes);
                // This stops once keyed matching is abandoned, since the flag is cleared.
                if (table.HasUsablePrimaryKey && primaryKeyColumns.Contains(i))
                {
                    primaryKey[i] = (tag, bytes);
                    // Set when a key cell has the null storage class.
                    hasNumericPrimaryKey |= type == "null";
                }
            }
            var rowDigest = Convert.ToHexString(rowHash.GetHashAndReset());
            // Counts identical rows, so two identical rows give one digest with count 2.
            table.RowMultiset[rowDigest] = table.RowMultiset.GetValueOrDefault(rowDigest) + 1;
            if (row is not null) onRow!(table, new ReadOnlyDictionary<string, ForeignCell>(row));
            if (!table.HasUsablePrimaryKey) continue;
            using var keyHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            foreach (var index in primaryKeyColumns) AppendCell(keyHash, primaryKey[index].Tag, primaryKey[index].Bytes);
            if (hasNumericPrimaryKey || !table.KeyedRows.TryAdd(Convert.ToHexString(keyHash.GetHashAndReset()), rowDigest))
            {
                // Null primary-key values and duplicate keys are ambiguous, so keyed matching is abandoned for this table.
                table.HasUsablePrimaryKey = false;
                table.KeyedRows.Clear();
            }
        }
        table.RowCount = rowCount;
        table.Coverage = table.Columns.Select((c, i) => new ForeignColumnCoverage(c.Name, columnCounters[i][0], columnCounters[i][1], columnCounters[i][2], columnCounters[i][3], columnCounters[i][4], columnCounters[i][5], columnCounters[i][6])).ToArray();
    }

    private static (byte Tag, byte[] Bytes) ReadCell(SqliteDataReader reader, int ordinal, string type, InspectionBudget budget)
    {
        // Null cells use no budget and hash as tag 0 with zero length.
        if (type == "null") return (0, Array.Empty<byte>());
        if (type is "integer" or "real")
        {
            // Integers and reals each count as 8 bytes against the budget.
            budget.TakeBytes(8);
            var scalar = new byte[8];
            if (type == "integer") BinaryPrimitives.WriteInt64LittleEndian(scalar, reader.GetInt64(ordinal));
            else BinaryPrimitives.WriteInt64LittleEndian(scalar, BitConverter.DoubleToInt64Bits(reader.GetDouble(ordinal)));
            return (type == "integer" ? (byte)1 : (byte)2, scalar);
        }
        if (type is "text" or "blob")
        {
            var declared = reader.GetInt64(ordinal - 1);
            // The length is charged before the value is read, so a cell over the limit is never
            // loaded.
            budget.TakeBytes(declared);
            var value = reader.GetFieldValue<byte[]>(ordinal);
            if (value.Length != declared) throw new InvalidDataException("A cell could not be read completely.");
            return (type == "text" ? (byte)3 : (byte)4, value);
        }
        throw new InvalidDataException("An unexpected SQLite storage class was encountered.");
    }

    private static void AppendCell(IncrementalHash hash, byte tag, byte[] bytes)
    {
        // A tag byte plus an 8-byte little-endian length frames each cell, so "ab","c" and
        // "a","bc" hash differently. Three text bytes get header 03 03 00 00 00 00 00 00 00.
        Span<byte> header = stackalloc byte[9];
        header[0] = tag;
        BinaryPrimitives.WriteInt64LittleEndian(header[1..], bytes.Length);
        hash.AppendData(header);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Embedded quotes are doubled, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
