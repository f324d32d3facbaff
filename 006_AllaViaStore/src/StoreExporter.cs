/*
 * Writes a lossless export bundle of the store into a new folder. Export opens one deferred
 * transaction and validates the store under it. It then passes every protected table for the
 * file's schema version through ExportTable into paired JSON Lines and CSV files, and copies each
 * attachment blob, checked against its recorded hash and length, into an attachments folder.
 * Everything is written to a staging folder. A manifest with each file's path, size and SHA-256 is
 * written last, and only then is the folder handed to PublishDirectory. Any failure removes the
 * staging folder.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

internal static partial class StoreExporter
{
    /// <summary>
    /// Written unquoted in CSV for a database NULL, so it stays distinct from an empty string,
    /// which becomes an empty field.
    /// </summary>
    internal const string NullToken = "\\N";

    /// <summary>
    /// Callbacks run at fixed points: authorizeSnapshot right after the transaction opens,
    /// afterFirstTable once after the first table, and beforePublication with the staging path
    /// after commit. waitForPublicationRetry is passed to PublishDirectory.
    /// </summary>
    internal static void Export(SqliteConnection connection, string directoryPath,
        Action? afterFirstTable = null, Action<string>? beforePublication = null,
        Action<int>? waitForPublicationRetry = null, Action<SqliteTransaction>? authorizeSnapshot = null)
    {
        // An existing file or folder is never overwritten or merged into.
        var destination = Path.GetFullPath(directoryPath);
        if (Directory.Exists(destination) || File.Exists(destination))
        {
            throw new StoreFileAlreadyExistsException(destination);
        }

        var destinationParent = Path.GetDirectoryName(destination)
            ?? throw new InvalidStoreCommandException("Choose a new export folder inside a destination folder.");
        Directory.CreateDirectory(destinationParent);
        // The staging folder shares the destination's parent and gets a fresh GUID, so concurrent
        // exports never share a folder and an unfinished bundle never occupies the destination
        // path.
        var stage = Path.Combine(destinationParent,
            ".allavia-export-" + Guid.NewGuid().ToString("N") + ".partial");

        try
        {
            Directory.CreateDirectory(stage);
            // Validation, rows and attachments are all read through this one transaction, so they
            // reflect one database state. It commits only after every file is written; on failure,
            // disposal rolls it back.
            using var transaction = connection.BeginTransaction(deferred: true);
            authorizeSnapshot?.Invoke(transaction);
            StoreFileValidation.ValidateFull(connection, transaction);
            using var schemaCommand = connection.CreateCommand();
            schemaCommand.Transaction = transaction;
            schemaCommand.CommandText = "PRAGMA user_version;";
            var version = Convert.ToInt32(schemaCommand.ExecuteScalar(), CultureInfo.InvariantCulture);
            // Only schema versions 1 through 33 are exported; the version also selects which
            // tables are protected.
            if (version is < 1 or > 33)
            {
                throw new StoreIntegrityException("The database schema is not supported by this exporter.");
            }

            // Ordinal sorting keeps the table order, and so the manifest, identical across runs.
            var tables = StoreSchemaManifest.ProtectedTablesAtVersion(version)
                .Order(StringComparer.Ordinal).ToArray();
            var tableSummaries = new List<object>();
            foreach (var table in tables)
            {
                tableSummaries.Add(ExportTable(connection, transaction, stage, table));
                if (tableSummaries.Count == 1)
                {
                    afterFirstTable?.Invoke();
                }
            }
            ExportAttachmentFiles(connection, transaction, stage);

            // Files are listed before manifest.json exists, so the manifest never lists itself;
            // paths use forward slashes and hashes are uppercase hex from HashFile.
            var files = Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories)
                .Order(StringComparer.Ordinal)
                .Select(path => new
                {
                    path = Path.GetRelativePath(stage, path).Replace('\\', '/'),
                    byteLength = new FileInfo(path).Length,
                    sha256 = HashFile(path)
                })
                .ToArray();
            var manifest = new
            {
                bundleFormat = "allavia.lossless.v1",
                schemaVersion = version,
                jsonLinesEncoding = "UTF-8",
                csvFormat = "RFC-4180",
                csvNullToken = NullToken,
                blobEncoding = "base64",
                attachmentFileNaming = "uppercase SHA-256 hex",
                tables = tableSummaries,
                files,
                recoverySource = "JSON Lines; CSV and attachment copies are independently readable companions",
                privacy = "Contains all history, account password hashes and recovery-key hashes. Keep this export private like the database."
            };
            File.WriteAllText(Path.Combine(stage, "manifest.json"),
                JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }),
                new UTF8Encoding(false));
            // Every staged file, the manifest included, is reopened for exclusive write access and
            // flushed to disk before commit and publication.
            foreach (var file in Directory.EnumerateFiles(stage, "*", SearchOption.AllDirectories))
            {
                using var stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None);
                stream.Flush(flushToDisk: true);
            }
            transaction.Commit();
            beforePublication?.Invoke(stage);
            PublishDirectory(stage, destination, waitForPublicationRetry);
        }
        catch (Exception exception)
        {
            // A failed cleanup is reported together with the original failure, naming the leftover
            // staging path because it holds private data.
            try
            {
                if (Directory.Exists(stage))
                {
                    Directory.Delete(stage, recursive: true);
                }
            }
            catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
            {
                throw new StoreIoException(
                    $"Could not export store to '{destination}'. The unfinished export at '{stage}' could not be removed. " +
                    "It may contain private records and account/recovery hashes. Keep it private and remove it once it is no longer in use.",
                    new AggregateException("Export and staging cleanup failed.", exception, cleanup));
            }
            // Database and file-system failures are wrapped with the destination path; any other
            // exception propagates unchanged.
            if (exception is IOException or UnauthorizedAccessException or SqliteException)
            {
                throw new StoreIoException("Could not export store to '" + destination + "'.", exception);
            }
            throw;
        }
    }

    /// <summary>
    /// Moves the finished staging folder to the destination in one rename. A rename that fails
    /// with an I/O or access error is tried again up to five times, waiting through
    /// waitForPublicationRetry (or a short sleep) between tries; an existing destination is never
    /// replaced.
    /// </summary>
    private static void PublishDirectory(string stage, string destination, Action<int>? waitForPublicationRetry)
    {
        const int attempts = 5;
        for (int attempt = 1; ; attempt++)
        {
            if (Directory.Exists(destination) || File.Exists(destination))
            {
                throw new StoreFileAlreadyExistsException(destination);
            }
            try
            {
                Directory.Move(stage, destination);
                return;
            }
            catch (Exception exception) when (attempt < attempts && exception is IOException or UnauthorizedAccessException)
            {
                if (waitForPublicationRetry is null)
                {
                    Thread.Sleep(100 * attempt);
                }
                else
                {
                    waitForPublicationRetry(attempt);
                }
            }
        }
    }

    internal static string HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Writes one table to its .jsonl and .csv files and returns its manifest entry. The column
    /// order from ReadColumns is used for the CSV header, the SELECT list and every JSON object, so
    /// positions always line up.
    /// </summary>
    private static object ExportTable(SqliteConnection connection, SqliteTransaction transaction,
        string directory, string table)
    {
        var columns = ReadColumns(connection, table, transaction);
        var jsonPath = Path.Combine(directory, table + ".jsonl");
        var csvPath = Path.Combine(directory, table + ".csv");
        using var jsonl = new StreamWriter(jsonPath, false, new UTF8Encoding(false));
        using var csv = new StreamWriter(csvPath, false, new UTF8Encoding(false));
        csv.WriteLine(string.Join(",", columns.Select(column => Csv(column.Name))));
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Quoted identifiers keep unusual names literal; ORDER BY 1 sorts by the first column so
        // unchanged data exports identically.
        command.CommandText = $"SELECT {string.Join(",", columns.Select(column => Quote(column.Name)))} FROM {Quote(table)} ORDER BY 1;";
        using var reader = command.ExecuteReader();
        long rows = 0;
        while (reader.Read())
        {
            // Each row is serialized into its own buffer and written as one line, giving one JSON
            // object per line.
            using var jsonStream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(jsonStream))
            {
                writer.WriteStartObject();
                for (var index = 0; index < columns.Count; index++)
                {
                    writer.WritePropertyName(columns[index].Name);
                    WriteJsonValue(writer, reader.GetValue(index));
                }
                writer.WriteEndObject();
            }
            jsonl.WriteLine(Encoding.UTF8.GetString(jsonStream.ToArray()));
            csv.WriteLine(string.Join(",", Enumerable.Range(0, columns.Count)
                .Select(index => CsvValue(reader.GetValue(index)))));
            rows++;
        }
        return new
        {
            name = table,
            rowCount = rows,
            jsonLines = table + ".jsonl",
            csv = table + ".csv",
            columns = columns.Select(column => new
            {
                name = column.Name,
                sqliteType = column.Type,
                nullable = !column.NotNull
            }).ToArray()
        };
    }

    /// <summary>
    /// A row passes only when its hash is 64 hex characters, byte_length equals the blob length,
    /// and the blob's SHA-256 matches the hash ignoring case. The first failing row throws, and
    /// Export then discards the staging folder.
    /// </summary>
    private static void ExportAttachmentFiles(SqliteConnection connection, SqliteTransaction transaction, string directory)
    {
        var attachments = Path.Combine(directory, "attachments");
        Directory.CreateDirectory(attachments);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT content_sha256, bytes, byte_length FROM attachment_content ORDER BY content_sha256;";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var hash = reader.GetString(0);
            var bytes = (byte[])reader.GetValue(1);
            if (hash.Length != 64 || !hash.All(Uri.IsHexDigit) ||
                reader.GetInt64(2) != bytes.Length ||
                !hash.Equals(Convert.ToHexString(SHA256.HashData(bytes)), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidStoreFileException("An attachment failed its stored checksum or length; export was not published.");
            }
            // Uppercasing makes a lowercase stored hash still yield the file name the manifest
            // describes.
            File.WriteAllBytes(Path.Combine(attachments, hash.ToUpperInvariant()), bytes);
        }
    }

    internal static IReadOnlyList<ColumnInfo> ReadColumns(SqliteConnection connection, string table,
        SqliteTransaction? transaction = null)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "PRAGMA table_info(" + Quote(table) + ");";
        using var reader = command.ExecuteReader();
        var columns = new List<ColumnInfo>();
        while (reader.Read())
        {
            columns.Add(new ColumnInfo(reader.GetString(1), reader.GetString(2), reader.GetInt64(3) != 0));
        }
        return columns;
    }

    /// <summary>
    /// NULL becomes JSON null and blobs become base64. 64-bit and 32-bit integers become JSON
    /// numbers. Everything else, including real numbers, is written as an invariant-culture string.
    /// </summary>
    private static void WriteJsonValue(Utf8JsonWriter writer, object value)
    {
        switch (value)
        {
            case DBNull:
                writer.WriteNullValue();
                break;
            case byte[] bytes:
                writer.WriteBase64StringValue(bytes);
                break;
            case long number:
                writer.WriteNumberValue(number);
                break;
            case int number:
                writer.WriteNumberValue(number);
                break;
            default:
                writer.WriteStringValue(Convert.ToString(value, CultureInfo.InvariantCulture));
                break;
        }
    }

    private static string CsvValue(object value)
        => value is DBNull ? NullToken : Csv(value is byte[] bytes
            ? Convert.ToBase64String(bytes)
            : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);

    /// <summary>
    /// A field is quoted only when it holds a comma, quote, CR or LF or equals NullToken, and inner
    /// quotes are doubled:
    /// a"b,c becomes "a""b,c" while abc stays as is.
    /// </summary>
    private static string Csv(string value)
        => value.AsSpan().ContainsAny(",\"\r\n") || value == NullToken
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;

    /// <summary>
    /// Doubles inner quotes inside the wrapping quotes, so my"t becomes "my""t".
    /// </summary>
    private static string Quote(string identifier)
        => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    internal sealed record ColumnInfo(string Name, string Type, bool NotNull);
}
