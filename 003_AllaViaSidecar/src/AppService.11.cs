/*
 * Commits a reviewed spreadsheet import, records and reads gauge usage, and parses calibration
 * decimals without silent rounding. A commit runs its checks in a fixed order: licence and store
 * gates, then a match between the held review and the open store, then fresh hashes of the source
 * and certificate files, then a backup. Only after all of these does one StoreWriter call write
 * the rows. If any check fails, an exception is thrown before the store is opened for writing.
 * AiOperation holds the state of one AI job, and its cancellation source times out by itself.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using AllaVia.Due;
using AllaVia.Importing;
using AllaVia.ForeignDb;
using AllaVia.Reports;
using AllaVia.Store;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using UglyToad.PdfPig;

namespace AllaVia.Sidecar;

/// <summary>The complete local protocol surface. Every mutating command supplies an action key and carries an actor.</summary>
internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Static, so one count of one is shared by every AppService instance and admits a single
    /// holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim AiSlot = new(1, 1);
    /// <summary>
    /// Copies the shared protocol options, so the converter applies only where these options are
    /// passed explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions CalibrationJson = new(Protocol.JsonOptions)
    {
        // Calibration coefficients are exact decimal text, never JSON doubles.
        Converters = { new ExactDecimalConverter() }
    };

    /// <summary>Accepts decimal text or plain numeric literals without ever rounding them through double.</summary>
    private sealed class ExactDecimalConverter : JsonConverter<decimal>
    {
        /// <summary>
        /// Returns the value only when decimal.TryParse keeps every significant digit and the
        /// scale, after trailing zeros are ignored. For example, "0.1250" gives digits 125 and
        /// scale 3 on both sides. Thirty fractional digits get rounded to 28, so the digits differ
        /// and the value is rejected.
        /// </summary>
        public override decimal Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
        {
            // Quoted strings and bare numeric literals are both accepted; for a literal, the raw
            // source text is checked.
            using var document = JsonDocument.ParseValue(ref reader);
            var text = document.RootElement.ValueKind == JsonValueKind.String
                ? document.RootElement.GetString()!
                : document.RootElement.GetRawText();
            var match = Regex.Match(text.Trim(), @"^([+-]?)([0-9]*)(?:\.([0-9]*))?(?:[eE]([+-]?[0-9]+))?$", RegexOptions.CultureInvariant);
            // At least one digit must appear before or after the point, so ".", "-" and "e5" fail.
            // TryParse with Float rejects values outside the decimal range.
            if (!match.Success || match.Groups[2].Length + match.Groups[3].Length == 0 ||
                !decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new SidecarRequestException("InvalidRequest", "Use a decimal number within the supported range for calibration values.");
            // A missing exponent counts as zero.
            var exponent = match.Groups[4].Success && int.TryParse(match.Groups[4].Value, out var parsedExponent)
                ? parsedExponent : 0;
            // Leading zeros carry no precision; "007.50" keeps the digits "750" at this step.
            var digits = (match.Groups[2].Value + match.Groups[3].Value).TrimStart('0');
            // An exponent moves the point, so "1.5e2" has scale 1 - 2 = -1 before trailing zeros
            // are removed.
            var scale = (long)match.Groups[3].Length - exponent;
            var withoutTrailing = digits.TrimEnd('0');
            // Each trailing zero removed lowers the scale by one, so "750" with scale 2 becomes
            // "75" with scale 1.
            scale -= digits.Length - withoutTrailing.Length;
            digits = withoutTrailing;
            // Round-trip representation identifies real precision loss. decimal.ToString() may display
            // additional zeros (for example 0.0000000000000000000000000001), but those are not stored precision.
            var canonical = value.ToString(CultureInfo.InvariantCulture).TrimStart('-').Split('.');
            var canonicalDigits = string.Concat(canonical).TrimStart('0');
            var canonicalScale = canonical.Length == 2 ? canonical[1].Length : 0L;
            var canonicalWithoutTrailing = canonicalDigits.TrimEnd('0');
            canonicalScale -= canonicalDigits.Length - canonicalWithoutTrailing.Length;
            canonicalDigits = canonicalWithoutTrailing;
            // Zero has no significant digits, so any scale or exponent of zero is accepted.
            if (digits != canonicalDigits || digits.Length > 0 && scale != canonicalScale)
                throw new SidecarRequestException("InvalidRequest", "This calibration value has more precision than can be stored exactly (up to 28 decimal places). It has not been rounded or saved.");
            return value;
        }

        /// <summary>
        /// Writes a string rather than a JSON number, so Read accepts the value back through its
        /// string path.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// Mutable job state; Finished, CancelRequested and Result are set after construction.
    /// </summary>
    private sealed class AiOperation
    {
        internal readonly string Id = Guid.NewGuid().ToString("N"), Kind, Context;
        internal readonly CancellationTokenSource Cancellation;
        internal readonly DateTimeOffset Created = DateTimeOffset.UtcNow;
        internal string State = "running", Message = "Starting local AI…";
        internal bool Finished, CancelRequested;
        internal string? RevisionId, AttachmentId, FailureCode;
        internal object? Result;
        public AiOperation(string kind, string context)
        {
            Kind = kind; Context = context;
            // The token cancels itself after 45 minutes for "install" and after 5 minutes for
            // every other kind.
            Cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(kind == "install" ? 45 : 5));
        }
    }
    private sealed record CachedCalibrationReport(string Scope, string Filename, byte[] Pdf, DateTimeOffset CreatedAt, byte[]? Csv = null);
    private sealed record MappingEdit(string Id, string Path, string Sha256, ImportProfile Profile, JsonObject Document);
    private sealed record MappingRemoval(string Area, string Field);
    /// <summary>Hashes and freshly computes the final import. Record creation and import attribution share one transaction.</summary>
    private object CommitSpreadsheet(JsonElement parameters)
    {
        // A sample shop without a licence can import only the built-in training spreadsheet.
        if (UnlicensedSampleShop() && spreadsheetReview is { } sampleReview && !IsBuiltInTrainingSpreadsheet(sampleReview.Source))
            throw new SidecarRequestException("License.Required", SampleTrainingImportMessage);
        RequirePhoneClosed();
        SampleOrLicensedCompany();
        var review = spreadsheetReview;
        // The review must belong to the same id, the same open store and the same database
        // generation, and it must carry "confirmed": true and a ready preview. Reopening or
        // replacing the store invalidates it.
        if (review is null || review.Id != RequiredString(parameters, "id") || review.Store != RequireOpenStorePath() ||
            review.Generation != databaseGeneration || !parameters.TryGetProperty("confirmed", out var confirmed) ||
            confirmed.ValueKind != JsonValueKind.True || !review.Preview.Ready)
            throw new ImportValidationException("Review the final preview and resolve each flagged row before importing.");
        // Committing is idempotent per review id: a repeat returns the stored receipt, with no new
        // hashing, backup or write.
        var previous = StoreReader.ReadSpreadsheetImports(review.Store).SingleOrDefault(r => r.Id == review.Id);
        if (previous is not null) return new { receipt = previous, repeated = true };
        // This stream stays open until the method returns, and FileShare.Read blocks other writers
        // while the import runs.
        using var source = new FileStream(SpreadsheetReader.LocalPath(review.Source), FileMode.Open, FileAccess.Read,
            FileShare.Read);
        // Convert.ToHexString yields uppercase hex, and the comparison is ordinal, so stored
        // hashes must use the same form.
        if (Convert.ToHexString(SHA256.HashData(source)) != review.Preview.SourceSha256)
            throw new ImportValidationException("The source file changed. Review it again; nothing was imported.");
        foreach (var file in review.Files)
        {
            using var certificate = new FileStream(SpreadsheetReader.LocalPath(file.Path), FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // Each certificate is hashed again; if one file differs, the whole import stops before
            // the backup.
            if (Convert.ToHexString(SHA256.HashData(certificate)) != file.Hash)
                throw new ImportValidationException("A certificate file changed. Review it again; nothing was imported.");
        }
        var destination = Path.Combine(backupStateDirectory, "BeforeSpreadsheetImport");
        var backup = BackupPublisher.PublishBackup(new BackupPublishRequest
        {
            SourcePath = review.Store, DestinationDirectory = destination, LocalStateDirectory = destination,
            StatusFilePath = Path.Combine(destination, "status.json"), ShopName = ReadOpenShop().DisplayName,
            Actor = Recorder(), RetentionCount = 0
        });
        // A failed backup stops the import before the store is opened for writing.
        if (!backup.Succeeded) throw new IOException("Import stopped because its backup could not be created: " + backup.Error);
        // The full preview is stored as shown, while the identity hash below excludes the fields
        // that vary between identical reviews.
        var previewJson = JsonSerializer.Serialize(review.Preview, Protocol.JsonOptions);
        var canonicalPreviewJson = JsonSerializer.Serialize(review.Preview with
        {
            // A generated timestamp and stable row sample are presentation metadata, not replayable import identity.
            Timestamp = default, SpotCheckRows = []
        }, Protocol.JsonOptions);
        // Skipped rows are left out entirely. A row is flagged when its action is "review" or its
        // record status is "Needs Review".
        var items = review.Preview.Rows.Where(r => r.Action != "skip").Select(row =>
        {
            var files = review.Files.Where(f => f.Row == row.Row).Select(f => f.File).ToArray();
            var record = row.Record;
            // Reviewed certificate files are attached only to rows that have a record; other
            // records keep their original Files value.
            if (record is not null && files.Length > 0)
                record = record with
                {
                    Files = new RecordFileChanges(Convert.ToHexString(SHA256.HashData([])),
                        files, [])
                };
            return new SpreadsheetImportItem(row.Row, record, row.Action == "review" || record?.Status?.DisplayName == "Needs Review");
        }).ToArray();
        // Opened only after every check and the backup have succeeded, and disposed when the
        // method returns.
        using var writer = StoreWriter.Open(review.Store, Program.CurrentActor());
        return new
        {
            receipt = writer.ImportSpreadsheet(review.Id, review.Preview.SourceSha256,
                Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonicalPreviewJson))), previewJson, items, Recorder()),
            backup = backup.PublishedPath,
            repeated = false
        };
    }
    private static string LocalCertificate(string source, string link)
    {
        // Absolute links must be local file URIs; http links and UNC shares are rejected rather
        // than fetched.
        if (Uri.TryCreate(link, UriKind.Absolute, out var uri))
        {
            if (!uri.IsFile || uri.IsUnc)
                throw new ImportValidationException("Web and network links are retained as references; they are never fetched.");
            link = uri.LocalPath;
        }
        // Relative links resolve against the spreadsheet's folder, so "certs\a.pdf" beside
        // C:\Shop\list.xlsx becomes C:\Shop\certs\a.pdf.
        return SpreadsheetReader.LocalPath(Path.GetFullPath(link, Path.GetDirectoryName(source)!));
    }
    private static SpreadsheetProfile ReadSpreadsheetProfile(string path)
    {
        using var stream = File.OpenRead(path);
        // The 1 MiB limit is checked before parsing, so large files are never deserialized.
        if (stream.Length > 1024 * 1024) throw new ImportValidationException("The saved mapping is too large.");
        // A JSON null literal deserializes to null and is reported as unreadable.
        return JsonSerializer.Deserialize<SpreadsheetProfile>(stream, Protocol.JsonOptions) ??
            throw new ImportValidationException("The saved mapping is unreadable.");
    }
    internal object UsageAction(JsonElement parameters)
    {
        var path = RequireOpenStorePath();
        var action = RequiredString(parameters, "action");
        // Reading needs only gageUuid and never opens a writer.
        if (action == "read") return StoreReader.ReadUsage(path, RequiredGuid(parameters, "gageUuid"));
        if (action != "record") throw new SidecarRequestException("InvalidRequest", "Choose a usage action.");
        // GetProperty throws when "input" is absent, and a JSON null input falls through to the
        // error below.
        var input = JsonSerializer.Deserialize<UsageInput>(parameters.GetProperty("input"), Protocol.JsonOptions) ??
            throw new SidecarRequestException("InvalidRequest", "Supply the usage entry.");
        using var writer = StoreWriter.Open(path, Program.CurrentActor());
        return writer.RecordUsage(input, Recorder());
    }
    private static System.Nullable<double> OptionalDouble(string name, ref JsonElement parameters)
    {
        // Only JSON numbers count, so a quoted "1.5" yields null instead of a value.
        if (!parameters.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number) return null;
        return value.GetDouble();
    }
    private static string? OptionalString(string name, ref JsonElement parameters)
    {
        if (!parameters.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }

    internal static string? TrimmedOrNull(string value)
    {
        // Trims first, then converts CRLF to LF, so "  a\r\nb " becomes "a\nb". A lone CR is left
        // unchanged.
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim().Replace("\r\n", "\n", StringComparison.Ordinal);
    }
    /// <summary>
    /// Built once from a UTF-8 literal, and every caller shares this same array instance.
    /// </summary>
    private static readonly byte[] SampleEntropy = "AllaVia.SampleShop.Ownership.v1"u8.ToArray();
    private sealed record DraftTextInput(string Key, string Value);
}
