/*
 * Drives the spreadsheet import, the foreign-database import and the import review through the
 * service's JSON actions, one practice scenario per test. Each test builds a service with
 * Sidecar.NewService, then uses Sidecar.Ok to read the result element of an action that must
 * succeed and Sidecar.Error to read the error code of one that must fail. Most tests first reset
 * the practice Sample Shop, whose examplesPaths lead to the bundled training files. Licence rules
 * are checked by switching between that shop and a freshly created one through openStore. Imports
 * follow a fixed order: read, then review, then a confirmed commit or create that names the
 * review's id.
 */
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;
using Microsoft.Data.Sqlite;
using NPOI.HSSF.UserModel;

namespace AllaVia.Tests;

/// <summary>The spreadsheetAction, the databaseAction foreign-database import, importReview.</summary>
public sealed class ImportActionTests
{
    /// <summary>
    /// Each call makes a new uniquely named folder under the system temp directory, so tests never
    /// share files; nothing here deletes it afterwards.
    /// </summary>
    private static string TempFolder() => Directory.CreateTempSubdirectory("allavia-jobs10-").FullName;

    /// <summary>A fresh practice copy of the Sample Shop.</summary>
    private static JsonElement ResetSample(AppService service)
    {
        // Without confirmed set to true the reset is not expected to run; the returned context
        // must report isSample, and its examplesPaths maps names such as "xlsx" or
        // "legacyDatabase" to the training files.
        var context = Sidecar.Ok(service, "databaseAction", new { action = "resetSample", confirmed = true });
        Assert.True(context.GetProperty("isSample").GetBoolean());
        return context.GetProperty("examplesPaths");
    }

    /// <summary>
    /// GetProperty throws when the name is absent, so a misspelt example name fails the test at
    /// once instead of yielding null.
    /// </summary>
    private static string Example(JsonElement examples, string name) => examples.GetProperty(name).GetString()!;

    /// <summary>Column bindings in order; the rest of the profile as the wizard answers it.</summary>
    private static object Profile(string sheet, string[] fields, int header = 1, int? dataEnd = null, object? colors = null) => new
    {
        sheet, headerStart = header, headerEnd = header, dataEnd, dateOrder = "mdy", bareIntervalUnit = "months",
        defaultStatus = "Active", colors = colors ?? new { },
        bindings = fields.Select((field, column) => new { column, field, confirmed = true }).ToArray()
    };

    /// <summary>
    /// Binding order is column order, because Profile takes each field's position in this array as
    /// its column index; the last column is bound to "append".
    /// </summary>
    private static readonly string[] SampleColumns =
        ["HumanGageId", "Description", "CalibrationInterval", "LastCalibrationDate", "SerialNumber", "StorageLocation", "Notes", "append"];

    /// <summary>
    /// Keyed by the human gage ID; ToDictionary throws on a duplicate ID, so any double import
    /// would also fail here.
    /// </summary>
    private static Dictionary<string, JsonElement> Register(AppService service) =>
        Sidecar.Ok(service, "getGageRegister").GetProperty("rows").EnumerateArray()
            .ToDictionary(r => r.GetProperty("humanGageId").GetString()!);

    /// <summary>
    /// Runs the whole spreadsheet path on the sample workbook: a loose review that cannot commit, a
    /// full review, a confirmed commit that is idempotent, and a second review that meets the
    /// stored IDs.
    /// </summary>
    [Fact]
    public void SpreadsheetIsReadReviewedAndCommittedInTheSampleShop()
    {
        using var service = Sidecar.NewService();
        var xlsx = Example(ResetSample(service), "xlsx");

        // Sheet and row indexes in the read result are zero-based, so rows[2] is the third row;
        // that is why the profiles below pass header: 3.
        var read = Sidecar.Ok(service, "spreadsheetAction", new { action = "read", path = xlsx });
        var gages = read.GetProperty("sheets")[0];
        Assert.Equal("Gages", gages.GetProperty("name").GetString());
        Assert.Equal("Gage ID", gages.GetProperty("rows")[2].GetProperty("cells")[0].GetProperty("text").GetString());

        // Without the data end and the colour's meaning, the notes row and the pink row stay flagged.
        var loose = Sidecar.Ok(service, "spreadsheetAction", new { action = "review", path = xlsx, profile = Profile("Gages", SampleColumns, header: 3) });
        Assert.False(loose.GetProperty("ready").GetBoolean());
        // A review that is not ready cannot be committed even with confirmed set.
        Assert.Equal("InvalidRequest", Sidecar.Error(service, "spreadsheetAction", new { action = "commit", id = loose.GetProperty("id").GetString(), confirmed = true }));

        // The choice for row 4 imports it and approves one certificate file to attach to the new
        // gage.
        var review = Sidecar.Ok(service, "spreadsheetAction", new
        {
            action = "review", path = xlsx,
            profile = Profile("Gages", SampleColumns, header: 3, dataEnd: 15, colors: new Dictionary<string, string> { ["#FF99CC"] = "overdue" }),
            choices = new[] { new { row = 4, action = "import", approvedCertificatePaths = new[] { "sample-vendor-certificate.pdf" } } }
        });
        Assert.True(review.GetProperty("ready").GetBoolean());
        var id = review.GetProperty("id").GetString();
        // A ready review still needs confirmed; leaving it out returns InvalidRequest and saves
        // nothing.
        Assert.Equal("InvalidRequest", Sidecar.Error(service, "spreadsheetAction", new { action = "commit", id }));

        // The first commit is not marked repeated and takes a backup file, kept in a folder named
        // BeforeSpreadsheetImport.
        var commit = Sidecar.Ok(service, "spreadsheetAction", new { action = "commit", id, confirmed = true });
        Assert.False(commit.GetProperty("repeated").GetBoolean());
        var backup = commit.GetProperty("backup").GetString()!;
        Assert.True(File.Exists(backup));
        Assert.Equal("BeforeSpreadsheetImport", Path.GetFileName(Path.GetDirectoryName(backup)));
        // Header at row 3 and data end at row 15 leave 15 − 3 = 12 data rows, matching the twelve
        // saved records.
        Assert.Equal(12, commit.GetProperty("receipt").GetProperty("saved").GetArrayLength());
        // Committing the same review id again reports repeated instead of failing, and the
        // register check below still finds exactly twelve IMP- IDs, so nothing was added twice.
        var again = Sidecar.Ok(service, "spreadsheetAction", new { action = "commit", id, confirmed = true });
        Assert.True(again.GetProperty("repeated").GetBoolean());

        var register = Register(service);
        Assert.Equal(12, register.Keys.Count(k => k.StartsWith("IMP-", StringComparison.Ordinal)));
        var imp1 = register["IMP-001"];
        var last = DateOnly.Parse(imp1.GetProperty("lastCalibrationDate").GetString()!);
        // The next due date is the last calibration date plus six months, so the imported interval
        // was read in months.
        Assert.Equal(last.AddMonths(6), DateOnly.Parse(imp1.GetProperty("nextDueDate").GetString()!));
        Assert.Equal("SAMPLE-IMP-002", register["IMP-002"].GetProperty("serialNumber").GetString());
        var gageUuid = imp1.GetProperty("gageUuid").GetString()!;
        // The certificate list is addressed by gage and revision, so the current revision id is
        // read straight from the open store file.
        var revision = StoreReader.ReadGageRecord(Sidecar.Ok(service, "databaseAction", new { action = "context" }).GetProperty("currentPath").GetString()!,
            Guid.Parse(gageUuid)).Current.RevisionId;
        var files = Sidecar.Ok(service, "fileAction", new { action = "list", destination = new { kind = "gage", id = gageUuid, revision } });
        Assert.Equal("sample-vendor-certificate.pdf", files.GetProperty("saved").GetProperty("files")[0].GetProperty("filename").GetString());

        // The same rows reviewed again meet the stored IDs.
        var repeat = Sidecar.Ok(service, "spreadsheetAction", new { action = "review", path = xlsx, profile = Profile("Gages", SampleColumns, header: 3, dataEnd: 15, colors: new Dictionary<string, string> { ["#FF99CC"] = "overdue" }) });
        Assert.False(repeat.GetProperty("ready").GetBoolean());
        // The first preview row's first flag now reports that its ID already exists, so the review
        // is not ready.
        Assert.Equal("This ID already exists in the database.", repeat.GetProperty("preview").GetProperty("rows")[0].GetProperty("flags")[0].GetProperty("message").GetString());
    }

    /// <summary>
    /// A workbook made here lies outside the training files: the Sample Shop refuses to read it, an
    /// ordinary shop reviews it, and a commit there still needs a licence; saved mappings are
    /// checked last.
    /// </summary>
    [Fact]
    public void SpreadsheetOutsideTheTrainingFilesIsReviewedButCommitNeedsALicence()
    {
        var folder = TempFolder();
        var path = Path.Combine(folder, "gages.xls");
        using (var workbook = new HSSFWorkbook())
        {
            var sheet = workbook.CreateSheet("Gages");
            // Row 0 is the header; the date in the NEW-2 row names a day that does not exist, so
            // that row cannot be read.
            string[][] rows =
            [
                ["Gage ID", "Description", "Last cal date", "Interval", "Status"],
                ["NEW-1", "Caliper", "2026-01-15", "6 months", "Active"],
                ["NEW-2", "Micrometer", "2026-02-30", "12 months", "Active"],
            ];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < rows[r].Length; c++)
                    (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(rows[r][c]);
            using var stream = File.Create(path);
            // leaveOpen keeps the workbook from closing the stream, which the using declaration
            // disposes at the end of the block.
            workbook.Write(stream, leaveOpen: true);
        }
        using var service = Sidecar.NewService();

        // In the unlicensed Sample Shop only its own training files are read.
        ResetSample(service);
        // In the unlicensed Sample Shop even reading a file other than its own training files
        // needs a licence.
        Assert.Equal("License.Required", Sidecar.Error(service, "spreadsheetAction", new { action = "read", path }));

        var shop = TestStore.CreateShop();
        Sidecar.Ok(service, "openStore", new { path = shop });
        string[] fields = ["HumanGageId", "Description", "LastCalibrationDate", "CalibrationInterval", "Status"];
        // With the default header of 1, data begins at row 2, so NEW-2 is row 3 and is the second
        // preview row.
        var review = Sidecar.Ok(service, "spreadsheetAction", new { action = "review", path, profile = Profile("Gages", fields) });
        Assert.False(review.GetProperty("ready").GetBoolean());
        var bad = review.GetProperty("preview").GetProperty("rows")[1];
        Assert.Equal(3, bad.GetProperty("row").GetInt32());
        Assert.StartsWith("Date could not be read", bad.GetProperty("flags")[0].GetProperty("message").GetString());

        // Skipping row 3 removes the only flagged row, which makes the review ready.
        var skipped = Sidecar.Ok(service, "spreadsheetAction", new { action = "review", path, profile = Profile("Gages", fields), choices = new[] { new { row = 3, action = "skip" } } });
        Assert.True(skipped.GetProperty("ready").GetBoolean());
        // A ready review in the unlicensed shop still cannot commit, and the shop's register stays
        // empty.
        Assert.Equal("License.Required", Sidecar.Error(service, "spreadsheetAction", new { action = "commit", id = skipped.GetProperty("id").GetString(), confirmed = true }));
        Assert.Empty(StoreReader.ReadGageRegister(shop, DateOnly.FromDateTime(DateTime.Today)).Rows);

        // A mapping is saved under a cleaned name and loads back.
        var saved = Sidecar.Ok(service, "spreadsheetAction", new { action = "saveProfile", name = "Crib/list", profile = Profile("Gages", fields) }).GetProperty("path").GetString()!;
        Assert.Equal("Crib_list.json", Path.GetFileName(saved));
        var loaded = Sidecar.Ok(service, "spreadsheetAction", new { action = "loadProfile", path = saved });
        Assert.Equal(fields, loaded.GetProperty("bindings").EnumerateArray().Select(b => b.GetProperty("field").GetString()));
        // A name made only of whitespace is refused.
        Assert.Equal("InvalidRequest", Sidecar.Error(service, "spreadsheetAction", new { action = "saveProfile", name = " ", profile = Profile("Gages", fields) }));
    }

    /// <summary>Reviews and creates the bundled practice import; returns the created shop's path.</summary>
    private static string ImportSampleLegacy(AppService service, JsonElement examples)
    {
        // Review and create use only the bundled source, mapping and target, the one combination
        // the unlicensed Sample Shop allows to be created.
        var review = Sidecar.Ok(service, "databaseAction", new
        {
            action = "reviewImport", sourcePath = Example(examples, "legacyDatabase"),
            profilePath = Example(examples, "legacyProfile"), path = Example(examples, "legacyImportTarget")
        });
        // acknowledged must be true for the create to run; the returned path is where the new shop
        // was written.
        return Sidecar.Ok(service, "databaseAction", new { action = "createImport", reviewId = review.GetProperty("reviewId").GetString(), acknowledged = true })
            .GetProperty("path").GetString()!;
    }

    /// <summary>
    /// Covers the foreign-database flow on the bundled source: schema inspection, loading and
    /// saving a mapping, comparing two copies of the source, then reviewing and creating the
    /// imported shop.
    /// </summary>
    [Fact]
    public void ForeignDatabaseIsMappedComparedAndImportedInTheSampleShop()
    {
        using var service = Sidecar.NewService();
        var examples = ResetSample(service);
        var (source, profile) = (Example(examples, "legacyDatabase"), Example(examples, "legacyProfile"));
        var folder = TempFolder();

        // Table names are sorted before comparing, so the assertion does not depend on the order
        // the schema lists them.
        var schema = Sidecar.Ok(service, "databaseAction", new { action = "inspectImportSchema", sourcePath = source });
        Assert.Equal(["history", "instruments"], schema.GetProperty("tables").EnumerateArray().Select(t => t.GetProperty("name").GetString()).Order());

        // Loading a mapping returns an editId, which the save below passes back along with the
        // tables.
        var loaded = Sidecar.Ok(service, "databaseAction", new { action = "loadImportProfile", sourcePath = source, profilePath = profile });
        var tables = loaded.GetProperty("profile").GetProperty("tables");
        Assert.Equal("instruments", tables.GetProperty("gages").GetProperty("table").GetString());
        var copy = Path.Combine(folder, "copy.json");
        var save = new { action = "saveImportProfile", sourcePath = source, editId = loaded.GetProperty("editId").GetString(), displayName = "Practice copy", timeZoneId = "America/New_York", tables, path = copy };
        var saved = Sidecar.Ok(service, "databaseAction", save);
        Assert.Equal("20000000-0000-0000-0000-000000000001", saved.GetProperty("sourceLineage").GetString());
        Assert.Equal("Practice copy", JsonDocument.Parse(File.ReadAllText(copy)).RootElement.GetProperty("displayName").GetString());
        // Sending the identical save request a second time is refused with IoFailure.
        Assert.Equal("IoFailure", Sidecar.Error(service, "databaseAction", save));

        // Two copies of the source: one gage changed and one calibration gone in the second.
        var changed = Path.Combine(folder, "legacy-copy.db3");
        // The source is copied first so the bundled file is left unchanged for later steps.
        File.Copy(source, changed);
        // With pooling off, disposing the connection releases the copied file before the
        // comparison opens it.
        using (var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = changed, Pooling = false }.ConnectionString))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // Changes the serial of source gage 7 and deletes one history row, so the comparison
            // must find one changed gage and one calibration missing from the copy.
            command.CommandText = "UPDATE instruments SET serial = 'CHANGED-7' WHERE id = 7; DELETE FROM history WHERE id = 12;";
            command.ExecuteNonQuery();
        }
        var comparison = Sidecar.Ok(service, "databaseAction", new { action = "compareImportCopies", baselinePath = source, sourcePath = changed, profilePath = profile });
        var areas = comparison.GetProperty("areas").EnumerateArray().ToDictionary(a => a.GetProperty("area").GetString()!);
        // Of the twelve source gages, eleven match and only gage 7 differs.
        Assert.Equal((11, 1), (areas["gages"].GetProperty("unchanged").GetInt32(), areas["gages"].GetProperty("changed").GetInt32()));
        // The baseline is the left side, so the deleted calibration counts as onlyLeft.
        Assert.Equal(1, areas["calibrations"].GetProperty("onlyLeft").GetInt32());
        // The lower-case search still finds the upper-case serial written above, and exactly one
        // row.
        var page = Sidecar.Ok(service, "databaseAction", new { action = "importComparisonPage", comparisonId = comparison.GetProperty("comparisonId").GetString(), search = "changed-7" });
        var row = Assert.Single(page.GetProperty("rows").EnumerateArray());
        // The row's key is the source id, and the left value of its first field is the baseline
        // serial from before the change.
        Assert.Equal(("7", "SAMPLE-LEG-007"), (row.GetProperty("sourceKey").GetString(), row.GetProperty("fields")[0].GetProperty("left").GetProperty("text").GetString()));
        // An id with no stored comparison returns ComparisonExpired instead of an empty page.
        Assert.Equal("Import.ComparisonExpired", Sidecar.Error(service, "databaseAction", new { action = "importComparisonPage", comparisonId = Guid.NewGuid().ToString("D") }));

        // No import review exists yet, so the import context reports review as null.
        Assert.Equal(JsonValueKind.Null, Sidecar.Ok(service, "databaseAction", new { action = "importContext" }).GetProperty("review").ValueKind);
        var target = Example(examples, "legacyImportTarget");
        var review = Sidecar.Ok(service, "databaseAction", new { action = "reviewImport", sourcePath = source, profilePath = profile, path = target });
        Assert.Equal(12, review.GetProperty("sourceCounts").GetProperty("gages").GetInt32());
        var reviewId = review.GetProperty("reviewId").GetString();
        Assert.Equal(reviewId, Sidecar.Ok(service, "databaseAction", new { action = "importContext" }).GetProperty("review").GetProperty("reviewId").GetString());
        // A create without acknowledged, or with an acknowledged but unknown review id, returns
        // ReviewRequired.
        Assert.Equal("Import.ReviewRequired", Sidecar.Error(service, "databaseAction", new { action = "createImport", reviewId }));
        Assert.Equal("Import.ReviewRequired", Sidecar.Error(service, "databaseAction", new { action = "createImport", reviewId = Guid.NewGuid().ToString("D"), acknowledged = true }));
        // Reviewing alone must not write the target file.
        Assert.False(File.Exists(target));

        var created = Sidecar.Ok(service, "databaseAction", new { action = "createImport", reviewId, acknowledged = true });
        Assert.Equal(target, created.GetProperty("path").GetString());
        Assert.Equal(12, created.GetProperty("mappedCounts").GetProperty("GageRevision").GetInt32());
        var register = StoreReader.ReadGageRegister(target, DateOnly.FromDateTime(DateTime.Today));
        // The created register holds exactly LEG-001 to LEG-012, the format 000 padding each
        // number to three digits.
        Assert.Equal(Enumerable.Range(1, 12).Select(i => $"LEG-{i:000}"), register.Rows.Select(r => r.HumanGageId).Order());
        var snapshot = StoreReader.ReadSnapshot(target);
        Assert.Equal(12, snapshot.Calibrations.Count);
        // The practice mapping's interval amount is kept beside its unit for review.
        var amount = snapshot.CustomFieldDefinitions.Single(d => d.Name == "Interval amount (source; not activated)");
        // All twelve imported gages carry the text value "6" in that custom field.
        Assert.Equal(Enumerable.Repeat("6", 12), snapshot.CustomFieldValues.Where(v => v.DefinitionRevisionId == amount.RevisionId).Select(v => v.TextValue));
    }

    /// <summary>
    /// Checks the refusals of the foreign import: licence checks in and outside the Sample Shop, a
    /// target beside the source, an unknown decision, and a mapping naming a missing column.
    /// </summary>
    [Fact]
    public void ForeignImportRefusesBadMappingsAndPlacesAndNeedsALicenceOutsideTheSample()
    {
        using var service = Sidecar.NewService();
        var examples = ResetSample(service);
        var folder = TempFolder();
        // The source sits in its own subfolder so that one target below can be placed beside it.
        var source = Path.Combine(folder, "source", "legacy.db3");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.Copy(Example(examples, "legacyDatabase"), source);
        var profile = Path.Combine(folder, "profile.json");
        File.Copy(Example(examples, "legacyProfile"), profile);

        // In the unlicensed Sample Shop only the bundled source, mapping and target may be created.
        var elsewhere = Sidecar.Ok(service, "databaseAction", new { action = "reviewImport", sourcePath = source, profilePath = profile, path = Path.Combine(folder, "shop", "a.gkdb") });
        Assert.Equal("License.Required", Sidecar.Error(service, "databaseAction", new { action = "createImport", reviewId = elsewhere.GetProperty("reviewId").GetString(), acknowledged = true }));

        Sidecar.Ok(service, "openStore", new { path = TestStore.CreateShop() });
        // A target in the same folder as the source is refused at review time as InvalidMapping.
        Assert.Equal("Import.InvalidMapping", Sidecar.Error(service, "databaseAction", new { action = "reviewImport", sourcePath = source, profilePath = profile, path = Path.Combine(folder, "source", "beside.gkdb") }));
        var review = Sidecar.Ok(service, "databaseAction", new { action = "reviewImport", sourcePath = source, profilePath = profile, path = Path.Combine(folder, "shop", "b.gkdb") });
        // The licence check applies in an ordinary shop as well, and no target file is left
        // behind.
        Assert.Equal("License.Required", Sidecar.Error(service, "databaseAction", new { action = "createImport", reviewId = review.GetProperty("reviewId").GetString(), acknowledged = true }));
        Assert.False(File.Exists(Path.Combine(folder, "shop", "b.gkdb")));

        // A decision on the Outcomes map for code Q is refused as InvalidMapping.
        Assert.Equal("Import.InvalidMapping", Sidecar.Error(service, "databaseAction", new
        {
            action = "reviewImport", sourcePath = source, profilePath = profile, path = Path.Combine(folder, "shop", "d.gkdb"),
            decisions = new[] { new { map = "Outcomes", code = "Q", meaning = "Pass" } }
        }));

        // A mapping that names a column the source lacks is refused on review and on save.
        var document = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(profile))!;
        // Binds the gages field "model" to a source column named "model", which the source does
        // not have.
        document["tables"]!["gages"]!["fields"]!["model"] = "model";
        var missing = Path.Combine(folder, "missing.json");
        File.WriteAllText(missing, document.ToJsonString());
        Assert.Equal("Import.InvalidMapping", Sidecar.Error(service, "databaseAction", new { action = "reviewImport", sourcePath = source, profilePath = missing, path = Path.Combine(folder, "shop", "c.gkdb") }));
        Assert.Equal("Import.InvalidMapping", Sidecar.Error(service, "databaseAction", new
        {
            action = "saveImportProfile", sourcePath = source, displayName = "Broken", timeZoneId = "UTC",
            tables = document["tables"], path = Path.Combine(folder, "broken.json")
        }));
        // The refused save writes no file.
        Assert.False(File.Exists(Path.Combine(folder, "broken.json")));
    }

    /// <summary>
    /// Imports the practice database, opens the created shop and checks the importReview summary,
    /// paging, search and single-record view.
    /// </summary>
    [Fact]
    public void ImportReviewPagesSearchesAndShowsTheImportedRecords()
    {
        using var service = Sidecar.NewService();
        var imported = ImportSampleLegacy(service, ResetSample(service));
        Sidecar.Ok(service, "openStore", new { path = imported });

        var summary = Sidecar.Ok(service, "importReview", new { action = "summary" });
        // The summary counts twelve gages and lists a SCHEDULE_REVIEW issue.
        Assert.Equal(12, summary.GetProperty("areas").EnumerateArray().Single(a => a.GetProperty("area").GetString() == "gages").GetProperty("count").GetInt32());
        Assert.Contains(summary.GetProperty("issues").EnumerateArray(), i => i.GetProperty("code").GetString() == "SCHEDULE_REVIEW");

        var gages = Sidecar.Ok(service, "importReview", new { action = "page", area = "gages" });
        // A page with no offset returns all twelve gages at once, so the default page holds at
        // least twelve rows.
        Assert.Equal((12, 12), (gages.GetProperty("total").GetInt32(), gages.GetProperty("rows").GetArrayLength()));
        // With twelve calibrations, an offset of 10 leaves the last two.
        var later = Sidecar.Ok(service, "importReview", new { action = "page", area = "calibrations", offset = 10 });
        Assert.Equal(2, later.GetProperty("rows").GetArrayLength());
        var found = Sidecar.Ok(service, "importReview", new { action = "page", area = "gages", search = "LEG-007" });
        // Searching by the human ID returns the row keyed by source id "7".
        Assert.Equal("7", Assert.Single(found.GetProperty("rows").EnumerateArray()).GetProperty("key").GetString());

        var record = Sidecar.Ok(service, "importReview", new { action = "record", area = "gages", key = "7" });
        // The record keeps the source's original field values, here the serial column of gage 7.
        Assert.Equal("SAMPLE-LEG-007", record.GetProperty("original").GetProperty("fields").GetProperty("serial").GetProperty("value").GetString());
        // A key with no imported record returns Store.InvalidCommand.
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "importReview", new { action = "record", area = "gages", key = "999" }));
        // An unknown importReview action returns InvalidRequest.
        Assert.Equal("InvalidRequest", Sidecar.Error(service, "importReview", new { action = "delete" }));
    }
}
