/*
 * Drives the sidecar protocol against the Sample Shop as the desktop app does. Each test makes a
 * service, opens the practice database through databaseAction openSample, sends requests through
 * the Ok and Err helpers and checks the JSON replies, sometimes reading the store directly with
 * StoreReader. Writes share one shape: a requestId, the revision or transaction id returned by the
 * last read or write, and, for some changes, a preview whose reviewHash the save must echo. A
 * stale id, a wrong hash or blank required text is refused as Store.InvalidCommand. Files go up in
 * chunks through Upload before the save that attaches them. The last test opens a copy of the
 * sample database at another path, where reads answer and writes need a licence.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;
using SkiaSharp;
using UglyToad.PdfPig;

namespace AllaVia.Tests;

/// <summary>
/// Gages, due board, shop settings, custody, usage, schedules, templates and procedures,
/// tried in the Sample Shop as the desktop app sends them.
/// </summary>
public sealed class GageRegisterTests
{
    /// <summary>
    /// Fixed gage UUIDs in the Sample Shop: Mic1 holds MIC-001 and Mic2 holds MIC-002, as the scan
    /// and ID checks below show.
    /// </summary>
    private const string Mic1 = "10000000-0000-0000-0000-000000000001";
    private const string Mic2 = "10000000-0000-0000-0000-000000000003";
    private const string Std1 = "10000000-0000-0000-0000-000000000005";
    private const string Cal2 = "10000000-0000-0000-0000-000000000006";

    /// <summary>
    /// The refusal code the tests expect for stale, duplicate or invalid writes.
    /// </summary>
    private const string Invalid = "Store.InvalidCommand";

    /// <summary>
    /// Throws if the property is missing or is not a string.
    /// </summary>
    private static string Str(JsonElement e, string name) => e.GetProperty(name).GetString()!;

    private static JsonElement Ok(AppService s, string method, object? parameters = null) => Sidecar.Ok(s, method, parameters);

    private static string Err(AppService s, string method, object? parameters = null) => Sidecar.Error(s, method, parameters);

    /// <summary>
    /// A file from the Sample Shop folder in the test output folder.
    /// </summary>
    private static string Bundle(string name) => Path.Combine(AppContext.BaseDirectory, "SampleShop", name);

    /// <summary>Opens the Sample Shop; returns the practice database path.</summary>
    private static string OpenSample(AppService s) =>
        Str(Ok(s, "databaseAction", new { action = "openSample" }), "path");

    /// <summary>The revision id of a saved term of a getPickListSettings list, by its name.</summary>
    private static string Term(JsonElement terms, string list, string name) => terms.GetProperty(list).EnumerateArray()
        .First(t => Str(t, "displayName") == name).GetProperty("revisionId").GetString()!;

    /// <summary>begin, 256 KiB chunks, then finish, as the desktop app sends a file.</summary>
    private static string Upload(AppService s, string method, object destination, string purpose, string filename, string mimeType, byte[] bytes)
    {
        // fileAction's begin also carries a purpose; procedureDocumentAction's does not. The cast
        // gives both arms of the conditional one type, since the two anonymous types differ. The
        // length and the uppercase hex SHA-256 declare the whole file before any chunk is sent.
        var begin = method == "fileAction"
            ? (object)new { action = "begin", destination, purpose, filename, mimeType, length = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) }
            : new { action = "begin", destination, filename, mimeType, length = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) };
        var id = Str(Ok(s, method, begin), "id");
        // Sends 262,144-byte (256 KiB) slices at increasing offsets, and the last slice may be
        // shorter. For example, a 600,000-byte file goes as offsets 0, 262,144 and 524,288, the
        // last slice being 75,712 bytes. An empty file sends no chunk at all.
        for (var offset = 0; offset < bytes.Length; offset += 262_144)
            Ok(s, method, new { action = "chunk", destination, id, offset, bytes = bytes[offset..Math.Min(bytes.Length, offset + 262_144)] });
        // finish must report complete. The returned upload id is what a later save or preview
        // refers to.
        Assert.True(Ok(s, method, new { action = "finish", destination, id }).GetProperty("complete").GetBoolean());
        return id;
    }

    /// <summary>
    /// A 12-month schedule whose last calibration is exactly one year before the due date: due
    /// "2031-06-10" gives a last calibration of "2030-06-10".
    /// </summary>
    private static object Schedule(string due) => new
    {
        meaning = 0, intervalValue = 12, intervalUnit = "months",
        lastCalibrationDate = DateOnly.Parse(due).AddYears(-1).ToString("yyyy-MM-dd"), nextDueDate = due
    };

    [Fact]
    public void GageReads_RegisterRecordScanOptionsIdsAndCloneDraft()
    {
        using var s = Sidecar.NewService();
        OpenSample(s);
        var rows = Ok(s, "getGageRegister").GetProperty("rows").EnumerateArray().Select(r => Str(r, "humanGageId")).ToArray();
        // Sorted, so the register's row order does not matter.
        Assert.Equal(new[] { "CAL-001", "CAL-002", "IND-001", "MIC-001", "MIC-002", "STD-001" }, rows.Order());
        var record = Ok(s, "getGageRecord", new { gageUuid = Mic1 }).GetProperty("current");
        Assert.Equal("0-1 in outside micrometer", Str(record, "description"));

        Assert.Equal(Mic2, Str(Ok(s, "resolveGageScan", new { input = "MIC-002" }), "gageUuid"));
        // A gage's encoded identity code resolves to the same UUID as its human ID.
        Assert.Equal(Mic2, Str(Ok(s, "resolveGageScan", new { input = GageIdentityCode.Encode(Guid.Parse(Mic2)) }), "gageUuid"));
        // Scan matching is case-sensitive. The lowercase ID finds nothing and answers notFound
        // rather than an error.
        Assert.Equal("notFound", Str(Ok(s, "resolveGageScan", new { input = "mic-002" }), "status"));

        var options = Ok(s, "getGageOptions");
        Assert.Contains(options.GetProperty("statuses").EnumerateArray(), t => Str(t, "displayName") == "Awaiting initial calibration");
        var settings = Ok(s, "getPickListSettings");
        // Every status term the settings return has a saved revision id.
        Assert.DoesNotContain(settings.GetProperty("statuses").EnumerateArray(), t => t.GetProperty("revisionId").ValueKind == JsonValueKind.Null);

        // An ID already in use is unavailable, unless the check is for the gage that holds it.
        Assert.False(Ok(s, "checkGageId", new { humanGageId = "MIC-001" }).GetProperty("available").GetBoolean());
        Assert.True(Ok(s, "checkGageId", new { humanGageId = "MIC-001", gageUuid = Mic1 }).GetProperty("available").GetBoolean());
        Assert.True(Ok(s, "checkGageId", new { humanGageId = "MIC-003" }).GetProperty("available").GetBoolean());
        // A whitespace-only ID is refused as a bad request rather than reported as unavailable.
        Assert.Equal("InvalidRequest", Err(s, "checkGageId", new { humanGageId = " " }));

        // Starting from MIC-001, the free ID offered is MIC-003, since MIC-002 is taken.
        Assert.Equal("MIC-003", Str(Ok(s, "getGageIdAssistance", new { sourceGageUuid = Mic1 }), "possibleCandidate"));
        var clone = Ok(s, "getGageCloneDraft", new { sourceGageUuid = Mic2 });
        // The clone starts awaiting its first calibration, yet keeps the source's three test
        // points.
        Assert.Equal("Awaiting initial calibration", Str(clone, "status"));
        Assert.Equal(3, clone.GetProperty("testPoints").GetArrayLength());
    }

    [Fact]
    public void SaveGage_NewWithPhotoAndFileThenEdited_StaleVersionAndDuplicateIdRefused()
    {
        using var s = Sidecar.NewService();
        var path = OpenSample(s);
        // Due 180 days from the local date, so the new gage lands in the Future bucket.
        var due = DateOnly.FromDateTime(DateTime.Today).AddDays(180);
        // A new destination with a fresh id and no revision lets files be staged before the gage
        // exists.
        var destination = new { kind = "new", id = Guid.NewGuid().ToString("D"), revision = (string?)null };
        var png = File.ReadAllBytes(Bundle("sample-micrometer.png"));
        var pdf = File.ReadAllBytes(Bundle("sample-vendor-certificate.pdf"));
        var photo = Upload(s, "fileAction", destination, "photo", "mic.png", "image/png", png);
        var cert = Upload(s, "fileAction", destination, "evidence", "cert.pdf", "application/pdf", pdf);
        // The draft's saved version, passed back as expectedVersion when the save attaches the
        // files.
        var version = Str(Ok(s, "fileAction", new { action = "list", destination }).GetProperty("saved"), "version");
        var record = new Dictionary<string, object?>
        {
            ["humanGageId"] = "MIC-003", ["description"] = "2-3 in micrometer", ["ownershipKind"] = "shop",
            ["kind"] = new { displayName = "Micrometer" }, ["status"] = new { displayName = "Available" },
            ["schedule"] = Schedule(due.ToString("yyyy-MM-dd")),
        };
        // The save adds the certificate upload and sets the photo upload in the same write as the
        // record.
        var saved = Ok(s, "saveGage", new
        {
            record, fileDraft = new { destination, add = new[] { cert }, remove = Array.Empty<string>(), expectedVersion = version, photo }
        });
        Assert.True(saved.GetProperty("write").GetProperty("created").GetBoolean());
        Assert.Equal("Future", Str(saved, "boardBucket"));
        var uuid = Guid.Parse(Str(saved.GetProperty("write"), "gageUuid"));
        var revision = Str(saved.GetProperty("write"), "revisionId");
        // The stored photo bytes are the uploaded PNG, unchanged.
        var stored = StoreReader.ReadGageRecord(path, uuid).Current;
        Assert.Equal(png, stored.Photo!.Bytes);
        Assert.Equal(due, stored.NextDueDate);
        Assert.Equal("cert.pdf", StoreReader.ReadRecordFiles(path, "gage", uuid.ToString("D"), false, false).Files.Single().Filename);

        // An edit names the gage and the revision it was based on.
        record["gageUuid"] = uuid;
        record["expectedRevisionId"] = revision;
        record["description"] = "2-3 in outside micrometer";
        var edited = Ok(s, "saveGage", new { record });
        Assert.False(edited.GetProperty("write").GetProperty("created").GetBoolean());
        Assert.Equal("2-3 in outside micrometer", StoreReader.ReadGageRecord(path, uuid).Current.Description);
        // After the edit, that expected revision is stale, so this save is refused.
        record["description"] = "stale";
        Assert.Equal(Invalid, Err(s, "saveGage", new { record }));

        // Without a UUID the save is a create, and MIC-003 is already taken.
        record.Remove("gageUuid");
        record.Remove("expectedRevisionId");
        Assert.Equal("Store.DuplicateGageId", Err(s, "saveGage", new { record }));
        record["humanGageId"] = "";
        Assert.Equal(Invalid, Err(s, "saveGage", new { record }));
        // Six sample gages plus the one created; none of the refused saves added a row.
        Assert.Equal(7, StoreReader.ReadGageRegister(path, due).Rows.Count);
    }

    [Fact]
    public void SavedTerms_RenameMergeAndRetire()
    {
        using var s = Sidecar.NewService();
        OpenSample(s);
        var terms = Ok(s, "getPickListSettings");
        // Renaming the storage location term updates the name shown in register rows that use it.
        var rename = Ok(s, "changeSavedTerm", new
        {
            request = new { requestId = Guid.NewGuid().ToString(), operation = "edit", category = "storage_location", targetType = "place", revisionId = Term(terms, "storageLocations", "Lathe 2"), displayName = "Lathe 2 (east)" }
        });
        Assert.StartsWith("term-change:", Str(rename, "receiptId"));
        Assert.Contains(Ok(s, "getGageRegister").GetProperty("rows").EnumerateArray(), r => r.GetProperty("storageLocation").GetString() == "Lathe 2 (east)");

        // Merging retires the source term and records the term it was merged into.
        var merge = new { requestId = Guid.NewGuid().ToString(), operation = "merge", category = "owner", targetType = "person", revisionId = Term(terms, "owners", "Sample vendor technician"), keepRevisionId = Term(terms, "owners", "Sam Rivera") };
        var owners = Ok(s, "changeSavedTerm", new { request = merge }).GetProperty("terms").GetProperty("owners");
        var merged = owners.EnumerateArray().Single(t => Str(t, "displayName") == "Sample vendor technician");
        Assert.True(merged.GetProperty("isRetired").GetBoolean());
        Assert.Equal("Sam Rivera", Str(merged, "mergedInto"));
        // The source is already merged, so merging it again into another term is refused.
        Assert.Equal(Invalid, Err(s, "changeSavedTerm", new { request = merge with { keepRevisionId = Term(terms, "owners", "Alex Morgan") } }));
        // Blank display names are refused.
        Assert.Equal(Invalid, Err(s, "changeSavedTerm", new
        {
            request = new { requestId = Guid.NewGuid().ToString(), operation = "edit", category = "owner", targetType = "person", revisionId = Term(terms, "owners", "Alex Morgan"), displayName = " " }
        }));

        var kinds = Ok(s, "retirePickListTerm", new { category = "kind", revisionId = Term(terms, "kinds", "Gage blocks"), targetType = "pick_list_item" })
            .GetProperty("terms").GetProperty("kinds");
        Assert.True(kinds.EnumerateArray().Single(t => Str(t, "displayName") == "Gage blocks").GetProperty("isRetired").GetBoolean());
        // A retired storage location drops out of the gage options.
        Ok(s, "retirePickListTerm", new { category = "storage_location", revisionId = Term(terms, "storageLocations", "Standards cabinet"), targetType = "place" });
        Assert.DoesNotContain(Ok(s, "getGageOptions").GetProperty("storageLocations").EnumerateArray(), t => Str(t, "displayName") == "Standards cabinet");
        // Retiring a term twice is refused.
        Assert.Equal(Invalid, Err(s, "retirePickListTerm", new { category = "kind", revisionId = Term(terms, "kinds", "Gage blocks"), targetType = "pick_list_item" }));
    }

    [Fact]
    public void DueBoard_BucketsGagesByTheirDates_PrintOverdueNamesTheOverdueOnes()
    {
        using var s = Sidecar.NewService();
        OpenSample(s);
        // All saves and the board read use this one as-of date.
        const string asOf = "2031-06-15";
        void Save(string id, string due, int? grace = null, bool inDueList = true) => Ok(s, "saveGage", new
        {
            asOf,
            record = new
            {
                humanGageId = id, description = "Board gage " + id, ownershipKind = "shop", gracePeriodDays = grace,
                status = new { displayName = inDueList ? "Available" : "In storage" }, statusParticipatesInDueList = inDueList,
                schedule = Schedule(due)
            }
        });
        // As of 2031-06-15: BRD-1 is 5 days past 2031-06-10, within its 10 grace days, so Overdue.
        // BRD-2 is past 2031-05-01 with no grace, so OverdueBeyondGrace. BRD-3 falls 10 days
        // ahead, so DueSoon. BRD-4 has a status outside the due list, so Excluded.
        Save("BRD-1", "2031-06-10", grace: 10);
        Save("BRD-2", "2031-05-01");
        Save("BRD-3", "2031-06-25");
        Save("BRD-4", "2031-05-01", inDueList: false);
        var board = Ok(s, "getDueBoard", new { asOf });
        Assert.Equal(asOf, Str(board, "asOf"));
        var buckets = board.GetProperty("rows").EnumerateArray().Where(r => Str(r, "humanId").StartsWith("BRD-"))
            .ToDictionary(r => Str(r, "humanId"), r => Str(r, "bucket"));
        Assert.Equal(new Dictionary<string, string> { ["BRD-1"] = "Overdue", ["BRD-2"] = "OverdueBeyondGrace", ["BRD-3"] = "DueSoon", ["BRD-4"] = "Excluded" }, buckets);
        var counts = board.GetProperty("counts").EnumerateArray().ToDictionary(c => Str(c, "bucket"), c => c.GetProperty("count").GetInt32());
        // Counts list every DueBucket, including empty ones.
        Assert.Equal(Enum.GetNames<AllaVia.Due.DueBucket>().Order(), counts.Keys.Order());
        // Each board row is counted in exactly one bucket.
        Assert.Equal(board.GetProperty("rows").GetArrayLength(), counts.Values.Sum());
        // The as-of date must be yyyy-MM-dd; a day-first date is refused.
        Assert.Equal("InvalidAsOf", Err(s, "getDueBoard", new { asOf = "15/06/2031" }));

        // The overdue print lists only the two overdue buckets, so BRD-3 and BRD-4 are absent from
        // the PDF text.
        var pdf = Str(Ok(s, "printOverdue", new { asOf }), "path");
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
        using var s = Sidecar.NewService();
        var path = OpenSample(s);
        var settings = Ok(s, "shopSettingsAction", new { action = "read" });
        // Reads the current company settings as a dictionary, drops the fields the test does not
        // send back and reuses the rest as the save input.
        var company = JsonSerializer.Deserialize<Dictionary<string, object?>>(settings.GetProperty("current").GetRawText())!;
        foreach (var key in new[] { "timeZoneId", "logoContentSha256", "licensedToDisplayName", "dueListHorizonDays", "includePastDue", "entityId", "externalKey", "supersedesRevisionId" })
            company.Remove(key);
        // The save must name the revision it was read at.
        company["expectedRevisionId"] = company["revisionId"];
        company["requestId"] = Guid.NewGuid();
        company["certificateStatement"] = "Practice statement.";
        Ok(s, "shopSettingsAction", new { action = "company", input = company });
        Assert.Equal("Practice statement.", StoreReader.ReadShopSettings(path).Current.CertificateStatement);
        // A new request with the old expected revision is stale and refused.
        company["requestId"] = Guid.NewGuid();
        Assert.Equal(Invalid, Err(s, "shopSettingsAction", new { action = "company", input = company }));
        // The Sample Shop's name is locked, whatever else the input holds.
        company["displayName"] = "Renamed Shop";
        Assert.Equal("Sample.IdentityLocked", Err(s, "shopSettingsAction", new { action = "company", input = company }));

        // A chosen PNG or JPEG logo is prepared as the stored PNG through the imaging stand-in.
        using var bitmap = new SKBitmap(64, 48);
        using (var canvas = new SKCanvas(bitmap)) canvas.Clear(SKColors.SteelBlue);
        using var image = SKImage.FromBitmap(bitmap);
        // Each format is encoded at quality 90 and sent. The reply's base64 PNG keeps the 64×48
        // size and starts with 0x89, the first byte of the PNG signature.
        foreach (var format in new[] { SKEncodedImageFormat.Png, SKEncodedImageFormat.Jpeg })
        {
            var logo = Convert.FromBase64String(Str(Ok(s, "shopSettingsAction",
                new { action = "logo", bytes = image.Encode(format, 90).ToArray() }), "logoPng"));
            using var decoded = SKBitmap.Decode(logo);
            Assert.Equal((64, 48), (decoded.Width, decoded.Height));
            Assert.Equal(0x89, logo[0]);
        }
        // Bytes that are not valid base64 are refused as Logo.Invalid.
        Assert.Equal("Logo.Invalid", Err(s, "shopSettingsAction", new { action = "logo", bytes = "not base64!" }));

        var certificate = new { expectedRevisionId = (string?)null, prefix = "CAL-", padWidth = 5, nextValue = "120" };
        var gage = new { expectedRevisionId = (string?)null, prefix = "MIC-", padWidth = 3, nextValue = "1" };
        // Prefix CAL-, width 5 and next value 120 preview as CAL-00120. The gage preview with next
        // value 1 gives MIC-003, past the MIC-001 and MIC-002 already in use.
        Assert.Equal("CAL-00120", Str(Ok(s, "shopSettingsAction", new { action = "previewNumbering", input = certificate }), "number"));
        Assert.Equal("MIC-003", Str(Ok(s, "shopSettingsAction", new { action = "previewGageNumbering", input = gage }), "number"));
        // A non-numeric next value is refused.
        Assert.Equal(Invalid, Err(s, "shopSettingsAction", new { action = "previewNumbering", input = certificate with { nextValue = "abc" } }));
        // Restores the stored name and takes a fresh revision and requestId, so the numbering save
        // is neither locked nor stale.
        company["displayName"] = StoreReader.ReadShopSettings(path).Current.DisplayName;
        company["requestId"] = Guid.NewGuid();
        company["expectedRevisionId"] = StoreReader.ReadShopSettings(path).Current.RevisionId;
        company["certificateNumbering"] = certificate;
        company["gageNumbering"] = gage;
        Ok(s, "shopSettingsAction", new { action = "numbering", input = company });
        Assert.Equal("CAL-", StoreReader.ReadShopSettings(path).CertificateNumbering.Prefix);
        // The offer carries the next number and the sequence revision it came from.
        var offer = Ok(s, "shopSettingsAction", new { action = "offerGageNumber" }).GetProperty("offer");
        Assert.Equal("MIC-003", Str(offer, "number"));
        var requestId = Guid.NewGuid();
        // The save claims the offered number by its request id, the sequence revision and the ID
        // shown.
        var saved = Ok(s, "saveGage", new
        {
            record = new { humanGageId = "MIC-003", ownershipKind = "shop", numberClaim = new { requestId, expectedSequenceRevisionId = Str(offer, "sequenceRevisionId"), shownId = "MIC-003" } }
        });
        // The claim is looked up by request id and names the gage the save created.
        var resolved = Ok(s, "shopSettingsAction", new { action = "resolveGageNumber", requestId }).GetProperty("result");
        Assert.Equal(Str(saved.GetProperty("write"), "gageUuid"), Str(resolved, "gageUuid"));
        // Claiming MIC-003 moves the next offer to MIC-004.
        Assert.Equal("MIC-004", Str(Ok(s, "shopSettingsAction", new { action = "offerGageNumber" }).GetProperty("offer"), "number"));

        // Mask 65 closes Sunday (1) and Saturday (64). One closure date has no name.
        var calendar = new
        {
            requestId = Guid.NewGuid(), expectedRevisionId = (string?)null, name = "Main shop", weeklySkipDayMask = 65, defaultDirection = "forward",
            isRetired = false, dates = new object[] { new { localDate = "2026-12-25", name = "Christmas" }, new { localDate = "2027-01-01" } }
        };
        Ok(s, "shopSettingsAction", new { action = "calendar", input = calendar });
        // A mask of 127 closes all seven days and is refused.
        Assert.Equal(Invalid, Err(s, "shopSettingsAction", new { action = "calendar", input = calendar with { requestId = Guid.NewGuid(), name = "Closed", weeklySkipDayMask = 127 } }));
        var calendars = Ok(s, "shopSettingsAction", new { action = "readCalendars" });
        // The refused calendar was not added: one calendar with two closure dates.
        Assert.Equal(2, calendars.EnumerateArray().Single().GetProperty("current").GetProperty("dates").GetArrayLength());

        var available = Term(Ok(s, "getPickListSettings"), "statuses", "Available");
        // The rule read lists the gages that use the status.
        Assert.NotEmpty(Ok(s, "shopSettingsAction", new { action = "readStatusRule", revisionId = available }).GetProperty("gages").EnumerateArray());
        var rule = new { requestId = Guid.NewGuid(), statusRevisionId = available, participatesInDueList = false, reason = "Available gages wait in the crib." };
        // A status rule change goes through a preview, and the save must return its reviewHash. An
        // empty reason, or a hash that does not match, is refused.
        var review = Ok(s, "shopSettingsAction", new { action = "previewStatusRule", input = rule });
        Assert.Equal(Invalid, Err(s, "shopSettingsAction", new { action = "previewStatusRule", input = rule with { reason = "" } }));
        Assert.Equal(Invalid, Err(s, "shopSettingsAction", new { action = "statusRule", input = rule, reviewHash = "00" }));
        Ok(s, "shopSettingsAction", new { action = "statusRule", input = rule, reviewHash = Str(review, "reviewHash") });
        // After the save, Available no longer takes part in the due list.
        Assert.False(Ok(s, "getPickListSettings").GetProperty("statuses").EnumerateArray()
            .Single(t => Str(t, "displayName") == "Available").GetProperty("participatesInDueList").GetBoolean());
    }

    [Fact]
    public void Custody_ScanCodesKitsAndCheckOutThenIn()
    {
        using var s = Sidecar.NewService();
        OpenSample(s);
        // A known badge code matches; an unknown one answers not-found rather than failing.
        Assert.Equal("matched", Str(Ok(s, "custodyAction", new { action = "read", resource = "scanCode", code = "BADGE-ALEX" }), "status"));
        Assert.Equal("not-found", Str(Ok(s, "custodyAction", new { action = "read", resource = "scanCode", code = "BADGE-LEE" }), "status"));
        var scan = new { requestId = Guid.NewGuid(), expectedRevisionId = (string?)null, kind = "person", code = "BADGE-LEE", value = "Lee Chen" };
        // Reads whether this request was already saved: false before the save, true after.
        Assert.False(Ok(s, "custodyAction", new { action = "read", resource = "scanCodeRequest", input = scan }).GetBoolean());
        Ok(s, "custodyAction", new { action = "saveScanCode", input = scan });
        Assert.True(Ok(s, "custodyAction", new { action = "read", resource = "scanCodeRequest", input = scan }).GetBoolean());
        // Lookup trims and ignores case, so " badge-lee " finds the new code.
        Assert.Equal("Lee Chen", Str(Ok(s, "custodyAction", new { action = "read", resource = "scanCode", code = " badge-lee " })
            .GetProperty("matches")[0], "value"));
        // A code already in use is refused.
        Assert.Equal(Invalid, Err(s, "custodyAction", new { action = "saveScanCode", input = scan with { requestId = Guid.NewGuid(), code = "BADGE-ALEX" } }));

        var kit = new { requestId = Guid.NewGuid(), expectedRevisionId = (string?)null, name = "Lathe kit", description = "Two micrometers", gageUuids = new[] { Mic1, Mic2 }, isRetired = false };
        Ok(s, "custodyAction", new { action = "saveKit", input = kit });
        var kits = Ok(s, "custodyAction", new { action = "read", resource = "kits" });
        Assert.Equal(2, kits.EnumerateArray().Single(k => Str(k, "name") == "Lathe kit").GetProperty("gages").GetArrayLength());
        // The same kit sent again as a new create, still expecting no revision, is refused.
        Assert.Equal(Invalid, Err(s, "custodyAction", new { action = "saveKit", input = kit with { requestId = Guid.NewGuid() } }));

        // The custody read gives the latest transaction id, which each record must name as
        // expected.
        var custody = Ok(s, "custodyAction", new { action = "read", gageUuid = Mic1 });
        var checkout = new
        {
            requestId = Guid.NewGuid(), gageUuid = Mic1, expectedTransactionId = custody.GetProperty("latestTransactionId").GetString(), kind = "checkout",
            holder = "Sam Rivera", destination = "Lathe 2", jobReference = "JOB-204", note = (string?)null
        };
        Ok(s, "custodyAction", new { action = "record", input = checkout });
        custody = Ok(s, "custodyAction", new { action = "read", gageUuid = Mic1 });
        Assert.Equal("Sam Rivera", Str(custody.GetProperty("checkout"), "holder"));
        // Reusing that id after the checkout is stale and refused.
        Assert.Equal(Invalid, Err(s, "custodyAction", new { action = "record", input = checkout with { requestId = Guid.NewGuid() } }));
        // A return clears holder, destination and job, naming the latest id from the read above.
        Ok(s, "custodyAction", new
        {
            action = "record",
            input = checkout with { requestId = Guid.NewGuid(), expectedTransactionId = Str(custody, "latestTransactionId"), kind = "return", holder = null, destination = null, jobReference = null, note = "Returned clean" }
        });
        custody = Ok(s, "custodyAction", new { action = "read", gageUuid = Mic1 });
        Assert.Equal(JsonValueKind.Null, custody.GetProperty("checkout").ValueKind);
        // The checkout and the return both stay in the history.
        Assert.Equal(2, custody.GetProperty("history").GetArrayLength());

        // Voiding the return reopens the checkout; the register names its holder again.
        Ok(s, "custodyAction", new
        {
            action = "record",
            input = checkout with { requestId = Guid.NewGuid(), expectedTransactionId = Str(custody, "latestTransactionId"), kind = "void", holder = null, destination = null, jobReference = null, note = "Not returned" }
        });
        // The register row again shows the holder and destination of the reopened checkout.
        var row = Ok(s, "getGageRegister").GetProperty("rows").EnumerateArray().Single(r => Str(r, "gageUuid") == Mic1);
        Assert.Equal(("Sam Rivera", "Lathe 2"), (Str(row, "custodyHolder"), Str(row, "custodyDestination")));
    }

    [Fact]
    public void Usage_ConfigureReadingsAndBaseline()
    {
        using var s = Sidecar.NewService();
        OpenSample(s);
        // Cal2 starts without usage tracking.
        var usage = Ok(s, "usageAction", new { action = "read", gageUuid = Cal2 });
        Assert.Equal("Not configured", Str(usage.GetProperty("summary"), "state"));
        var configure = new
        {
            requestId = Guid.NewGuid(), gageUuid = Cal2, expectedRevisionId = (string?)null, kind = "configure", reading = (string?)null, reason = "Track cycles",
            enabled = true, unit = "cycles", limit = "1000", countingRule = "One cycle per part", enforcement = "warn", calibrationRevisionId = (string?)null
        };
        // A limit of 0 is refused.
        Assert.Equal(Invalid, Err(s, "usageAction", new { action = "record", input = configure with { limit = "0" } }));
        var row = Ok(s, "usageAction", new { action = "record", input = configure });
        // Each record names the revision the previous one returned.
        row = Ok(s, "usageAction", new { action = "record", input = configure with { requestId = Guid.NewGuid(), expectedRevisionId = Str(row, "revisionId"), kind = "reading", reading = "250", reason = null } });
        // A reading lower than the last one (200 after 250) is refused.
        Assert.Equal(Invalid, Err(s, "usageAction", new { action = "record", input = configure with { requestId = Guid.NewGuid(), expectedRevisionId = Str(row, "revisionId"), kind = "reading", reading = "200", reason = null } }));
        // The first baseline option: a calibration revision the count restarts from.
        var baseline = Str(Ok(s, "usageAction", new { action = "read", gageUuid = Cal2 }).GetProperty("baselineOptions")[0], "revisionId");
        row = Ok(s, "usageAction", new { action = "record", input = configure with { requestId = Guid.NewGuid(), expectedRevisionId = Str(row, "revisionId"), kind = "baseline", reading = "250", reason = "Count from the last calibration", calibrationRevisionId = baseline } });
        Ok(s, "usageAction", new { action = "record", input = configure with { requestId = Guid.NewGuid(), expectedRevisionId = Str(row, "revisionId"), kind = "reading", reading = "1050", reason = null } });
        usage = Ok(s, "usageAction", new { action = "read", gageUuid = Cal2 });
        // After a reading of 1050 with a baseline of 250, consumed is 1050 − 250 = 800 and
        // remaining is 1000 − 800 = 200.
        Assert.Equal(("Within usage limit", "800", "200"), (Str(usage.GetProperty("summary"), "state"), Str(usage.GetProperty("summary"), "consumed"), Str(usage.GetProperty("summary"), "remaining")));
        // Configure, two readings and the baseline give four history rows.
        Assert.Equal(4, usage.GetProperty("history").GetArrayLength());
        Assert.Equal("200", Ok(s, "getGageRegister").GetProperty("rows").EnumerateArray().Single(r => Str(r, "gageUuid") == Cal2).GetProperty("usageRemaining").GetString());
    }

    [Fact]
    public void Schedule_ConfigurePauseAndResumeAfterReview()
    {
        using var s = Sidecar.NewService();
        var path = OpenSample(s);
        // The read gives the gage revision each schedule change must name.
        var before = Ok(s, "scheduleAction", new { action = "read", gageUuid = Cal2 });
        var configure = new
        {
            requestId = Guid.NewGuid(), gageUuid = Cal2, gageRevisionId = Str(before, "gageRevisionId"), kind = "configure", reason = "Calibrate each January",
            calendarAnchorDate = (string?)"2027-01-15"
        };
        // Schedule changes go through a preview, and the save must echo its reviewHash.
        var review = Ok(s, "scheduleAction", new { action = "preview", input = configure });
        Assert.Equal(Invalid, Err(s, "scheduleAction", new { action = "preview", input = configure with { reason = "" } }));
        Assert.Equal(Invalid, Err(s, "scheduleAction", new { action = "save", input = configure, reviewHash = "00" }));
        Ok(s, "scheduleAction", new { action = "save", input = configure, reviewHash = Str(review, "reviewHash") });
        var after = Ok(s, "scheduleAction", new { action = "read", gageUuid = Cal2 });
        Assert.Equal("2027-01-15", Str(after.GetProperty("schedule"), "calendarAnchorDate"));
        // Saving the schedule writes a new gage revision.
        Assert.NotEqual(Str(before, "gageRevisionId"), Str(after, "gageRevisionId"));
        // The configure input still names the old gage revision, so a new request with it is
        // refused.
        Assert.Equal(Invalid, Err(s, "scheduleAction", new { action = "preview", input = configure with { requestId = Guid.NewGuid() } }));

        // Recorded before the pause, to compare after the resume.
        var due = StoreReader.ReadGageRecord(path, Guid.Parse(Std1)).Current.NextDueDate;
        var pause = configure with { requestId = Guid.NewGuid(), gageUuid = Std1, gageRevisionId = Str(Ok(s, "scheduleAction", new { action = "read", gageUuid = Std1 }), "gageRevisionId"), kind = "pause", reason = "Into storage", calendarAnchorDate = null };
        Ok(s, "scheduleAction", new { action = "save", input = pause, reviewHash = Str(Ok(s, "scheduleAction", new { action = "preview", input = pause }), "reviewHash") });
        // A paused gage shows in the Paused bucket.
        Assert.Equal("Paused", Str(Ok(s, "getDueBoard").GetProperty("rows").EnumerateArray().Single(r => Str(r, "gageUuid") == Std1), "bucket"));
        var resume = pause with { requestId = Guid.NewGuid(), gageRevisionId = Str(Ok(s, "scheduleAction", new { action = "read", gageUuid = Std1 }), "gageRevisionId"), kind = "resume", reason = "Back in use" };
        Ok(s, "scheduleAction", new { action = "save", input = resume, reviewHash = Str(Ok(s, "scheduleAction", new { action = "preview", input = resume }), "reviewHash") });
        // Resuming restores the same next due date, and the board shows the gage as Future again.
        Assert.Equal(due, StoreReader.ReadGageRecord(path, Guid.Parse(Std1)).Current.NextDueDate);
        Assert.Equal("Future", Str(Ok(s, "getDueBoard").GetProperty("rows").EnumerateArray().Single(r => Str(r, "gageUuid") == Std1), "bucket"));
    }

    [Fact]
    public void ShopTemplates_SaveListPreviewAndEdit()
    {
        using var s = Sidecar.NewService();
        OpenSample(s);
        // The Sample Shop starts with no templates.
        Assert.Equal(0, Ok(s, "shopTemplateAction", new { action = "list" }).GetArrayLength());
        // A template is built from a gage revision.
        var source = Str(Ok(s, "getGageRecord", new { gageUuid = Mic2 }).GetProperty("current"), "revisionId");
        var input = new { requestId = Guid.NewGuid(), expectedRevisionId = (string?)null, name = "Outside micrometer", description = "Three points", sourceGageRevisionId = source };
        var saved = Ok(s, "shopTemplateAction", new { action = "save", input });
        // Sending the same input with the same requestId returns the same revision rather than a
        // second save.
        Assert.Equal(Str(saved, "revisionId"), Str(Ok(s, "shopTemplateAction", new { action = "save", input }), "revisionId"));
        Assert.Equal(Invalid, Err(s, "shopTemplateAction", new { action = "save", input = input with { requestId = Guid.NewGuid(), name = "" } }));
        var preview = Ok(s, "shopTemplateAction", new { action = "preview", revisionId = Str(saved, "revisionId") });
        // The preview names the source gage and carries its three test points.
        Assert.Equal("MIC-002", Str(preview.GetProperty("version"), "sourceGageId"));
        Assert.Equal(3, preview.GetProperty("setup").GetProperty("testPoints").GetArrayLength());
        var edit = input with { requestId = Guid.NewGuid(), expectedRevisionId = Str(saved, "revisionId"), name = "Outside micrometer 1-2 in" };
        Ok(s, "shopTemplateAction", new { action = "save", input = edit });
        // A new request on the old revision is stale.
        Assert.Equal(Invalid, Err(s, "shopTemplateAction", new { action = "save", input = edit with { requestId = Guid.NewGuid() } }));
        var list = Ok(s, "shopTemplateAction", new { action = "list" }).EnumerateArray().Single();
        Assert.Equal("Outside micrometer 1-2 in", Str(list.GetProperty("current").GetProperty("template"), "name"));
        // One template is listed, with the create and the edit in its history.
        Assert.Equal(2, list.GetProperty("history").GetArrayLength());
    }

    [Fact]
    public void Procedures_TextAndDocumentSavedPreviewedAndExported()
    {
        // Exports are copied into this folder through the chooseCopy callback, which names each
        // copy after the given file name.
        var exports = Directory.CreateTempSubdirectory("allavia-jobs8-out-").FullName;
        using var s = new AppService(Directory.CreateTempSubdirectory("allavia-state-").FullName,
            new AttachmentAccess(Directory.CreateTempSubdirectory("allavia-cache-").FullName, chooseCopy: name => Path.Combine(exports, name)));
        var path = OpenSample(s);
        var record = new
        {
            requestId = Guid.NewGuid(), entityId = (string?)null, expectedRevisionId = (string?)null, procedureIdentity = "WI-010", revisionCode = "A",
            title = "Micrometer check", text = "Clean anvils. Check zero.", effectiveDate = "2026-12-01"
        };
        var first = Ok(s, "saveProcedure", new { record });
        Assert.Equal(Invalid, Err(s, "saveProcedure", new { record = record with { requestId = Guid.NewGuid(), title = "" } }));
        // The edit names the first revision; saving it makes revision B current.
        var edit = record with { requestId = Guid.NewGuid(), entityId = Str(first, "entityId"), expectedRevisionId = Str(first, "revisionId"), revisionCode = "B", text = "Clean anvils. Check zero twice." };
        var second = Ok(s, "saveProcedure", new { record = edit });
        // The edit's expected revision is now stale, so a further request with it is refused.
        Assert.Equal(Invalid, Err(s, "saveProcedure", new { record = edit with { requestId = Guid.NewGuid(), revisionCode = "C" } }));
        // The history lists the newest revision first.
        Assert.Equal(new[] { "B", "A" }, Ok(s, "getProcedureHistory", new { entityId = Str(first, "entityId") }).EnumerateArray().Select(r => Str(r, "revisionCode")));

        var destination = new { kind = "instruction-new", id = Guid.NewGuid().ToString("D"), revision = (string?)null };
        var pdf = File.ReadAllBytes(Bundle("sample-vendor-certificate.pdf"));
        // Begins an upload and sends only its first 1000 bytes. resume then reports offset 1000,
        // and the upload is discarded. A discarded upload can no longer be resumed.
        var discarded = Str(Ok(s, "procedureDocumentAction", new { action = "begin", destination, filename = "x.pdf", mimeType = "application/pdf", length = pdf.Length, sha256 = Convert.ToHexString(SHA256.HashData(pdf)) }), "id");
        Ok(s, "procedureDocumentAction", new { action = "chunk", destination, id = discarded, offset = 0, bytes = pdf[..1000] });
        Assert.Equal(1000, Ok(s, "procedureDocumentAction", new { action = "resume", destination, id = discarded }).GetProperty("offset").GetInt64());
        Assert.True(Ok(s, "procedureDocumentAction", new { action = "discard", destination, id = discarded }).GetProperty("discarded").GetBoolean());
        Assert.Equal("Files.Invalid", Err(s, "procedureDocumentAction", new { action = "resume", destination, id = discarded }));
        // Upload ignores purpose for this method.
        var draft = Upload(s, "procedureDocumentAction", destination, "evidence", "wi-020.pdf", "application/pdf", pdf);
        // A PDF draft previews as a PNG image.
        Assert.Equal("image/png", Str(Ok(s, "procedureDocumentAction", new { action = "previewDraft", destination, id = draft }), "mimeType"));
        // A draft belongs to its destination: the same upload id under another destination id is
        // refused.
        Assert.Equal("Files.Invalid", Err(s, "procedureDocumentAction", new { action = "previewDraft", destination = destination with { id = Guid.NewGuid().ToString("D") }, id = draft }));
        // The document procedure takes no text. It names the draft by its destination and upload
        // id, with the destination id as draftToken.
        var document = Ok(s, "saveProcedure", new
        {
            record = new
            {
                requestId = Guid.NewGuid(), procedureIdentity = "WI-020", revisionCode = "1", title = "Vendor certificate review", text = "", mediaType = "application/pdf",
                contentKind = "document", effectiveDate = "2026-12-01", draftToken = destination.id, documentDraft = new { destination, id = draft }
            }
        });
        // Two procedures, each listed once although the first has two revisions.
        Assert.Equal(2, Ok(s, "getProcedureLibrary").GetProperty("rows").GetArrayLength());

        var saved = new { kind = "instruction", id = Str(document, "entityId"), revision = Str(document, "revisionId") };
        Assert.Equal("image/png", Str(Ok(s, "procedureDocumentAction", new { action = "preview", destination = saved }), "mimeType"));
        Ok(s, "procedureDocumentAction", new { action = "export", destination = saved });
        var text = new { kind = "instruction", id = Str(second, "entityId"), revision = Str(second, "revisionId") };
        // A text procedure has no preview but can still be exported.
        Assert.Equal("Files.PreviewUnavailable", Err(s, "procedureDocumentAction", new { action = "preview", destination = text }));
        Ok(s, "procedureDocumentAction", new { action = "export", destination = text });
        // Keyed by extension, so the two exports must differ in extension; a repeated extension
        // would throw.
        var copies = Directory.GetFiles(exports).ToDictionary(Path.GetExtension, File.ReadAllBytes);
        Assert.Equal(pdf, copies[".pdf"]);
        // The exported text is UTF-8 and may start with a byte-order mark, which is trimmed before
        // comparing.
        Assert.Equal("Clean anvils. Check zero twice.", System.Text.Encoding.UTF8.GetString(copies[".txt"]).Trim('\uFEFF'));
    }

    [Fact]
    public void OutsideTheSampleShop_WritesNeedALicenceWhileReadsAnswer()
    {
        // The sample database, copied to a new path, is not opened as the Sample Shop, so the
        // licence gate applies.
        var path = Path.Combine(Directory.CreateTempSubdirectory("allavia-jobs8-").FullName, "Shop.gkdb");
        File.Copy(Bundle("sample-shop.gkdb"), path);
        using var s = Sidecar.NewService();
        Ok(s, "openStore", new { path });
        // Reads still answer, showing the six sample gages.
        Assert.Equal(6, Ok(s, "getGageRegister").GetProperty("rows").GetArrayLength());
        Ok(s, "getDueBoard");
        Ok(s, "shopSettingsAction", new { action = "read" });
        // Writes are refused as License.Required even with incomplete input, so the gate is
        // checked before the input.
        Assert.Equal("License.Required", Err(s, "saveGage", new { record = new { humanGageId = "X-1", ownershipKind = "shop" } }));
        Assert.Equal("License.Required", Err(s, "shopSettingsAction", new { action = "logo", bytes = "AA==" }));
        Assert.Equal("License.Required", Err(s, "custodyAction", new { action = "saveKit", input = new { name = "Kit" } }));
        Assert.Equal("License.Required", Err(s, "scheduleAction", new { action = "save", input = new { kind = "pause" } }));
        Assert.Equal("License.Required", Err(s, "saveProcedure", new { record = new { title = "T" } }));
    }
}
