/*
 * Covers both import paths. Spreadsheet tests write an .xlsx or .csv into a new temp folder and
 * read it with SpreadsheetReader. They bind every column through ConfirmedProfile and check what
 * SpreadsheetNormalizer.Preview returns: per-row records, flags and counts, or the
 * ImportValidationException guidance it throws. Database tests build the sample legacy database
 * with its JSON profile, compare an altered copy against it, then preview and import the copy with
 * TrialImporter and read the new store back through StoreReader. Every due-date check is computed
 * against the fixed Today.
 */
using System.Text.Json;
using AllaVia.Importing;
using AllaVia.Store;
using Microsoft.Data.Sqlite;
using NPOI.XSSF.UserModel;

namespace AllaVia.Tests;

public sealed class ImportingTests
{
    /// <summary>
    /// Fixed reference day for previews, register reads and the sample database, so due dates and
    /// "after today" checks do not depend on the clock.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 12, 18);
    /// <summary>
    /// Identity that CreateReviewed and CreateTrial receive as the one performing the import.
    /// </summary>
    private static readonly ActorSnapshot Actor = new("local:TEST\\tester", "Tester", "TEST-PC");

    /// <summary>
    /// Each call makes a fresh, uniquely named directory, so tests never see each other's files;
    /// nothing removes it afterwards.
    /// </summary>
    private static string TempFolder() => Directory.CreateTempSubdirectory("allavia-importing-").FullName;

    /// <summary>The profile a shop confirms: every column bound to the field its header suggests.</summary>
    private static SpreadsheetProfile ConfirmedProfile(SpreadsheetSheet sheet) => new()
    {
        Sheet = sheet.Name,
        DateOrder = "mdy",
        BareIntervalUnit = "months",
        Bindings = SpreadsheetFields.Columns(sheet, 1, 1).Select(c => new SpreadsheetBinding(c.Column, c.Field, true)).ToArray(),
        Headers = SpreadsheetFields.Columns(sheet, 1, 1).Select(c => c.Header).ToArray(),
    };

    /// <summary>
    /// Builds a real .xlsx so that one cell holds a numeric Excel date while the other dates arrive
    /// as text.
    /// </summary>
    [Fact]
    public void SpreadsheetIsReadNormalizedAndPreviewedWithTheBadDateFlagged()
    {
        var path = Path.Combine(TempFolder(), "gages.xlsx");
        using (var workbook = new XSSFWorkbook())
        {
            var sheet = workbook.CreateSheet("Gages");
            // Without this date format the DateTime cell would be stored as a plain number, and
            // the "Converted Excel date" path would not be exercised.
            var dateStyle = workbook.CreateCellStyle();
            dateStyle.DataFormat = workbook.CreateDataFormat().GetFormat("yyyy-mm-dd");
            string[] headers = ["Gage ID", "Description", "Last cal date", "Interval", "Status"];
            var header = sheet.CreateRow(0);
            for (var i = 0; i < headers.Length; i++) header.CreateCell(i).SetCellValue(headers[i]);
            // G-1 has a true date cell and a bare interval "6", G-2 has a text date and the word
            // "annual", and G-3 has a month of 31 that no day/month order can read.
            object[][] rows =
            [
                ["G-1", "Caliper 6in", new DateTime(2026, 1, 15), "6", "active"],
                ["G-2", "Micrometer", "03/20/2026", "annual", "Active"],
                ["G-3", "Height gage", "31/31/2026", "12", "Active"],
            ];
            for (var r = 0; r < rows.Length; r++)
            {
                var row = sheet.CreateRow(r + 1);
                for (var c = 0; c < rows[r].Length; c++)
                {
                    var cell = row.CreateCell(c);
                    // Only DateTime values become styled date cells; every other value is written
                    // as text.
                    if (rows[r][c] is DateTime date) { cell.SetCellValue(date); cell.CellStyle = dateStyle; }
                    else cell.SetCellValue((string)rows[r][c]);
                }
            }
            // The stream is declared after the workbook, so it closes first at the end of the
            // block; leaveOpen leaves closing to it, and the file is complete before it is read
            // back.
            using var stream = File.Create(path);
            workbook.Write(stream, leaveOpen: true);
        }

        // The reader exposes each worksheet as a sheet; this workbook has just one.
        var source = SpreadsheetReader.Read(path);
        var gages = Assert.Single(source.Sheets);
        Assert.True(gages.HeaderDetected);
        var profile = ConfirmedProfile(gages);
        // With no overrides, each header binds in column order to the field its wording suggests.
        Assert.Equal(["HumanGageId", "Description", "LastCalibrationDate", "CalibrationInterval", "Status"], profile.Bindings.Select(b => b.Field));
        // No row choices and no stored IDs, so only the rows' own content can raise flags.
        var preview = SpreadsheetNormalizer.Preview(source, profile, [], [], Today, DateTimeOffset.UtcNow);

        // All three rows are read but only G-3 is flagged, and a single flag is enough to keep the
        // preview from being Ready.
        Assert.Equal(3, preview.RowsRead);
        Assert.Equal(1, preview.Flagged);
        Assert.False(preview.Ready);
        var (g1, g2, g3) = (preview.Rows[0], preview.Rows[1], preview.Rows[2]);
        Assert.Empty(g1.Flags);
        Assert.Empty(g2.Flags);
        Assert.Equal("G-1", g1.Record!.HumanGageId);
        Assert.Equal("Caliper 6in", g1.Record.Description);
        // Lower-case "active" resolves to the status whose display name is "Active".
        Assert.Equal("Active", g1.Record.Status!.DisplayName);
        Assert.True(g1.Record.StatusParticipatesInDueList);
        Assert.Equal(new DateOnly(2026, 1, 15), g1.Record.Schedule!.LastCalibrationDate);
        // A bare "6" carries no unit, so the profile's BareIntervalUnit of "months" supplies it.
        Assert.Equal((6, "months"), (g1.Record.Schedule.IntervalValue, g1.Record.Schedule.IntervalUnit));
        // The due date is six months after the last calibration, and Values hold it as an ISO
        // yyyy-MM-dd string.
        Assert.Equal("2026-07-15", g1.Values["NextDueDate"]);
        Assert.Contains(g1.Changes, c => c.Reason == "Converted Excel date");
        Assert.Equal("G-2", g2.Record!.HumanGageId);
        Assert.Equal(new DateOnly(2026, 3, 20), g2.Record.Schedule!.LastCalibrationDate);
        // The word "annual" is normalized to an interval of 1 year.
        Assert.Equal((1, "years"), (g2.Record.Schedule.IntervalValue, g2.Record.Schedule.IntervalUnit));
        // The unreadable row still exposes its ID in Values, so the user can see which gage is
        // flagged.
        Assert.Equal("G-3", g3.Values["HumanGageId"]);
        Assert.Contains(g3.Flags, f => f.Field == "LastCalibrationDate" && f.Message.StartsWith("Date could not be read", StringComparison.Ordinal));
    }

    [Fact]
    public void SpreadsheetRowsAreFlaggedByTheirRules()
    {
        // The CSV exercises one rule per row. Row numbers count the header as row 1, so G-1 is row
        // 2 and G-5 is row 7.
        var path = Path.Combine(TempFolder(), "gages.csv");
        File.WriteAllLines(path,
        [
            "Gage ID,Description,Last cal date,Due date,Interval,Status",
            "G-1,Caliper,2026-01-15,,6 months,Active",
            "g-1,Caliper copy,2026-01-15,,6 months,Active",
            "G-2,Gage block,04/03/2026,,6 months,Active",
            "G-3,Pin gage,2027-01-01,,2 years 6 months,Scrap heap",
            "G-4,Ring gage,2026-01-15,2026-02-01,1 months,oos",
            "G-5,Thread gage,2026-01-15,,6 months,Active",
        ]);
        var source = SpreadsheetReader.Read(path);
        // "ask" makes the normalizer flag dates whose day and month could swap instead of choosing
        // an order.
        var profile = ConfirmedProfile(source.Sheets[0]) with { DateOrder = "ask" };

        // Row 7 is marked skip, and "G-5" is passed as an ID already stored in the shop.
        var preview = SpreadsheetNormalizer.Preview(source, profile, [new SpreadsheetRowChoice(7, "skip")], ["G-5"], Today, DateTimeOffset.UtcNow);

        // Returns the field names flagged on the given sheet row.
        string[] Flagged(int row) => preview.Rows.Single(r => r.Row == row).Flags.Select(f => f.Field).ToArray();
        // Repeated IDs (case-insensitive) lose their records.
        Assert.All(preview.Rows.Where(r => r.Row is 2 or 3), r => Assert.Null(r.Record));
        // "G-1" and "g-1" clash, so both rows lose their records, not just the second.
        Assert.Contains("HumanGageId", Flagged(2));
        // In 04/03/2026 both parts are 12 or less, so the date reads either way.
        Assert.Contains(preview.Rows.Single(r => r.Row == 4).Flags, f => f.Message.StartsWith("Day/month order is ambiguous", StringComparison.Ordinal));
        // Row 5 mixes years and months in its interval, has a last calibration date after Today,
        // and has a status with no match; the expected fields are sorted to ignore flag order.
        Assert.Equal(["CalibrationInterval", "LastCalibrationDate", "Status"], Flagged(5).Order());
        var oos = preview.Rows.Single(r => r.Row == 6);
        // The stated due date is not one month after the last calibration, so only NextDueDate is
        // flagged.
        Assert.Equal(["NextDueDate"], Flagged(6));
        // "oos" resolves to Out of Service, a status that takes the gage off the due list.
        Assert.Equal("Out of Service", oos.Record!.Status!.DisplayName);
        Assert.False(oos.Record.StatusParticipatesInDueList);
        // A row the user skips is not matched against the stored IDs.
        var skipped = preview.Rows.Single(r => r.Row == 7);
        // Row 7 holds G-5, which matches a stored ID; because it is skipped, it carries no
        // duplicate flag and is counted once in Skipped.
        Assert.Equal("skip", skipped.Action);
        Assert.Empty(skipped.Flags);
        Assert.Equal(1, preview.Skipped);
    }

    [Fact]
    public void SpreadsheetImportRefusesBadFilesAndChangedHeaders()
    {
        var folder = TempFolder();
        var saved = Path.Combine(folder, "saved.csv");
        File.WriteAllLines(saved, ["Gage ID,Description,Last cal date,Status", "G-1,Caliper,2026-01-15,Active"]);
        // The saved profile records the headers of saved.csv; changed.csv renames only the third
        // header.
        var profile = ConfirmedProfile(SpreadsheetReader.Read(saved).Sheets[0]);
        var changed = Path.Combine(folder, "changed.csv");
        File.WriteAllLines(changed, ["Gage ID,Description,Calibrated,Status", "G-1,Caliper,2026-01-15,Active"]);

        // The profile's header list no longer matches the file, so Preview refuses before
        // normalizing any row.
        var headers = Assert.Throws<ImportValidationException>(() =>
            SpreadsheetNormalizer.Preview(SpreadsheetReader.Read(changed), profile, [], [], Today, DateTimeOffset.UtcNow));
        Assert.StartsWith("The headers differ from the saved profile.", headers.Guidance);
        // Dropping the first binding leaves a column with no confirmed destination.
        var unbound = Assert.Throws<ImportValidationException>(() =>
            SpreadsheetNormalizer.Preview(SpreadsheetReader.Read(saved), profile with { Bindings = profile.Bindings.Skip(1).ToArray() }, [], [], Today, DateTimeOffset.UtcNow));
        Assert.StartsWith("Confirm a destination", unbound.Guidance);

        var text = Path.Combine(folder, "gages.txt");
        // The extension decides acceptance, whatever the content.
        File.WriteAllText(text, "Gage ID\nG-1\n");
        Assert.Equal("Choose an .xlsx, .xls or .csv file.", Assert.Throws<ImportValidationException>(() => SpreadsheetReader.Read(text)).Guidance);
        // A bare relative name is refused with the same validation exception rather than a raw I/O
        // error.
        Assert.Throws<ImportValidationException>(() => SpreadsheetReader.Read("gages.csv"));
    }

    /// <summary>The Sample Shop's legacy database and the mapping profile the build writes beside it.</summary>
    private static (string Database, ImportProfile Profile) SampleLegacyDatabase(string folder)
    {
        var database = Path.Combine(folder, "sample-legacy.db3");
        // The sample database is generated relative to Today, which fixes the dates asserted for
        // LEG-001.
        StoreWriter.CreateSampleImportExample(database, Today);
        // The profile is read from the test output folder, next to the sample bundle.
        var profile = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "SampleShop", "sample-legacy-profile.json"));
        // Web defaults give camelCase names and case-insensitive matching when reading the profile
        // JSON.
        return (database, JsonSerializer.Deserialize<ImportProfile>(profile, new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
    }

    [Fact]
    public void ForeignDatabaseIsComparedImportedAndReadBack()
    {
        var folder = TempFolder();
        // The baseline stays untouched as the left side of the comparison. The altered copy lives
        // in its own folder, so the later target under "shop" is outside the source directory.
        var (baseline, profile) = SampleLegacyDatabase(Path.Combine(folder, "baseline"));
        var source = Path.Combine(folder, "source", "legacy.db3");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.Copy(baseline, source);
        // With pooling off, disposing the connection releases the database file before the
        // comparer and importer open it.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = source, Pooling = false }.ConnectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Changes one instrument's serial, deletes one history row, and adds two tables that
            // link calibration 3 to procedure 5.
            command.CommandText = "UPDATE instruments SET serial = 'CHANGED-7' WHERE id = 7; DELETE FROM history WHERE id = 12;"
                + "CREATE TABLE procs (id INTEGER PRIMARY KEY, identity TEXT, title TEXT); INSERT INTO procs VALUES (5, 'WI-7', 'Micrometer check');"
                + "CREATE TABLE callinks (id INTEGER PRIMARY KEY, cal INTEGER, proc INTEGER); INSERT INTO callinks VALUES (1, 3, 5);";
            command.ExecuteNonQuery();
        }

        // The baseline is the left side and the altered copy the right side.
        var comparison = ImportComparison.Compare(baseline, source, profile);
        var gageArea = comparison.Areas.Single(a => a.Area == "gages");
        // Of the twelve gages, only instrument 7 differs.
        Assert.Equal((11, 1), (gageArea.Unchanged, gageArea.Changed));
        var changed = Assert.Single(comparison.Differences, d => d.Area == "gages");
        Assert.Equal(("7", "changed"), (changed.SourceKey, changed.State));
        var serial = Assert.Single(changed.Fields);
        Assert.Equal(("serial", "SAMPLE-LEG-007", "CHANGED-7"), (serial.MappedField, serial.Left.Text, serial.Right.Text));
        // The deleted history row exists only in the baseline, so it shows as only-left.
        Assert.Equal("only-left", Assert.Single(comparison.Differences, d => d.Area == "calibrations").State);

        // The copy also holds instructions and historical instruction links, which stay archived.
        profile = profile with { Tables = new(profile.Tables)
        {
            ["procedures"] = new() { Table = "procs", Fields = new() { ["key"] = "id", ["identity"] = "identity", ["title"] = "title" } },
            ["calibrationInstructions"] = new() { Table = "callinks", Fields = new() { ["key"] = "id", ["calibrationKey"] = "cal", ["procedureKey"] = "proc" } }
        } };
        var reviewedAt = DateTimeOffset.UtcNow;
        var plan = TrialImporter.Preview(source, profile, reviewedAt);
        // Code P occurs on 11 calibrations in the copy, and the plan reports it with the meaning
        // Pass.
        Assert.Contains(plan.CodeValues, v => v.Map == "Outcomes" && v.Code == "P" && v.Count == 11 && v.Meaning == "Pass");
        var target = Path.Combine(folder, "shop", "imported.gkdb");
        // ValidateDestination returns the path to use; the plan from Preview is passed in as the
        // reviewed state.
        var result = TrialImporter.CreateReviewed(source, profile, TrialImporter.ValidateDestination(source, target), Actor, plan, Guid.NewGuid().ToString("D"));

        Assert.Equal(target, result.StorePath);
        Assert.Equal(12, result.SourceCounts["gages"]);
        var register = StoreReader.ReadGageRegister(target, Today);
        // The register holds LEG-001 to LEG-012, the three-digit form that {i:000} produces.
        Assert.Equal(Enumerable.Range(1, 12).Select(i => $"LEG-{i:000}"), register.Rows.Select(r => r.HumanGageId).Order());
        Assert.Equal("CHANGED-7", register.Rows.Single(r => r.HumanGageId == "LEG-007").SerialNumber);
        var history = StoreReader.ReadSnapshot(target).Calibrations;
        // Eleven calibrations remain after the deleted history row.
        Assert.Equal(11, history.Count);
        var r1 = register.Rows.Single(r => r.HumanGageId == "LEG-001");
        // LEG-001 was last calibrated three months before Today and is due three months after it.
        Assert.Equal((Today.AddMonths(-3), Today.AddMonths(3)), (r1.LastCalibrationDate, r1.NextDueDate));
        // The source calibration with key 3 is stored under external key "calibration:3"; its link
        // row 1 points at procedure 5.
        var linked = StoreReader.ReadCalibrationRecord(target, history.Single(c => c.ExternalKey == "calibration:3").RevisionId);
        Assert.Equal(new ImportedCalibrationInstructionReference("1", "5", "WI-7", "Micrometer check"), Assert.Single(linked.ImportedInstructionReferences!));
        // A calibration with no links gets an empty list, not null; Assert.Empty would fail on
        // null.
        Assert.Empty(StoreReader.ReadCalibrationRecord(target, history.Single(c => c.ExternalKey == "calibration:4").RevisionId).ImportedInstructionReferences!);
    }

    [Fact]
    public void ForeignImportRefusesBadProfilesDestinationsAndChangedMappings()
    {
        var folder = TempFolder();
        var (source, profile) = SampleLegacyDatabase(folder);

        // Maps "model" to a column the sample gages table lacks, so Preview fails while reading
        // the source.
        var missingColumn = profile with { Tables = new(profile.Tables) { ["gages"] = profile.Tables["gages"] with { Fields = new(profile.Tables["gages"].Fields) { ["model"] = "model" } } } };
        Assert.Contains("source column that is missing", Assert.Throws<ArgumentException>(() => TrialImporter.Preview(source, missingColumn, DateTimeOffset.UtcNow)).Message);
        // A profile whose interval units map a code to "Months" fails Validate.
        Assert.Throws<ArgumentException>(() => (profile with { IntervalUnits = new() { ["M"] = "Months" } }).Validate());
        // A profile with only the calibrations table fails Validate.
        Assert.Throws<ArgumentException>(() => (profile with { Tables = new() { ["calibrations"] = profile.Tables["calibrations"] } }).Validate());
        // "Colors" is not a code map in this profile, so the decision is refused.
        Assert.Throws<ImportValidationException>(() => ImportCodeReview.Apply(profile, [new ImportCodeDecision("Colors", "R", "Red")]));

        var besideSource = Assert.Throws<ImportValidationException>(() => TrialImporter.ValidateDestination(source, Path.Combine(folder, "trial.gkdb")));
        Assert.StartsWith("Choose a new local .gkdb outside the source directory.", besideSource.Guidance);

        var plan = TrialImporter.Preview(source, profile, DateTimeOffset.UtcNow);
        // Changes what P means after the plan was previewed, so the reviewed plan no longer
        // matches the profile.
        var decided = ImportCodeReview.Apply(profile, [new ImportCodeDecision("Outcomes", "P", "Fail")]);
        var target = Path.Combine(folder, "shop", "trial.gkdb");
        // The mismatch is detected before anything is written, and no target file remains.
        Assert.Throws<System.IO.InvalidDataException>(() => TrialImporter.CreateReviewed(source, decided, target, Actor, plan));
        Assert.False(File.Exists(target));
        TrialImporter.CreateReviewed(source, profile, target, Actor, plan);
        // CreateTrial refuses a target that CreateReviewed has just created.
        Assert.Throws<ImportValidationException>(() => TrialImporter.CreateTrial(source, profile, target, Actor, DateTimeOffset.UtcNow));
    }
}
