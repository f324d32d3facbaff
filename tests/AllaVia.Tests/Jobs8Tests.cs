using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;
using SkiaSharp;
using UglyToad.PdfPig;

namespace AllaVia.Tests;

/// <summary>
/// Issue 8: gages, due board, shop settings, custody, usage, schedules, templates and procedures,
/// tried in the Sample Shop as the desktop app sends them.
/// </summary>
public sealed class Jobs8Tests
{
    private const string Mic1 = "10000000-0000-0000-0000-000000000001";
    private const string Mic2 = "10000000-0000-0000-0000-000000000003";
    private const string Std1 = "10000000-0000-0000-0000-000000000005";
    private const string Cal2 = "10000000-0000-0000-0000-000000000006";

    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    private static string Bundle(string name) => Path.Combine(AppContext.BaseDirectory, "SampleShop", name);

    /// <summary>A service with the Sample Shop open; returns the practice database path.</summary>
    private static string OpenSample(AppService service) =>
        Str(Sidecar.Ok(service, "databaseAction", new { action = "openSample" }), "path");

    /// <summary>The revision id of a saved term of a getPickListSettings list, by its name.</summary>
    private static string Term(JsonElement terms, string list, string name) => terms.GetProperty(list).EnumerateArray()
        .First(t => Str(t, "displayName") == name).GetProperty("revisionId").GetString()!;

    /// <summary>begin, 256 KiB chunks, then finish, as the desktop app sends a file.</summary>
    private static string Upload(AppService service, string method, object destination, string purpose, string filename, string mimeType, byte[] bytes)
    {
        var begin = method == "fileAction"
            ? (object)new { action = "begin", destination, purpose, filename, mimeType, length = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) }
            : new { action = "begin", destination, filename, mimeType, length = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
        var id = Str(Sidecar.Ok(service, method, begin), "id");
        for (var offset = 0; offset < bytes.Length; offset += 262_144)
            Sidecar.Ok(service, method, new { action = "chunk", destination, id, offset, bytes = bytes[offset..Math.Min(bytes.Length, offset + 262_144)] });
        Assert.True(Sidecar.Ok(service, method, new { action = "finish", destination, id }).GetProperty("complete").GetBoolean());
        return id;
    }

    private static object Schedule(string due) => new
    {
        meaning = 0, intervalValue = 12, intervalUnit = "months",
        lastCalibrationDate = DateOnly.Parse(due).AddYears(-1).ToString("yyyy-MM-dd"), nextDueDate = due
    };

    [Fact]
    public void GageReads_RegisterRecordScanOptionsIdsAndCloneDraft()
    {
        using var service = Sidecar.NewService();
        OpenSample(service);
        var rows = Sidecar.Ok(service, "getGageRegister").GetProperty("rows").EnumerateArray().Select(r => Str(r, "humanGageId")).ToArray();
        Assert.Equal(new[] { "CAL-001", "CAL-002", "IND-001", "MIC-001", "MIC-002", "STD-001" }, rows.Order());
        var record = Sidecar.Ok(service, "getGageRecord", new { gageUuid = Mic1 }).GetProperty("current");
        Assert.Equal("0-1 in outside micrometer", Str(record, "description"));

        Assert.Equal(Mic2, Str(Sidecar.Ok(service, "resolveGageScan", new { input = "MIC-002" }), "gageUuid"));
        Assert.Equal(Mic2, Str(Sidecar.Ok(service, "resolveGageScan", new { input = GageIdentityCode.Encode(Guid.Parse(Mic2)) }), "gageUuid"));
        Assert.Equal("notFound", Str(Sidecar.Ok(service, "resolveGageScan", new { input = "mic-002" }), "status"));
        Assert.Equal("invalid", Str(Sidecar.Ok(service, "resolveGageScan", new { input = "GK:!!" }), "status"));

        var options = Sidecar.Ok(service, "getGageOptions");
        Assert.Contains(options.GetProperty("statuses").EnumerateArray(), s => Str(s, "displayName") == "Awaiting initial calibration");
        var settings = Sidecar.Ok(service, "getPickListSettings");
        Assert.DoesNotContain(settings.GetProperty("statuses").EnumerateArray(), s => s.GetProperty("revisionId").ValueKind == JsonValueKind.Null);
        Term(settings, "kinds", "Micrometer");

        Assert.False(Sidecar.Ok(service, "checkGageId", new { humanGageId = "MIC-001" }).GetProperty("available").GetBoolean());
        Assert.True(Sidecar.Ok(service, "checkGageId", new { humanGageId = "MIC-001", gageUuid = Mic1 }).GetProperty("available").GetBoolean());
        Assert.True(Sidecar.Ok(service, "checkGageId", new { humanGageId = "MIC-003" }).GetProperty("available").GetBoolean());
        Assert.Equal("InvalidRequest", Sidecar.Error(service, "checkGageId", new { humanGageId = " " }));

        Assert.Equal("MIC-003", Str(Sidecar.Ok(service, "getGageIdAssistance", new { sourceGageUuid = Mic1 }), "possibleCandidate"));
        var clone = Sidecar.Ok(service, "getGageCloneDraft", new { sourceGageUuid = Mic2 });
        Assert.Equal("Awaiting initial calibration", Str(clone, "status"));
        Assert.Equal("Micrometer", Str(clone, "kind"));
        Assert.Equal(JsonValueKind.Null, clone.GetProperty("serialNumber").ValueKind);
        Assert.Equal(3, clone.GetProperty("testPoints").GetArrayLength());
    }

    [Fact]
    public void SaveGage_NewWithPhotoAndFileThenEdited_StaleVersionAndDuplicateIdRefused()
    {
        using var service = Sidecar.NewService();
        var path = OpenSample(service);
        var due = DateOnly.FromDateTime(DateTime.Today).AddDays(180);
        var destination = new { kind = "new", id = Guid.NewGuid().ToString("D"), revision = (string?)null };
        var png = File.ReadAllBytes(Bundle("sample-micrometer.png"));
        var pdf = File.ReadAllBytes(Bundle("sample-vendor-certificate.pdf"));
        var photo = Upload(service, "fileAction", destination, "photo", "mic.png", "image/png", png);
        var cert = Upload(service, "fileAction", destination, "evidence", "cert.pdf", "application/pdf", pdf);
        var version = Str(Sidecar.Ok(service, "fileAction", new { action = "list", destination }).GetProperty("saved"), "version");
        var record = new Dictionary<string, object?>
        {
            ["humanGageId"] = "MIC-003", ["description"] = "2-3 in micrometer", ["ownershipKind"] = "shop",
            ["kind"] = new { displayName = "Micrometer" }, ["status"] = new { displayName = "Available" },
            ["schedule"] = Schedule(due.ToString("yyyy-MM-dd")),
        };
        var saved = Sidecar.Ok(service, "saveGage", new
        {
            record, fileDraft = new { destination, add = new[] { cert }, remove = Array.Empty<string>(), expectedVersion = version, photo }
        });
        Assert.True(saved.GetProperty("write").GetProperty("created").GetBoolean());
        Assert.Equal("Future", Str(saved, "boardBucket"));
        var uuid = Guid.Parse(Str(saved.GetProperty("write"), "gageUuid"));
        var revision = Str(saved.GetProperty("write"), "revisionId");
        var stored = StoreReader.ReadGageRecord(path, uuid).Current;
        Assert.Equal(png, stored.Photo!.Bytes);
        Assert.Equal(due, stored.NextDueDate);
        Assert.Equal("cert.pdf", StoreReader.ReadRecordFiles(path, "gage", uuid.ToString("D"), false, false).Files.Single().Filename);

        record["gageUuid"] = uuid;
        record["expectedRevisionId"] = revision;
        record["description"] = "2-3 in outside micrometer";
        var edited = Sidecar.Ok(service, "saveGage", new { record });
        Assert.False(edited.GetProperty("write").GetProperty("created").GetBoolean());
        Assert.Equal("2-3 in outside micrometer", StoreReader.ReadGageRecord(path, uuid).Current.Description);
        record["description"] = "stale";
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "saveGage", new { record }));

        record.Remove("gageUuid");
        record.Remove("expectedRevisionId");
        Assert.Equal("Store.DuplicateGageId", Sidecar.Error(service, "saveGage", new { record }));
        record["humanGageId"] = "";
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "saveGage", new { record }));
        Assert.Equal(7, StoreReader.ReadGageRegister(path, due).Rows.Count);
    }

    [Fact]
    public void SavedTerms_RenameMergeAndRetire()
    {
        using var service = Sidecar.NewService();
        OpenSample(service);
        var terms = Sidecar.Ok(service, "getPickListSettings");
        var rename = Sidecar.Ok(service, "changeSavedTerm", new
        {
            request = new { requestId = Guid.NewGuid().ToString(), operation = "edit", category = "storage_location", targetType = "place", revisionId = Term(terms, "storageLocations", "Lathe 2"), displayName = "Lathe 2 (east)" }
        });
        Assert.StartsWith("term-change:", Str(rename, "receiptId"));
        Assert.Contains(Sidecar.Ok(service, "getGageRegister").GetProperty("rows").EnumerateArray(), r => r.GetProperty("storageLocation").GetString() == "Lathe 2 (east)");

        var merge = new { requestId = Guid.NewGuid().ToString(), operation = "merge", category = "owner", targetType = "person", revisionId = Term(terms, "owners", "Sample vendor technician"), keepRevisionId = Term(terms, "owners", "Sam Rivera") };
        var owners = Sidecar.Ok(service, "changeSavedTerm", new { request = merge }).GetProperty("terms").GetProperty("owners");
        var merged = owners.EnumerateArray().Single(t => Str(t, "displayName") == "Sample vendor technician");
        Assert.True(merged.GetProperty("isRetired").GetBoolean());
        Assert.Equal("Sam Rivera", Str(merged, "mergedInto"));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "changeSavedTerm", new { request = merge with { keepRevisionId = Term(terms, "owners", "Alex Morgan") } }));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "changeSavedTerm", new
        {
            request = new { requestId = Guid.NewGuid().ToString(), operation = "edit", category = "owner", targetType = "person", revisionId = Term(terms, "owners", "Alex Morgan"), displayName = " " }
        }));

        var kinds = Sidecar.Ok(service, "retirePickListTerm", new { category = "kind", revisionId = Term(terms, "kinds", "Gage blocks"), targetType = "pick_list_item" })
            .GetProperty("terms").GetProperty("kinds");
        Assert.True(kinds.EnumerateArray().Single(t => Str(t, "displayName") == "Gage blocks").GetProperty("isRetired").GetBoolean());
        Sidecar.Ok(service, "retirePickListTerm", new { category = "storage_location", revisionId = Term(terms, "storageLocations", "Standards cabinet"), targetType = "place" });
        Assert.DoesNotContain(Sidecar.Ok(service, "getGageOptions").GetProperty("storageLocations").EnumerateArray(), t => Str(t, "displayName") == "Standards cabinet");
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "retirePickListTerm", new { category = "kind", revisionId = Term(terms, "kinds", "Gage blocks"), targetType = "pick_list_item" }));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "retirePickListTerm", new { category = "kind", revisionId = Term(terms, "kinds", "Caliper"), targetType = "person" }));
    }

    [Fact]
    public void DueBoard_BucketsGagesByTheirDates_PrintOverdueNamesTheOverdueOnes()
    {
        using var service = Sidecar.NewService();
        OpenSample(service);
        const string asOf = "2031-06-15";
        void Save(string id, string due, int? grace = null, bool inDueList = true) => Sidecar.Ok(service, "saveGage", new
        {
            asOf,
            record = new
            {
                humanGageId = id, description = "Board gage " + id, ownershipKind = "shop", gracePeriodDays = grace,
                status = new { displayName = inDueList ? "Available" : "In storage" }, statusParticipatesInDueList = inDueList,
                schedule = Schedule(due)
            }
        });
        Save("BRD-1", "2031-06-10", grace: 10);
        Save("BRD-2", "2031-05-01");
        Save("BRD-3", "2031-06-25");
        Save("BRD-4", "2031-05-01", inDueList: false);
        var board = Sidecar.Ok(service, "getDueBoard", new { asOf });
        Assert.Equal(asOf, Str(board, "asOf"));
        var buckets = board.GetProperty("rows").EnumerateArray().Where(r => Str(r, "humanId").StartsWith("BRD-"))
            .ToDictionary(r => Str(r, "humanId"), r => Str(r, "bucket"));
        Assert.Equal(new Dictionary<string, string> { ["BRD-1"] = "Overdue", ["BRD-2"] = "OverdueBeyondGrace", ["BRD-3"] = "DueSoon", ["BRD-4"] = "Excluded" }, buckets);
        var counts = board.GetProperty("counts").EnumerateArray().ToDictionary(c => Str(c, "bucket"), c => c.GetProperty("count").GetInt32());
        Assert.Equal(Enum.GetNames<AllaVia.Due.DueBucket>().Order(), counts.Keys.Order());
        Assert.Equal(board.GetProperty("rows").GetArrayLength(), counts.Values.Sum());
        Assert.True(counts["Overdue"] >= 1 && counts["DueSoon"] >= 1);
        Assert.Equal("InvalidAsOf", Sidecar.Error(service, "getDueBoard", new { asOf = "15/06/2031" }));

        var pdf = Str(Sidecar.Ok(service, "printOverdue", new { asOf }), "path");
        using var document = PdfDocument.Open(pdf);
        var text = string.Join(" ", document.GetPages().Select(p => p.Text));
        Assert.Contains("BRD-1", text);
        Assert.Contains("BRD-2", text);
        Assert.DoesNotContain("BRD-3", text);
        Assert.DoesNotContain("BRD-4", text);
    }

    [Fact]
    public void ShopSettings_CompanyLogoNumberingCalendarsAndStatusRule()
    {
        using var service = Sidecar.NewService();
        var path = OpenSample(service);
        var settings = Sidecar.Ok(service, "shopSettingsAction", new { action = "read" });
        var company = JsonSerializer.Deserialize<Dictionary<string, object?>>(settings.GetProperty("current").GetRawText())!;
        foreach (var key in new[] { "timeZoneId", "logoContentSha256", "licensedToDisplayName", "dueListHorizonDays", "includePastDue", "entityId", "externalKey", "supersedesRevisionId" })
            company.Remove(key);
        company["expectedRevisionId"] = company["revisionId"];
        company["requestId"] = Guid.NewGuid();
        company["certificateStatement"] = "Practice statement.";
        Sidecar.Ok(service, "shopSettingsAction", new { action = "company", input = company });
        Assert.Equal("Practice statement.", StoreReader.ReadShopSettings(path).Current.CertificateStatement);
        company["requestId"] = Guid.NewGuid();
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "shopSettingsAction", new { action = "company", input = company }));
        company["displayName"] = "Renamed Shop";
        Assert.Equal("Sample.IdentityLocked", Sidecar.Error(service, "shopSettingsAction", new { action = "company", input = company }));

        // A chosen PNG or JPEG logo is prepared as the stored PNG through the imaging stand-in.
        using var bitmap = new SKBitmap(64, 48);
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.SteelBlue);
        using var image = SKImage.FromBitmap(bitmap);
        foreach (var format in new[] { SKEncodedImageFormat.Png, SKEncodedImageFormat.Jpeg })
        {
            var logo = Convert.FromBase64String(Str(Sidecar.Ok(service, "shopSettingsAction",
                new { action = "logo", bytes = image.Encode(format, 90).ToArray() }), "logoPng"));
            using var decoded = SKBitmap.Decode(logo);
            Assert.Equal((64, 48), (decoded.Width, decoded.Height));
            Assert.Equal(0x89, logo[0]);
        }
        Assert.Equal("Logo.Invalid", Sidecar.Error(service, "shopSettingsAction", new { action = "logo", bytes = "not base64!" }));

        var certificate = new { expectedRevisionId = (string?)null, prefix = "CAL-", padWidth = 5, nextValue = "120" };
        var gage = new { expectedRevisionId = (string?)null, prefix = "MIC-", padWidth = 3, nextValue = "1" };
        Assert.Equal("CAL-00120", Str(Sidecar.Ok(service, "shopSettingsAction", new { action = "previewNumbering", input = certificate }), "number"));
        Assert.Equal("MIC-003", Str(Sidecar.Ok(service, "shopSettingsAction", new { action = "previewGageNumbering", input = gage }), "number"));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "shopSettingsAction", new { action = "previewNumbering", input = certificate with { nextValue = "abc" } }));
        company["displayName"] = StoreReader.ReadShopSettings(path).Current.DisplayName;
        company["requestId"] = Guid.NewGuid();
        company["expectedRevisionId"] = StoreReader.ReadShopSettings(path).Current.RevisionId;
        company["certificateNumbering"] = certificate;
        company["gageNumbering"] = gage;
        Sidecar.Ok(service, "shopSettingsAction", new { action = "numbering", input = company });
        Assert.Equal("CAL-", StoreReader.ReadShopSettings(path).CertificateNumbering.Prefix);
        var offer = Sidecar.Ok(service, "shopSettingsAction", new { action = "offerGageNumber" }).GetProperty("offer");
        Assert.Equal("MIC-003", Str(offer, "number"));
        var requestId = Guid.NewGuid();
        var saved = Sidecar.Ok(service, "saveGage", new
        {
            record = new { humanGageId = "MIC-003", ownershipKind = "shop", numberClaim = new { requestId, expectedSequenceRevisionId = Str(offer, "sequenceRevisionId"), shownId = "MIC-003" } }
        });
        var resolved = Sidecar.Ok(service, "shopSettingsAction", new { action = "resolveGageNumber", requestId }).GetProperty("result");
        Assert.Equal(Str(saved.GetProperty("write"), "gageUuid"), Str(resolved, "gageUuid"));
        Assert.Equal(JsonValueKind.Null, Sidecar.Ok(service, "shopSettingsAction", new { action = "resolveGageNumber", requestId = Guid.NewGuid() }).GetProperty("result").ValueKind);
        Assert.Equal("MIC-004", Str(Sidecar.Ok(service, "shopSettingsAction", new { action = "offerGageNumber" }).GetProperty("offer"), "number"));

        var calendar = new
        {
            requestId = Guid.NewGuid(), expectedRevisionId = (string?)null, name = "Main shop", weeklySkipDayMask = 65, defaultDirection = "forward",
            isRetired = false, dates = new object[] { new { localDate = "2026-12-25", name = "Christmas" }, new { localDate = "2027-01-01" } }
        };
        Sidecar.Ok(service, "shopSettingsAction", new { action = "calendars", input = calendar });
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "shopSettingsAction", new { action = "calendar", input = calendar with { requestId = Guid.NewGuid(), name = "Closed", weeklySkipDayMask = 127 } }));
        var calendars = Sidecar.Ok(service, "shopSettingsAction", new { action = "readCalendars" });
        Assert.Equal(2, calendars.EnumerateArray().Single().GetProperty("current").GetProperty("dates").GetArrayLength());

        var available = Term(Sidecar.Ok(service, "getPickListSettings"), "statuses", "Available");
        Assert.NotEmpty(Sidecar.Ok(service, "shopSettingsAction", new { action = "readStatusRule", revisionId = available }).GetProperty("gages").EnumerateArray());
        var rule = new { requestId = Guid.NewGuid(), statusRevisionId = available, participatesInDueList = false, reason = "Available gages wait in the crib." };
        var review = Sidecar.Ok(service, "shopSettingsAction", new { action = "previewStatusRule", input = rule });
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "shopSettingsAction", new { action = "previewStatusRule", input = rule with { reason = "" } }));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "shopSettingsAction", new { action = "statusRule", input = rule, reviewHash = "00" }));
        Sidecar.Ok(service, "shopSettingsAction", new { action = "statusRule", input = rule, reviewHash = Str(review, "reviewHash") });
        Assert.False(Sidecar.Ok(service, "getPickListSettings").GetProperty("statuses").EnumerateArray()
            .Single(s => Str(s, "displayName") == "Available").GetProperty("participatesInDueList").GetBoolean());
        Assert.Equal("InvalidRequest", Sidecar.Error(service, "shopSettingsAction", new { action = "nope" }));
    }

    [Fact]
    public void Custody_ScanCodesKitsAndCheckOutThenIn()
    {
        using var service = Sidecar.NewService();
        OpenSample(service);
        Assert.Equal("matched", Str(Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "scanCode", code = "BADGE-ALEX" }), "status"));
        Assert.Equal("not-found", Str(Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "scanCode", code = "BADGE-SAM" }), "status"));
        var scan = new { requestId = Guid.NewGuid(), expectedRevisionId = (string?)null, kind = "person", code = "BADGE-SAM", value = "Sam Rivera" };
        Assert.False(Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "scanCodeRequest", input = scan }).GetBoolean());
        Sidecar.Ok(service, "custodyAction", new { action = "saveScanCode", input = scan });
        Assert.True(Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "scanCodeRequest", input = scan }).GetBoolean());
        Assert.Equal(3, Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "scanCodes" }).GetArrayLength());
        Assert.Equal("Sam Rivera", Str(Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "scanCode", code = "badge-sam" })
            .GetProperty("matches")[0], "value"));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "custodyAction", new { action = "saveScanCode", input = scan with { requestId = Guid.NewGuid(), code = "BADGE-ALEX" } }));

        var kit = new { requestId = Guid.NewGuid(), expectedRevisionId = (string?)null, name = "Lathe kit", description = "Two micrometers", gageUuids = new[] { Mic1, Mic2 }, isRetired = false };
        Sidecar.Ok(service, "custodyAction", new { action = "saveKit", input = kit });
        Assert.True(Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "kitRequest", input = kit }).GetBoolean());
        var kits = Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "kits" });
        Assert.Equal(2, kits.EnumerateArray().Single(k => Str(k, "name") == "Lathe kit").GetProperty("gages").GetArrayLength());
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "custodyAction", new { action = "saveKit", input = kit with { requestId = Guid.NewGuid() } }));

        var custody = Sidecar.Ok(service, "custodyAction", new { action = "read", gageUuid = Mic1 });
        var checkout = new
        {
            requestId = Guid.NewGuid(), gageUuid = Mic1, expectedTransactionId = custody.GetProperty("latestTransactionId").GetString(), kind = "checkout",
            holder = "Sam Rivera", destination = "Lathe 2", jobReference = "JOB-204", note = (string?)null
        };
        Sidecar.Ok(service, "custodyAction", new { action = "record", input = checkout });
        custody = Sidecar.Ok(service, "custodyAction", new { action = "read", gageUuid = Mic1 });
        Assert.Equal("Sam Rivera", Str(custody.GetProperty("checkout"), "holder"));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "custodyAction", new { action = "record", input = checkout with { requestId = Guid.NewGuid() } }));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "custodyAction", new { action = "record", input = checkout with { requestId = Guid.NewGuid(), kind = "checkin" } }));
        Sidecar.Ok(service, "custodyAction", new
        {
            action = "record",
            input = checkout with { requestId = Guid.NewGuid(), expectedTransactionId = Str(custody, "latestTransactionId"), kind = "return", holder = null, destination = null, jobReference = null, note = "Returned clean" }
        });
        custody = Sidecar.Ok(service, "custodyAction", new { action = "read", gageUuid = Mic1 });
        Assert.Equal(JsonValueKind.Null, custody.GetProperty("checkout").ValueKind);
        Assert.Equal(2, custody.GetProperty("history").GetArrayLength());
    }

    [Fact]
    public void Usage_ConfigureReadingsAndBaseline()
    {
        using var service = Sidecar.NewService();
        OpenSample(service);
        var usage = Sidecar.Ok(service, "usageAction", new { action = "read", gageUuid = Cal2 });
        Assert.Equal("Not configured", Str(usage.GetProperty("summary"), "state"));
        var configure = new
        {
            requestId = Guid.NewGuid(), gageUuid = Cal2, expectedRevisionId = (string?)null, kind = "configure", reading = (string?)null, reason = "Track cycles",
            enabled = true, unit = "cycles", limit = "1000", countingRule = "One cycle per part", enforcement = "warn", calibrationRevisionId = (string?)null
        };
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "usageAction", new { action = "record", input = configure with { limit = "0" } }));
        var row = Sidecar.Ok(service, "usageAction", new { action = "record", input = configure });
        row = Sidecar.Ok(service, "usageAction", new { action = "record", input = configure with { requestId = Guid.NewGuid(), expectedRevisionId = Str(row, "revisionId"), kind = "reading", reading = "250", reason = null } });
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "usageAction", new { action = "record", input = configure with { requestId = Guid.NewGuid(), expectedRevisionId = Str(row, "revisionId"), kind = "reading", reading = "200", reason = null } }));
        var baseline = Str(Sidecar.Ok(service, "usageAction", new { action = "read", gageUuid = Cal2 }).GetProperty("baselineOptions")[0], "revisionId");
        row = Sidecar.Ok(service, "usageAction", new { action = "record", input = configure with { requestId = Guid.NewGuid(), expectedRevisionId = Str(row, "revisionId"), kind = "baseline", reading = "250", reason = "Count from the last calibration", calibrationRevisionId = baseline } });
        Sidecar.Ok(service, "usageAction", new { action = "record", input = configure with { requestId = Guid.NewGuid(), expectedRevisionId = Str(row, "revisionId"), kind = "reading", reading = "1050", reason = null } });
        usage = Sidecar.Ok(service, "usageAction", new { action = "read", gageUuid = Cal2 });
        Assert.Equal(("Within usage limit", "800", "200"), (Str(usage.GetProperty("summary"), "state"), Str(usage.GetProperty("summary"), "consumed"), Str(usage.GetProperty("summary"), "remaining")));
        Assert.Equal(4, usage.GetProperty("history").GetArrayLength());
        Assert.Equal("200", Sidecar.Ok(service, "getGageRegister").GetProperty("rows").EnumerateArray().Single(r => Str(r, "gageUuid") == Cal2).GetProperty("usageRemaining").GetString());
    }

    [Fact]
    public void Schedule_ConfigurePauseAndResumeAfterReview()
    {
        using var service = Sidecar.NewService();
        var path = OpenSample(service);
        var before = Sidecar.Ok(service, "scheduleAction", new { action = "read", gageUuid = Cal2 });
        var configure = new
        {
            requestId = Guid.NewGuid(), gageUuid = Cal2, gageRevisionId = Str(before, "gageRevisionId"), kind = "configure", reason = "Calibrate each January",
            calendarAnchorDate = (string?)"2027-01-15"
        };
        var review = Sidecar.Ok(service, "scheduleAction", new { action = "preview", input = configure });
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "scheduleAction", new { action = "preview", input = configure with { reason = "" } }));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "scheduleAction", new { action = "save", input = configure, reviewHash = "00" }));
        Sidecar.Ok(service, "scheduleAction", new { action = "save", input = configure, reviewHash = Str(review, "reviewHash") });
        Sidecar.Ok(service, "scheduleAction", new { action = "save", input = configure, reviewHash = Str(review, "reviewHash") });
        var after = Sidecar.Ok(service, "scheduleAction", new { action = "read", gageUuid = Cal2 });
        Assert.Equal("2027-01-15", Str(after.GetProperty("schedule"), "calendarAnchorDate"));
        Assert.NotEqual(Str(before, "gageRevisionId"), Str(after, "gageRevisionId"));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "scheduleAction", new { action = "preview", input = configure with { requestId = Guid.NewGuid() } }));

        var due = StoreReader.ReadGageRecord(path, Guid.Parse(Std1)).Current.NextDueDate;
        var pause = configure with { requestId = Guid.NewGuid(), gageUuid = Std1, gageRevisionId = Str(Sidecar.Ok(service, "scheduleAction", new { action = "read", gageUuid = Std1 }), "gageRevisionId"), kind = "pause", reason = "Into storage", calendarAnchorDate = null };
        Sidecar.Ok(service, "scheduleAction", new { action = "save", input = pause, reviewHash = Str(Sidecar.Ok(service, "scheduleAction", new { action = "preview", input = pause }), "reviewHash") });
        Assert.Equal("Paused", Str(Sidecar.Ok(service, "getDueBoard").GetProperty("rows").EnumerateArray().Single(r => Str(r, "gageUuid") == Std1), "bucket"));
        var resume = pause with { requestId = Guid.NewGuid(), gageRevisionId = Str(Sidecar.Ok(service, "scheduleAction", new { action = "read", gageUuid = Std1 }), "gageRevisionId"), kind = "resume", reason = "Back in use" };
        Sidecar.Ok(service, "scheduleAction", new { action = "save", input = resume, reviewHash = Str(Sidecar.Ok(service, "scheduleAction", new { action = "preview", input = resume }), "reviewHash") });
        Assert.Equal(due, StoreReader.ReadGageRecord(path, Guid.Parse(Std1)).Current.NextDueDate);
        Assert.Equal("Future", Str(Sidecar.Ok(service, "getDueBoard").GetProperty("rows").EnumerateArray().Single(r => Str(r, "gageUuid") == Std1), "bucket"));
    }

    [Fact]
    public void ShopTemplates_SaveListPreviewAndEdit()
    {
        using var service = Sidecar.NewService();
        OpenSample(service);
        Assert.Equal(0, Sidecar.Ok(service, "shopTemplateAction", new { action = "list" }).GetArrayLength());
        var source = Str(Sidecar.Ok(service, "getGageRecord", new { gageUuid = Mic2 }).GetProperty("current"), "revisionId");
        var input = new { requestId = Guid.NewGuid(), expectedRevisionId = (string?)null, name = "Outside micrometer", description = "Three points", sourceGageRevisionId = source };
        var saved = Sidecar.Ok(service, "shopTemplateAction", new { action = "save", input });
        Assert.Equal(Str(saved, "revisionId"), Str(Sidecar.Ok(service, "shopTemplateAction", new { action = "save", input }), "revisionId"));
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "shopTemplateAction", new { action = "save", input = input with { requestId = Guid.NewGuid(), name = "" } }));
        var preview = Sidecar.Ok(service, "shopTemplateAction", new { action = "preview", revisionId = Str(saved, "revisionId") });
        Assert.Equal("MIC-002", Str(preview.GetProperty("version"), "sourceGageId"));
        Assert.Equal(3, preview.GetProperty("setup").GetProperty("testPoints").GetArrayLength());
        var edit = input with { requestId = Guid.NewGuid(), expectedRevisionId = Str(saved, "revisionId"), name = "Outside micrometer 1-2 in" };
        Sidecar.Ok(service, "shopTemplateAction", new { action = "save", input = edit });
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "shopTemplateAction", new { action = "save", input = edit with { requestId = Guid.NewGuid() } }));
        var list = Sidecar.Ok(service, "shopTemplateAction", new { action = "list" }).EnumerateArray().Single();
        Assert.Equal("Outside micrometer 1-2 in", Str(list.GetProperty("current").GetProperty("template"), "name"));
        Assert.Equal(2, list.GetProperty("history").GetArrayLength());
    }

    [Fact]
    public void Procedures_TextAndDocumentSavedPreviewedAndExported()
    {
        var exports = Directory.CreateTempSubdirectory("allavia-jobs8-out-").FullName;
        using var service = new AppService(Directory.CreateTempSubdirectory("allavia-state-").FullName,
            new AttachmentAccess(Directory.CreateTempSubdirectory("allavia-cache-").FullName, chooseCopy: name => Path.Combine(exports, name)));
        var path = OpenSample(service);
        var record = new
        {
            requestId = Guid.NewGuid(), entityId = (string?)null, expectedRevisionId = (string?)null, procedureIdentity = "WI-010", revisionCode = "A",
            title = "Micrometer check", text = "Clean anvils. Check zero.", effectiveDate = "2026-12-01"
        };
        var first = Sidecar.Ok(service, "saveProcedure", new { record });
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "saveProcedure", new { record = record with { requestId = Guid.NewGuid(), title = "" } }));
        var edit = record with { requestId = Guid.NewGuid(), entityId = Str(first, "entityId"), expectedRevisionId = Str(first, "revisionId"), revisionCode = "B", text = "Clean anvils. Check zero twice." };
        var second = Sidecar.Ok(service, "saveProcedure", new { record = edit });
        Assert.Equal("Store.InvalidCommand", Sidecar.Error(service, "saveProcedure", new { record = edit with { requestId = Guid.NewGuid(), revisionCode = "C" } }));
        Assert.Equal(new[] { "B", "A" }, Sidecar.Ok(service, "getProcedureHistory", new { entityId = Str(first, "entityId") }).EnumerateArray().Select(r => Str(r, "revisionCode")));

        var destination = new { kind = "instruction-new", id = Guid.NewGuid().ToString("D"), revision = (string?)null };
        var pdf = File.ReadAllBytes(Bundle("sample-vendor-certificate.pdf"));
        var discarded = Str(Sidecar.Ok(service, "procedureDocumentAction", new { action = "begin", destination, filename = "x.pdf", mimeType = "application/pdf", length = pdf.Length, sha256 = Convert.ToHexString(SHA256.HashData(pdf)) }), "id");
        Sidecar.Ok(service, "procedureDocumentAction", new { action = "chunk", destination, id = discarded, offset = 0, bytes = pdf[..1000] });
        Assert.Equal(1000, Sidecar.Ok(service, "procedureDocumentAction", new { action = "resume", destination, id = discarded }).GetProperty("offset").GetInt64());
        Assert.True(Sidecar.Ok(service, "procedureDocumentAction", new { action = "discard", destination, id = discarded }).GetProperty("discarded").GetBoolean());
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "procedureDocumentAction", new { action = "resume", destination, id = discarded }));
        var draft = Upload(service, "procedureDocumentAction", destination, "evidence", "wi-020.pdf", "application/pdf", pdf);
        Assert.Equal("image/png", Str(Sidecar.Ok(service, "procedureDocumentAction", new { action = "previewDraft", destination, id = draft }), "mimeType"));
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "procedureDocumentAction", new { action = "previewDraft", destination = destination with { id = Guid.NewGuid().ToString("D") }, id = draft }));
        var document = Sidecar.Ok(service, "saveProcedure", new
        {
            record = new
            {
                requestId = Guid.NewGuid(), procedureIdentity = "WI-020", revisionCode = "1", title = "Vendor certificate review", text = "", mediaType = "application/pdf",
                contentKind = "document", effectiveDate = "2026-12-01", draftToken = destination.id, documentDraft = new { destination, id = draft }
            }
        });
        Assert.Equal(2, Sidecar.Ok(service, "getProcedureLibrary").GetProperty("rows").GetArrayLength());

        var saved = new { kind = "instruction", id = Str(document, "entityId"), revision = Str(document, "revisionId") };
        Assert.Equal("image/png", Str(Sidecar.Ok(service, "procedureDocumentAction", new { action = "preview", destination = saved }), "mimeType"));
        Sidecar.Ok(service, "procedureDocumentAction", new { action = "export", destination = saved });
        var text = new { kind = "instruction", id = Str(second, "entityId"), revision = Str(second, "revisionId") };
        Assert.Equal("Files.PreviewUnavailable", Sidecar.Error(service, "procedureDocumentAction", new { action = "preview", destination = text }));
        Sidecar.Ok(service, "procedureDocumentAction", new { action = "export", destination = text });
        var copies = Directory.GetFiles(exports).ToDictionary(Path.GetExtension, File.ReadAllBytes);
        Assert.Equal(pdf, copies[".pdf"]);
        Assert.Equal("Clean anvils. Check zero twice.", System.Text.Encoding.UTF8.GetString(copies[".txt"]).Trim('\uFEFF'));
        Assert.Equal("Vendor certificate review", StoreReader.ReadProcedureLibrary(path).Rows.Single(r => r.ProcedureIdentity == "WI-020").Title);
    }

    [Fact]
    public void OutsideTheSampleShop_WritesNeedALicenceWhileReadsAnswer()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("allavia-jobs8-").FullName, "Shop.gkdb");
        File.Copy(Bundle("sample-shop.gkdb"), path);
        using var service = Sidecar.NewService();
        Sidecar.Ok(service, "openStore", new { path });
        Assert.Equal(6, Sidecar.Ok(service, "getGageRegister").GetProperty("rows").GetArrayLength());
        Sidecar.Ok(service, "getDueBoard");
        Sidecar.Ok(service, "shopSettingsAction", new { action = "read" });
        Sidecar.Ok(service, "custodyAction", new { action = "read", resource = "kits" });
        Assert.Equal("License.Required", Sidecar.Error(service, "saveGage", new { record = new { humanGageId = "X-1", ownershipKind = "shop" } }));
        Assert.Equal("License.Required", Sidecar.Error(service, "shopSettingsAction", new { action = "logo", bytes = "AA==" }));
        Assert.Equal("License.Required", Sidecar.Error(service, "custodyAction", new { action = "saveKit", input = new { name = "Kit" } }));
        Assert.Equal("License.Required", Sidecar.Error(service, "usageAction", new { action = "record", input = new { kind = "reading" } }));
        Assert.Equal("License.Required", Sidecar.Error(service, "scheduleAction", new { action = "save", input = new { kind = "pause" } }));
        Assert.Equal("License.Required", Sidecar.Error(service, "saveProcedure", new { record = new { title = "T" } }));
        Assert.Equal("License.Required", Sidecar.Error(service, "retirePickListTerm", new { category = "kind", revisionId = "x", targetType = "pick_list_item" }));
    }
}
