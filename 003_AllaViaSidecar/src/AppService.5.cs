/*
 * Serves several sidecar requests for the app. It checks a calibration save against its staged
 * file drafts and stored revision before returning the input, and it loads a stored company logo
 * or re-encodes a new one as a bounded PNG. It routes barcode, kit and custody reads and writes to
 * the store. It also compares two import copies and keeps the single latest comparison in the
 * retainedComparison and retainedComparisonId fields, so a compare call must come before any page
 * request, and each new compare replaces the one before it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Runs a fixed chain of checks and throws SidecarRequestException at the first that fails. The
    /// returned input differs from the posted one only in Files, which is filled from the staged
    /// draft when one is sent.
    /// </summary>
    private CalibrationRecordInput ReadCalibrationSaveInput(JsonElement parameters, string action)
    {
        RequirePhoneClosed();
        if (!parameters.TryGetProperty("record", out var rawRecord) || rawRecord.ValueKind != JsonValueKind.Object)
            throw new SidecarRequestException("InvalidRequest", "A calibration record is required.");
        CalibrationRecordInput input = JsonSerializer.Deserialize<CalibrationRecordInput>(rawRecord, CalibrationJson) ??
            throw new SidecarRequestException("InvalidRequest", "The calibration record is invalid.");
        // Start must not carry an EntityId and every other action must carry one; for example,
        // action "start" with an EntityId set fails here.
        if ((action == "start") != (input.EntityId is null))
            throw new SidecarRequestException("InvalidRequest", "Use Start for new work, or select an existing calibration to edit.");
        if (action == "start" && input.WorkType is not ("Calibration" or "Verification Check"))
            throw new SidecarRequestException("InvalidRequest", "Choose Full calibration or Quick Spot Check.");
        // Files must come in null, because it is filled below from the staged draft selection and
        // never from the posted body.
        if (input.Files is not null)
            throw new SidecarRequestException("InvalidRequest", "Use this calibration's staged file selections, not inline file bytes.");
        // A missing fileDraft property, or one set to JSON null, skips the draft step and leaves
        // Files null.
        if (parameters.TryGetProperty("fileDraft", out var selected) && selected.ValueKind != JsonValueKind.Null)
        {
            var destination = JsonSerializer.Deserialize<FileDestination>(selected.GetProperty("destination"), Protocol.JsonOptions);
            // The draft's destination must be "calibration" with both ids equal to
            // ExpectedRevisionId, so a record with no expected revision can never take drafts.
            if (input.ExpectedRevisionId == null ||
                destination != new FileDestination("calibration", input.ExpectedRevisionId, input.ExpectedRevisionId))
                throw new SidecarRequestException("Files.Invalid", "Received files do not belong to the calibration being saved.");
            input = input with { Files = ResolveFileChanges(selected, destination) };
        }
        // Every draft listed for this revision must appear by Id in Files.Add. When Files is null
        // the comparison with true fails for any listed draft; for example, two drafts with one
        // added still rejects the save.
        if (input.ExpectedRevisionId != null && FileDrafts.List(FileScope, new FileDestination("calibration",
            input.ExpectedRevisionId, input.ExpectedRevisionId)).Any(file => input.Files?.Add.Any(
                selected => selected.Id == file.Id) != true))
            throw new SidecarRequestException("InvalidRequest",
                "Review the received file drafts in Files before saving. Include each completed file " +
                "or discard unwanted/incomplete transfers. The file drafts have been kept.");
        // Start and complete are refused while the gage, keyed by its UUID and expected gage
        // revision, has any drafts at all.
        if ((action is "start" or "complete") && FileDrafts.List(FileScope, new FileDestination("gage",
            input.GageUuid.ToString("D"), input.ExpectedGageRevisionId)).Count != 0)
            throw new SidecarRequestException("InvalidRequest",
                "Save or discard the gage's received file drafts before changing its calibration availability. " +
                "The drafts are kept.");
        // The stored record is read only when editing an existing revision.
        var target = input.ExpectedRevisionId == null ? null
            : AllaVia.Store.StoreReader.ReadCalibrationRecord(RequireOpenStorePath(), input.ExpectedRevisionId);
        // On a completed record, a changed PerformedOn or Outcome is refused, while edits to other
        // fields go through.
        if (target?.State == CalibrationState.Completed && (input.PerformedOn != target.Record.PerformedOn ||
            input.Outcome != target.Record.Outcome))
            throw new SidecarRequestException("InvalidRequest",
                "Use Correct date to review the updated next due date. Use Correct result… to change Pass or Fail. Other record details can be saved.");
        return input;
    }

    /// <summary>
    /// Returns a pair of nulls when no logo is stored or when decoding throws one of the listed
    /// exceptions; any other exception reaches the caller, so callers must check for null.
    /// </summary>
    private static (byte[] Bytes, ReportLogo Logo) SavedCompanyLogo(string path, ShopRevision shop)
    {
        var bytes = StoreReader.ReadCompanyLogo(path, shop);
        if (bytes is null)
            return (null!, null!);
        try
        {
            return (bytes, ReportLogo.Decode(bytes));
        }
        catch (Exception ex) when
            (ex is InvalidStoreCommandException or InvalidDataException or ArgumentException or
             InvalidOperationException or NotSupportedException)
        {
            return (null!, null!);
        }
    }

    private static async Task<byte[]> PrepareCompanyLogoAsync(byte[] bytes)
    {
        // A single 15-second token covers every async step below, including the final read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var cancellation = timeout.Token;
        using var input = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(input))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync().AsTask(cancellation);
            // Detaching keeps the input stream open after the writer is disposed.
            writer.DetachStream();
        }
        // Writing left the position at the end, so the decoder needs it moved back to the start.
        input.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(input).AsTask(cancellation);
        // The product is taken as ulong so it cannot overflow uint; for example, 5000 × 4000 =
        // 20,000,000 is rejected.
        if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0
            || (ulong)decoder.PixelWidth * decoder.PixelHeight > 16_000_000)
            throw new SidecarRequestException("Logo.Invalid", "Choose a logo of at most 16 million pixels.");
        const uint maxDimension = 1600;
        // Scale is capped at 1, so images are only ever shrunk; for example, 3200 × 800 gives 0.5,
        // then 1600 × 400.
        var scale = Math.Min(1, (double)maxDimension / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        // Math.Max keeps each side at least 1 pixel; for example, 16000 × 1 scales to 1600 ×
        // round(0.1)=0, which becomes 1.
        var width = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
        var height = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
            new BitmapTransform { ScaledWidth = width, ScaledHeight = height },
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb).AsTask(cancellation);
        // When the EXIF orientation swaps the axes, the oriented width differs from the raw width,
        // so the encoder below gets width and height swapped.
        bool rotated = decoder.OrientedPixelWidth != decoder.PixelWidth;
        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output).AsTask(cancellation);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
            rotated ? height : width, rotated ? width : height, 96, 96, pixels.DetachPixelData());
        await encoder.FlushAsync().AsTask(cancellation);
        // 2,097,152 bytes is the size limit on the encoded PNG.
        if (output.Size > 2_097_152)
            throw new SidecarRequestException("Logo.Invalid", "The prepared logo exceeds 2 MB. Choose a smaller image.");
        output.Seek(0);
        using var bufferReader = new DataReader(output);
        await bufferReader.LoadAsync((uint)output.Size).AsTask(cancellation);
        var prepared = new byte[output.Size];
        bufferReader.ReadBytes(prepared);
        // The PNG is decoded once more with ReportLogo, so any exception it throws stops the
        // method before the bytes are returned.
        _ = ReportLogo.Decode(prepared);
        return prepared;
    }

    /// <summary>
    /// Routes by "action" and, for reads, by "resource". The specific resources must be checked
    /// first, because the plain "read" branch further down treats every other read as a custody
    /// read for a gage UUID.
    /// </summary>
    internal object? CustodyAction(JsonElement parameters)
    {
        var path = RequireOpenStorePath();
        if (RequiredString(parameters, "action") == "read" &&
            parameters.TryGetProperty("resource", out var resource) && resource.GetString() == "scanCodes")
            return StoreReader.ReadScanCodes(path);
        // The "kind" property is optional and is passed as null when absent.
        if (RequiredString(parameters, "action") == "read" &&
            parameters.TryGetProperty("resource", out resource) && resource.GetString() == "scanCode")
            return StoreReader.ResolveScanCode(path, RequiredString(parameters, "code"),
                parameters.TryGetProperty("kind", out var kind) ? kind.GetString() : null);
        if (RequiredString(parameters, "action") == "read" &&
            parameters.TryGetProperty("resource", out resource) && resource.GetString() == "scanCodeRequest")
            return StoreReader.IsScanCodeRequestSaved(path, JsonSerializer.Deserialize<ScanCodeInput>(
                parameters.GetProperty("input"), Protocol.JsonOptions) ??
                throw new SidecarRequestException("InvalidRequest", "Supply the pending barcode entry."));
        if (RequiredString(parameters, "action") == "saveScanCode")
        {
            var input = JsonSerializer.Deserialize<ScanCodeInput>(parameters.GetProperty("input"), Protocol.JsonOptions) ??
                throw new SidecarRequestException("InvalidRequest", "Supply the barcode and its name or job.");
            // Each save opens its own writer under the current actor and disposes it once the save
            // returns.
            using var writer = StoreWriter.Open(path, Program.CurrentActor());
            return writer.SaveScanCode(input, Recorder());
        }
        if (RequiredString(parameters, "action") == "read" &&
            parameters.TryGetProperty("resource", out resource) && resource.GetString() == "kitRequest")
            return StoreReader.IsToolKitRequestSaved(path, JsonSerializer.Deserialize<ToolKitInput>(
                parameters.GetProperty("input"), Protocol.JsonOptions) ??
                throw new SidecarRequestException("InvalidRequest", "Supply the pending kit entry."));
        if (RequiredString(parameters, "action") == "read" &&
            parameters.TryGetProperty("resource", out resource) && resource.GetString() == "kits")
            return StoreReader.ReadToolKits(path);
        if (RequiredString(parameters, "action") == "saveKit")
        {
            var input = JsonSerializer.Deserialize<ToolKitInput>(parameters.GetProperty("input"), Protocol.JsonOptions) ??
                throw new SidecarRequestException("InvalidRequest", "Supply the tool kit.");
            using var writer = StoreWriter.Open(path, Program.CurrentActor());
            return writer.SaveToolKit(input, Recorder());
        }
        // Any read whose resource matched none of the branches above ends up here.
        if (RequiredString(parameters, "action") == "read")
            return StoreReader.ReadCustody(path, RequiredGuid(parameters, "gageUuid"));
        // Only "record" is left; any other action is refused.
        if (RequiredString(parameters, "action") != "record")
            throw new SidecarRequestException("InvalidRequest", "Choose a custody action.");
        var input2 = JsonSerializer.Deserialize<CustodyInput>(parameters.GetProperty("input"), Protocol.JsonOptions) ??
            throw new SidecarRequestException("InvalidRequest", "Supply the custody transaction.");
        using var writer2 = StoreWriter.Open(path, Program.CurrentActor());
        return writer2.RecordCustody(input2, Recorder());
    }

    /// <summary>
    /// "compareImportCopies" builds and stores a new comparison, and any other action pages through
    /// the stored one.
    /// </summary>
    private object? CompareImportCopies(JsonElement parameters, string action)
    {
        if (action == "compareImportCopies")
        {
            // Cleared first so a compare that throws leaves nothing stored and the old id stops
            // working.
            retainedComparison = null;
            retainedComparisonId = null;
            var baselinePath = AbsoluteRecoveryPath(parameters, "baselinePath");
            var sourcePath = AbsoluteRecoveryPath(parameters, "sourcePath");
            var profilePath = AbsoluteRecoveryPath(parameters, "profilePath");
            // The profile bytes are read once, so the SHA-256 returned below matches the profile
            // that was parsed.
            var profileBytes = ReadImportProfileBytes(profilePath);
            var copyProfile = ReadImportProfile(profileBytes);
            var comparison = ImportComparison.Compare(baselinePath, sourcePath, copyProfile);
            retainedComparison = comparison;
            // A new id is made on every compare, so page requests that still carry an older id are
            // refused.
            retainedComparisonId = Guid.NewGuid().ToString("D");
            return new
            {
                comparisonId = retainedComparisonId,
                baselinePath,
                sourcePath,
                profilePath,
                profileSha256 = Convert.ToHexString(SHA256.HashData(profileBytes)),
                copyProfile.SourceLineage,
                comparedAt = DateTimeOffset.UtcNow,
                comparison.Areas,
                comparison.LeftSource,
                comparison.RightSource
            };
        }
        // A page request needs the stored comparison and an exactly matching comparisonId.
        if (retainedComparison is null || RequiredString(parameters, "comparisonId") != retainedComparisonId)
            throw new SidecarRequestException("Import.ComparisonExpired",
                "Compare the copies again. This read-only comparison is no longer available.");
        string? area = parameters.TryGetProperty("area", out var rawArea) ? rawArea.GetString() : null;
        string? state = parameters.TryGetProperty("state", out var rawState) ? rawState.GetString() : null;
        // Search is trimmed, so an all-whitespace search becomes empty and applies no filter.
        string? search = parameters.TryGetProperty("search", out var rawSearch) ? rawSearch.GetString()?.Trim() : null;
        // Area, state and search are combined with AND, and an empty value skips that filter.
        // Search matches case-insensitively on the source key, a field name, a mapped field name
        // or either side's text, and a null value never matches.
        var rows = retainedComparison.Differences.Where(row =>
            (string.IsNullOrEmpty(area) || row.Area == area) &&
            (string.IsNullOrEmpty(state) || row.State == state) &&
            (string.IsNullOrEmpty(search) || row.SourceKey.Contains(search, StringComparison.OrdinalIgnoreCase) ||
             row.Fields.Any(field => field.Field.Contains(search, StringComparison.OrdinalIgnoreCase) ||
                 (field.MappedField?.Contains(search, StringComparison.OrdinalIgnoreCase) == true) ||
                 (field.Left.Text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true) ||
                 (field.Right.Text?.Contains(search, StringComparison.OrdinalIgnoreCase) == true)))).ToArray();
        // A negative offset is clamped to 0, and GetInt32 throws when the value is not an integer.
        var offset = parameters.TryGetProperty("offset", out var rawOffset) ? Math.Max(0, rawOffset.GetInt32()) : 0;
        // Total counts all filtered rows and each page holds at most 25; for example, 60 rows at
        // offset 50 return 10, and an offset past the end returns none.
        return new { total = rows.Length, offset, rows = rows.Skip(offset).Take(25).ToArray() };
    }
}
