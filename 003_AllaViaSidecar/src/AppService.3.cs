/*
 * Serves the sidecar's backup, restore and calibration-document requests for whichever shop store
 * is open. Each request arrives as a JSON element and returns a result object, or throws a
 * SidecarRequestException that carries a code and a user-facing message. The backup calls share a
 * per-user state directory, where an optional automatic-backup configuration and a status file sit
 * side by side. Most of them check that the configuration's source path is the open store before
 * acting on it. The certificate and instruction calls dispatch on an "action" string, read through
 * StoreReader and write through a short-lived StoreWriter, while the parameter helpers give every
 * handler the same rules for strings, identifiers and timestamps.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Due;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Builds the backup panel state. "nowUtc" lets a caller fix the clock used for the banner
    /// decision; otherwise the real UTC time is used. Without a configuration file, the panel
    /// reports 02:00 and 14 copies, automatic backup reads as off, and the source is treated as
    /// matching the open store.
    /// </summary>
    internal BackupStateDto GetBackupState(JsonElement parameters)
    {
        var nowUtc = OptionalDateTimeOffset(parameters, "nowUtc") ?? DateTimeOffset.UtcNow;
        var statusPath = BackupStatusPath();
        BackupStatus status;
        try
        {
            status = BackupStatusStore.Load(statusPath);
        }
        catch (BackupValidationException error)
        {
            // A status file that fails validation is replaced by a synthetic status: enabled,
            // three consecutive failures and the validation message as its last error. The request
            // still answers, and the message travels out as LastError.
            status = new BackupStatus
            {
                AutomaticBackupEnabled = true,
                ConsecutiveFailureCount = 3,
                LastError = error.Message
            };
        }
        var configuration = AutomaticBackupConfigurationStore.Load(BackupScheduler.ConfigurationPath(backupStateDirectory));
        // The banner text is built only when banner is true. When LastError is null it falls back
        // to the no-success-in-72-hours sentence, and a null LastSuccessUtc prints as "never".
        var banner = status.RequiresPersistentBanner(nowUtc);
        return new BackupStateDto(status,
            new BackupBannerDto(banner,
                banner ? $"Automatic backup needs attention. Last success: {FormatTime(status.LastSuccessUtc)}. " +
                    $"Destination: {status.Destination ?? "not set"}. {status.LastError ??
                        "No successful backup in the last 72 hours."}" : null,
                status.Destination,
                status.LastSuccessUtc,
                status.LastError),
            configuration?.DestinationDirectory ?? status.Destination,
            configuration is not null && status.AutomaticBackupEnabled,
            statusPath,
            configuration?.DailyTime ?? "02:00",
            configuration?.RetentionCount ?? 14,
            configuration?.SourcePath,
            configuration is null || BackupMatchesOpenStore(configuration));
    }

    /// <summary>
    /// Runs a one-off backup of the open store. The destination comes from the "destination"
    /// parameter when given, otherwise from the automatic configuration. With neither, it fails
    /// with BackupDestinationMissing before PublishBackup is reached.
    /// </summary>
    internal BackupPublishResult BackupNow(JsonElement parameters)
    {
        var path = RequireOpenStorePath();
        var shop = CurrentShop(StoreReader.ReadSnapshot(path, true));
        var configuration = AutomaticBackupConfigurationStore.Load(
            BackupScheduler.ConfigurationPath(backupStateDirectory));
        // A saved configuration that belongs to a different database is ignored here: its
        // destination, retention and schedule are not applied, and the run is not marked
        // automatic. The attempt keeps its state in its own folder instead of the shared status
        // file.
        var accountMoved = configuration is not null && !BackupMatchesOpenStore(configuration);
        if (accountMoved)
            configuration = null;
        var destination = OptionalString(parameters, "destination") is { } chosen
            ? BackupDestination.ResolveForStorage(chosen)
            : configuration?.DestinationDirectory;
        if (string.IsNullOrWhiteSpace(destination))
            throw new SidecarRequestException("BackupDestinationMissing",
                "Choose a backup destination first.");
        var status = BackupStatusStore.Load(BackupStatusPath());
        // The separate state folder is named from the SHA-256 hex of the upper-cased store path,
        // giving one 64-character folder per database under "manual". Upper-casing makes
        // C:\Shop\a.db and c:\shop\A.DB share a folder, which matches the case-insensitive path
        // comparisons used elsewhere.
        return PublishBackup(path, shop, destination, configuration,
            !accountMoved && status.AutomaticBackupEnabled, DateTimeOffset.UtcNow,
            accountMoved
                ? Path.Combine(backupStateDirectory, "manual", Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(path.ToUpperInvariant()))))
                : null);
    }

    /// <summary>
    /// Saves an automatic schedule for the open store. The checks run in order: destination
    /// present, time parsable, retention a whole number within BackupTiming's limits, no other
    /// database owning the schedule, and a known helper path. Any rejection throws before
    /// configureBackup is called.
    /// </summary>
    internal object ConfigureAutomaticBackup(JsonElement parameters)
    {
        var path = RequireOpenStorePath();
        var shop = CurrentShop(StoreReader.ReadSnapshot(path, true));
        var destination = RequiredString(parameters, "destination");
        var dailyTime = OptionalString(parameters, "dailyTime") ?? "02:00";
        // The parsed value is discarded; the call is there only so a malformed daily time throws
        // before anything is saved.
        BackupTiming.Parse(dailyTime);
        var retention = 14;
        // An absent "retentionCount" keeps 14. A present value must be a JSON number that fits an
        // Int32, so 3.5, or "14" sent as a string, is rejected; 0 means keep every copy.
        if (parameters.TryGetProperty("retentionCount", out var retentionValue))
        {
            if (retentionValue.ValueKind != JsonValueKind.Number ||
                !retentionValue.TryGetInt32(out retention))
                throw new SidecarRequestException("InvalidParameter",
                    "Backup retention must be a whole number; 0 means Keep all.");
        }
        BackupTiming.ValidateRetention(retention);
        DemandBackupBelongsToOpenStore();
        // The current process executable is recorded as the helper the schedule runs.
        var helperPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(helperPath))
            throw new SidecarRequestException("BackupHelperMissing",
                "Part of AllaVia's backup tool is missing. Reinstall AllaVia.");
        // The response is built from the configuration returned here, not from the request values.
        var configuration = configureBackup(new AutomaticBackupConfiguration
        {
            SourcePath = path,
            DestinationDirectory = destination,
            LocalStateDirectory = backupStateDirectory,
            StatusFilePath = BackupStatusPath(),
            ShopName = string.IsNullOrWhiteSpace(shop.LicensedToDisplayName)
                ? shop.DisplayName : shop.LicensedToDisplayName,
            HelperExecutablePath = helperPath,
            EnabledAtUtc = DateTimeOffset.UtcNow,
            RetentionCount = retention,
            DailyTime = dailyTime
        });
        // The schedule text switches on retention: 0 reads "All copies are kept", and any other
        // count names how many verified copies are kept. The warning appears only when SameVolume
        // finds that the store and the destination share a drive root.
        return new
        {
            enabled = true,
            destination = configuration.DestinationDirectory,
            taskName = "AllaVia Automatic Backup",
            dailyTime = configuration.DailyTime,
            retentionCount = configuration.RetentionCount,
            schedule = "Daily at " + configuration.DailyTime + " (this PC's local time) " +
                "while this Windows user is logged on; a missed run catches up when available. " +
                (configuration.RetentionCount == 0
                    ? "All copies are kept."
                    : $"Keep the newest {configuration.RetentionCount} verified copies from " +
                      "this database path; cleanup follows a successful backup."),
            warning = SameVolume(path, configuration.DestinationDirectory)
                ? "Warning: this destination is on the same volume as the live store, so it is not disaster recovery."
                : null
        };
    }

    /// <summary>
    /// Refuses to act when the saved schedule belongs to another database. The reply always reports
    /// backupsDeleted as false, as a constant.
    /// </summary>
    internal object DisableAutomaticBackup(JsonElement parameters)
    {
        DemandBackupBelongsToOpenStore();
        disableBackup(backupStateDirectory, BackupStatusPath());
        return new { enabled = false, backupsDeleted = false };
    }

    /// <summary>
    /// Compares the configuration's source, expanded to a full path, with the open store path,
    /// ignoring case. It throws StoreNotOpen when no store is open.
    /// </summary>
    private bool BackupMatchesOpenStore(AutomaticBackupConfiguration configuration) =>
        string.Equals(Path.GetFullPath(configuration.SourcePath), RequireOpenStorePath(),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns when there is no configuration, or when it is for this store. A configuration for
    /// another database blocks the change, so that database's schedule is not overwritten or
    /// disabled from here.
    /// </summary>
    private void DemandBackupBelongsToOpenStore()
    {
        var configuration = AutomaticBackupConfigurationStore.Load(
            BackupScheduler.ConfigurationPath(backupStateDirectory));
        if (configuration is not null && !BackupMatchesOpenStore(configuration))
            throw new SidecarRequestException("Backup.OtherDatabase",
                "Automatic backup on this Windows account is configured for a different database. " +
                "Open that database to change or disable its schedule; it has not been replaced.");
    }

    internal BackupPreview PreviewRestore(JsonElement parameters) =>
        BackupRestorer.Preview(RequiredString(parameters, "backupPath"));

    /// <summary>
    /// The backup picker is given the configured backup destination as its starting folder, or null
    /// when no configuration exists.
    /// </summary>
    internal object ChooseBackupFile(JsonElement parameters) =>
        new { path = NativeFileDialogs.ChooseBackup(
            AutomaticBackupConfigurationStore.Load(
                BackupScheduler.ConfigurationPath(backupStateDirectory))?.DestinationDirectory) };

    /// <summary>
    /// The restore-target picker starts in the folder that holds the open store, so a store must be
    /// open.
    /// </summary>
    internal object ChooseRestoreTarget(JsonElement parameters) =>
        new { path = NativeFileDialogs.ChooseRestoreTarget(
            Path.GetDirectoryName(RequireOpenStorePath())) };

    /// <summary>
    /// StopPhone runs before the restore. Afterwards the snapshot is read again only when the
    /// restored file is the open store, compared without case. Because storePath is read directly,
    /// a restore also proceeds with no store open, and a null path never matches.
    /// </summary>
    internal BackupRestoreResult RestoreBackup(JsonElement parameters)
    {
        StopPhone();
        var result = BackupRestorer.Restore(RequiredString(parameters, "backupPath"),
            RequiredString(parameters, "targetPath"), Program.CurrentActor());
        if (StringComparer.OrdinalIgnoreCase.Equals(storePath, result.RestoredPath))
            StoreReader.ReadSnapshot(result.RestoredPath, true);
        return result;
    }

    /// <summary>
    /// Backup state defaults to a Backup folder under the application's directory in the user's
    /// local application data. A test override is honoured only when the test-hooks variable is
    /// exactly "1" and the override is not blank, and it is expanded to a full path.
    /// </summary>
    internal static string DefaultBackupStateDirectory()
    {
        var configured = StringComparer.Ordinal.Equals(
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS"), "1")
            ? Environment.GetEnvironmentVariable("ALLAVIA_TEST_BACKUP_STATE") : null;
        if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "AllaVia", "Backup");
    }

    /// <summary>
    /// This same status path goes into the automatic configuration and into manual backups that use
    /// the shared state folder.
    /// </summary>
    internal string BackupStatusPath() => Path.Combine(backupStateDirectory, "status.json");

    internal static string ReportDirectory()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "AllaVia", "Reports");
    }

    /// <summary>
    /// Reads the due-date snapshot of the open store, failing with StoreNotOpen when nothing is
    /// open.
    /// </summary>
    private RegisterSnapshot ReadOpenDueSnapshot()
    {
        if (storePath is null)
            throw new SidecarRequestException("StoreNotOpen", "No shop file is open.");
        return StoreReader.ReadDueSnapshot(storePath);
    }

    /// <summary>
    /// SingleOrDefault yields null for zero current shop rows, which becomes StoreInvalid. More
    /// than one row makes LINQ throw InvalidOperationException instead.
    /// </summary>
    private ShopRevision ReadOpenShop() => StoreReader.ReadCurrent<ShopRevision>(RequireOpenStorePath()).SingleOrDefault()
            ?? throw new SidecarRequestException("StoreInvalid", "This shop file is damaged.");

    private string RequireOpenStorePath() => storePath
        ?? throw new SidecarRequestException("StoreNotOpen", "No shop file is open.");

    /// <summary>
    /// Assembles one backup request. When separateState is given, it replaces both the state folder
    /// and the status.json inside it. The shop name prefers the licensed-to name over the display
    /// name. The automatic flag and the next scheduled run are set only when a configuration exists
    /// and automaticEnabled is true.
    /// </summary>
    private BackupPublishResult PublishBackup(string path, ShopRevision shop, string destination,
        AutomaticBackupConfiguration? configuration, bool automaticEnabled, DateTimeOffset attemptUtc,
        string? separateState = null)
    {
        // The configuration's retention applies only when the chosen destination is the configured
        // one, after full-path expansion and ignoring case; otherwise 0 is sent. For example, a
        // configuration of D:\Backups with 14 copies and a manual run to E:\Copies sends 0, so the
        // count of 14 is not applied to E:\Copies.
        return BackupPublisher.PublishBackup(new BackupPublishRequest
        {
            SourcePath = path,
            DestinationDirectory = destination,
            LocalStateDirectory = separateState ?? backupStateDirectory,
            StatusFilePath = separateState is null
                ? BackupStatusPath() : Path.Combine(separateState, "status.json"),
            ShopName = string.IsNullOrWhiteSpace(shop.LicensedToDisplayName)
                ? shop.DisplayName : shop.LicensedToDisplayName,
            Actor = Program.CurrentActor(),
            MachineName = Environment.MachineName,
            AttemptUtc = attemptUtc,
            AutomaticBackupEnabled = automaticEnabled && configuration is not null,
            AutomaticEnabledAtUtc = configuration?.EnabledAtUtc,
            NextScheduledUtc = automaticEnabled && configuration is not null
                ? BackupScheduler.NextDailyRunUtc(configuration.DailyTime) : null,
            RetentionCount = configuration is not null && StringComparer.OrdinalIgnoreCase
                .Equals(Path.GetFullPath(destination),
                        Path.GetFullPath(configuration.DestinationDirectory))
                ? configuration.RetentionCount : 0
        });
    }

    /// <summary>
    /// Shop rows form revision chains in which each newer row names the row it supersedes, and the
    /// current shop is the one row that nothing supersedes. For example, A, then B superseding A,
    /// then C superseding B leaves only C. An empty table, or two rows that both supersede A, gives
    /// a count other than one and fails with InvalidShop.
    /// </summary>
    private static ShopRevision CurrentShop(RegisterSnapshot snapshot)
    {
        var superseded = snapshot.Shops
            .Where(row => row.SupersedesRevisionId is not null)
            .Select(row => row.SupersedesRevisionId!)
            .ToHashSet(StringComparer.Ordinal);
        var current = snapshot.Shops.Where(row => !superseded.Contains(row.RevisionId)).ToArray();
        if (current.Length != 1)
            throw new SidecarRequestException("InvalidShop",
                $"The store must contain exactly one current shop row; found {current.Length}.");
        return current[0];
    }

    /// <summary>
    /// With a valid license, the store is opened through StoreWriter and disposed at once. Without
    /// one, the schema version decides. Below 33, only an authorized sample copy is opened for
    /// writing, and any other older file fails with StoreUpgradeRequired. Files at 33 or above
    /// return without a writer being opened.
    /// </summary>
    private void OpenWritableOrReadOnly(string path)
    {
        if (licensing.State().Valid)
        {
            using (StoreWriter.Open(path, Program.CurrentActor())) { }
            return;
        }
        var schemaVersion = StoreReader.InspectSchemaVersion(path);
        if (IsAuthorizedSampleCopy(path) && schemaVersion < 33)
        {
            using (StoreWriter.Open(path, Program.CurrentActor())) { }
            // The sample-path check runs only after the writer has opened and closed, so the file
            // has already been opened for writing when Sample.Unavailable is thrown.
            if (!IsSamplePath(path))
                throw new SidecarRequestException("Sample.Unavailable",
                    "This file is in the Sample Shop folder, but it is not the practice shop. Your other databases have not changed.");
            return;
        }
        if (schemaVersion < 33)
            throw new SidecarRequestException("StoreUpgradeRequired",
                "This shop file is from an older AllaVia. Add your business license so AllaVia can update it.");
    }

    /// <summary>
    /// A file counts only if it sits inside the sample folder, an ownership record exists, and the
    /// path is either the sample database or, once ImportedShopIdentity is set, the sample import
    /// target. A false return raises no error; DemandSamplePath runs only on a match.
    /// </summary>
    private bool IsAuthorizedSampleCopy(string path)
    {
        // A trailing separator is forced on the folder so that a sibling folder sharing the prefix
        // does not match. With a root of C:\S\Sample, the file C:\S\SampleOld\x.db fails the
        // check.
        var sampleFolder = Path.GetFullPath(SampleRoot).TrimEnd(Path.DirectorySeparatorChar)
            + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(path).StartsWith(sampleFolder, StringComparison.OrdinalIgnoreCase))
            return false;
        var ownership = ReadSampleOwnership();
        if (ownership is null)
            return false;
        var fullPath = Path.GetFullPath(path);
        var isSampleDatabase = string.Equals(fullPath,
            Path.GetFullPath(SampleDatabase(ownership)), StringComparison.OrdinalIgnoreCase);
        var isImportTarget = ownership.ImportedShopIdentity is not null && string.Equals(fullPath,
            Path.GetFullPath(SampleImportTarget(ownership)), StringComparison.OrdinalIgnoreCase);
        if (!isSampleDatabase && !isImportTarget)
            return false;
        DemandSamplePath(path);
        return true;
    }

    /// <summary>
    /// An explicit "asOf" must match yyyy-MM-dd exactly, with a four-digit year and two-digit month
    /// and day. A missing or JSON-null "asOf" falls back to today's date in the shop's own time
    /// zone, not the machine's.
    /// </summary>
    private static DateOnly ResolveAsOf(JsonElement parameters, ShopRevision shop)
    {
        if (parameters.ValueKind == JsonValueKind.Object &&
            parameters.TryGetProperty("asOf", out var asOf) && asOf.ValueKind != JsonValueKind.Null)
        {
            if (!DateOnly.TryParseExact(asOf.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date))
                throw new SidecarRequestException("InvalidAsOf",
                    "Something went wrong inside AllaVia. Save a support report and contact support.");
            return date;
        }
        return ShopClock.Today(shop.TimeZoneId);
    }

    /// <summary>
    /// An absent property, a non-object parameter set, a non-string value and a blank string all
    /// fail with the same InvalidRequest naming the field. A value with surrounding spaces passes
    /// and is returned untrimmed.
    /// </summary>
    private static string RequiredString(JsonElement parameters, string name)
    {
        if (parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new SidecarRequestException("InvalidRequest", "'" + name + "' is required.");
        return value.GetString()!;
    }

    /// <summary>
    /// Mirrors RequiredString but answers null in every case that RequiredString rejects. A
    /// mistyped value, such as a number, is therefore treated as absent rather than as an error.
    /// </summary>
    private static string? OptionalString(JsonElement parameters, string name)
    {
        if (parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            return null;
        return value.GetString();
    }

    /// <summary>
    /// A blank value fails with RequiredString's field message. Only a present value that is not a
    /// GUID gets the generic support message.
    /// </summary>
    private static Guid RequiredGuid(JsonElement parameters, string name)
    {
        if (!Guid.TryParse(RequiredString(parameters, name), out var id))
            throw new SidecarRequestException("InvalidRequest",
                "Something went wrong inside AllaVia. Save a support report and contact support.");
        return id;
    }

    /// <summary>
    /// An absent or blank value gives null, while a present value that is not a GUID throws instead
    /// of being ignored.
    /// </summary>
    private static Guid? OptionalGuid(JsonElement parameters, string name)
    {
        var text = OptionalString(parameters, name);
        if (text is null)
            return null;
        if (!Guid.TryParse(text, out var id))
            throw new SidecarRequestException("InvalidRequest",
                "Something went wrong inside AllaVia. Save a support report and contact support.");
        return id;
    }

    /// <summary>
    /// RoundtripKind keeps the offset or UTC marker written in the text. An absent value gives
    /// null, and unparsable text throws.
    /// </summary>
    private static DateTimeOffset? OptionalDateTimeOffset(JsonElement parameters, string name)
    {
        var text = OptionalString(parameters, name);
        if (text is null)
            return null;
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind,
                out var timestamp))
            throw new SidecarRequestException("InvalidRequest",
                "Something went wrong inside AllaVia. Save a support report and contact support.");
        return timestamp;
    }

    /// <summary>
    /// Shows any offset as UTC in invariant format, so 04:30 at +02:00 prints as 02:30 UTC. Null
    /// prints "never".
    /// </summary>
    private static string FormatTime(DateTimeOffset? timestamp) =>
        timestamp?.ToUniversalTime().ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture)
            ?? "never";

    /// <summary>
    /// UNC destinations, which start with two backslashes, never count as the same volume.
    /// Otherwise the roots of both full paths are compared without case: C:\Data\shop.db and
    /// c:\Backups share the root C:\, so the warning is shown.
    /// </summary>
    private static bool SameVolume(string sourcePath, string destinationDirectory)
    {
        if (destinationDirectory.StartsWith(@"\\", StringComparison.Ordinal))
            return false;
        return StringComparer.OrdinalIgnoreCase.Equals(
            Path.GetPathRoot(Path.GetFullPath(sourcePath)),
            Path.GetPathRoot(Path.GetFullPath(destinationDirectory)));
    }

    /// <summary>
    /// Acts only when the test-hooks variable is exactly "1" and the parameters are an object. A
    /// "testDelayMilliseconds" from 1 to 5000 sleeps that long, and values outside that range are
    /// ignored. A true "testHang" blocks the thread indefinitely.
    /// </summary>
    private static void TestHangIfEnabled(JsonElement parameters)
    {
        if (!StringComparer.Ordinal.Equals(Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS"), "1") ||
            parameters.ValueKind != JsonValueKind.Object)
            return;
        if (parameters.TryGetProperty("testDelayMilliseconds", out var delay) &&
            delay.ValueKind == JsonValueKind.Number && delay.TryGetInt32(out var milliseconds) &&
            milliseconds > 0 && milliseconds <= 5000)
            Thread.Sleep(milliseconds);
        if (parameters.TryGetProperty("testHang", out var hang) && hang.ValueKind == JsonValueKind.True)
            Thread.Sleep(Timeout.Infinite);
    }

    // --- Calibration certificates ---
    internal object CalibrationCertificateAction(JsonElement parameters)
    {
        // The action string is matched branch by branch, and an unknown action reaches only the
        // final guard. The "review", "reviewDisposition" and "disposition" actions go through
        // StoreReader. The "issue" and "applyDisposition" actions open a writer that is disposed
        // when the branch returns.
        var action = RequiredString(parameters, "action");
        var path = RequireOpenStorePath();
        if (action == "review")
        {
            var licensedReview = licensing.State();
            var revisionId = RequiredString(parameters, "revisionId");
            // An unlicensed sample store is reviewed against SampleOrLicensedCompany with no
            // CannotIssue note. Any other store is reviewed against the licensed company, and an
            // invalid license attaches its message as CannotIssue.
            if (IsSampleStore && !licensedReview.Valid)
                return StoreReader.ReadCertificateReview(path, revisionId, SampleOrLicensedCompany());
            var review = StoreReader.ReadCertificateReview(path, revisionId, licensedReview.Company);
            return licensedReview.Valid ? review : review with { CannotIssue = licensedReview.Message };
        }
        if (action == "issue")
        {
            // GetProperty throws if "input" is absent. A JSON null deserializes to null and gets
            // the InvalidRequest message.
            var issueInput = JsonSerializer.Deserialize<CertificateIssueInput>(
                parameters.GetProperty("input"), Protocol.JsonOptions)
                ?? throw new SidecarRequestException("InvalidRequest", "Review a saved completed calibration first.");
            using var writer = StoreWriter.Open(path, Program.CurrentActor());
            // The callback renders the certificate PDF from the certificate's own evidence, using
            // the shop's licensed-to name, the saved logo bytes and the sample watermark.
            // applyDisposition passes an identical callback, so a layout change belongs in both.
            var issued = writer.IssueCalibrationCertificate(issueInput, Recorder(), certificate =>
                new ReportRenderer().Render(new CalibrationEvidenceReport(
                        certificate.Evidence, certificate.IssuedAtUtc, false, certificate),
                    certificate.Evidence.Shop.LicensedToDisplayName,
                    SavedCompanyLogo(path, certificate.Evidence.Shop).Logo,
                    ReportSampleWatermark()),
                SampleOrLicensedCompany());
            // Only the identifiers, the filename and the PDF hash go back to the caller; the PDF
            // bytes are not returned.
            return new { RevisionId = issued.RevisionId, CertificateNumber = issued.CertificateNumber,
                Filename = issued.Filename, PdfSha256 = issued.PdfSha256 };
        }
        if (action == "reviewDisposition")
        {
            var proposal = JsonSerializer.Deserialize<CertificateDispositionProposal>(
                parameters.GetProperty("proposal"), Protocol.JsonOptions)
                ?? throw new SidecarRequestException("InvalidRequest", "Review the certificate decision first.");
            return StoreReader.PreviewCertificateDisposition(path, proposal,
                SampleOrLicensedCompany());
        }
        if (action == "applyDisposition")
        {
            var proposal = JsonSerializer.Deserialize<CertificateDispositionProposal>(
                parameters.GetProperty("proposal"), Protocol.JsonOptions)
                ?? throw new SidecarRequestException("InvalidRequest", "Review the certificate decision first.");
            // Recorder() is taken before the writer opens and is passed as the disposition's
            // actor. The signing actor is kept separate.
            var actor = Recorder();
            using var writer = StoreWriter.Open(path, Program.CurrentActor());
            ActorSnapshot? signingActor = null;
            // A non-empty "username" triggers authentication through the open writer. The signer
            // is then the current actor carrying the authenticated account's revision id and
            // display name; without it, signingActor stays null.
            if (parameters.TryGetProperty("username", out var credential)
                && !string.IsNullOrEmpty(credential.GetString()))
            {
                var account = writer.AuthenticateAccess(Credentials(parameters),
                    Program.CurrentActor(), true);
                signingActor = Program.CurrentActor() with
                {
                    AccountRevisionId = account.RevisionId,
                    DisplayName = account.DisplayName
                };
            }
            // "reviewHash" is read as an argument, so a missing value fails before
            // ApplyCertificateDisposition runs.
            var result = writer.ApplyCertificateDisposition(proposal,
                RequiredString(parameters, "reviewHash"), actor, certificate =>
                new ReportRenderer().Render(new CalibrationEvidenceReport(
                        certificate.Evidence, certificate.IssuedAtUtc, false, certificate),
                    certificate.Evidence.Shop.LicensedToDisplayName,
                    SavedCompanyLogo(path, certificate.Evidence.Shop).Logo,
                    ReportSampleWatermark()),
                signingActor, SampleOrLicensedCompany());
            return new { RevisionId = result.RevisionId, CertificateId = result.CertificateId,
                Kind = result.Kind, ReplacementCertificateId = result.ReplacementCertificateId };
        }
        if (action == "disposition")
            return StoreReader.ReadCertificateDisposition(path,
                RequiredString(parameters, "certificateId"));
        if (action is not ("preview" or "export"))
            throw new SidecarRequestException("InvalidRequest", "Choose an issued certificate action.");
        // "dispositionVersion" is optional and is passed as null when absent.
        var loaded = StoreReader.ReadIssuedCertificate(path,
            RequiredString(parameters, "certificateId"), true,
            parameters.TryGetProperty("dispositionVersion", out var asFound)
                ? asFound.GetString() : null);
        // Export hands the PDF to attachmentAccess under the certificate's filename. Preview
        // renders the requested page, which is page 0 when "page" is absent.
        if (action == "export")
            return attachmentAccess.ExportReport(path, loaded.Certificate.Filename, loaded.Pdf, true);
        var page = parameters.TryGetProperty("page", out var requested) ? requested.GetInt32() : 0;
        return AttachmentPreview.Render(loaded.Pdf, "application/pdf", page);
    }

    /// <summary>
    /// Previews or exports one stored instruction revision. The record is read first, and an absent
    /// or zero length fails with Files.Missing for both actions. Export then goes straight to
    /// attachmentAccess, so the type and size limits below apply only to preview.
    /// </summary>
    internal object CalibrationInstructionAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        if (action is not ("preview" or "export"))
            throw new SidecarRequestException("InvalidRequest", "Choose Preview or Save a copy of this saved instruction.");
        var path = RequireOpenStorePath();
        var revisionId = RequiredString(parameters, "revisionId");
        var instructionRevisionId = RequiredString(parameters, "instructionRevisionId");
        var document = StoreReader.ReadCalibrationInstructionDocument(
            path, revisionId, instructionRevisionId);
        if (document.ByteLength is null or 0)
            throw new SidecarRequestException("Files.Missing",
                "This file is missing from the record. Its record is unchanged.");
        if (action == "export")
            return attachmentAccess.ExportInstruction(path, revisionId, instructionRevisionId,
                InstructionCopyFilename(document));

        // Parameters after ';' are dropped and case is folded, so "Image/PNG; q=1" becomes
        // "image/png". Text and word-processing types can be exported but are not in the preview
        // list.
        var mediaType = document.MediaType.Split(';')[0].Trim().ToLowerInvariant();
        if (mediaType is not (
            "application/pdf" or "image/png" or "image/gif" or "image/bmp" or
            "image/jpeg" or "image/webp" or "image/tiff"))
            throw new SidecarRequestException("Files.PreviewUnavailable",
                "This instruction format cannot be previewed here. Save a copy to use an appropriate application; the original is unchanged.");
        // 25 MiB is 26,214,400 bytes. Capping the length here keeps the checked cast to int below
        // int.MaxValue.
        if (document.ByteLength > 25L * 1024 * 1024)
            throw new SidecarRequestException("Files.PreviewUnavailable",
                "Preview supports instruction documents up to 25 MB. Save a copy to view this larger document.");
        // The buffer is presized from the stored length before the copy fills it.
        using var memory = new MemoryStream(checked((int)document.ByteLength!.Value));
        StoreReader.CopyCalibrationInstructionDocument(path, revisionId, instructionRevisionId, memory);
        return AttachmentPreview.Render(memory.ToArray(), mediaType,
            parameters.TryGetProperty("page", out var requested) ? requested.GetInt32() : 0);
    }

    /// <summary>
    /// The stem keeps the first 120 characters of the identity, a hyphen and the revision, and
    /// replaces anything that is not an ASCII letter, digit, hyphen or underscore with an
    /// underscore. For example, identity "CAL 7" and revision "B.2" with application/pdf give
    /// "Instruction-CAL_7-B_2.pdf".
    /// </summary>
    internal static string InstructionCopyFilename(CalibrationInstructionDocument document)
    {
        // The user's chosen filename is metadata, not a safe absolute path. Use the logical
        // AllaVia identity and immutable revision, with the revision's authorized format.
        var stem = new string((document.Identity + "-" + document.Revision)
            .Take(120).Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        // The extension comes from the normalized media type, and any type not listed gets .bin.
        var extension = document.MediaType.Split(';')[0].Trim().ToLowerInvariant() switch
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
            _ => ".bin"
        };
        return "Instruction-" + stem + extension;
    }
}
