/*
 * Exercises backup, restore, full export and recovery, and draft transfer through an in-process
 * sidecar service driven by the Sidecar helper, and the scheduled-backup and uninstall modes
 * through a child dotnet process started by Run. The constructor puts the stubs folder on PATH and
 * points ALLAVIA_SCHTASKS_DIR at a per-instance temp folder, so scheduled tasks become JSON files
 * that TaskFiles counts. OpenShop builds a store file, closes its writer, then opens it in a new
 * service that each test disposes. Tests assert on the JSON results and error codes the service
 * returns, and on the files left on disk.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;

namespace AllaVia.Tests;

/// <summary>
/// Backup, restore, full export and recovery, draft transfer, scheduled backup. The task
/// scheduler is the stand-in stubs/schtasks, found on PATH, keeping its tasks in a folder per test.
/// </summary>
public sealed class BackupAndRecoveryTests
{
    /// <summary>
    /// Resolved once per process from the compile-time location of this source file, so the source
    /// tree must be present where the tests run.
    /// </summary>
    private static readonly string Repo = RepoRoot();
    /// <summary>
    /// A fresh temp folder for each instance; xUnit creates one instance per test, so each test
    /// counts only its own task files.
    /// </summary>
    private readonly string tasks = Directory.CreateTempSubdirectory("allavia-tasks-").FullName;

    /// <summary>
    /// CallerFilePath supplies this file's path at compile time, and two levels up from
    /// tests/AllaVia.Tests is the repository root.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    public BackupAndRecoveryTests()
    {
        var stubs = Path.Combine(Repo, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH is split on ':', the Unix separator, and the stubs folder is prepended only when
        // absent, so repeated construction does not grow PATH. These variables are process-wide
        // and are inherited by the child processes Run starts.
        if (!path.Split(':').Contains(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + ":" + path);
        Environment.SetEnvironmentVariable("ALLAVIA_SCHTASKS_DIR", tasks);
    }

    /// <summary>A shop with two gages, opened in a new service.</summary>
    private static (AppService Service, string Path) OpenShop(int gages = 2)
    {
        // The writer is disposed before the service opens the file. With gages = 2 the IDs are
        // CAL-001 and CAL-002, the values GageIds and the restore test expect.
        var path = TestStore.CreateShop();
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
            for (var i = 1; i <= gages; i++)
                writer.SaveGage(TestStore.Gage(Guid.NewGuid(), $"CAL-00{i}", new(2024, 1, 2)), TestStore.Actor);
        // The caller owns the returned service and must dispose it.
        var service = Sidecar.NewService();
        Sidecar.Ok(service, "openStore", new { path });
        return (service, path);
    }

    /// <summary>
    /// Sorted, so comparisons do not depend on the order the register returns.
    /// </summary>
    private static string[] GageIds(AppService service) => Sidecar.Ok(service, "getGageRegister").GetProperty("rows")
        .EnumerateArray().Select(r => r.GetProperty("humanGageId").GetString()!).Order().ToArray();

    private static string NewFolder(string name) => Directory.CreateTempSubdirectory("allavia-" + name + "-").FullName;

    /// <summary>
    /// The state folder is taken as the directory holding the status file that getBackupState
    /// reports.
    /// </summary>
    private static string StateFolder(AppService service) =>
        Path.GetDirectoryName(Sidecar.Ok(service, "getBackupState").GetProperty("statusFilePath").GetString())!;

    /// <summary>
    /// The schtasks stub leaves one JSON file per registered task, so an empty result means nothing
    /// is registered.
    /// </summary>
    private string[] TaskFiles() => Directory.GetFiles(tasks, "*.json");

    /// <summary>Runs a one-shot mode of the built sidecar; a state folder is handed on as the test hooks read it.</summary>
    private static (int Code, string Error) Run(string? state, params string[] arguments)
    {
        // Both streams are redirected. Standard error is read asynchronously while standard output
        // is drained synchronously, so neither pipe can fill and stall the child.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AllaVia.Sidecar.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        if (state is not null)
        {
            // Only set when a state folder is passed; with null the child gets its state from its
            // own arguments.
            start.Environment["ALLAVIA_TEST_HOOKS"] = "1";
            start.Environment["ALLAVIA_TEST_BACKUP_STATE"] = state;
        }
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        process.StandardOutput.ReadToEnd();
        // Waits up to 120 seconds, and a hung child fails the test instead of blocking it.
        Assert.True(process.WaitForExit(120_000));
        return (process.ExitCode, error.Result);
    }

    [Fact]
    public void BackupNowPublishesAVerifiedCopyAndTheStateShowsIt()
    {
        var (service, path) = OpenShop();
        using var _ = service;
        // Before any backup, automatic backup is off, no success is recorded, and a manual backup
        // with no destination is refused.
        var before = Sidecar.Ok(service, "getBackupState");
        Assert.False(before.GetProperty("automaticEnabled").GetBoolean());
        Assert.Equal(JsonValueKind.Null, before.GetProperty("status").GetProperty("lastSuccessUtc").ValueKind);
        Assert.Equal("BackupDestinationMissing", Sidecar.Error(service, "backupNow"));

        var destination = NewFolder("backups");
        var published = Sidecar.Ok(service, "backupNow", new { destination });
        Assert.True(published.GetProperty("succeeded").GetBoolean());
        var file = published.GetProperty("publishedPath").GetString()!;
        Assert.Equal(destination, Path.GetDirectoryName(file));
        // The .sha256 file begins with the same hex digest the result reports.
        Assert.StartsWith(published.GetProperty("sha256").GetString()!, File.ReadAllText(file + ".sha256"));
        // One gage_revision row per gage saved in OpenShop, so the count is 2.
        Assert.Equal(2, published.GetProperty("counts").GetProperty("gage_revision").GetInt32());
        Assert.Equal(2, StoreReader.ReadSnapshot(file, true).Gages.Count);

        var status = Sidecar.Ok(service, "getBackupState").GetProperty("status");
        Assert.Equal(Path.GetFileName(file), status.GetProperty("lastPublishedFilename").GetString());
        Assert.Equal(destination, status.GetProperty("lastSuccessDestination").GetString());
        Assert.Equal(0, status.GetProperty("consecutiveFailureCount").GetInt32());
    }

    [Fact]
    public void AutomaticBackupIsRegisteredKeepsTheNewestCopiesAndIsRemoved()
    {
        var (service, path) = OpenShop();
        using var _ = service;
        var destination = NewFolder("backups");
        // A retention count sent as a string is refused and no task is registered.
        Assert.Equal("InvalidParameter", Sidecar.Error(service, "configureAutomaticBackup", new { destination, retentionCount = "2" }));
        Assert.Empty(TaskFiles());

        var configured = Sidecar.Ok(service, "configureAutomaticBackup", new { destination, dailyTime = "03:30", retentionCount = 2 });
        Assert.True(configured.GetProperty("enabled").GetBoolean());
        var task = JsonDocument.Parse(File.ReadAllText(Assert.Single(TaskFiles()))).RootElement;
        Assert.Equal(@"\AllaVia Automatic Backup", task.GetProperty("name").GetString());
        Assert.Equal("DAILY every 1 day(s)", task.GetProperty("schedule").GetString());
        var arguments = task.GetProperty("arguments").GetString()!;
        // The store path and destination are quoted in the task's arguments.
        Assert.StartsWith("--scheduled-backup --store \"" + path + "\" --destination \"" + destination + "\"", arguments);
        Assert.Contains("--retention 2 --daily-time \"03:30\"", arguments);
        var state = Sidecar.Ok(service, "getBackupState");
        Assert.True(state.GetProperty("automaticEnabled").GetBoolean());
        Assert.Equal(path, state.GetProperty("configuredSourcePath").GetString());

        // Backup names carry the second, so the runs are a second apart; the oldest is removed.
        var names = new List<string>();
        // No destination is passed here, so each backupNow uses the configured one. With 1100 ms
        // between runs, the three names differ by at least a second.
        for (var run = 0; run < 3; run++)
        {
            if (run > 0) Thread.Sleep(1100);
            names.Add(Path.GetFileName(Sidecar.Ok(service, "backupNow").GetProperty("publishedPath").GetString()!));
        }
        // A retention of 2 keeps the two newest of three, so only the first name is gone.
        Assert.Equal(names.Skip(1).Order(), Directory.GetFiles(destination, "*.gkdb").Select(Path.GetFileName).Order());

        Assert.False(Sidecar.Ok(service, "disableAutomaticBackup").GetProperty("enabled").GetBoolean());
        Assert.Empty(TaskFiles());
        Assert.False(Sidecar.Ok(service, "getBackupState").GetProperty("automaticEnabled").GetBoolean());
        // Disabling removes the task but leaves the published copies in place.
        Assert.Equal(2, Directory.GetFiles(destination, "*.gkdb").Length);
    }

    [Fact]
    public void BackupIsReviewedAndRestoredToANewFileAndOverTheOpenStore()
    {
        var (service, path) = OpenShop();
        using var _ = service;
        var backup = Sidecar.Ok(service, "backupNow", new { destination = NewFolder("backups") });
        var file = backup.GetProperty("publishedPath").GetString()!;
        // A third gage is added after the backup, so restoring over the open store visibly drops
        // it.
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
            writer.SaveGage(TestStore.Gage(Guid.NewGuid(), "CAL-003", new(2024, 1, 2)), TestStore.Actor);

        var preview = Sidecar.Ok(service, "previewRestore", new { backupPath = file });
        Assert.Equal(TestStore.ShopName, preview.GetProperty("shopName").GetString());
        Assert.Equal(backup.GetProperty("sha256").GetString(), preview.GetProperty("sha256").GetString());
        Assert.Equal(2, preview.GetProperty("counts").GetProperty("gage_revision").GetInt32());
        // The backup reports schema version 33.
        Assert.Equal(33, preview.GetProperty("schemaVersion").GetInt32());

        var target = Path.Combine(NewFolder("restore"), "restored.gkdb");
        // A target ending in .db is refused with DatabasePathRequired.
        Assert.Equal("DatabasePathRequired", Sidecar.Error(service, "restoreBackup", new { backupPath = file, targetPath = target + ".db" }));
        var restored = Sidecar.Ok(service, "restoreBackup", new { backupPath = file, targetPath = target });
        // Restoring to a file that does not exist yet leaves no safety snapshot, so the path is
        // empty.
        Assert.Equal("", restored.GetProperty("safetySnapshotPath").GetString());
        Assert.Equal(2, StoreReader.ReadSnapshot(target, true).Gages.Count);

        // Over the open store: the three-gage file is kept as a safety snapshot first.
        var over = Sidecar.Ok(service, "restoreBackup", new { backupPath = file, targetPath = path });
        // The open service sees the restored two-gage store immediately.
        Assert.Equal(["CAL-001", "CAL-002"], GageIds(service));
        Assert.Equal(3, StoreReader.ReadSnapshot(over.GetProperty("safetySnapshotPath").GetString()!, true).Gages.Count);

        // A target too damaged to open is kept byte for byte, then replaced.
        var damaged = Path.Combine(Path.GetDirectoryName(target)!, "damaged.gkdb");
        // Plain text stands in for a file that is not a database at all.
        File.WriteAllText(damaged, "not a database");
        var replaced = Sidecar.Ok(service, "restoreBackup", new { backupPath = file, targetPath = damaged });
        Assert.Equal("not a database", File.ReadAllText(replaced.GetProperty("safetySnapshotPath").GetString()!));
        Assert.Equal(2, StoreReader.ReadSnapshot(damaged, true).Gages.Count);
    }

    [Fact]
    public void DamagedOrChangedBackupsAreRefusedAndNothingIsReplaced()
    {
        var (service, path) = OpenShop();
        using var _ = service;
        var folder = NewFolder("backups");
        var file = Sidecar.Ok(service, "backupNow", new { destination = folder }).GetProperty("publishedPath").GetString()!;

        var truncated = Path.Combine(folder, "truncated.gkdb");
        var bytes = File.ReadAllBytes(file);
        // The first half of the bytes, e.g. 4096 of 8192, makes the file unreadable as a store.
        File.WriteAllBytes(truncated, bytes[..(bytes.Length / 2)]);
        Assert.Equal("Store.InvalidStoreFile", Sidecar.Error(service, "previewRestore", new { backupPath = truncated }));

        // Intact database, but not the bytes its checksum file names.
        var changed = Path.Combine(folder, "changed.gkdb");
        File.Copy(file, changed);
        // Sixty-four zeros followed by two spaces and the file name, the digest-then-name layout
        // of a checksum line, naming a digest the copy does not have.
        File.WriteAllText(changed + ".sha256", new string('0', 64) + "  changed.gkdb");
        Assert.Equal("Backup.ValidationFailed", Sidecar.Error(service, "previewRestore", new { backupPath = changed }));
        var before = File.ReadAllBytes(path);
        Assert.Equal("Backup.ValidationFailed", Sidecar.Error(service, "restoreBackup", new { backupPath = changed, targetPath = path }));
        // The store's bytes are unchanged and no before-restore snapshot was written, so
        // validation fails before anything is replaced.
        Assert.Equal(before, File.ReadAllBytes(path));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!, "*before-restore*"));

        // A backup path that does not exist gives the same validation error.
        Assert.Equal("Backup.ValidationFailed", Sidecar.Error(service, "previewRestore", new { backupPath = Path.Combine(folder, "missing.gkdb") }));
    }

    [Fact]
    public void ScheduledBackupModePublishesAndExitsTwoWhenTheDestinationFails()
    {
        var (service, path) = OpenShop();
        // The in-process service is disposed before the child process opens the same store.
        service.Dispose();
        var state = NewFolder("state");
        var destination = NewFolder("backups");
        // Everything but the destination is fixed, so the two runs differ only in where they
        // publish.
        string[] Arguments(string to) => ["--scheduled-backup", "--store", path, "--destination", to, "--state", state,
            "--status", Path.Combine(state, "status.json"), "--shop", "Night Shop", "--enabled-at", "2026-01-01T02:00:00Z", "--retention", "3"];

        Assert.Equal(0, Run(null, Arguments(destination)).Code);
        // The shop name "Night Shop" appears in the file name as Night-Shop.
        var file = Assert.Single(Directory.GetFiles(destination, "AllaVia-Night-Shop-*.gkdb"));
        Assert.Equal(2, StoreReader.ReadSnapshot(file, true).Gages.Count);

        // A regular file named a-file makes a-file/below impossible to create as a folder.
        var blocked = Path.Combine(destination, "a-file");
        File.WriteAllText(blocked, "");
        var (code, error) = Run(null, Arguments(Path.Combine(blocked, "below")));
        // Exit code 2 marks a failed destination, and standard error names it as not available.
        Assert.Equal(2, code);
        Assert.Contains("is not available", error);
        var status = BackupStatusStore.Load(Path.Combine(state, "status.json"));
        // One failure is counted, and the earlier successful file stays recorded as the last
        // published.
        Assert.Equal(1, status.ConsecutiveFailureCount);
        Assert.Equal(Path.GetFileName(file), status.LastPublishedFilename);
    }

    [Fact]
    public void UninstallModesRemoveTheBackupTaskAndFindNoReminderTask()
    {
        var (service, path) = OpenShop();
        using var _ = service;
        // The state folder this service uses, handed to the child so it works on the same
        // configuration.
        var state = StateFolder(service);
        Sidecar.Ok(service, "configureAutomaticBackup", new { destination = NewFolder("backups") });
        Assert.Single(TaskFiles());

        // The child removes the task file and the saved configuration, and the running service
        // then reports automatic backup off.
        Assert.Equal(0, Run(null, "--remove-backup-task", "--state", state, "--status", Path.Combine(state, "status.json")).Code);
        Assert.Empty(TaskFiles());
        Assert.False(File.Exists(BackupScheduler.ConfigurationPath(state)));
        Assert.False(Sidecar.Ok(service, "getBackupState").GetProperty("automaticEnabled").GetBoolean());

        // With no reminder schedule held, the reminder uninstall mode has nothing to remove. (A held
        // schedule is removed through the Windows Task Scheduler service, which this machine lacks.)
        Assert.Equal(0, Run(state, "--remove-reminder-tasks").Code);
    }

    [Fact]
    public void FullExportIsRecoveredIntoANewStoreWithEqualRecords()
    {
        var (service, path) = OpenShop();
        using var _ = service;
        // One calibration on the first gage, so recovery must also carry calibration records.
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
            TestStore.Calibrate(writer, path, StoreReader.ReadSnapshot(path, true).Gages[0].GageUuid, new(2025, 1, 6));
        // The register is captured as JSON text, to compare with the recovered store's register.
        var register = Sidecar.Ok(service, "getGageRegister").GetProperty("rows").ToString();

        var context = Sidecar.Ok(service, "dataRecoveryAction", new { action = "context" });
        Assert.Equal(path, context.GetProperty("databasePath").GetString());
        var export = Path.Combine(NewFolder("export"), "shop-export");
        // Export is refused until the request is acknowledged.
        Assert.Equal("RecoveryConfirmationRequired", Sidecar.Error(service, "dataRecoveryAction", new { action = "export", directoryPath = export }));
        var exported = Sidecar.Ok(service, "dataRecoveryAction", new { action = "export", acknowledged = true, directoryPath = export });
        var manifest = exported.GetProperty("manifestPath").GetString()!;
        // The manifest carries a privacy warning in its text.
        Assert.Contains("Keep this export private", File.ReadAllText(manifest));

        var target = Path.Combine(NewFolder("recovered"), "recovered.gkdb");
        // A data file from the export is refused in place of the manifest.
        Assert.Equal("ExportManifestRequired", Sidecar.Error(service, "dataRecoveryAction",
            new { action = "recover", acknowledged = true, manifestPath = Path.Combine(export, "gage_revision.csv"), targetPath = target }));
        // Recovering onto the currently open store is refused.
        Assert.Equal("RecoveryTargetInUse", Sidecar.Error(service, "dataRecoveryAction",
            new { action = "recover", acknowledged = true, manifestPath = manifest, targetPath = path }));
        var recovered = Sidecar.Ok(service, "dataRecoveryAction", new { action = "recover", acknowledged = true, manifestPath = manifest, targetPath = target });
        Assert.Equal(33, recovered.GetProperty("schemaVersion").GetInt32());

        Sidecar.Ok(service, "openStore", new { path = target });
        // The recovered store's register is textually equal, and it holds exactly one current
        // calibration.
        Assert.Equal(register, Sidecar.Ok(service, "getGageRegister").GetProperty("rows").ToString());
        Assert.Single(StoreReader.ReadCurrent<CalibrationRevision>(target));

        // An export file changed after the export is refused.
        var rows = Path.Combine(export, "gage_revision.jsonl");
        // CAL-001 becomes CAL-009 in the exported rows, so their content no longer matches the
        // export.
        File.WriteAllText(rows, File.ReadAllText(rows).Replace("CAL-001", "CAL-009"));
        // A new target, recovered.2.gkdb, so the refusal comes from the changed export and not
        // from an existing file.
        Assert.Equal("Store.InvalidStoreFile", Sidecar.Error(service, "dataRecoveryAction",
            new { action = "recover", acknowledged = true, manifestPath = manifest, targetPath = Path.ChangeExtension(target, ".2.gkdb") }));
    }

    [Fact]
    public void UnsavedDraftsMoveBetweenTwoStateFolders()
    {
        // The sample bundle copied beside the test binaries, holding the PDF staged below.
        var bundle = Path.Combine(AppContext.BaseDirectory, "SampleShop");
        using var first = Sidecar.NewService();
        var sample = Sidecar.Ok(first, "databaseAction", new { action = "openSample" });
        var database = sample.GetProperty("path").GetString()!;
        var gage = Sidecar.Ok(first, "getGageRegister").GetProperty("rows")[0];
        // Draft files are attached to this gage revision, and the listing below is queried with
        // the same destination.
        var destination = new { kind = "gage", id = gage.GetProperty("gageUuid").GetString(), revision = gage.GetProperty("revisionId").GetString() };
        // The staged file's sha256 is compared with the transferred copy at the end.
        var staged = Sidecar.Ok(first, "fileAction", new { action = "stageLocal", destination, path = Path.Combine(bundle, "sample-vendor-certificate.pdf") });

        var context = Sidecar.Ok(first, "draftTransferAction", new { action = "context" });
        // The namespace from context is sent back with export and restore.
        var ns = context.GetProperty("namespace").GetString();
        var entries = new[]
        {
            new { key = "gage.edit.draft." + destination.id, value = """{"description":"Caliper, new jaws"}""" },
            new { key = "instruction.draft", value = """{"text":"Clean the faces first."}""" },
        };
        var pack = Path.Combine(NewFolder("drafts"), "pack");
        // An entry with key my.notes is refused with DraftTransfer.Invalid.
        Assert.Equal("DraftTransfer.Invalid", Sidecar.Error(first, "draftTransferAction",
            new { action = "export", acknowledged = true, @namespace = ns, directoryPath = pack, entries = new[] { new { key = "my.notes", value = "{}" } } }));
        var exported = Sidecar.Ok(first, "draftTransferAction", new { action = "export", acknowledged = true, @namespace = ns, directoryPath = pack, entries });
        // Two draft entries and the one staged file are exported.
        Assert.Equal(2, exported.GetProperty("entries").GetInt32());
        Assert.Equal(1, exported.GetProperty("files").GetInt32());

        // The same database opened with another state folder, as on another PC.
        using var second = Sidecar.NewService();
        Sidecar.Ok(second, "openStore", new { path = database });
        // Before the restore, the second state folder has no draft files for this destination.
        Assert.Empty(Sidecar.Ok(second, "fileAction", new { action = "list", destination }).GetProperty("drafts").EnumerateArray());
        var manifestPath = Path.Combine(pack, "drafts.json");
        var review = Sidecar.Ok(second, "draftTransferAction", new { action = "review", manifestPath });
        Assert.Equal(1, review.GetProperty("newFiles").GetInt32());
        Assert.Equal(ns, review.GetProperty("namespace").GetString());
        // The fingerprint from review must accompany restore; a fingerprint that does not match is
        // refused.
        var fingerprint = review.GetProperty("fingerprint").GetString();
        Assert.Equal("DraftTransfer.Invalid", Sidecar.Error(second, "draftTransferAction",
            new { action = "restore", acknowledged = true, manifestPath, fingerprint = new string('0', 64), @namespace = ns }));

        var restored = Sidecar.Ok(second, "draftTransferAction", new { action = "restore", acknowledged = true, manifestPath, fingerprint, @namespace = ns });
        Assert.Equal(1, restored.GetProperty("restoredFiles").GetInt32());
        // The restored entry values match the exported ones in the same order.
        Assert.Equal(entries.Select(e => e.value), restored.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("value").GetString()));
        var moved = Assert.Single(Sidecar.Ok(second, "fileAction", new { action = "list", destination }).GetProperty("drafts").EnumerateArray());
        // The moved file has the same sha256 as the one staged in the first state folder.
        Assert.Equal(staged.GetProperty("sha256").GetString(), moved.GetProperty("sha256").GetString());
    }
}
