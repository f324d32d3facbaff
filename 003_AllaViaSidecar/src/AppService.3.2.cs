using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    internal BackupStateDto GetBackupState(JsonElement parameters)
    {
        DateTimeOffset now = OptionalDateTimeOffset(parameters, "nowUtc") ?? DateTimeOffset.UtcNow;
        string path = BackupStatusPath();
        BackupStatus status;
        try
        {
            status = BackupStatusStore.Load(path);
        }
        catch (BackupValidationException error)
        {
            // A status file that fails validation does not fail this request. The caller instead
            // gets a substitute record marked enabled with three consecutive failures and the
            // validation message as LastError. Nothing is written back to the file.
            status = new BackupStatus
            {
                AutomaticBackupEnabled = true,
                ConsecutiveFailureCount = 3,
                LastError = error.Message,
            };
        }
        var automatic = AutomaticBackupConfigurationStore.Load(BackupScheduler.ConfigurationPath(backupStateDirectory));
        bool persistent = status.RequiresPersistentBanner(now);
        string? persistentMessage = persistent
            ? $"Automatic backup needs attention. Last success: {FormatTime(status.LastSuccessUtc)}. " +
              $"Destination: {status.Destination ?? "not set"}. {status.LastError ?? "No successful backup in the last 72 hours."}"
            : null;
        return new BackupStateDto(
            status,
            new BackupBannerDto(
                persistent,
                persistentMessage,
                status.Destination,
                status.LastSuccessUtc,
                status.LastError),
            automatic?.DestinationDirectory ?? status.Destination,
            automatic != null && status.AutomaticBackupEnabled,
            path,
            automatic?.DailyTime ?? "02:00",
            automatic?.RetentionCount ?? 14,
            automatic?.SourcePath,
            automatic == null || BackupMatchesOpenStore(automatic));
    }

    internal BackupPublishResult BackupNow(JsonElement parameters)
    {
        string path = RequireOpenStorePath();
        var shop = CurrentShop(StoreReader.ReadSnapshot(path));
        var automatic = AutomaticBackupConfigurationStore.Load(BackupScheduler.ConfigurationPath(backupStateDirectory));
        // A schedule configured for another database is ignored for this backup. Its destination,
        // retention and enabled flag must not be applied to the open store.
        bool separate = automatic is not null && !BackupMatchesOpenStore(automatic);
        if (separate)
        {
            automatic = null;
        }

        string? requested = OptionalString(parameters, "destination");
        string? destination = requested != null
            ? BackupDestination.ResolveForStorage(requested)
            : automatic?.DestinationDirectory;
        if (string.IsNullOrWhiteSpace(destination))
        {
            throw new SidecarRequestException("BackupDestinationMissing", "Choose a backup destination first.");
        }

        var status = BackupStatusStore.Load(BackupStatusPath());
        return PublishBackup(
            path,
            shop,
            destination,
            automatic,
            automaticEnabled: !separate && status.AutomaticBackupEnabled,
            DateTimeOffset.UtcNow,
            // Automatic backup configuration belongs to one Windows account.
            // A manual backup of another local file must still be possible,
            // but its recovery record stays with that database.
            separate
                ? Path.Combine(
                    backupStateDirectory,
                    "manual",
                    Convert.ToHexString(
                        SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))))
                : null);
    }

    internal object ConfigureAutomaticBackup(JsonElement parameters)
    {
        string path = RequireOpenStorePath();
        var shop = CurrentShop(StoreReader.ReadSnapshot(path));
        string destination = RequiredString(parameters, "destination");
        string dailyTime = OptionalString(parameters, "dailyTime") ?? "02:00";
        // This is called only to reject a time it cannot parse before anything is stored. Its
        // result is not used.
        BackupTiming.Parse(dailyTime);
        int retention = 14;
        // An absent retentionCount keeps the default of 14. A present value that is not a whole
        // 32-bit number, including null or a numeric string, is rejected rather than defaulted.
        if (parameters.TryGetProperty("retentionCount", out var retentionProperty))
        {
            if (retentionProperty.ValueKind != JsonValueKind.Number ||
                !retentionProperty.TryGetInt32(out retention))
            {
                throw new SidecarRequestException(
                    "InvalidParameter",
                    "Backup retention must be a whole number; 0 means Keep all.");
            }
        }
        BackupTiming.ValidateRetention(retention);
        // This is checked before the schedule is written, so one Windows account's configuration
        // for another database is never overwritten from here.
        DemandBackupBelongsToOpenStore();
        // The running executable is recorded as HelperExecutablePath in the saved configuration.
        string? helper = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(helper))
        {
            throw new SidecarRequestException(
                "BackupHelperMissing",
                "The installed backup helper path is unavailable.");
        }

        var configuration = configureBackup(new AutomaticBackupConfiguration
        {
            SourcePath = path,
            DestinationDirectory = destination,
            LocalStateDirectory = backupStateDirectory,
            StatusFilePath = BackupStatusPath(),
            ShopName = string.IsNullOrWhiteSpace(shop.LicensedToDisplayName)
                ? shop.DisplayName
                : shop.LicensedToDisplayName,
            HelperExecutablePath = helper,
            EnabledAtUtc = DateTimeOffset.UtcNow,
            RetentionCount = retention,
            DailyTime = dailyTime,
        });
        return new
        {
            ok = true,
            destination = configuration.DestinationDirectory,
            schedule = "AllaVia Automatic Backup",
            dailyTime = configuration.DailyTime,
            retentionCount = configuration.RetentionCount,
            message = "Daily at " + configuration.DailyTime +
                " (this PC's local time) while this Windows user is logged on; a missed run catches up when available. " +
                (configuration.RetentionCount == 0
                    ? "All copies are kept."
                    : $"Keep the newest {configuration.RetentionCount} verified copies from this database path; cleanup follows a successful backup."),
            warning = SameVolume(path, configuration.DestinationDirectory)
                ? "Warning: this destination is on the same volume as the live store, so it is not disaster recovery."
                : null,
        };
    }

    internal object DisableAutomaticBackup(JsonElement parameters)
    {
        DemandBackupBelongsToOpenStore();
        disableBackup(backupStateDirectory, BackupStatusPath());
        return new { ok = true, automaticBackupEnabled = false };
    }

    internal BackupPreview PreviewRestore(JsonElement parameters) =>
        BackupRestorer.Preview(RequiredString(parameters, "backupPath"));

    internal object ChooseBackupFile(JsonElement parameters) => new
    {
        path = NativeFileDialogs.ChooseBackup(
            AutomaticBackupConfigurationStore.Load(
                BackupScheduler.ConfigurationPath(backupStateDirectory))?.DestinationDirectory),
    };

    internal object ChooseRestoreTarget(JsonElement parameters) => new
    {
        path = NativeFileDialogs.ChooseRestoreTarget(Path.GetDirectoryName(RequireOpenStorePath())),
    };

    internal BackupRestoreResult RestoreBackup(JsonElement parameters)
    {
        // The open database handle cannot be silently replaced underneath the
        // UI. The desktop app restarts its backend after a successful restore.
        StopPhone();
        string backup = RequiredString(parameters, "backupPath");
        string target = RequiredString(parameters, "targetPath");
        var result = BackupRestorer.Restore(backup, target, Program.CurrentActor());
        // A restore over the currently open store is read once more, so a failure to read the
        // restored file surfaces in this request. A restore to any other path is not read here.
        if (StringComparer.OrdinalIgnoreCase.Equals(storePath, result.RestoredPath))
        {
            StoreReader.ReadSnapshot(result.RestoredPath);
        }

        return result;
    }

    // ALLAVIA_TEST_BACKUP_STATE is deliberately ignored unless
    // ALLAVIA_TEST_HOOKS=1, so installed users cannot redirect their
    // automatic-backup state or destructive restore prompts.
    internal static string DefaultBackupStateDirectory()
    {
        // The variable must equal "1" exactly. "true", " 1" or any other value leaves the test
        // state directory unused.
        string? test = StringComparer.Ordinal.Equals(
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS"), "1")
            ? Environment.GetEnvironmentVariable("ALLAVIA_TEST_BACKUP_STATE")
            : null;
        return !string.IsNullOrWhiteSpace(test)
            ? Path.GetFullPath(test)
            : Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AllaVia",
                "Backup");
    }

    internal string BackupStatusPath() =>
        Path.Combine(backupStateDirectory, "status.json");

    /// <summary>
    /// Only the configured path is normalized. The open store path is compared as stored, ignoring
    /// case.
    /// </summary>
    private bool BackupMatchesOpenStore(AutomaticBackupConfiguration configuration) =>
        StringComparer.OrdinalIgnoreCase.Equals(
            Path.GetFullPath(configuration.SourcePath),
            RequireOpenStorePath());

    private void DemandBackupBelongsToOpenStore()
    {
        var configuration = AutomaticBackupConfigurationStore.Load(
            BackupScheduler.ConfigurationPath(backupStateDirectory));
        if (configuration is not null && !BackupMatchesOpenStore(configuration))
        {
            throw new SidecarRequestException(
                "Backup.OtherDatabase",
                "Automatic backup on this Windows account is configured for a different database. " +
                "Open that database to change or disable its schedule; it has not been replaced.");
        }
    }

    internal static string ReportDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "AllaVia",
        "Reports");

    private RegisterSnapshot ReadOpenDueSnapshot()
        => storePath is null ? throw new SidecarRequestException("StoreNotOpen", "No AllaVia store is open.")
            : StoreReader.ReadDueSnapshot(storePath);
    private ShopRevision ReadOpenShop()
        => StoreReader.ReadCurrent<ShopRevision>(RequireOpenStorePath()).SingleOrDefault()
            ?? throw new SidecarRequestException("StoreInvalid", "The open store has no current shop record.");
    private string RequireOpenStorePath()
        => storePath ?? throw new SidecarRequestException("StoreNotOpen", "No AllaVia store is open.");

    private BackupPublishResult PublishBackup(
        string path,
        ShopRevision shop,
        string destination,
        AutomaticBackupConfiguration? configuration,
        bool automaticEnabled,
        DateTimeOffset attemptUtc,
        string? separateState = null)
    {
        return BackupPublisher.PublishBackup(new BackupPublishRequest
        {
            SourcePath = path,
            DestinationDirectory = destination,
            LocalStateDirectory = separateState ?? backupStateDirectory,
            StatusFilePath = separateState is null
                ? BackupStatusPath()
                : Path.Combine(separateState, "status.json"),
            ShopName = string.IsNullOrWhiteSpace(shop.LicensedToDisplayName)
                ? shop.DisplayName
                : shop.LicensedToDisplayName,
            Actor = Program.CurrentActor(),
            MachineName = Environment.MachineName,
            AttemptUtc = attemptUtc,
            AutomaticBackupEnabled = automaticEnabled && configuration is not null,
            AutomaticEnabledAtUtc = configuration?.EnabledAtUtc,
            NextScheduledUtc = automaticEnabled && configuration is not null
                ? BackupScheduler.NextDailyRunUtc(configuration.DailyTime)
                : null,
            RetentionCount = configuration is not null &&
                StringComparer.OrdinalIgnoreCase.Equals(
                    Path.GetFullPath(destination),
                    Path.GetFullPath(configuration.DestinationDirectory))
                    ? configuration.RetentionCount
                    : 0,
        });
    }

    private static ShopRevision CurrentShop(RegisterSnapshot snapshot)
    {
        // A shop row is current when no other row names it in SupersedesRevisionId. For example,
        // with rows A, B (supersedes A) and C (supersedes B), only C remains. Two rows that both
        // supersede A leave two heads, and an empty table leaves none. Both cases are rejected.
        var superseded = snapshot.Shops
            .Where(row => row.SupersedesRevisionId is not null)
            .Select(row => row.SupersedesRevisionId!)
            .ToHashSet(StringComparer.Ordinal);
        var shops = snapshot.Shops.Where(row => !superseded.Contains(row.RevisionId)).ToArray();
        return shops.Length == 1
            ? shops[0]
            : throw new SidecarRequestException("InvalidShop", $"The store must contain exactly one current shop row; found {shops.Length}.");
    }
    /// <summary>
    /// An absent or JSON null asOf falls back to today in the shop's time zone. A given date must
    /// be exactly yyyy-MM-dd.
    /// </summary>
    private static DateOnly ResolveAsOf(JsonElement parameters, ShopRevision shop)
    {
        if (parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("asOf", out var value) &&
            value.ValueKind is not JsonValueKind.Null)
        {
            return DateOnly.TryParseExact(
                value.GetString(),
                "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var parsed)
                ? parsed
                : throw new SidecarRequestException("InvalidAsOf", "asOf must use yyyy-MM-dd.");
        }

        return ShopClock.Today(shop.TimeZoneId);
    }
    /// <summary>
    /// A string that is empty or only whitespace counts as missing, as does a value that is not a
    /// string.
    /// </summary>
    private static string RequiredString(JsonElement parameters, string name)
        => parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!
            : throw new SidecarRequestException("InvalidRequest", $"'{name}' is required.");
    /// <summary>
    /// A wrong type or a blank value gives null here, without an error.
    /// </summary>
    private static string? OptionalString(JsonElement parameters, string name)
        => parameters.ValueKind == JsonValueKind.Object && parameters.TryGetProperty(name, out var value)
           && value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString() : null;
    private static Guid RequiredGuid(JsonElement parameters, string name)
        => Guid.TryParse(RequiredString(parameters, name), out var value)
            ? value : throw new SidecarRequestException("InvalidRequest", $"'{name}' must be a UUID.");
    private static Guid? OptionalGuid(JsonElement parameters, string name)
        => OptionalString(parameters, name) is { } text
            ? Guid.TryParse(text, out var value)
                ? value : throw new SidecarRequestException("InvalidRequest", $"'{name}' must be a UUID.")
            : null;
    private static DateTimeOffset? OptionalDateTimeOffset(JsonElement parameters, string name)
        => OptionalString(parameters, name) is { } text
            ? DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var value)
                ? value : throw new SidecarRequestException("InvalidRequest", $"'{name}' must be an ISO-8601 timestamp.")
            : null;
    /// <summary>
    /// A missing timestamp prints as "never". Other times are shown in UTC to the minute.
    /// </summary>
    private static string FormatTime(DateTimeOffset? timestamp)
        => timestamp?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture) ?? "never";

    /// <summary>
    /// Only the path roots are compared. For example, C:\Data\gage.db and c:\Backups share root C:\
    /// and count as the same volume. A mapped drive letter that points at a network share is
    /// compared by its letter alone.
    /// </summary>
    private static bool SameVolume(string sourcePath, string destinationDirectory)
    {
        // A UNC or disconnected destination cannot be proven to be on another
        // fault domain or physical device. Report that gap, but never claim a
        // correct volume comparison from paths that happen to name "\\server".
        if (destinationDirectory.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return false;
        }

        return StringComparer.OrdinalIgnoreCase.Equals(
            Path.GetPathRoot(Path.GetFullPath(sourcePath)),
            Path.GetPathRoot(Path.GetFullPath(destinationDirectory)));
    }
    /// <summary>
    /// This does nothing unless ALLAVIA_TEST_HOOKS is exactly "1". A delay is honoured only from
    /// 1 to 5000 ms, and testHang blocks the calling thread with no end.
    /// </summary>
    private static void TestHangIfEnabled(JsonElement parameters)
    {
        if (!StringComparer.Ordinal.Equals(Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS"), "1")
            || parameters.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (parameters.TryGetProperty("testDelayMilliseconds", out var delay)
            && delay.ValueKind == JsonValueKind.Number
            && delay.TryGetInt32(out var milliseconds)
            && milliseconds > 0 && milliseconds <= 5000)
        {
            Thread.Sleep(milliseconds);
        }

        if (parameters.TryGetProperty("testHang", out var hang) && hang.ValueKind == JsonValueKind.True)
        {
            Thread.Sleep(Timeout.Infinite);
        }
    }

    internal object CalibrationCertificateAction(JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        string path = RequireOpenStorePath();
        if (action == "review")
        {
            LicenseState review = licensing.State();
            var proposal = StoreReader.ReadCertificateReview(
                path, RequiredString(parameters, "revisionId"), review.Company);
            // An invalid licence still returns the review, with the licence message in
            // CannotIssue, so the proposal can be shown but not issued.
            return review.Valid
                ? proposal
                : proposal with { CannotIssue = review.Message };
        }
        if (action == "issue")
        {
            var input = JsonSerializer.Deserialize<CertificateIssueInput>(
                parameters.GetProperty("input"), Protocol.JsonOptions)
                ?? throw new SidecarRequestException("InvalidRequest", "Review a saved completed calibration first.");
            using var writer = StoreWriter.Open(path, Program.CurrentActor());
            // The writer receives the renderer as a callback. The certificate PDF is produced from
            // the certificate it builds, not from anything in the request.
            var certificate = writer.IssueCalibrationCertificate(input, Recorder(), certificate =>
                new AllaVia.Reports.ReportRenderer().Render(
                    new AllaVia.Reports.CalibrationEvidenceReport(
                        certificate.Evidence,
                        certificate.IssuedAtUtc,
                        false,
                        certificate),
                    certificate.Evidence.Shop.LicensedToDisplayName,
                    SavedCompanyLogo(path, certificate.Evidence.Shop).Logo), LicensedCompany());
            return new { revisionId = certificate.RevisionId, certificate.CertificateNumber, certificate.Filename, certificate.PdfSha256 };
        }
        if (action == "disposition")
            return StoreReader.ReadCertificateDisposition(path, RequiredString(parameters, "certificateId"));
        if (action is "reviewDisposition" or "applyDisposition")
        {
            var proposal = JsonSerializer.Deserialize<CertificateDispositionProposal>(
                parameters.GetProperty("proposal"), Protocol.JsonOptions)
                ?? throw new SidecarRequestException("InvalidRequest", "Review the certificate decision first.");
            if (action == "reviewDisposition")
                return StoreReader.PreviewCertificateDisposition(path, proposal, LicensedCompany());
            var recorder = Recorder();
            using var writer = StoreWriter.Open(path, Program.CurrentActor());
            // An administrator may supply fresh current-session credentials in this
            // transient request. The password is dispatched to the same strict
            // authenticator, is never placed in a token or serialized, and the
            // resulting revision becomes a second actor on the append-only receipt.
            ActorSnapshot? confirmation = null;
            // A second actor is added only when a non-empty username is present. Without one, the
            // disposition carries only the current actor.
            if (parameters.TryGetProperty("username", out var confirmationUser) &&
                !string.IsNullOrEmpty(confirmationUser.GetString()))
            {
                var account = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor());
                confirmation = Program.CurrentActor() with
                {
                    AccountRevisionId = account.RevisionId,
                    DisplayName = account.DisplayName,
                };
            }

            var disposition = writer.ApplyCertificateDisposition(proposal, RequiredString(parameters, "reviewHash"), recorder, certificate =>
                new AllaVia.Reports.ReportRenderer().Render(
                    new AllaVia.Reports.CalibrationEvidenceReport(
                        certificate.Evidence,
                        certificate.IssuedAtUtc,
                        false,
                        certificate),
                    certificate.Evidence.Shop.LicensedToDisplayName,
                    SavedCompanyLogo(path, certificate.Evidence.Shop).Logo), confirmation, LicensedCompany());
            return new { revisionId = disposition.RevisionId, disposition.CertificateId, disposition.Kind, disposition.ReplacementCertificateId };
        }
        if (action is "preview" or "export")
        {
            // The stored PDF hash is checked on every read. When dispositionVersion is given, it
            // must match the certificate's current disposition.
            var (metadata, bytes) = StoreReader.ReadIssuedCertificate(
                path,
                RequiredString(parameters, "certificateId"),
                verifyPdfHash: true,
                expectedDispositionVersion:
                    parameters.TryGetProperty("dispositionVersion", out var version) ? version.GetString() : null);
            return action == "export"
                ? attachmentAccess.ExportReport(path, metadata.Filename, bytes)
                : AttachmentPreview.Render(
                    bytes, "application/pdf",
                    parameters.TryGetProperty("page", out var requestedPage) ? requestedPage.GetInt32() : 0);
        }

        throw new SidecarRequestException("InvalidRequest", "Choose an issued certificate action.");
    }

    internal object CalibrationInstructionAction(JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        // The action is checked before the store path, so an unknown action fails even with no
        // store open.
        if (action is not ("preview" or "export"))
        {
            throw new SidecarRequestException(
                "InvalidRequest", "Choose Preview or Save a copy of this saved instruction.");
        }

        string path = RequireOpenStorePath();
        string revisionId = RequiredString(parameters, "revisionId");
        string instructionRevisionId = RequiredString(parameters, "instructionRevisionId");
        var document = StoreReader.ReadCalibrationInstructionDocument(
            path, revisionId, instructionRevisionId);
        // A zero or unknown length is refused for both export and preview.
        if (document.ByteLength is null or 0)
        {
            throw new SidecarRequestException(
                "Files.Missing",
                "This saved instruction has no document bytes. Its record is unchanged.");
        }

        if (action == "export")
        {
            return attachmentAccess.ExportInstruction(
                path,
                revisionId,
                instructionRevisionId,
                InstructionCopyFilename(document));
        }

        // Media type parameters and case are dropped before matching. For example, "Image/PNG;
        // name=x" becomes "image/png".
        string media = document.MediaType.Split(';')[0].Trim().ToLowerInvariant();
        if (media is not ("application/pdf" or "image/png" or "image/gif" or
            "image/bmp" or "image/jpeg" or "image/webp" or "image/tiff"))
        {
            throw new SidecarRequestException(
                "Files.PreviewUnavailable",
                "This instruction format cannot be previewed here. Save a copy to use an appropriate application; the original is unchanged.");
        }

        // Previews share the bounded report-render memory path. Save a copy
        // for a larger instruction document instead of loading it all here.
        const long maxPreviewBytes = 25L * 1024 * 1024;
        // The limit is 26,214,400 bytes, and it applies to preview only; export above has no size
        // check. It also keeps the checked int cast below from overflowing.
        if (document.ByteLength > maxPreviewBytes)
        {
            throw new SidecarRequestException(
                "Files.PreviewUnavailable",
                "Preview supports instruction documents up to 25 MiB. Save a copy to view this larger document.");
        }

        // The buffer is sized to the recorded length, so a copy that matches it needs no regrowth.
        using var bytes = new MemoryStream(checked((int)document.ByteLength!.Value));
        StoreReader.CopyCalibrationInstructionDocument(
            path, revisionId, instructionRevisionId, bytes);
        return AttachmentPreview.Render(
            bytes.ToArray(),
            media,
            parameters.TryGetProperty("page", out var requestedPage)
                ? requestedPage.GetInt32()
                : 0);
    }

    internal static string InstructionCopyFilename(CalibrationInstructionDocument document)
    {
        // The identity and revision are joined, cut to 120 characters, and then every character
        // other than an ASCII letter, digit, '-' or '_' becomes '_'. For example, identity "M
        // 25.4" and revision "B" give "M_25_4-B", so the name is "Instruction-M_25_4-B.pdf".
        string identity = new(
            (document.Identity + "-" + document.Revision)
            .Take(120)
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_')
            .ToArray());
        // Any media type not listed, including an empty one, is saved with ".bin".
        string extension = document.MediaType.Split(';')[0].Trim().ToLowerInvariant() switch
        {
            "application/pdf" => ".pdf",
            "text/plain" => ".txt",
            "text/markdown" => ".md",
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            "image/tiff" => ".tiff",
            "image/bmp" => ".bmp",
            "application/vnd.openxmlformats-officedocument.wordprocessingml.document" => ".docx",
            "application/msword" => ".doc",
            "application/rtf" or "text/rtf" => ".rtf",
            _ => ".bin",
        };
        return "Instruction-" + identity + extension;
    }
}
