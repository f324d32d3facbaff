using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace AllaVia.Store;

/// <summary>
/// Copies and verifies one SQLite snapshot through a same-final-volume partial
/// file. The final name is present only after its SHA-256 matches
/// the already verified local snapshot.
/// </summary>
public static class BackupPublisher
{
    /// <summary>
    /// Written at most once per destination folder; an existing readme is never rewritten.
    /// </summary>
    private const string ReadmeName = "AllaVia-BACKUP-README.txt";

    public static BackupPublishResult PublishBackup(BackupPublishRequest request)
    {
        return PublishBackup(request, NullBackupPublishObserver.Instance);
    }

    internal static BackupPublishResult PublishBackup(
        BackupPublishRequest request,
        IBackupPublishObserver observer)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(observer);
        ValidateRequest(request);
        Directory.CreateDirectory(request.LocalStateDirectory);
        var oldStatus = LoadPreviousStatus(request);
        // Enabled-since time comes from the request, else the previous status, else this attempt;
        // it is cleared whenever automatic backup is off.
        var inProgress = oldStatus with
        {
            LastAttemptUtc = request.AttemptUtc.ToUniversalTime(),
            Destination = request.DestinationDirectory,
            NextScheduledUtc = request.NextScheduledUtc?.ToUniversalTime(),
            AutomaticBackupEnabled = request.AutomaticBackupEnabled,
            AutomaticEnabledAtUtc = request.AutomaticBackupEnabled
                ? request.AutomaticEnabledAtUtc
                    ?? oldStatus.AutomaticEnabledAtUtc
                    ?? request.AttemptUtc.ToUniversalTime()
                : null,
            AttemptInProgress = true,
            LastError = null
        };
        // The in-progress status is saved before any file work. If it cannot be saved, nothing is
        // copied and the result reports the status as not persisted.
        try { BackupStatusStore.Save(request.StatusFilePath, inProgress); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or BackupConfigurationException)
        {
            return Failure(inProgress, "The backup did not start because its local status could not be written: "
                + ex.Message, statusPersisted: false);
        }

        string publishLock = Path.Combine(request.LocalStateDirectory, "backup.publish.lock");
        FileStream? publishLockStream = null;
        string? stagePath = null;
        string? partialPath = null;
        bool verifiedSnapshot = false;
        // Starts empty, so a failure before validation reports no counts.
        IReadOnlyDictionary<string, int> counts = new Dictionary<string, int>();
        try
        {
            // FileShare.None makes a concurrent publish fail here with IOException, which is
            // recorded as an ordinary failed attempt. The lock file itself is never deleted.
            publishLockStream = new FileStream(publishLock, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
            // A fresh GUID per attempt keeps stage files from separate attempts apart.
            stagePath = Path.Combine(request.LocalStateDirectory,
                $"backup-stage-{Guid.NewGuid():N}.gkdb");
            using (var writer = StoreWriter.Open(request.SourcePath, request.Actor))
                writer.Backup(stagePath, request.Actor);
            observer.LocalSnapshotCreated(stagePath);
            // The snapshot must be valid at the current schema before it is hashed. That hash is
            // the reference for every later comparison.
            counts = BackupInspector.ValidateAndCount(stagePath, requireCurrentSchema: true);
            verifiedSnapshot = true;
            observer.LocalSnapshotVerified(stagePath);
            string hash = HashFile(stagePath);

            // A missing destination is reported rather than created.
            if (!Directory.Exists(request.DestinationDirectory))
            {
                throw new BackupConfigurationException(
                    $"The backup destination '{request.DestinationDirectory}' is not available. AllaVia did not create a replacement location.");
            }
            string filename = BuildFilename(request.ShopName, request.AttemptUtc, request.MachineName);
            string finalPath = Path.Combine(request.DestinationDirectory, filename);
            partialPath = finalPath + ".partial";
            // Neither an existing backup nor a leftover partial with this name is ever
            // overwritten.
            if (File.Exists(finalPath) || File.Exists(partialPath))
                throw new BackupConfigurationException($"A backup publish name already exists: '{filename}'.");

            CopyAndFlush(stagePath, partialPath);
            observer.DestinationPartialFlushed(partialPath);
            PauseAfterPartialForIntegrationTest(partialPath);
            // The partial is re-read from disk after the flush, so the comparison covers the
            // stored bytes. Both hashes are lowercase hex, so ordinal comparison is exact.
            string partialHash = HashFile(partialPath);
            if (!StringComparer.Ordinal.Equals(hash, partialHash))
                throw new BackupValidationException("The bytes at the backup destination did not match the verified local snapshot.");
            observer.DestinationHashVerified(partialPath);
            // No overwrite. Clearing partialPath keeps the failure path from deleting what is now
            // the final file.
            File.Move(partialPath, finalPath);
            partialPath = null;
            observer.FinalRenamed(finalPath);

            // From here on, any exception still takes the failure path, even though the final file
            // already exists.
            WriteHashSidecar(finalPath, hash);
            WriteReadmeOnce(request.DestinationDirectory);
            BackupRetention.Record(request.SourcePath, finalPath, hash, request.AttemptUtc);
            var success = inProgress with
            {
                LastSuccessUtc = request.AttemptUtc.ToUniversalTime(),
                LastSuccessDestination = request.DestinationDirectory,
                LastError = null,
                ConsecutiveFailureCount = 0,
                PendingLocalPath = null,
                LastPublishedFilename = filename,
                LastCounts = counts,
                LastSha256 = hash,
                AttemptInProgress = false
            };
            // Success is saved before the older pending copy and the stage are deleted, so a
            // verified copy still exists if this save fails.
            BackupStatusStore.Save(request.StatusFilePath, success);
            observer.SuccessRecorded(finalPath);
            TryDelete(oldStatus.PendingLocalPath);
            TryDelete(stagePath);
            // Cleared so the failure path does not try to preserve or delete the stage again.
            stagePath = null;
            // Pruning runs last. If it throws, a failure status is saved over the success just
            // written.
            BackupRetention.Prune(request.SourcePath, request.DestinationDirectory,
                request.RetentionCount, finalPath);
            return new BackupPublishResult(true, finalPath, hash, counts, null, null, success, true);
        }
        catch (Exception ex) when (IsPublishFailure(ex))
        {
            string? pending = oldStatus.PendingLocalPath;
            // Keeping the stage here moves the verified snapshot to the pending name, so it is not
            // deleted below.
            if (verifiedSnapshot && stagePath is not null && File.Exists(stagePath))
            {
                // Only a fully verified snapshot is kept as pending local state.
                // An incomplete snapshot remains ordinary temp state.
                pending = PreservePending(stagePath, request.LocalStateDirectory);
                stagePath = null;
            }
            TryDelete(partialPath);
            TryDelete(stagePath);
            var failure = inProgress with
            {
                LastError = PlainError(ex),
                ConsecutiveFailureCount = oldStatus.ConsecutiveFailureCount + 1,
                PendingLocalPath = pending,
                AttemptInProgress = false
            };
            bool failurePersisted = TrySaveStatus(request.StatusFilePath, failure);
            return Failure(failure, failure.LastError, failurePersisted, counts, pending);
        }
        finally
        {
            publishLockStream?.Dispose();
        }
    }

    private static BackupStatus LoadPreviousStatus(BackupPublishRequest request)
    {
        try { return BackupStatusStore.Load(request.StatusFilePath); }
        catch (BackupValidationException ex)
        {
            // An unreadable status file is replaced with one that carries the load error and a
            // failure count of 3, so the next failure records 4.
            return new BackupStatus
            {
                LastError = ex.Message,
                ConsecutiveFailureCount = 3,
                AutomaticBackupEnabled = request.AutomaticBackupEnabled,
                AutomaticEnabledAtUtc = request.AutomaticEnabledAtUtc
            };
        }
    }

    private static void ValidateRequest(BackupPublishRequest request)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SourcePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.DestinationDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.LocalStateDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.StatusFilePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ShopName);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.MachineName);
        BackupTiming.ValidateRetention(request.RetentionCount);
        // This overload always passes the no-op observer.
        BackupDestination.DemandNotMappedDrive(request.DestinationDirectory);
    }

    /// <summary>
    /// Example: shop "Acme Tools" and machine "BENCH-01" give
    /// AllaVia-Acme-Tools-yyyyMMddTHHmmssZ-BENCH-01.gkdb, with the stamp in UTC. At most 114
    /// characters: 11 + 40 + 1 + 16 + 1 + 40 + 5.
    /// </summary>
    private static string BuildFilename(string shopName, DateTimeOffset attemptUtc, string machineName)
        => $"AllaVia-{Slug(shopName)}-"
            + $"{attemptUtc.ToUniversalTime():yyyyMMdd'T'HHmmss'Z'}-"
            + $"{Slug(machineName)}.gkdb";

    /// <summary>
    /// Keeps ASCII letters and digits and turns each run of other characters into one '-'. Leading
    /// separators are skipped, the result is capped at 40 characters, and trailing '-' is trimmed.
    /// "Müller &amp; Sons, Ltd." becomes "M-ller-Sons-Ltd"; an empty result becomes "Shop".
    /// </summary>
    private static string Slug(string value)
    {
        var builder = new StringBuilder();
        bool previousSeparator = false;
        foreach (char c in value.Normalize())
        {
            if (char.IsAsciiLetterOrDigit(c)) { builder.Append(c); previousSeparator = false; }
            else if (!previousSeparator && builder.Length > 0) { builder.Append('-'); previousSeparator = true; }
            if (builder.Length >= 40) break;
        }
        string result = builder.ToString().Trim('-');
        return result.Length == 0 ? "Shop" : result;
    }

    private static void CopyAndFlush(string source, string destination)
    {
        using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
        // Flush(true) writes through to disk before the partial is hashed.
        output.Flush(true);
    }

    internal static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static void WriteHashSidecar(string finalPath, string hash)
    {
        string sidecar = finalPath + ".sha256";
        string partial = sidecar + ".partial";
        try
        {
            // Hash, two spaces, then file name: the sha256sum checksum-line layout.
            string line = $"{hash}  {Path.GetFileName(finalPath)}{Environment.NewLine}";
            using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(line); writer.Flush(); stream.Flush(true);
            }
            // No overwrite: an existing sidecar makes this throw. The finally block removes the
            // partial whenever the move did not happen.
            File.Move(partial, sidecar);
        }
        finally { TryDelete(partial); }
    }

    private static void WriteReadmeOnce(string directory)
    {
        string path = Path.Combine(directory, ReadmeName);
        if (File.Exists(path)) return;
        string content = string.Join(Environment.NewLine,
            "AllaVia backup files",
            "=======================",
            "",
            "Each .gkdb file is one complete, unencrypted SQLite 3 database. It can be opened with stock sqlite3; no AllaVia software or licence is required.",
            "PRAGMA application_id is 0x474B5354. PRAGMA user_version identifies the schema version (currently " + StoreSchema.CurrentVersion + ").",
            "Attachment bytes are inside the attachment_content table in its bytes BLOB column.",
            "The .sha256 file beside a backup is an optional checksum receipt. Incomplete files end in .partial and must not be restored.",
            "A .retention.json receipt identifies copies eligible for this source database's configured cleanup. Older/unreceipted, modified and unrelated copies are left alone. Keep all disables automatic cleanup.",
            "Do not use a backup as a live database on a network share; restore it to a local fixed disk first.",
            "",
            "Data tables:",
            string.Join(Environment.NewLine, StoreSchemaManifest.ProtectedTables.Select(table => "- " + table)))
            + Environment.NewLine;
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(content); writer.Flush(); stream.Flush(true);
    }

    private static string PreservePending(string stagePath, string stateDirectory)
    {
        string pending = Path.Combine(stateDirectory,
            "AllaVia-latest-verified.gkdb.inprogress");
        // Fixed name with overwrite, so only the most recent verified snapshot is kept as pending.
        File.Move(stagePath, pending, overwrite: true);
        return pending;
    }

    private static BackupPublishResult Failure(BackupStatus status, string error, bool statusPersisted,
        IReadOnlyDictionary<string, int>? counts = null, string? pending = null)
        => new(false, null, null, counts ?? new Dictionary<string, int>(), error, pending, status, statusPersisted);

    private static bool TrySaveStatus(string path, BackupStatus status)
    {
        try { BackupStatusStore.Save(path, status); return true; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or BackupConfigurationException) { return false; }
    }

    /// <summary>
    /// Any other exception type propagates without a failure status, leaving the saved status
    /// marked in progress.
    /// </summary>
    private static bool IsPublishFailure(Exception ex) =>
        ex is StoreException or SqliteException or IOException or UnauthorizedAccessException
            or BackupValidationException or BackupConfigurationException or InvalidOperationException;

    private static string PlainError(Exception ex)
        => ex is UnauthorizedAccessException
            ? "Access denied to the backup destination: " + ex.Message
            : ex is IOException
                ? "The backup destination could not be written: " + ex.Message
                : ex.Message;

    // Test hook: active only when ALLAVIA_TEST_HOOKS is set to 1.
    private static void PauseAfterPartialForIntegrationTest(string partialPath)
    {
        // Runs only when the variable is exactly "1" and an announce path is set. The path is
        // written to a temp file and renamed, so a watcher never reads a partial announcement. The
        // thread then blocks forever.
        if (!StringComparer.Ordinal.Equals(Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS"), "1"))
            return;
        string? announcePath = Environment.GetEnvironmentVariable("ALLAVIA_TEST_PAUSE_AFTER_PARTIAL");
        if (string.IsNullOrWhiteSpace(announcePath)) return;
        string temporaryAnnouncement = announcePath + ".tmp";
        File.WriteAllText(temporaryAnnouncement, partialPath);
        File.Move(temporaryAnnouncement, announcePath);
        Thread.Sleep(Timeout.Infinite);
    }

    private static void TryDelete(string? path)
    {
        // Blank paths are ignored, and IO or access errors are swallowed, so cleanup never
        // replaces the error being reported.
        if (string.IsNullOrWhiteSpace(path)) return;
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

internal static class BackupInspector
{
    internal static IReadOnlyDictionary<string, int> ValidateAndCount(string path, bool requireCurrentSchema)
    {
        // Checked before full validation so a missing or zero-length file gets a plain message.
        if (!File.Exists(path) || new FileInfo(path).Length == 0)
            throw new BackupValidationException("The backup file is empty.");
        int version = StoreFileValidation.ValidateFull(path);
        if (version > StoreSchema.CurrentVersion)
            throw new BackupValidationException(
                $"Backup schema {version} is newer than this application supports ({StoreSchema.CurrentVersion}).");
        // A publish requires exactly the current schema; other callers accept any older version.
        if (requireCurrentSchema && version != StoreSchema.CurrentVersion)
            throw new BackupValidationException(
                $"The backup schema version {version} is not the current version {StoreSchema.CurrentVersion}.");

        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        };
        using var connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();
        StoreSchema.ConfigureReadOnly(connection);
        var existing = new HashSet<string>(StringComparer.Ordinal);
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_schema WHERE type='table';";
            using var reader = command.ExecuteReader();
            while (reader.Read()) existing.Add(reader.GetString(0));
        }
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
        foreach (string table in StoreSchemaManifest.TablesByType.Values.Select(v => v.Name)
            .Order(StringComparer.Ordinal))
        {
            // Tables absent from an older schema are skipped only when the current schema is not
            // required. Otherwise the count query throws for a missing table.
            if (!requireCurrentSchema && version < StoreSchema.CurrentVersion && !existing.Contains(table))
                continue;
            using var command = connection.CreateCommand();
            // Embedded double quotes are doubled so each manifest name stays one quoted
            // identifier.
            command.CommandText = $"SELECT count(*) FROM \"{table.Replace("\"", "\"\"", StringComparison.Ordinal)}\";";
            counts[table] = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        return counts;
    }

    internal static string? ReadCurrentShopName(string path)
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
            Cache = SqliteCacheMode.Private
        };
        using var connection = new SqliteConnection(builder.ConnectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // The current revision is the one no other revision supersedes. The licensed name is
        // preferred; the result is null when there is no row or both names are null.
        command.CommandText = """
SELECT coalesce(current.licensed_to_display_name, current.display_name)
FROM shop_revision current
WHERE NOT EXISTS (
    SELECT 1 FROM shop_revision later
    WHERE later.supersedes_revision_id=current.revision_id)
LIMIT 1;
""";
        return command.ExecuteScalar() as string;
    }
}
