/*
 * Exercises the shop database, Sample Shop, sign-in and access, Manager approvals and licence
 * commands, mostly through the sidecar AppService, where Sidecar.Ok returns the JSON result and
 * Sidecar.Error returns the error code string. ShopWithGages and Calibrate build stores directly
 * with StoreWriter, so a test can start from known gages or a completed calibration. The service
 * reports no valid licence in these tests, so sidecar writes outside the Sample Shop return
 * License.Required, while StoreWriter calls run below that check and can set up accounts and
 * approvals. Within a test, calls on one service build on each other: the open store, the Sample
 * Shop's prior database and the signed-in user all carry over from one call to the next.
 */
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;
using UglyToad.PdfPig;

namespace AllaVia.Tests;

/// <summary>Shop database, Sample Shop, sign-in and access, approvals, licence.</summary>
public sealed class ShopAndAccessTests
{
    /// <summary>
    /// Fixed test day; gages are placed in service one year before it.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 3, 2);

    /// <summary>
    /// GetProperty throws when the property is missing, so a missing field fails the test at this
    /// point.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    /// <summary>
    /// Gages are named G-1 to G-count; a count of 0 gives an empty shop, used where only access or
    /// licence behaviour matters.
    /// </summary>
    private static string ShopWithGages(int count)
    {
        var path = TestStore.CreateShop();
        using var writer = StoreWriter.Open(path, TestStore.Actor);
        for (var i = 1; i <= count; i++)
            writer.SaveGage(TestStore.Gage(Guid.NewGuid(), "G-" + i, Day.AddYears(-1)), TestStore.Actor);
        return path;
    }

    /// <summary>
    /// Writes a calibration in two steps: save the draft record, then complete it with a reading
    /// for each of its points and the outcome. Every write gets a fresh RequestId.
    /// </summary>
    private static CalibrationWriteResult Calibrate(StoreWriter writer, string path, Guid uuid, DateOnly date, string outcome)
    {
        var saved = writer.SaveCalibrationRecord(StoreReader.NewCalibrationRecord(path, uuid, date) with
        {
            RequestId = Guid.NewGuid(),
            Performer = new GageTermSelection { DisplayName = "Ann Tech", TargetType = "person" },
            Provider = new GageTermSelection { DisplayName = "Test Lab", TargetType = "organization" },
            Findings = "Checked."
        }, TestStore.Actor);
        // The draft is read back because its measurement points and their revision ids exist only
        // after the save, and each reading has to name its point.
        var record = StoreReader.ReadCalibrationRecord(path, saved.RevisionId);
        // A failing outcome moves every reading off nominal: a 0.5000 in point is read as 0.5100
        // as found and as left, with the as-found condition "Out".
        var offset = outcome == "Fail" ? 0.01m : 0m;
        return writer.CompleteCalibrationRecord(record.Record with
        {
            RequestId = Guid.NewGuid(),
            Outcome = outcome,
            AsFoundCondition = outcome == "Fail" ? "Out" : "In",
            Readings = record.Points.Select((p, i) => new CalibrationReadingInput
            {
                PointRevisionId = p.Point.RevisionId, Sequence = i, AsFoundValue = p.Point.Nominal + offset,
                AsLeftValue = p.Point.Nominal + offset, Unit = "in", OriginalPrecision = 4,
                EvaluatedResult = outcome
            }).ToArray(),
            AffectedWorkReview = new()
            {
                Cause = "incident", ExposureStart = date.AddDays(-30), ExposureEnd = date,
                PeriodRationale = "Since the last passing check.", Conclusions = "No parts affected."
            }
        }, TestStore.Actor);
    }

    [Fact]
    public void DatabaseContextCreateAndOpen_OldAndForeignFilesRefused()
    {
        using var service = Sidecar.NewService();
        var context = Sidecar.Ok(service, "databaseAction", new { action = "context" });
        // The context suggests a default file name before any database is open.
        Assert.EndsWith("Shop.gkdb", Str(context, "suggestedPath"));

        var folder = Directory.CreateTempSubdirectory("allavia-j7-").FullName;
        var requested = Path.Combine(folder, "new.gkdb");
        Assert.Equal("License.Required", Sidecar.Error(service, "databaseAction",
            new { action = "create", path = requested, displayName = "My Shop", timeZoneId = "UTC" }));
        // The refused create leaves nothing behind on disk.
        Assert.False(File.Exists(requested));

        // What create makes past the licence check (StoreWriter.CreateShop), opened by databaseAction open.
        var made = ShopWithGages(2);
        var opened = Sidecar.Ok(service, "databaseAction", new { action = "open", path = made });
        Assert.Equal(made, Str(opened, "path"));
        Assert.False(opened.GetProperty("created").GetBoolean());
        Assert.Equal(2, Sidecar.Ok(service, "getGageRegister").GetProperty("rows").GetArrayLength());
        // A bare file name with no folder is refused with DatabasePathRequired.
        Assert.Equal("DatabasePathRequired", Sidecar.Error(service, "databaseAction", new { action = "open", path = "shop.gkdb" }));

        var old = Path.Combine(folder, "old.gkdb");
        File.Copy(made, old);
        // Pooling=False makes disposing the connection release the file, so the copy can be opened
        // again right after.
        using (var connection = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + old + ";Pooling=False"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Setting user_version to 26 makes the copy report an older schema, which openStore
            // refuses with StoreUpgradeRequired.
            command.CommandText = "PRAGMA user_version = 26;";
            command.ExecuteNonQuery();
        }
        Assert.Equal("StoreUpgradeRequired", Sidecar.Error(service, "openStore", new { path = old }));
        var foreign = Path.Combine(folder, "foreign.gkdb");
        File.WriteAllText(foreign, "not a database");
        Assert.Equal("Store.InvalidStoreFile", Sidecar.Error(service, "openStore", new { path = foreign }));
        // After both refused opens the earlier database is still the current one.
        Assert.Equal(made, Str(Sidecar.Ok(service, "databaseAction", new { action = "context" }), "currentPath"));
    }

    [Fact]
    public void BackupReviewedAndRestored_ExportRecoveredIntoNewDatabases()
    {
        var folder = Directory.CreateTempSubdirectory("allavia-j7-").FullName;
        using var service = Sidecar.NewService();
        Sidecar.Ok(service, "openStore", new { path = ShopWithGages(2) });
        // backupNow returns the path of the published backup file.
        var backup = Str(Sidecar.Ok(service, "backupNow", new { destination = folder }), "publishedPath");

        // reviewBackup returns the backup's sha256, which a restore must repeat as expectedSha256.
        var review = Sidecar.Ok(service, "databaseAction", new { action = "reviewBackup", sourcePath = backup });
        var target = Path.Combine(folder, "restored.gkdb");
        // With the matching hash but no acknowledgement the restore is refused first, so
        // acknowledged is checked even when the hash is correct.
        Assert.Equal("RecoveryAcknowledgementRequired", Sidecar.Error(service, "databaseAction",
            new { action = "restoreBackup", sourcePath = backup, path = target, expectedSha256 = Str(review, "sha256") }));
        // With the acknowledgement but a hash other than the reviewed one, the restore reports
        // Backup.Changed.
        Assert.Equal("Backup.Changed", Sidecar.Error(service, "databaseAction",
            new { action = "restoreBackup", sourcePath = backup, path = target, expectedSha256 = new string('0', 64), acknowledged = true }));
        var restored = Sidecar.Ok(service, "databaseAction",
            new { action = "restoreBackup", sourcePath = backup, path = target, expectedSha256 = Str(review, "sha256"), acknowledged = true });
        Assert.Equal("backup", Str(restored, "kind"));

        var export = Path.Combine(folder, "export");
        // The export writes a folder with manifest.json; recoverExport has to be pointed at that
        // manifest.
        Sidecar.Ok(service, "dataRecoveryAction", new { action = "export", directoryPath = export, acknowledged = true });
        var recoveredPath = Path.Combine(folder, "recovered.gkdb");
        // Passing the backup file instead of a manifest is refused with ExportManifestRequired.
        Assert.Equal("ExportManifestRequired", Sidecar.Error(service, "databaseAction",
            new { action = "recoverExport", sourcePath = backup, path = recoveredPath, acknowledged = true }));
        var recovered = Sidecar.Ok(service, "databaseAction",
            new { action = "recoverExport", sourcePath = Path.Combine(export, "manifest.json"), path = recoveredPath, acknowledged = true });
        Assert.True(recovered.GetProperty("fileChecksumsVerified").GetBoolean());

        // Both the restored and the recovered database must open and show the original two gages.
        foreach (var database in new[] { target, recoveredPath })
        {
            Sidecar.Ok(service, "openStore", new { path = database });
            Assert.Equal(2, Sidecar.Ok(service, "getGageRegister").GetProperty("rows").GetArrayLength());
        }
    }

    [Fact]
    public void SampleShopOpenedLeftAndReset_OwnershipKeptThroughDataProtection()
    {
        // A private state folder keeps this test's Sample Shop ownership record apart from every
        // other test.
        var state = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        var prior = ShopWithGages(1);
        string samplePath;
        using (var service = new AppService(backupStateDirectory: state))
        {
            Sidecar.Ok(service, "openStore", new { path = prior });
            // Before any Sample Shop has been opened with this state folder, samplePath is null.
            Assert.Equal(JsonValueKind.Null, Sidecar.Ok(service, "databaseAction", new { action = "sampleContext" }).GetProperty("samplePath").ValueKind);
            var opened = Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
            Assert.True(opened.GetProperty("isSample").GetBoolean());
            // Opening the sample remembers the database that was open before it, so leaveSample
            // can return to it.
            Assert.Equal(prior, Str(opened, "priorDatabasePath"));
            samplePath = Str(opened, "samplePath");
            Assert.Equal(samplePath, Str(opened, "currentPath"));
            Assert.Equal("MIC-001", Str(opened.GetProperty("fixtures").GetProperty("micrometer"), "humanGageId"));
            // The licence state also reports that the Sample Shop is open.
            Assert.True(Sidecar.Ok(service, "licenseAction", new { action = "state" }).GetProperty("isSample").GetBoolean());

            var left = Sidecar.Ok(service, "databaseAction", new { action = "leaveSample" });
            Assert.False(left.GetProperty("isSample").GetBoolean());
            Assert.Equal(prior, Str(left, "currentPath"));
        }

        // The ownership record is sealed by DPAPI: no plain text on disk, and a new process reads it back.
        var ownership = Path.Combine(state, "SampleShop", "ownership.bin");
        // The ownership record must not hold the sample's identifier as readable text.
        Assert.DoesNotContain("sample-machine-shop", File.ReadAllText(ownership));
        using (var service = new AppService(backupStateDirectory: state))
        {
            // A second service on the same state folder finds the same sample copy again.
            Assert.Equal(samplePath, Str(Sidecar.Ok(service, "databaseAction", new { action = "sampleContext" }), "samplePath"));
            Assert.Equal(samplePath, Str(Sidecar.Ok(service, "databaseAction", new { action = "openSample" }), "currentPath"));
            // The string "true" is not a confirmation; only the JSON boolean true lets the reset
            // go ahead.
            Assert.Equal("Sample.ConfirmReset", Sidecar.Error(service, "databaseAction", new { action = "resetSample", confirmed = "true" }));
            var reset = Sidecar.Ok(service, "databaseAction", new { action = "resetSample", confirmed = true });
            // A reset makes a new sample file at a new path and keeps the prior database link.
            Assert.NotEqual(samplePath, Str(reset, "samplePath"));
            Assert.Equal(prior, Str(reset, "priorDatabasePath"));
            // The old sample file stays on disk after the reset.
            Assert.True(File.Exists(samplePath));
        }

        // A damaged record is never trusted; a confirmed reset makes a new practice copy.
        File.WriteAllBytes(ownership, [1, 2, 3]);
        using (var service = new AppService(backupStateDirectory: state))
        {
            // An unreadable record blocks openSample, while a confirmed reset still makes a
            // working sample.
            Assert.Equal("Sample.Unavailable", Sidecar.Error(service, "databaseAction", new { action = "openSample" }));
            Assert.True(Sidecar.Ok(service, "databaseAction", new { action = "resetSample", confirmed = true }).GetProperty("isSample").GetBoolean());
        }
    }

    [Fact]
    public void SamplePracticeEditsAllowed_ReportsWatermarked_AccessLocked_OutsideLicenceRequired()
    {
        using var service = Sidecar.NewService();
        Sidecar.Ok(service, "openStore", new { path = ShopWithGages(1) });
        Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        // Builds a procedure save request; effectiveDate is the only part that varies between the
        // refused and accepted calls.
        object Procedure(string id, DateOnly? effective) => new
        {
            record = new { requestId = Guid.NewGuid(), procedureIdentity = id, revisionCode = "A", title = "Practice", text = "Clean the anvils.", effectiveDate = effective }
        };
        // A procedure without an effective date is refused even in the Sample Shop.
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "saveProcedure", Procedure("WI-900", null)));
        Assert.True(Sidecar.Ok(service, "saveProcedure", Procedure("WI-900", Day)).GetProperty("created").GetBoolean());
        Assert.Contains(Sidecar.Ok(service, "getProcedureLibrary").GetProperty("rows").EnumerateArray(),
            row => Str(row, "procedureIdentity") == "WI-900");

        var report = Str(Sidecar.Ok(service, "printOverdue"), "path");
        // Spaces are removed because extracted PDF text may break the watermark into spaced
        // pieces.
        using (var pdf = PdfDocument.Open(report))
            Assert.Contains("SAMPLE—NOTLICENSED", pdf.GetPage(1).Text.Replace(" ", ""));

        // In the Sample Shop nobody can administer access, and access setup is refused with
        // Sample.AccessSettings.
        Assert.False(Sidecar.Ok(service, "accessAction", new { action = "state" }).GetProperty("canAdminister").GetBoolean());
        Assert.Equal("Sample.AccessSettings", Sidecar.Error(service, "accessAction",
            new { action = "setup", setup = new { username = "boss", displayName = "Boss", password = "boss-pass1", mode = "accounts" } }));

        Sidecar.Ok(service, "databaseAction", new { action = "leaveSample" });
        // A new identity, WI-901, is used so the refusal after leaving the sample comes from the
        // licence check and not from a duplicate procedure.
        Assert.Equal("License.Required", Sidecar.Error(service, "saveProcedure", Procedure("WI-901", Day)));
        Assert.Equal("License.Required", Sidecar.Error(service, "printOverdue"));
    }

    [Fact]
    public void SignInLogoutRecoverAndTheSignInGate()
    {
        var path = ShopWithGages(1);
        // The recovery code given at setup is the one that later recovers access.
        var code = StoreWriter.NewAccessRecoveryCode();
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            var boss = writer.SetupAccess(new("boss", "Bea Boss", "boss-pass1", "accounts", code), TestStore.Actor);
            // A null entity id and revision id save a new account; the boss's revision id is
            // passed as the account making the change.
            writer.SaveAccessAccount(new(null!, null!, "cal", "Cal Ibrator", "User", false, "cal-pass1"), boss.RevisionId, TestStore.Actor);
            writer.SaveAccessAccount(new(null!, null!, "view", "Vi Ewer", "Viewer", false, "view-pass1"), boss.RevisionId, TestStore.Actor);
        }
        using var service = Sidecar.NewService();
        Sidecar.Ok(service, "openStore", new { path });
        var state = Sidecar.Ok(service, "accessAction", new { action = "state" });
        Assert.True(state.GetProperty("needsLogin").GetBoolean());
        Assert.Equal("accounts", Str(state, "mode"));
        // Once accounts exist, data commands are refused until someone signs in.
        Assert.Equal("Access.SignInRequired", Sidecar.Error(service, "getDueBoard"));

        // A wrong password comes back as Store.InvalidCommand, not as an access error.
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "accessAction", new { action = "login", username = "boss", password = "wrong" }));
        var manager = Sidecar.Ok(service, "accessAction", new { action = "login", username = "boss", password = "boss-pass1" });
        Assert.True(manager.GetProperty("canAdminister").GetBoolean());
        // The Manager sees all three accounts: boss, cal and view.
        Assert.Equal(3, manager.GetProperty("accounts").GetArrayLength());
        Assert.Equal(TestStore.ShopName, Str(Sidecar.Ok(service, "getDueBoard"), "shop"));
        // Even a signed-in Manager cannot change the access mode through the sidecar without a
        // licence.
        Assert.Equal("License.Required", Sidecar.Error(service, "accessAction",
            new { action = "setMode", mode = "open", expectedPolicy = Str(manager, "policyRevision"), username = "boss", password = "boss-pass1" }));

        Assert.True(Sidecar.Ok(service, "accessAction", new { action = "logout" }).GetProperty("needsLogin").GetBoolean());
        Assert.Equal("Access.SignInRequired", Sidecar.Error(service, "getDueBoard"));

        // Signing in again replaces the current user: first the Viewer, then the User cal.
        var viewer = Sidecar.Ok(service, "accessAction", new { action = "login", username = "view", password = "view-pass1" });
        Assert.False(viewer.GetProperty("canEdit").GetBoolean());
        // A Viewer is read-only, so backupNow is refused with Access.ReadOnly.
        Assert.Equal("Access.ReadOnly", Sidecar.Error(service, "backupNow", new { destination = Path.GetDirectoryName(path) }));
        var calibrator = Sidecar.Ok(service, "accessAction", new { action = "login", username = "cal", password = "cal-pass1" });
        Assert.True(calibrator.GetProperty("canEdit").GetBoolean());

        var next = Str(Sidecar.Ok(service, "accessAction", new { action = "newRecoveryCode" }), "recoveryCode");
        // newRecoveryCode returns 64 upper-case hex characters.
        Assert.Matches("^[0-9A-F]{64}$", next);
        // The recovery request carries a full new setup, including a new password and the next
        // recovery code.
        object Recover(string key) => new
        {
            action = "recover", recoveryCode = key,
            setup = new { username = "boss", displayName = "Bea Boss", password = "boss-pass2", mode = "accounts", recoveryCode = next }
        };
        // The newly generated code does not recover access; only the code stored at setup does.
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "accessAction", Recover(next)));
        var recovered = Sidecar.Ok(service, "accessAction", Recover(code));
        Assert.Equal("boss", Str(recovered.GetProperty("currentUser"), "username"));
        // After recovery the old password is rejected and only boss-pass2 signs in.
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "accessAction", new { action = "login", username = "boss", password = "boss-pass1" }));
        Sidecar.Ok(service, "accessAction", new { action = "login", username = "boss", password = "boss-pass2" });
    }

    /// <summary>setup, saveAccount, changePassword, setMode, setBusinessRules and replaceRecoveryCode need a licence outside the Sample Shop and are locked inside it.</summary>
    [Fact]
    public void AccessWritersBelowTheLicenceCheck()
    {
        // StoreWriter is used directly so these writes run below the licence check that refuses
        // them in the sidecar.
        var path = ShopWithGages(0);
        var code = StoreWriter.NewAccessRecoveryCode();
        using var writer = StoreWriter.Open(path, TestStore.Actor);
        var boss = writer.SetupAccess(new("boss", "Bea Boss", "boss-pass1", "approvals", code), TestStore.Actor);
        // Access can be set up only once; a second setup with the same recovery code is refused.
        Assert.Throws<InvalidStoreCommandException>(() => writer.SetupAccess(new("boss2", "B", "boss-pass1", "open", code), TestStore.Actor));
        var cal = writer.SaveAccessAccount(new(null!, null!, "cal", "Cal Ibrator", "User", false, "cal-pass1"), boss.RevisionId, TestStore.Actor);
        writer.SaveAccessAccount(new(null!, null!, "view", "Vi Ewer", "Viewer", false, "view-pass1"), boss.RevisionId, TestStore.Actor);
        // Usernames clash regardless of case, so "CAL" is refused while "cal" exists.
        Assert.Throws<InvalidStoreCommandException>(() => writer.SaveAccessAccount(
            new(null!, null!, "CAL", "Again", "User", false, "cal-pass1"), boss.RevisionId, TestStore.Actor));
        // Changing the boss's own account to role User with an empty password is refused.
        Assert.Throws<InvalidStoreCommandException>(() => writer.SaveAccessAccount(
            new(boss.EntityId, boss.RevisionId, "boss", "Bea Boss", "User", false, ""), boss.RevisionId, TestStore.Actor));

        var calView = writer.AuthenticateAccess(new("cal", "cal-pass1"), TestStore.Actor);
        // The password is changed through the revision returned by sign-in; after that the old
        // password no longer authenticates.
        writer.ChangeAccessPassword(calView.RevisionId, "cal-pass2", TestStore.Actor);
        Assert.Throws<InvalidStoreCommandException>(() => writer.AuthenticateAccess(new("cal", "cal-pass1"), TestStore.Actor));
        Assert.Equal(cal.EntityId, writer.AuthenticateAccess(new("cal", "cal-pass2"), TestStore.Actor).EntityId);

        var policy = StoreReader.ReadAccessState(path).PolicyRevision;
        // Policy writes must name the current policy revision; "stale" is refused.
        Assert.Throws<InvalidStoreCommandException>(() => writer.SetAccessMode("accounts", "stale", boss.RevisionId, TestStore.Actor));
        writer.SetAccessMode("accounts", policy, boss.RevisionId, TestStore.Actor, new PasswordRules(8, true));
        // Each policy write makes a new policy revision, so it is read again before the next
        // write.
        policy = StoreReader.ReadAccessState(path).PolicyRevision;
        // With administration set to "owners" and the final flag true, the boss comes out of the
        // next sign-in as an owner.
        writer.SetBusinessRules(new BusinessRules("owners"), policy, boss.RevisionId, TestStore.Actor, true);
        policy = StoreReader.ReadAccessState(path).PolicyRevision;
        var owner = writer.AuthenticateAccess(new("boss", "boss-pass1"), TestStore.Actor);
        Assert.True(owner.IsOwner);
        // Replacing the recovery code needs the owner's revision and the current policy revision.
        writer.ReplaceAccessRecoveryCode(StoreWriter.NewAccessRecoveryCode(), policy, owner.RevisionId, TestStore.Actor);

        var state = StoreReader.ReadAccessState(path, includeAccounts: true);
        Assert.Equal("accounts", state.Mode);
        Assert.Equal(new PasswordRules(8, true), state.PasswordRules);
        Assert.Equal("owners", state.BusinessRules.Administration);
        Assert.True(state.Accounts.Single(a => a.Username == "boss").IsOwner);
        // The comparison depends on order: accounts come back as Manager, User, Viewer.
        Assert.Equal(["Manager", "User", "Viewer"], state.Accounts.Select(a => a.Role).ToArray());
        // The replaced key no longer recovers.
        Assert.Throws<InvalidStoreCommandException>(() => writer.RecoverAccess(code,
            new("boss", "Bea Boss", "boss-pass9x", "accounts", StoreWriter.NewAccessRecoveryCode()), TestStore.Actor));
    }

    [Fact]
    public void RecoveryKitPdfWritten_BadKeyRefused()
    {
        var path = ShopWithGages(0);
        using var service = Sidecar.NewService();
        Sidecar.Ok(service, "openStore", new { path });
        // A recovery code of the wrong form is refused with InvalidRequest before any file is
        // written.
        Assert.Equal("InvalidRequest", Sidecar.Error(service, "accessAction", new { action = "saveRecoveryKit", recoveryCode = "1234" }));
        // The native save dialog is Windows-only; the kit's own chooser parameter names the file here.
        var kit = Path.Combine(Path.GetDirectoryName(path)!, "kit.pdf");
        var code = StoreWriter.NewAccessRecoveryCode();
        new RecoveryKitAccess(choose: _ => kit).Save(path, code, openForPrint: false);
        using var pdf = PdfDocument.Open(kit);
        // The kit PDF must show the recovery code; its first four characters are enough to find
        // it.
        Assert.Contains(code[..4], string.Concat(pdf.GetPages().Select(p => p.Text)));
        // Choosing the open database's own path as the kit file is refused.
        Assert.Throws<SidecarRequestException>(() => new RecoveryKitAccess(choose: _ => path).Save(path, code, false));
    }

    [Fact]
    public void OpenReleaseInTheSampleShop_PrepareAndDecideNeedAManager()
    {
        using var service = Sidecar.NewService();
        // The Sample Shop opens even with no other database open, and returns its fixtures and
        // as-of date.
        var context = Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        var sample = Str(context, "samplePath");
        var asOf = DateOnly.Parse(Str(context, "asOf"));
        var indicator = Guid.Parse(Str(context.GetProperty("fixtures").GetProperty("failedIndicator"), "gageUuid"));
        CalibrationWriteResult passed;
        // The pass is written straight to the sample file with StoreWriter, below the sidecar's
        // checks.
        using (var writer = StoreWriter.Open(sample, TestStore.Actor))
            passed = Calibrate(writer, sample, indicator, asOf, "Pass");
        // Read after the calibration so the proposal names the gage's current revision.
        var gageRevision = StoreReader.ReadGageRecord(sample, indicator, false).Current.RevisionId;
        object Proposal(string kind, string reason) => new
        {
            requestId = Guid.NewGuid(), kind, calibrationRevisionId = passed.RevisionId, gageRevisionId = gageRevision,
            reason, targetStatus = "Available", effectiveOn = asOf
        };

        // A whitespace-only reason is refused at preview time.
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "approvalAction", new { action = "previewOpenRelease", proposal = Proposal("release", " ") }));
        var proposal = Proposal("release", "Repaired and passed.");
        var preview = Sidecar.Ok(service, "approvalAction", new { action = "previewOpenRelease", proposal });
        // recordOpenRelease needs the reviewHash returned by the preview; any other value is
        // refused.
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "approvalAction",
            new { action = "recordOpenRelease", proposal, reviewHash = new string('0', 64) }));
        var receipt = Sidecar.Ok(service, "approvalAction",
            new { action = "recordOpenRelease", proposal, reviewHash = Str(preview, "reviewHash") });
        Assert.Equal("recorded-release", Str(receipt, "kind"));
        // Recording the release sets the gage's status to the proposed Available.
        Assert.Equal("Available", StoreReader.ReadGageRecord(sample, indicator, false).Current.Status);
        var listed = Sidecar.Ok(service, "approvalAction", new { action = "list", calibrationRevisionId = passed.RevisionId });
        // list returns an array of entries for the calibration; the first entry holds the release
        // just recorded.
        Assert.Equal(Str(receipt, "revisionId"), Str(listed[0].GetProperty("request"), "revisionId"));
        Assert.Equal("Repaired and passed.", Str(Sidecar.Ok(service, "approvalAction", new { action = "get", requestId = Str(receipt, "revisionId") }), "reason"));

        // The Sample Shop holds no accounts (its access settings are locked), so no Manager can decide.
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "approvalAction", new { action = "prepare", proposal = Proposal("review", "Check it.") }));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "approvalAction",
            new { action = "decide", requestId = Str(receipt, "revisionId"), username = "boss", password = "wrong", decision = "approve", reason = "ok" }));
    }

    [Fact]
    public void ManagerReviewPreparedAndDecided_ListedThroughTheSidecar()
    {
        var path = ShopWithGages(0);
        var uuid = Guid.NewGuid();
        string requestId, calibration;
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            writer.SaveGage(TestStore.Gage(uuid, "IND-9", Day.AddYears(-1)), TestStore.Actor);
            calibration = Calibrate(writer, path, uuid, Day, "Fail").RevisionId;
            // Approvals mode with a Manager, the boss, and a User, cal.
            var boss = writer.SetupAccess(new("boss", "Bea Boss", "boss-pass1", "approvals", StoreWriter.NewAccessRecoveryCode()), TestStore.Actor);
            writer.SaveAccessAccount(new(null!, null!, "cal", "Cal Ibrator", "User", false, "cal-pass1"), boss.RevisionId, TestStore.Actor);
            var gageRevision = StoreReader.ReadGageRecord(path, uuid, false).Current.RevisionId;
            // A review request links the failed calibration to the gage's current revision.
            requestId = writer.PrepareManagerApproval(new(Guid.NewGuid(), "review", calibration, gageRevision,
                "Assess the failure.", "Available", Day), TestStore.Actor).RevisionId;
            // decide authenticates the deciding Manager on every decision.
            Assert.Throws<InvalidStoreCommandException>(() => writer.AuthenticateAccess(new("boss", "wrong"), TestStore.Actor, true));
            // With the final flag true, sign-in also requires a Manager: the User cal is refused
            // even with the right password.
            Assert.Throws<InvalidStoreCommandException>(() => writer.AuthenticateAccess(new("cal", "cal-pass1"), TestStore.Actor, true));
            var manager = writer.AuthenticateAccess(new("boss", "boss-pass1"), TestStore.Actor, true);
            writer.DecideManagerApproval(requestId, "approve", "Assessment accepted.", manager.RevisionId, TestStore.Actor);
        }
        using var service = Sidecar.NewService();
        Sidecar.Ok(service, "openStore", new { path });
        var history = Sidecar.Ok(service, "approvalAction", new { action = "list", calibrationRevisionId = calibration });
        Assert.Equal("approve", Str(history[0].GetProperty("decision"), "decision"));
        Assert.Equal("Bea Boss", Str(history[0].GetProperty("decision"), "managerName"));
        Assert.Equal("review", Str(Sidecar.Ok(service, "approvalAction", new { action = "get", requestId }), "kind"));
        // Deciding through the sidecar is refused without a licence, although the decision made
        // directly above is listed.
        Assert.Equal("License.Required", Sidecar.Error(service, "approvalAction",
            new { action = "decide", requestId, username = "boss", password = "boss-pass1", decision = "approve", reason = "ok" }));
    }

    [Fact]
    public void LicenceStateReviewInstallAndExportStayRefused()
    {
        // A fresh state folder means no licence has ever been installed here.
        var state = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        using var service = new AppService(backupStateDirectory: state);
        var licence = Sidecar.Ok(service, "licenseAction", new { action = "state" });
        Assert.False(licence.GetProperty("valid").GetBoolean());
        Assert.Equal("IssuerNotConfigured", Str(licence, "code"));
        Assert.Equal("License.Invalid", Sidecar.Error(service, "licenseAction",
            new { action = "review", bytes = Convert.ToBase64String("AllaVia business licence"u8.ToArray()) }));
        Assert.Equal("License.Invalid", Sidecar.Error(service, "licenseAction", new { action = "review", bytes = "%%%" }));
        // install refuses a fingerprint that no review has produced with License.ReviewRequired.
        Assert.Equal("License.ReviewRequired", Sidecar.Error(service, "licenseAction", new { action = "install", fingerprint = new string('A', 64), confirmed = true }));
        Assert.Equal("IoFailure", Sidecar.Error(service, "licenseAction", new { action = "export" }));
        // None of the refused calls leaves a licence file in the state folder.
        Assert.False(File.Exists(Path.Combine(state, "License", "business.gklicense")));
    }
}
