/*
 * Drives the store layer directly. Each test makes a fresh shop file with TestStore, writes
 * through a StoreWriter opened for the test actor, and checks the file with StoreReader's static
 * reads by path. Some tests close the writer before reading, and others read while it is still
 * open. Together they cover saving and refusing gages, calibration history, template revisions on
 * a resave, service events across a first calibration, and migration from schema 1.
 */
using AllaVia.Store;

namespace AllaVia.Tests;

public sealed class StoreTests
{
    /// <summary>
    /// A fixed date keeps statuses and due dates repeatable, and gages are dated from it:
    /// Today.AddYears(-1) is 2025-06-15.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 6, 15);

    [Fact]
    public void CreatesShopSavesTwoGagesAndReadsTheRegisterBack()
    {
        var path = TestStore.CreateShop();
        // A new shop starts at schema 33, the same value the sidecar reports as schemaMax.
        Assert.Equal(33, StoreReader.InspectSchemaVersion(path));
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            writer.SaveGage(TestStore.Gage(Guid.NewGuid(), "CAL-001", Today.AddYears(-1)), TestStore.Actor);
            writer.SaveGage(TestStore.Gage(Guid.NewGuid(), "MIC-002", Today.AddYears(-1)), TestStore.Actor);
        }

        // The register is read as of a given date, so row statuses depend on Today.
        var register = StoreReader.ReadGageRegister(path, Today);

        Assert.Equal(2, register.LiveCount);
        // Order() sorts the IDs, so the check does not rely on the order of the register rows.
        Assert.Equal(["CAL-001", "MIC-002"], register.Rows.Select(r => r.HumanGageId).Order());
        Assert.All(register.Rows, r => Assert.Equal("Available", r.Status));
    }

    [Fact]
    public void SavesAndCompletesACalibrationAndReadsItsHistory()
    {
        var path = TestStore.CreateShop();
        var gage = Guid.NewGuid();
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            writer.SaveGage(TestStore.Gage(gage, "CAL-001", Today.AddYears(-1)), TestStore.Actor);
            // TestStore.Calibrate records a calibration performed on Today and completes it, using
            // the same open writer.
            TestStore.Calibrate(writer, path, gage, Today);
        }

        var row = Assert.Single(StoreReader.ReadCalibrationHistory(path).Rows);

        Assert.Equal(("CAL-001", CalibrationState.Completed, "Pass"), (row.HumanGageId, row.State, row.Outcome));
        Assert.Equal(Today, row.PerformedOn);
        // The due date is 12 months after the performed date: 2026-06-15 gives 2027-06-15.
        Assert.Equal(Today.AddMonths(12), row.NextDueDate);
        Assert.Equal("Test Technician", row.RecordedBy);
    }

    /// <summary>Resaving a gage whose test point has a padded name, a blank comment and a blank standard note keeps its template.</summary>
    [Fact]
    public void ResavingAnUnchangedGageKeepsItsTestPointTemplate()
    {
        var path = TestStore.CreateShop();
        var standard = Guid.NewGuid();
        var gage = TestStore.Gage(Guid.NewGuid(), "CAL-001", Today.AddYears(-1), standard: standard);
        var point = gage.TestPoints[0];
        // Padding the name and blanking the comment and the requirement note make a point that
        // differs only in whitespace and empty text.
        gage = gage with { TestPoints = [point with { Name = " 1.0000 in ", Comments = " ", Standards = [point.Standards[0] with { RequirementNote = "" }] }] };
        using var writer = StoreWriter.Open(path, TestStore.Actor);
        // The standard gage is saved first as a reference standard, so the test point's standard
        // link points to a saved gage.
        writer.SaveGage(TestStore.Gage(standard, "STD-001", Today.AddYears(-1), referenceStandard: true), TestStore.Actor);
        var first = writer.SaveGage(gage, TestStore.Actor);
        // The resave passes the first save's RevisionId as ExpectedRevisionId, and the history
        // count stays at 2, so the resave added no template revision.
        writer.SaveGage(gage with { ExpectedRevisionId = first.RevisionId }, TestStore.Actor);

        Assert.Equal(2, StoreReader.ReadHistory<TemplateRevision>(path).Count);
    }

    /// <summary>A first calibration leaves a service event that belongs to no calibration as it was.</summary>
    [Fact]
    public void AFirstCalibrationLeavesServiceWithoutACalibrationAlone()
    {
        var path = TestStore.CreateShop();
        var gage = Guid.NewGuid();
        using var writer = StoreWriter.Open(path, TestStore.Actor);
        var saved = writer.SaveGage(TestStore.Gage(gage, "CAL-001", Today.AddYears(-1)), TestStore.Actor);
        // The imported Repair event refers to the gage's saved revision and to no calibration.
        writer.Import(new RegisterSnapshot { ServiceEvents = [new ServiceEvent { RevisionId = "service-1", EntityId = "service-1", ExternalKey = "service-1",
            GageRevisionId = saved.RevisionId, Kind = "Repair", PerformedOn = Today, Description = "New jaw" }] },
            new ImportDescriptor("test", "1", new Dictionary<string, string> { ["service"] = new('A', 64) }, new('B', 64)), TestStore.Actor);
        TestStore.Calibrate(writer, path, gage, Today);

        // After the first calibration, the one service event still has no CalibrationRevisionId.
        Assert.Null(Assert.Single(StoreReader.ReadCurrent<ServiceEvent>(path)).CalibrationRevisionId);
    }

    [Fact]
    public void OpeningAnOlderStoreMigratesItToTheCurrentVersion()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("allavia-store-").FullName, "old.gkdb");
        // Writes a store at schema 1, which a fresh shop never has.
        StoreMigrator.CreateVersionOneForTest(path, TestStore.Actor);
        Assert.Equal(1, StoreReader.InspectSchemaVersion(path));

        // Opening a writer runs the migration, and the empty using block closes the writer at
        // once.
        using (StoreWriter.Open(path, TestStore.Actor)) { }

        Assert.Equal(33, StoreReader.InspectSchemaVersion(path));
        // Before it upgrades, the migration leaves a backup beside the store, named after the
        // version it started from: path + ".pre-v1.gkbackup".
        Assert.True(File.Exists(path + ".pre-v1.gkbackup"));
    }

    /// <summary>
    /// Both an empty id and one with a leading space are refused, and the register stays empty
    /// afterwards, so nothing is written before the refusal.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData(" CAL-001")]
    public void A_gage_without_a_usable_id_is_refused_and_nothing_is_saved(string gageId)
    {
        var path = TestStore.CreateShop();
        using (var writer = StoreWriter.Open(path, TestStore.Actor))
        {
            Assert.Throws<InvalidStoreCommandException>(() =>
                writer.SaveGage(TestStore.Gage(Guid.NewGuid(), gageId, Today), TestStore.Actor));
        }
        Assert.Empty(StoreReader.ReadGageRegister(path, Today).Rows);
    }

    [Fact]
    public void A_second_gage_with_a_taken_id_is_refused()
    {
        var path = TestStore.CreateShop();
        using var writer = StoreWriter.Open(path, TestStore.Actor);
        var first = writer.SaveGage(TestStore.Gage(Guid.NewGuid(), "CAL-001", Today), TestStore.Actor);

        // The exception gives the UUID of the gage that already holds the id, which here is the
        // first save's GageUuid.
        var refused = Assert.Throws<DuplicateGageIdException>(() =>
            writer.SaveGage(TestStore.Gage(Guid.NewGuid(), "CAL-001", Today), TestStore.Actor));

        Assert.Equal(first.GageUuid, refused.ConflictingGageUuid);
        // The refused save leaves only the first gage in the register.
        Assert.Single(StoreReader.ReadGageRegister(path, Today).Rows);
    }
}
