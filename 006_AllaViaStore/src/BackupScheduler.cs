using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace AllaVia.Store;

/// <summary>Creates the Windows login scheduled task that runs the separate backup helper process each day.</summary>
public static class BackupScheduler {
    public const string TaskName = "AllaVia Automatic Backup";

    public static AutomaticBackupConfiguration Enable(AutomaticBackupConfiguration configuration) =>
        Enable(configuration, new SchtasksRunner());

    internal static AutomaticBackupConfiguration Enable(
        AutomaticBackupConfiguration configuration,
        IScheduledTaskRunner runner)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(runner);
        // Both checks run before any path, file or task is touched. The parsed time is discarded
        // here, so this call only rejects a bad value.
        BackupTiming.Parse(configuration.DailyTime);
        BackupTiming.ValidateRetention(configuration.RetentionCount);
        // These paths are passed to the helper when the task runs later from another working
        // directory, so relative paths are resolved now.
        configuration = configuration with
        {
            SourcePath = Path.GetFullPath(configuration.SourcePath),
            DestinationDirectory = BackupDestination.ResolveForStorage(configuration.DestinationDirectory),
            LocalStateDirectory = Path.GetFullPath(configuration.LocalStateDirectory),
            StatusFilePath = Path.GetFullPath(configuration.StatusFilePath),
            HelperExecutablePath = Path.GetFullPath(configuration.HelperExecutablePath)
        };
        // A remote store must be visible from this account before the helper is scheduled to access it later.
        StoreReader.ReadSnapshot(configuration.SourcePath, true);
        // Checked before any directory is created or the schedule is changed.
        if (!File.Exists(configuration.HelperExecutablePath)) {
            throw new BackupConfigurationException(
                $"The scheduled backup helper does not exist at '{configuration.HelperExecutablePath}'.");
        }

        Directory.CreateDirectory(configuration.DestinationDirectory);
        Directory.CreateDirectory(configuration.LocalStateDirectory);
        var storePath = ConfigurationPath(configuration.LocalStateDirectory);
        var previousConfiguration = AutomaticBackupConfigurationStore.Load(storePath);
        var previousStatus = BackupStatusStore.Load(configuration.StatusFilePath);
        // Enabling again while already enabled keeps the first enable time. After Disable, both
        // conditions fail, so the new time is kept.
        if (previousStatus.AutomaticBackupEnabled && previousConfiguration is not null)
            configuration = configuration with { EnabledAtUtc = previousConfiguration.EnabledAtUtc };
        // One fixed file name, rewritten on every call and reused by the rollback below.
        var xmlPath = Path.Combine(configuration.LocalStateDirectory, "AllaVia-Automatic-Backup.xml");
        WriteTaskXml(xmlPath, configuration);

        // Set only once schtasks has replaced the task. Before that nothing has changed, so a
        // failure passes straight through.
        var scheduleReplaced = false;
        try {
            runner.Run($"/Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F");
            scheduleReplaced = true;
            AutomaticBackupConfigurationStore.Save(storePath, configuration);
            BackupStatusStore.Save(configuration.StatusFilePath, previousStatus with {
                AutomaticBackupEnabled = true,
                AutomaticEnabledAtUtc = configuration.EnabledAtUtc.ToUniversalTime(),
                Destination = configuration.DestinationDirectory,
                NextScheduledUtc = NextDailyRunUtc(configuration.DailyTime)
            });
            return configuration;
        } catch (Exception exception) {
            if (!scheduleReplaced) throw;
            // The new task exists but its configuration or status could not be saved, so the prior
            // state is put back.
            try {
                if (previousConfiguration is not null) {
                    // Recreate the task as it was. If this fails too, the failure is reported below.
                    WriteTaskXml(xmlPath, previousConfiguration);
                    runner.Run($"/Create /TN \"{TaskName}\" /XML \"{xmlPath}\" /F");
                    AutomaticBackupConfigurationStore.Save(storePath, previousConfiguration);
                } else {
                    // With no saved configuration to rebuild from, the new task is removed
                    // instead.
                    runner.Run($"/Delete /TN \"{TaskName}\" /F");
                    AutomaticBackupConfigurationStore.Delete(storePath);
                }
                BackupStatusStore.Save(configuration.StatusFilePath, previousStatus);
            } catch (Exception restoreException) when (restoreException is IOException or UnauthorizedAccessException or BackupConfigurationException) {
                throw new BackupConfigurationException(
                    $"Backup settings could not be saved: {exception.Message} Restoring the prior schedule also failed: {restoreException.Message}. Check Windows Task Scheduler before relying on automatic backups.",
                    exception);
            }
            // The rollback succeeded, so the caller sees the original failure.
            throw;
        }
    }

    public static void Disable(string localStateDirectory, string statusFilePath) =>
        Disable(localStateDirectory, statusFilePath, new SchtasksRunner());

    internal static void Disable(string localStateDirectory, string statusFilePath, IScheduledTaskRunner runner)
    {
        ArgumentNullException.ThrowIfNull(runner);
        // The task is removed first. If that throws, the configuration file and the enabled status
        // are left as they were.
        runner.RemoveIfPresent();
        AutomaticBackupConfigurationStore.Delete(ConfigurationPath(localStateDirectory));
        var status = BackupStatusStore.Load(statusFilePath);
        // Destination and the other status fields are kept; only the schedule fields are cleared.
        BackupStatusStore.Save(statusFilePath, status with {
            AutomaticBackupEnabled = false,
            AutomaticEnabledAtUtc = null,
            NextScheduledUtc = null
        });
    }

    public static void RemoveForUninstall(string localStateDirectory, string statusFilePath) =>
        Disable(localStateDirectory, statusFilePath, new SchtasksRunner());

    internal static void RemoveForUninstall(string localStateDirectory, string statusFilePath, IScheduledTaskRunner runner) =>
        Disable(localStateDirectory, statusFilePath, runner);

    public static string ConfigurationPath(string localStateDirectory) =>
        Path.Combine(Path.GetFullPath(localStateDirectory), "automatic-backup.json");

    /// <summary>The first daily backup instant after now, using the computer's local time zone.</summary>
    public static DateTimeOffset NextDailyRunUtc(string dailyTime = "02:00") =>
        BackupTiming.NextRunUtc(dailyTime, DateTimeOffset.UtcNow, TimeZoneInfo.Local);

    internal static DateTimeOffset NextTwoAmUtc(DateTimeOffset localNow) =>
        BackupTiming.NextRunUtc("02:00", localNow, TimeZoneInfo.Local);

    private static string BuildTaskXml(AutomaticBackupConfiguration configuration)
    {
        // Task Scheduler reads a StartBoundary without an offset as local wall-clock time, so
        // local time is used here. At 14:30 with "02:00", the first start is tomorrow at 02:00.
        var now = DateTime.Now;
        var start = now.Date + BackupTiming.Parse(configuration.DailyTime).ToTimeSpan();
        if (start <= now) start = start.AddDays(1);
        // Free-text values go through QuoteArgument. Retention is an integer formatted
        // invariantly, and the enable time is round-trip "O" UTC, so the helper gets the exact
        // instant.
        var arguments = string.Join(" ", new[] {
            "--scheduled-backup",
            QuoteArgument("--store", configuration.SourcePath),
            QuoteArgument("--destination", configuration.DestinationDirectory),
            QuoteArgument("--state", configuration.LocalStateDirectory),
            QuoteArgument("--status", configuration.StatusFilePath),
            QuoteArgument("--shop", configuration.ShopName),
            "--retention " + configuration.RetentionCount.ToString(CultureInfo.InvariantCulture),
            QuoteArgument("--daily-time", configuration.DailyTime),
            QuoteArgument("--enabled-at", configuration.EnabledAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture))
        });
        var account = Environment.UserDomainName + "\\" + Environment.UserName;
        // The declaration says UTF-16 to match WriteTaskXml. IgnoreNew stops a second run from
        // overlapping a running one. StartWhenAvailable lets a missed run start later, and each
        // run is stopped after one hour.
        return $"""
<?xml version="1.0" encoding="UTF-16"?>
<Task version="1.4" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
  <RegistrationInfo><Description>Publishes a verified AllaVia SQLite backup. The PC must be on and this owner logged on.</Description></RegistrationInfo>
  <Triggers><CalendarTrigger><StartBoundary>{start.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture)}</StartBoundary><Enabled>true</Enabled><ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay></CalendarTrigger></Triggers>
  <Principals><Principal id="Author"><UserId>{Xml(account)}</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>
  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable><Enabled>true</Enabled><WakeToRun>false</WakeToRun><ExecutionTimeLimit>PT1H</ExecutionTimeLimit></Settings>
  <Actions Context="Author"><Exec><Command>{Xml(configuration.HelperExecutablePath)}</Command><Arguments>{Xml(arguments)}</Arguments></Exec></Actions>
</Task>
""";
    }

    /// <summary>
    /// Encoding.Unicode writes UTF-16 with a byte order mark, matching the XML declaration.
    /// </summary>
    private static void WriteTaskXml(string path, AutomaticBackupConfiguration configuration) =>
        File.WriteAllText(path, BuildTaskXml(configuration), Encoding.Unicode);

    /// <summary>
    /// Builds name "value" under the Windows command-line rules for backslashes and quotes, so the
    /// helper receives the value unchanged. C:\Backups\ becomes "C:\Backups\\", and a"b becomes
    /// "a\"b".
    /// </summary>
    private static string QuoteArgument(string name, string value)
    {
        var result = new StringBuilder(name).Append(" \"");
        int backslashes = 0;
        foreach (var character in value) {
            // A run of backslashes is held back until the next character shows whether a quote
            // follows it.
            if (character == '\\') {
                backslashes++;
                continue;
            }
            // Backslashes immediately before a quote, including our terminator, must be doubled.
            result.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes).Append(character);
            backslashes = 0;
        }
        // Trailing backslashes sit right before the closing quote, so they are doubled.
        return result.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// Escapes the five XML special characters. A null value becomes an empty element.
    /// </summary>
    private static string Xml(string value) => SecurityElement.Escape(value) ?? string.Empty;
}

/// <summary>Protected owner-only record of where scheduled backups should write.</summary>
public static class AutomaticBackupConfigurationStore {
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
        { WriteIndented = true };

    /// <summary>
    /// A missing file means no schedule was saved and yields null. A file holding JSON null throws
    /// instead.
    /// </summary>
    public static AutomaticBackupConfiguration? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try {
            return System.Text.Json.JsonSerializer.Deserialize<AutomaticBackupConfiguration>(File.ReadAllText(path), Options)
                   ?? throw new BackupConfigurationException("The automatic backup configuration was empty.");
        } catch (BackupConfigurationException) {
            throw;
        } catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) {
            throw new BackupConfigurationException("The automatic backup configuration could not be read.", exception);
        }
    }

    internal static void Save(string path, AutomaticBackupConfiguration configuration)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The file is written beside the target and moved over it, so a reader sees either the old
        // file or the new one, never a partial one.
        var temporaryPath = path + ".new";
        try {
            File.WriteAllText(
                temporaryPath,
                System.Text.Json.JsonSerializer.Serialize(configuration, Options),
                new System.Text.UTF8Encoding(false));
            File.Move(temporaryPath, path, overwrite: true);
        } finally {
            // After a successful move the temporary file is gone, and deleting a missing file does
            // nothing. After a failure, this removes the partial file.
            Delete(temporaryPath);
        }
    }

    /// <summary>
    /// A missing file is not an error, and a locked or protected file is silently left in place.
    /// </summary>
    internal static void Delete(string path)
    {
        try {
            File.Delete(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
}

/// <summary>Durable local information about backup availability, scheduling and protection.</summary>
public static class BackupStatusStore {
    private static readonly System.Text.Json.JsonSerializerOptions Options = new(System.Text.Json.JsonSerializerDefaults.Web)
        { WriteIndented = true };

    public static BackupStatus Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // A missing status file yields the default status, so a first run needs no file.
        if (!File.Exists(path)) return new BackupStatus();
        try {
            return System.Text.Json.JsonSerializer.Deserialize<BackupStatus>(File.ReadAllText(path), Options)
                   ?? throw new BackupValidationException("The local backup status file was empty.");
        } catch (BackupValidationException) {
            throw;
        } catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) {
            throw new BackupValidationException("The local backup status file could not be read.", exception);
        }
    }

    public static void Save(string path, BackupStatus status)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(status);
        var fullPath = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)
            ?? throw new BackupConfigurationException("The backup status path has no parent directory."));
        // Never follow an old or planted temporary file. The final replacement stays atomic in one folder.
        var temporaryPath = fullPath + ".new-" + Guid.NewGuid().ToString("N");
        try {
            var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(status, Options);
            // The protected small file either remains on the prior status or becomes complete.
            using (var replacement = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                replacement.Write(bytes);
                // The bytes reach the disk before the move, so the replaced file never holds
                // unwritten content.
                replacement.Flush(flushToDisk: true);
            }
            File.Move(temporaryPath, fullPath, overwrite: true);
        } finally {
            // This only removes something when writing or moving failed; after a move the
            // temporary file no longer exists.
            TryDelete(temporaryPath);
        }
    }

    private static void TryDelete(string path)
    {
        try {
            File.Delete(path);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }
}

/// <summary>Local-time daily schedule validation and DST-safe next-run calculation.</summary>
public static class BackupTiming {
    /// <summary>Parses the two-digit 24-hour local backup time stored in a desk profile.</summary>
    public static TimeOnly Parse(string value)
    {
        // Only the exact two-digit 24-hour form passes: "02:00" and "23:59" are accepted, while
        // "2:00" and "24:00" are rejected.
        if (!TimeOnly.TryParseExact(value, "HH:mm", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var time))
            throw new BackupConfigurationException("Choose a daily backup time in HH:mm format.");
        return time;
    }

    public static void ValidateRetention(int count)
    {
        // 0 means keep every backup; any value from 1 to 10,000 is a limit.
        if (count is < 0 or > 10_000)
            throw new BackupConfigurationException("Keep 1–10,000 verified backups, or choose Keep all (0).");
    }

    /// <summary>Returns the first stable instant strictly after now whose local wall clock is the configured time.</summary>
    public static DateTimeOffset NextRunUtc(string dailyTime, DateTimeOffset now, TimeZoneInfo timeZone)
    {
        var time = Parse(dailyTime);
        var localNow = TimeZoneInfo.ConvertTime(now, timeZone);
        // Unspecified kind makes the calls below read the value as wall-clock time in timeZone. A
        // Local kind with another zone would make ConvertTimeToUtc throw.
        var candidate = DateTime.SpecifyKind(localNow.Date + time.ToTimeSpan(), DateTimeKind.Unspecified);
        // A time skipped by a spring-forward change moves to the first valid minute after it:
        // 02:30 on a day jumping from 02:00 to 03:00 runs at 03:00. An ambiguous fall-back time is
        // converted as standard time. At most three days are tried.
        for (var day = 0; day < 3; day++) {
            while (timeZone.IsInvalidTime(candidate)) candidate = candidate.AddMinutes(1);
            var runAt = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(candidate, timeZone), TimeSpan.Zero);
            // The run must be strictly after now, so when now is exactly the run time, the next
            // day is chosen.
            if (runAt > now) return runAt;
            // Each later day starts again from the configured time, not from a time shifted out of
            // a gap.
            candidate = candidate.Date.AddDays(1) + time.ToTimeSpan();
        }
        throw new BackupConfigurationException("The next local backup time could not be determined.");
    }
}
