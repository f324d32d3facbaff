using System.Data.Common;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>Writes the Store's lossless JSONL and RFC-4180 CSV export with attachment copies.</summary>
internal static partial class StoreExporter
{
    internal const string NullToken = "\\N";

    internal static void Export(SqliteConnection connection, string directoryPath, Action? afterFirstTable = null, Action<string>? beforePublication = null, Action<int>? waitForPublicationRetry = null, Action<SqliteTransaction>? authorizeSnapshot = null)
    {
        var directory = Path.GetFullPath(directoryPath);
        if (Directory.Exists(directory) || File.Exists(directory)) throw new StoreFileAlreadyExistsException(directory);
        var parent = Path.GetDirectoryName(directory) ?? throw new InvalidStoreCommandException("Choose a new export folder inside a destination folder.");
        Directory.CreateDirectory(parent);
        // Work happens in a randomly named folder beside the destination. The requested name
        // appears only at publication, so a failure never leaves a partial export under that name.
        var stage = Path.Combine(parent, ".allavia-export-" + Guid.NewGuid().ToString("N") + ".partial");
        try
        {
            Directory.CreateDirectory(stage);
            // All reads share one deferred transaction, so every table and attachment comes from
            // the same snapshot. It is committed only after every staged file has been flushed.
            using var transaction = connection.BeginTransaction(deferred: true);
            authorizeSnapshot?.Invoke(transaction);
            StoreFileValidation.ValidateFull(connection, transaction);
            var files = new List<object>();
            foreach (var table in StoreSchemaManifest.ProtectedTables.Order(StringComparer.Ordinal))
            {
                files.Add(ExportTable(connection, transaction, stage, table));
                if (files.Count == 1) afterFirstTable?.Invoke();
            }
            ExportAttachmentFiles(connection, transaction, stage);
            // Checksums are taken before manifest.json is written, so the manifest lists every
            // table and attachment file but not itself.
            var checksums = Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
                .Select(path => new { path = Path.GetRelativePath(stage, path).Replace('\\', '/'), bytes = new FileInfo(path).Length, sha256 = HashFile(path) })
                .ToArray();
            var manifest = new
            {
                format = "allavia.lossless.v1", schemaVersion = 26,
                jsonlEncoding = "UTF-8", csvDialect = "RFC-4180", csvNullToken = NullToken, binaryEncoding = "base64",
                hexEncoding = "uppercase SHA-256 hex", files, checksums,
                formatClaim = "JSON Lines; CSV and attachment copies are independently readable companions",
                secretsContained = "Contains all history, account password hashes and recovery-key hashes. Keep this export private like the database.",
            };
            File.WriteAllText(Path.Combine(stage, "manifest.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            foreach (var file in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
            {
                // Opening with FileMode.Open and write access does not truncate, so this only
                // forces bytes already written to disk.
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None);
                stream.Flush(flushToDisk: true);
            }
            transaction.Commit();
            beforePublication?.Invoke(stage);
            PublishDirectory(stage, directory, waitForPublicationRetry, null);
        }
        catch (Exception exception)
        {
            // Staging is removed before the error is reported. If that removal fails, both errors
            // are wrapped together and the message warns that the leftover folder holds private
            // hashes.
            try { if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true); }
            catch (Exception cleanupException) when (cleanupException is IOException or UnauthorizedAccessException)
            { throw new StoreIoException($"Could not export store to '{directory}'. The unfinished export at '{stage}' could not be removed. " +
                "It may contain private records and account/recovery hashes. Keep it private and remove it once it is no longer in use.", new AggregateException("Export and staging cleanup failed.", exception, cleanupException)); }
            // Only IO, access and SQLite failures are wrapped. Store exceptions, such as a
            // checksum mismatch, propagate unchanged.
            if (exception is IOException or UnauthorizedAccessException or SqliteException) throw new StoreIoException($"Could not export store to '{directory}'.", exception);
            throw;
        }
    }

    internal static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static object ExportTable(SqliteConnection connection, SqliteTransaction transaction, string directory, string table)
    {
        var columns = ReadColumns(connection, table, transaction);
        var jsonlName = table + ".jsonl";
        var csvName = table + ".csv";
        using var jsonl = new StreamWriter(Path.Combine(directory, jsonlName), false, new UTF8Encoding(false));
        using var csv = new StreamWriter(Path.Combine(directory, csvName), false, new UTF8Encoding(false));
        csv.WriteLine(string.Join(",", columns.Select(column => Csv(column.Name))));
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Rows are sorted by the first column. Identifiers are quoted with doubled quotes, so
        // names containing spaces or quotes still work.
        command.CommandText = $"SELECT {string.Join(",", columns.Select(column => Quote(column.Name)))} FROM {Quote(table)} ORDER BY 1;";
        using var reader = command.ExecuteReader();
        long rowCount = 0;
        while (reader.Read())
        {
            using var bytes = new MemoryStream();
            using (var writer = new Utf8JsonWriter(bytes)) { writer.WriteStartObject(); for (int index = 0; index < columns.Count; ++index) { writer.WritePropertyName(columns[index].Name); WriteJsonValue(writer, reader.GetValue(index)); } writer.WriteEndObject(); }
            jsonl.WriteLine(Encoding.UTF8.GetString(bytes.ToArray()));
            csv.WriteLine(string.Join(",", Enumerable.Range(0, columns.Count).Select(index => CsvValue(reader.GetValue(index)))));
            ++rowCount;
        }
        return new { table, rows = rowCount, jsonl = jsonlName, csv = csvName, columns = columns.Select(column => new { column.Name, column.Type, nullable = !column.NotNull }).ToArray() };
    }

    private static void ExportAttachmentFiles(SqliteConnection connection, SqliteTransaction transaction, string directory)
    {
        var folder = Path.Combine(directory, "attachments");
        Directory.CreateDirectory(folder);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT content_sha256, bytes, byte_length FROM attachment_content ORDER BY content_sha256;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var expected = reader.GetString(0);
            var bytes = (byte[])reader.GetValue(1);
            // An attachment passes only if its name is exactly 64 hex characters, its stored
            // length equals the blob length, and its hash matches regardless of case. One failure
            // aborts the whole export.
            if (expected.Length != 64 || !expected.All(Uri.IsHexDigit) || reader.GetInt64(2) != bytes.Length || !expected.Equals(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase)) throw new InvalidStoreFileException("An attachment failed its stored checksum or length; export was not published.");
            // Names use uppercase hex to match the hash format declared in the manifest.
            File.WriteAllBytes(Path.Combine(folder, expected.ToUpperInvariant()), bytes);
        }
    }

    internal static IReadOnlyList<ColumnInfo> ReadColumns(SqliteConnection connection, string table, SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The table_info rows hold name, type and the notnull flag at ordinals 1, 2 and 3.
        command.CommandText = "PRAGMA table_info(" + Quote(table) + ");";
        using var reader = command.ExecuteReader();
        var columns = new List<ColumnInfo>();
        while (reader.Read()) columns.Add(new(reader.GetString(1), reader.GetString(2), reader.GetInt64(3) != 0));
        return columns;
    }

    internal sealed record ColumnInfo(string Name, string Type, bool NotNull);

    private static void WriteJsonValue(Utf8JsonWriter writer, object value)
    {
        switch (value)
        {
            case DBNull: writer.WriteNullValue(); break;
            case byte[] bytes: writer.WriteBase64StringValue(bytes); break;
            case long integer: writer.WriteNumberValue(integer); break;
            case int integer: writer.WriteNumberValue(integer); break;
            // REAL values and anything else that is not null, blob or integer are written as
            // invariant-culture strings, so 1.5 stays "1.5" in every locale.
            default: writer.WriteStringValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)); break;
        }
    }
    /// <summary>
    /// NULL becomes the bare token \N, and other values are quoted only when needed. For example, a
    /// blob of bytes 1, 2, 3 is written as AQID.
    /// </summary>
    private static string CsvValue(object value) => value is DBNull ? NullToken : Csv(value is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty);
    /// <summary>
    /// For example, a"b,c becomes "a""b,c" because it contains both a comma and a quote.
    /// </summary>
    private static string Csv(string value) => value.AsSpan().ContainsAny([',', '"', '\n', '\r']) || value == NullToken ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"" : value;
    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
