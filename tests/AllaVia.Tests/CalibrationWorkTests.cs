/*
 * Exercises the calibration side of AppService end to end through JSON method calls. Ok returns a
 * method's answer and Err returns the error code. Each test resets the Sample Shop or opens a new
 * shop, then chains calls so that one answer feeds the next. Saves and completions return a
 * revisionId that is read back. Every preview returns a reviewHash or token that the matching
 * correct, issue, release or export call must send. Exported files land in the exports folder,
 * where PdfPig reads their words and ZXing with SkiaSharp reads barcodes from preview page images.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AllaVia.Sidecar;
using SkiaSharp;
using UglyToad.PdfPig;
using ZXing;

namespace AllaVia.Tests;

/// <summary>
/// Calibration work, corrections, certificates, instructions and reports, tried in the
/// Sample Shop. Saves ("Save a copy") go to a test folder in place of the Windows save dialog.
/// </summary>
public sealed class CalibrationWorkTests : IDisposable
{
    /// <summary>
    /// Folder that receives every exported file; tests rebuild each path from the filename that a
    /// prepare or issue answer reports.
    /// </summary>
    private readonly string exports = Directory.CreateTempSubdirectory("allavia-jobs9-out-").FullName;
    private const string Micrometer = "10000000-0000-0000-0000-000000000003"; // MIC-002, every 6 months
    private readonly AppService service;

    /// <summary>
    /// State and attachment cache each get a fresh temporary folder per test instance, so no test
    /// sees another's store; chooseCopy answers each save request with a path inside exports.
    /// </summary>
    public CalibrationWorkTests() => service = new(Directory.CreateTempSubdirectory("allavia-state-").FullName,
        new AttachmentAccess(Directory.CreateTempSubdirectory("allavia-cache-").FullName, chooseCopy: name => Path.Combine(exports, name)));

    public void Dispose() => service.Dispose();
    /// <summary>
    /// Both helpers hand the shared service to the Sidecar test helpers: Ok yields the method's
    /// answer as JSON, Err yields only the error code, which tests compare with values such as
    /// Store.InvalidCommand or License.Required.
    /// </summary>
    private JsonElement Ok(string method, object? parameters = null) => Sidecar.Ok(service, method, parameters);
    private string Err(string method, object parameters) => Sidecar.Error(service, method, parameters);
    /// <summary>
    /// Read returns the whole getCalibrationRecord answer (record, points, instructions,
    /// savedVersions and more); Current narrows getGageRecord to its current revision, where
    /// status, due dates and revisionId are read.
    /// </summary>
    private JsonElement Read(string revisionId) => Ok("getCalibrationRecord", new { revisionId });
    private JsonElement Current(string gage) => Ok("getGageRecord", new { gageUuid = gage }).GetProperty("current");

    /// <summary>A fresh practice copy of the Sample Shop; returns the bundled vendor certificate PDF.</summary>
    private string ResetSample()
    {
        // The answer is checked to be a sample context before the certificate path is taken from
        // examplesPaths; SavePlugGage uploads that PDF as its instruction document.
        var context = Ok("databaseAction", new { action = "resetSample", confirmed = true });
        Assert.True(context.GetProperty("isSample").GetBoolean());
        return context.GetProperty("examplesPaths").GetProperty("certificatePdf").GetString()!;
    }

    /// <summary>A record to send back, under a new request id.</summary>
    private static JsonObject Node(JsonElement element)
    {
        // Round-trips through raw text to get a mutable JsonObject copy, since a JsonElement
        // cannot be edited; a fresh requestId on each copy makes every send a distinct request,
        // even when the same record goes to a preview and then a save.
        var node = JsonNode.Parse(element.GetRawText())!.AsObject();
        node["requestId"] = Guid.NewGuid().ToString();
        return node;
    }
    /// <summary>
    /// GetProperty throws when the property is absent, so a missing field fails the test at the
    /// point it is read.
    /// </summary>
    private static string Str(JsonElement element, string name) => element.GetProperty(name).GetString()!;
    /// <summary>
    /// Parses the date text the service returns, so tests can do due-date arithmetic with AddMonths
    /// and AddDays.
    /// </summary>
    private static DateOnly Date(JsonElement element, string name) => DateOnly.Parse(Str(element, name));

    private static string PdfText(string path)
    {
        using var pdf = PdfDocument.Open(path);
        // Words from every page are joined with single spaces, so assertions match phrases as word
        // sequences rather than the PDF layout; Matching relies on this single-space joining.
        return string.Join(" ", pdf.GetPages().SelectMany(page => page.GetWords()).Select(word => word.Text));
    }

    /// <summary>
    /// A plug gage with an attribute point and a numeric point on a 12-month schedule, linked to a
    /// document instruction (the Sample Shop's vendor PDF) saved through procedureDocumentAction.
    /// </summary>
    private string SavePlugGage(string document)
    {
        // Upload runs begin, chunk, finish: begin declares the total length and uppercase SHA-256
        // hex of the whole file, chunks send base64 slices at rising offsets, and finish closes
        // the draft id that begin returned.
        var bytes = File.ReadAllBytes(document);
        // The same destination object goes with every upload call and again inside documentDraft,
        // so all of them name one draft.
        var destination = new { kind = "instruction-new", id = Guid.NewGuid().ToString(), revision = (string?)null };
        var draft = Ok("procedureDocumentAction", new { action = "begin", destination, filename = "plug-check.pdf",
            mimeType = "application/pdf", length = bytes.Length, sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        var id = Str(draft, "id");
        // Slices are 262144 bytes, and the last is cut to what remains; a 600000-byte file is sent
        // at offsets 0, 262144 and 524288, with a last slice of 75712 bytes.
        for (var offset = 0; offset < bytes.Length; offset += 262144)
            Ok("procedureDocumentAction", new { action = "chunk", destination, id, offset,
                bytes = Convert.ToBase64String(bytes, offset, Math.Min(262144, bytes.Length - offset)) });
        Ok("procedureDocumentAction", new { action = "finish", destination, id });
        // The procedure reaches the finished upload through documentDraft and uses the destination
        // id as draftToken; its returned revisionId is linked to the gage below with purpose
        // calibration.
        var procedure = Ok("saveProcedure", new { record = new { requestId = Guid.NewGuid(), procedureIdentity = "WI-PLG",
            revisionCode = "A", title = "Plug gage check", text = "", contentKind = "document", mediaType = "application/pdf",
            effectiveDate = "2026-01-01", draftToken = destination.id, documentDraft = new { destination, id } } });
        var gage = Guid.NewGuid().ToString();
        // Kind 1 is the attribute point, which has only a comment, and kind 0 is the numeric point
        // with nominal 0.25 and limits 0.2499 to 0.2501; the first test relies on this point order
        // and on the 12-month schedule for its due date.
        Ok("saveGage", new { record = new
        {
            gageUuid = gage, humanGageId = "PLG-001", description = "0.2500 in plug gage", inServiceDate = "2026-01-05", effectiveOn = "2026-01-05",
            status = new { displayName = "Available" }, statusParticipatesInDueList = true, kind = new { displayName = "Plug gage" },
            serialNumber = "SN-PLG",
            testPoints = new object[]
            {
                new { name = "Go member", kind = 1, comments = "Go end must enter" },
                new { name = "0.2500 in", kind = 0, unit = "in", decimalPrecision = 4, nominal = 0.25, minimum = 0.2499, maximum = 0.2501 }
            },
            schedule = new { meaning = 0, intervalValue = 12, intervalUnit = "months" },
            procedures = new[] { new { revisionId = Str(procedure, "revisionId"), purpose = "calibration" } }
        } });
        // The returned gage uuid is what Start and getCalibrationStart take.
        return gage;
    }

    /// <summary>Sets the shop's certificate numbering (a new shop settings revision): SMS-CAL-0120 comes next.</summary>
    private void Renumber()
    {
        // The current settings revision is copied as the input, and expectedRevisionId names that
        // revision, so the numbering change is made against the revision just read.
        var settings = Ok("shopSettingsAction", new { action = "read" });
        var input = Node(settings.GetProperty("current"));
        input["expectedRevisionId"] = Str(settings.GetProperty("current"), "revisionId");
        // With padWidth 4 the value 120 is zero-padded to 0120, which gives SMS-CAL-0120; the
        // certificate test checks this against the settings preview.
        input["certificateNumbering"] = new JsonObject { ["expectedRevisionId"] = null, ["prefix"] = "SMS-CAL-", ["padWidth"] = 4, ["nextValue"] = "120" };
        Ok("shopSettingsAction", new { action = "numbering", input });
    }

    /// <summary>Starts a calibration; returns the draft as getCalibrationRecord reads it.</summary>
    private JsonElement Start(string gage, string workType = "Calibration", bool firstPointOnly = false)
    {
        // getCalibrationStart supplies a prepared record and the test points; performer, work type
        // and one environment row are filled in before startCalibration, and the returned
        // revisionId is read back as the draft.
        var start = Ok("getCalibrationStart", new { gageUuid = gage });
        var record = Node(start.GetProperty("record"));
        record["performer"] = new JsonObject { ["displayName"] = "Alex Morgan" };
        record["workType"] = workType;
        record["environment"] = new JsonArray(new JsonObject { ["kind"] = "Temperature", ["value"] = "20", ["unit"] = "C", ["note"] = "bench" });
        // Sending only the first test point's revisionId limits the draft to that point, so
        // Readings later builds a single row for it.
        if (firstPointOnly) record["selectedPointRevisionIds"] = new JsonArray(Str(start.GetProperty("testPoints")[0], "revisionId"));
        var saved = Ok("startCalibration", new { record });
        return Read(Str(saved, "revisionId"));
    }

    /// <summary>One reading per frozen point: Pass, or nominal (plus offset) with the standards used.</summary>
    private static JsonArray Readings(JsonElement draft, decimal offset = 0) => new(draft.GetProperty("points").EnumerateArray().Select((p, i) =>
    {
        // Rows follow the draft's point order. Each row carries the point's revisionId so the
        // service can match it to its frozen point.
        var point = p.GetProperty("point");
        // sequence is the row's index in the draft's point order.
        var row = new JsonObject { ["pointRevisionId"] = Str(point, "revisionId"), ["sequence"] = i };
        // Kind 1 gets attributeResult Pass. Any other kind gets unit in, precision 4, as-left
        // equal to nominal, and as-found equal to nominal plus offset: nominal 0.25 with offset
        // 0.01m gives 0.26. Each standard the point requires is echoed with its frozen gage id and
        // traceability identifier as the values at use.
        if (point.GetProperty("kind").GetInt32() == 1) row["attributeResult"] = "Pass";
        else (row["unit"], row["originalPrecision"], row["asFoundValue"], row["asLeftValue"], row["standards"]) = ("in", 4, (decimal.Parse(Str(point, "nominal")) + offset).ToString(),
            Str(point, "nominal"), new JsonArray(p.GetProperty("requiredStandards").EnumerateArray().Select(s => (JsonNode)new JsonObject { ["standardGageUuid"] = Str(s, "standardGageUuid"),
                ["humanGageIdAtUse"] = Str(s, "humanGageIdAtFreeze"), ["traceabilityIdentifierAtUse"] = Str(s, "traceabilityIdentifierAtFreeze") }).ToArray()));
        // The cast makes the lambda's result JsonNode, the element type the JsonArray constructor
        // takes.
        return (JsonNode)row;
    }).ToArray());

    private JsonElement Complete(JsonElement draft, string outcome, JsonArray readings)
    {
        // The draft record is resent with readings and outcome; asFoundCondition is derived from
        // the outcome, so Pass gives In and any other outcome, such as Fail, gives Out.
        var record = Node(draft.GetProperty("record"));
        record["readings"] = readings;
        record["outcome"] = outcome;
        record["asFoundCondition"] = outcome == "Pass" ? "In" : "Out";
        var completed = Ok("completeCalibration", new { record });
        return Read(Str(completed, "revisionId"));
    }

    /// <summary>
    /// Follows one plug gage calibration from its start data, through the limit preview, a save and
    /// the completion preview, to completion, then checks the gage's dates, the history row and the
    /// read-back record, and finally the environment of a second start.
    /// </summary>
    [Fact]
    public void CalibrationIsStartedSavedCompletedAndMovesTheDueDate()
    {
        var gage = SavePlugGage(ResetSample());
        var start = Ok("getCalibrationStart", new { gageUuid = gage });
        Assert.Equal(new[] { "Go member", "0.2500 in" }, start.GetProperty("testPoints").EnumerateArray().Select(p => Str(p, "name")));
        Assert.Equal("WI-PLG", Str(start.GetProperty("procedures")[0], "procedureIdentity"));
        var draft = Start(gage);
        // While the draft is open, getCalibrationStart reports it as inProgressRevisionId.
        Assert.Equal(Str(draft, "revisionId"), Str(Ok("getCalibrationStart", new { gageUuid = gage }), "inProgressRevisionId"));

        // Limits: the attribute point keeps the operator's result, 0.2503 is outside 0.2499-0.2501,
        // and a malformed number answers for its own row only.
        var readings = Readings(draft);
        // Found clones the numeric row so each variant changes only asFoundValue; a JsonNode can
        // have one parent only, so without DeepClone it could not be placed in a second array.
        JsonNode Found(string value) { var row = readings[1]!.DeepClone(); row["asFoundValue"] = value; return row; }
        // Four rows go to the preview: the attribute row, then the numeric row with 0.25, 0.2503
        // and abc; each result's asFound label is read from its first result entry.
        var limits = Ok("previewReadingLimits", new { revisionId = Str(draft, "revisionId"), readings = new JsonArray(readings[0]!.DeepClone(), Found("0.25"), Found("0.2503"), Found("abc")) });
        Assert.Equal(new[] { "Manual check", "Within limits", "Outside limits", "Could not check limits" },
            limits.EnumerateArray().Select(row => Str(row.GetProperty("results")[0], "asFound")));

        var record = Node(draft.GetProperty("record"));
        record["readings"] = readings;
        record["findings"] = "Go member enters; size on nominal";
        // Saving keeps the draft open; the read-back draft must hold both reading rows.
        draft = Read(Str(Ok("saveCalibrationRecord", new { record }), "revisionId"));
        Assert.Equal(2, draft.GetProperty("record").GetProperty("readings").GetArrayLength());

        record = Node(draft.GetProperty("record"));
        // A completion preview without outcome is refused; with Pass and In it reports
        // dueDateToPost as performedOn plus the 12-month interval.
        Assert.Equal("Store.InvalidCommand", Err("previewCalibrationCompletion", new { record }));
        record["outcome"] = "Pass";
        record["asFoundCondition"] = "In";
        var performedOn = Date(draft.GetProperty("record"), "performedOn");
        var preview = Ok("previewCalibrationCompletion", new { record });
        Assert.Equal(performedOn.AddMonths(12), Date(preview, "dueDateToPost"));
        var completed = Ok("completeCalibration", new { record });

        var current = Current(gage);
        // After completion the gage's current revision carries that due date, and performedOn as
        // its last calibration date.
        Assert.Equal((performedOn.AddMonths(12), performedOn), (Date(current, "nextDueDate"), Date(current, "lastCalibrationDate")));
        // Single finds the history row of the completed revision and fails if it is absent or
        // listed twice.
        var history = Ok("getCalibrationHistory").GetProperty("rows").EnumerateArray().Single(r => Str(r, "revisionId") == Str(completed, "revisionId"));
        Assert.Equal(("PLG-001", "Pass", "Go member enters; size on nominal"), (Str(history, "humanGageId"), Str(history, "outcome"), Str(history, "findings")));
        var read = Read(Str(completed, "revisionId"));
        // The numeric row reads back with an empty attributeResult; limit evaluations are sorted
        // before comparison because their order is not asserted.
        Assert.Equal(new[] { "Pass", "" }, read.GetProperty("record").GetProperty("readings").EnumerateArray().Select(r => Str(r, "attributeResult")));
        Assert.Equal(new[] { "Manual check", "Within limits" }, read.GetProperty("limitEvaluations").EnumerateArray().Select(r => Str(r, "asFound")).Order());
        Assert.Equal("Temperature", Str(read.GetProperty("record").GetProperty("environment")[0], "kind"));

        // A first save that sends no environment notes, while another record holds some, starts with none.
        var next = Node(Ok("getCalibrationStart", new { gageUuid = Micrometer }).GetProperty("record"));
        (next["performer"], next["workType"], next["environment"]) = (new JsonObject { ["displayName"] = "Alex Morgan" }, "Calibration", null);
        // environment is sent as null, and the saved micrometer draft must come back with an empty
        // list rather than the plug gage's Temperature row.
        Assert.Empty(Read(Str(Ok("startCalibration", new { record = next }), "revisionId")).GetProperty("record").GetProperty("environment").EnumerateArray());
    }

    /// <summary>
    /// Completes a micrometer calibration, then corrects its findings, its date and its result in
    /// turn, each step built on the revision the previous one returned. It then releases a caliper
    /// held by a failed verification check.
    /// </summary>
    [Fact]
    public void RecordDateAndResultAreCorrectedAndAFailedCheckIsReleased()
    {
        ResetSample();
        var draft = Start(Micrometer);
        var done = Complete(draft, "Pass", Readings(draft));

        // Record correction: the review lists the change; a save without a reason is refused.
        var record = Node(done.GetProperty("record"));
        record["findings"] = "Spindle cleaned";
        // The correction preview refuses the edited record until revisionReason is set; the
        // changes list must then name Findings with the new text.
        Assert.Equal("Store.InvalidCommand", Err("previewCalibrationCorrection", new { record }));
        record["revisionReason"] = "Added cleaning note";
        var review = Ok("previewCalibrationCorrection", new { record });
        Assert.Contains(review.GetProperty("changes").EnumerateArray(), c => Str(c, "field") == "Findings" && Str(c, "after") == "Spindle cleaned");
        var saved = Ok("saveCalibrationRecord", new { record });

        // The completed version, listed under savedVersions, still opens and reports; the standards
        // report keeps only the current version unless earlier ones are asked for, and applies its search.
        var earlier = Str(done, "revisionId");
        // After the correction makes a newer revision, the completed one must still be listed
        // under savedVersions, read on its own and prepared for a report.
        Assert.Contains(earlier, Read(Str(saved, "revisionId")).GetProperty("savedVersions").EnumerateArray().Select(v => Str(v, "revisionId")));
        Assert.Equal(earlier, Str(Read(earlier), "revisionId"));
        Ok("calibrationReportAction", new { action = "prepare", kind = "calibration", revisionId = earlier });
        // Matching exports a standards report and returns the word after the label. The label is
        // 33 characters, so +34 also skips the joining space, and Split takes the next word: text
        // containing 'checks: 2 rows' yields 2.
        string Matching(object options)
        {
            var prepared = Ok("calibrationReportAction", new { action = "prepare", kind = "standards", options });
            Ok("calibrationReportAction", new { action = "export", token = Str(prepared, "token") });
            var text = PdfText(Path.Combine(exports, Str(prepared, "filename")));
            return text[(text.IndexOf("Matching calibrations and checks:") + 34)..].Split(' ')[0];
        }
        var day = Date(done.GetProperty("record"), "performedOn");
        // For the calibration day the default counts 1, the current corrected version only;
        // includeEarlier counts 2; and a query matching no standard counts 0.
        Assert.Equal(("1", "2", "0"), (Matching(new { fromDate = day, throughDate = day }), Matching(new { fromDate = day, throughDate = day, includeEarlier = true }),
            Matching(new { query = "NO-SUCH-STANDARD", includeEarlier = true })));

        // Date correction: moving the latest calibration two days back recalculates its due date.
        var performedOn = Date(done.GetProperty("record"), "performedOn");
        // The proposal names the corrected revision and the gage's current revision, and moves the
        // date two days back.
        var proposal = new { requestId = Guid.NewGuid(), calibrationRevisionId = Str(saved, "revisionId"),
            gageRevisionId = Str(Current(Micrometer), "revisionId"), performedOn = performedOn.AddDays(-2), reason = "Wrong day entered" };
        // A date one day after the recorded one is refused at preview.
        Assert.Equal("Store.InvalidCommand", Err("calibrationDateAction", new { action = "preview", proposal = proposal with { performedOn = performedOn.AddDays(1) } }));
        var dates = Ok("calibrationDateAction", new { action = "preview", proposal });
        // Both due dates add the six-month interval: moving a calibration from day 10 of a month
        // to day 8 moves the due date from day 10 to day 8 six months on.
        Assert.Equal((performedOn.AddMonths(6), performedOn.AddDays(-2).AddMonths(6)), (Date(dates, "originalDueDate"), Date(dates, "nextDueDate")));
        // Correct must carry the reviewHash from preview; a hash that differs from it is refused
        // with Store.DateCorrectionNotRecorded.
        Assert.Equal("Store.DateCorrectionNotRecorded", Err("calibrationDateAction", new { action = "correct", proposal, reviewHash = new string('A', 64) }));
        var corrected = Ok("calibrationDateAction", new { action = "correct", proposal, reviewHash = Str(dates, "reviewHash") });
        var current = Current(Micrometer);
        // The gage now carries the moved date and its recalculated due date.
        Assert.Equal((performedOn.AddDays(-2).AddMonths(6), performedOn.AddDays(-2)), (Date(current, "nextDueDate"), Date(current, "lastCalibrationDate")));
        var report = Ok("calibrationReportAction", new { action = "prepare", kind = "calibration", revisionId = Str(corrected, "revisionId") });
        Ok("calibrationReportAction", new { action = "export", token = Str(report, "token") });
        // The calibration report of the corrected revision prints both dates and the new due date
        // as consecutive words.
        var text = PdfText(Path.Combine(exports, Str(report, "filename")));
        Assert.Contains($"Original calibration date: {performedOn:yyyy-MM-dd} Corrected calibration date: {performedOn.AddDays(-2):yyyy-MM-dd}", text);
        Assert.Contains($"Recalculated next due date: {performedOn.AddDays(-2).AddMonths(6):yyyy-MM-dd}", text);

        // Result correction: Pass becomes Fail and the gage is held out of tolerance.
        var result = new { requestId = Guid.NewGuid(), calibrationRevisionId = Str(corrected, "revisionId"), gageRevisionId = Str(current, "revisionId"), outcome = "Fail", reason = "Anvil was worn" };
        // The result proposal builds on the date-corrected revision and the gage revision read
        // after it; outcome Maybe is refused.
        Assert.Equal("Store.InvalidCommand", Err("calibrationResultAction", new { action = "preview", proposal = result with { outcome = "Maybe" } }));
        var resultReview = Ok("calibrationResultAction", new { action = "preview", proposal = result });
        // The preview reports the outcome being replaced, and that no manager is required for this
        // change.
        Assert.Equal(("Pass", false), (Str(resultReview, "originalOutcome"), resultReview.GetProperty("requiresManager").GetBoolean()));
        var failed = Ok("calibrationResultAction", new { action = "correct", proposal = result, reviewHash = Str(resultReview, "reviewHash") });
        // Once corrected to Fail, the gage's status becomes Out of Tolerance.
        Assert.Equal("Out of Tolerance", Str(Current(Micrometer), "status"));
        Assert.Equal("Fail", Str(Read(Str(failed, "revisionId")).GetProperty("record"), "outcome"));

        // A failed verification check holds the caliper until its release is reviewed.
        const string caliper = "10000000-0000-0000-0000-000000000006";
        // Only the caliper's first point is recorded; Readings shifts any numeric as-found value
        // 0.01 above nominal, and the check is completed as Fail.
        var check = Start(caliper, "Verification Check", firstPointOnly: true);
        check = Complete(check, "Fail", Readings(check, 0.01m));
        Assert.Equal("Failed verification check", Str(Current(caliper), "status"));
        record = Node(check.GetProperty("record"));
        record["revisionReason"] = "Recorded the assessment";
        // The affected-work review is saved as a correction of the failed check, hence the
        // revisionReason; after that save, releaseEvidenceCandidates reads back empty.
        record["affectedWorkReview"] = new JsonObject { ["cause"] = "incident", ["causeDetails"] = "Dropped", ["periodRationale"] = "Only used today", ["conclusions"] = "No parts affected" };
        check = Read(Str(Ok("saveCalibrationRecord", new { record }), "revisionId"));
        Assert.Empty(check.GetProperty("releaseEvidenceCandidates").EnumerateArray());
        // The release takes effect on the check's own performedOn date and names the gage revision
        // that holds it.
        var release = new { requestId = Guid.NewGuid(), calibrationRevisionId = Str(check, "revisionId"), gageRevisionId = Str(Current(caliper), "revisionId"),
            effectiveOn = Date(check.GetProperty("record"), "performedOn"), targetStatus = "Available", reason = "Recheck passed", evidenceSummary = "3.0000 in after cleaning" };
        // targetStatus Retired is refused, while Available is accepted at preview and needs no
        // manager.
        Assert.Equal("Store.InvalidCommand", Err("verificationReleaseAction", new { action = "preview", proposal = release with { targetStatus = "Retired" } }));
        var releaseReview = Ok("verificationReleaseAction", new { action = "preview", proposal = release });
        Assert.False(releaseReview.GetProperty("requiresManager").GetBoolean());
        Ok("verificationReleaseAction", new { action = "release", proposal = release, reviewHash = Str(releaseReview, "reviewHash") });
        // The release puts the caliper back to Available and is listed under the check's
        // verificationReleases.
        Assert.Equal("Available", Str(Current(caliper), "status"));
        Assert.Equal("Recheck passed", Str(Read(Str(check, "revisionId")).GetProperty("verificationReleases")[0], "reason"));
        // Once released, the same proposal is refused at preview.
        Assert.Equal("Store.InvalidCommand", Err("verificationReleaseAction", new { action = "preview", proposal = release }));
    }

    /// <summary>
    /// Issues a certificate for a completed micrometer calibration under the renumbered sequence,
    /// checks the preview and the PDF export, then replaces it after a record correction and
    /// withdraws the replacement.
    /// </summary>
    [Fact]
    public void CertificateIsNumberedKeptPreviewedExportedAndReplaced()
    {
        ResetSample();
        var draft = Start(Micrometer);
        var done = Complete(draft, "Pass", Readings(draft));
        var revisionId = Str(done, "revisionId");
        // Numbering changes after completion but before issue, so the issued number comes from the
        // new settings.
        Renumber();
        var numbering = Ok("shopSettingsAction", new { action = "read" }).GetProperty("certificateNumbering").GetProperty("preview");
        Assert.Equal("SMS-CAL-0120", Str(numbering, "number"));

        var review = Ok("calibrationCertificateAction", new { action = "review", revisionId });
        Assert.Equal(("MIC-002", "Pass"), (Str(review, "humanGageId"), Str(review, "outcome")));
        // Issue must echo evidenceSha256 from the review; a different hash is refused.
        Assert.Equal("Store.InvalidCommand", Err("calibrationCertificateAction", new { action = "issue",
            input = new { requestId = Guid.NewGuid(), calibrationRevisionId = revisionId, evidenceSha256 = new string('A', 64) } }));
        var issued = Ok("calibrationCertificateAction", new { action = "issue",
            input = new { requestId = Guid.NewGuid(), calibrationRevisionId = revisionId, evidenceSha256 = Str(review, "evidenceSha256") } });
        Assert.Equal(Str(numbering, "number"), Str(issued, "certificateNumber"));
        var following = Ok("shopSettingsAction", new { action = "read" }).GetProperty("certificateNumbering").GetProperty("preview");
        // After issue, the numbering preview's value has advanced to the followingValue that the
        // earlier preview announced.
        Assert.Equal(Str(numbering, "followingValue"), Str(following, "value"));

        // history[0] is the issued certificate; its dispositionVersion must be sent with preview
        // and export, and a preview without it is refused.
        var history = Ok("calibrationCertificateAction", new { action = "review", revisionId }).GetProperty("history")[0];
        Assert.Equal(("Issued", Str(issued, "revisionId")), (Str(history, "disposition"), Str(history, "revisionId")));
        var certificateId = Str(issued, "revisionId");
        var version = Str(history, "dispositionVersion");
        Assert.Equal("Store.InvalidCommand", Err("calibrationCertificateAction", new { action = "preview", certificateId }));
        var page = Ok("calibrationCertificateAction", new { action = "preview", certificateId, dispositionVersion = version });
        Assert.Equal("image/png", Str(page, "mimeType"));
        Ok("calibrationCertificateAction", new { action = "export", certificateId, dispositionVersion = version });
        var file = Path.Combine(exports, Str(issued, "filename"));
        // The exported file's SHA-256 hex must equal the pdfSha256 returned at issue, so the
        // export is byte for byte the issued PDF.
        Assert.Equal(Str(issued, "pdfSha256"), Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))));
        var text = PdfText(file);
        // The PDF must show the certificate number, the gage id, the calibration date and the
        // values 0.4998 and 2.0002 from the micrometer's points.
        foreach (var expected in new[] { Str(issued, "certificateNumber"), "MIC-002", Str(done.GetProperty("record"), "performedOn"), "0.4998", "2.0002" })
            Assert.Contains(expected, text);

        // Replacing the certificate after a record correction issues the next number and keeps the old one.
        var record = Node(done.GetProperty("record"));
        record["findings"] = "1 in point checked twice";
        record["revisionReason"] = "Clarified findings";
        var corrected = Str(Ok("saveCalibrationRecord", new { record }), "revisionId");
        // The replace proposal names the corrected revision; kind shred is refused at review, and
        // a hash that differs from the review's hash is refused at apply.
        var proposal = new { requestId = Guid.NewGuid(), certificateId, kind = "replace", reason = "Findings clarified", calibrationRevisionId = (string?)corrected };
        Assert.Equal("Store.InvalidCommand", Err("calibrationCertificateAction", new { action = "reviewDisposition", proposal = proposal with { kind = "shred" } }));
        var decision = Ok("calibrationCertificateAction", new { action = "reviewDisposition", proposal });
        Assert.Equal("Store.InvalidCommand", Err("calibrationCertificateAction", new { action = "applyDisposition", proposal, reviewHash = new string('A', 64) }));
        var applied = Ok("calibrationCertificateAction", new { action = "applyDisposition", proposal, reviewHash = Str(decision, "reviewHash") });
        var old = Ok("calibrationCertificateAction", new { action = "disposition", certificateId });
        // The old certificate is Replaced, and its replacement took following's number, the one
        // the settings preview showed after the first issue.
        Assert.Equal(("Replaced", Str(following, "number")), (Str(old, "disposition"), Str(old, "replacedByNumber")));
        // The replacement appears as history[0] of the corrected revision, under the id that
        // applyDisposition returned.
        var replacement = Ok("calibrationCertificateAction", new { action = "review", revisionId = corrected }).GetProperty("history")[0];
        Assert.Equal((Str(applied, "replacementCertificateId"), "Issued"), (Str(replacement, "revisionId"), Str(replacement, "disposition")));

        // A withdrawal names no calibration revision, so calibrationRevisionId is null.
        var withdraw = new { requestId = Guid.NewGuid(), certificateId = Str(replacement, "revisionId"), kind = "withdraw", reason = "Issued in error", calibrationRevisionId = (string?)null };
        var withdrawal = Ok("calibrationCertificateAction", new { action = "reviewDisposition", proposal = withdraw });
        Ok("calibrationCertificateAction", new { action = "applyDisposition", proposal = withdraw, reviewHash = Str(withdrawal, "reviewHash") });
        Assert.Equal("Withdrawn", Str(Ok("calibrationCertificateAction", new { action = "disposition", certificateId = withdraw.certificateId }), "disposition"));
    }

    /// <summary>
    /// Uses the plug gage with the vendor PDF as its instruction. The draft must list the
    /// instruction with the file's byte length. The test previews a page and refuses an unknown
    /// instruction id and an unknown action with different codes. The export must return the exact
    /// source bytes.
    /// </summary>
    [Fact]
    public void InstructionIsPreviewedAndExported()
    {
        var document = ResetSample();
        var draft = Start(SavePlugGage(document));
        var instruction = draft.GetProperty("instructions")[0];
        Assert.Equal(("WI-PLG", new FileInfo(document).Length), (Str(instruction, "identity"), instruction.GetProperty("byteLength").GetInt64()));
        var request = new { action = "preview", revisionId = Str(draft, "revisionId"), instructionRevisionId = Str(instruction, "instructionRevisionId") };
        Assert.Equal("image/png", Str(Ok("calibrationInstructionAction", request), "mimeType"));
        // An unknown instruction id is a Store.InvalidCommand, while an unknown action fails
        // earlier as UnknownMethod.
        Assert.Equal("Store.InvalidCommand", Err("calibrationInstructionAction", request with { instructionRevisionId = "cal-procedure:none" }));
        Assert.Equal("UnknownMethod", Err("calibrationInstructionAction", request with { action = "print" }));
        Ok("calibrationInstructionAction", request with { action = "export" });
        // The export file name combines identity WI-PLG and revision code A.
        Assert.Equal(File.ReadAllBytes(document), File.ReadAllBytes(Path.Combine(exports, "Instruction-WI-PLG-A.pdf")));
    }

    /// <summary>Decodes the barcodes on a preview page image.</summary>
    private static string[] Barcodes(JsonElement page, BarcodeFormat format)
    {
        // The preview PNG is decoded and copied to BGRA 8888, so bitmap.Bytes is laid out as the
        // BGRA32 format the luminance source is told to expect.
        using var bitmap = SKBitmap.Decode(Convert.FromBase64String(Str(page, "bytes"))).Copy(SKColorType.Bgra8888);
        // One expected format with TryHarder keeps the reader to the code kind under test.
        var reader = new BarcodeReaderGeneric { Options = { PossibleFormats = [format], TryHarder = true } };
        // DecodeMultiple gives null when it finds no code; that becomes an empty array, so
        // Assert.Single or the equality check reports the miss.
        return reader.DecodeMultiple(new RGBLuminanceSource(bitmap.Bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32))?
            .Select(result => result.Text).ToArray() ?? [];
    }

    /// <summary>
    /// Runs every report kind through prepare, preview and export. It reads label barcodes back,
    /// exports the inventory as CSV, tries email, releases a token and refuses an unknown kind.
    /// </summary>
    [Fact]
    public void ReportsArePreparedPreviewedExportedAndReleased()
    {
        ResetSample();
        const string caliper = "10000000-0000-0000-0000-000000000002";
        var draft = Start(Micrometer);
        var done = Complete(draft, "Pass", Readings(draft));
        var performedOn = Str(done.GetProperty("record"), "performedOn");
        // The Sample Shop history already holds a failed record; the first one found is the
        // failure report's subject.
        var failed = Ok("getCalibrationHistory").GetProperty("rows").EnumerateArray().First(r => Str(r, "outcome") == "Fail");
        string Revision(string gage) => Str(Current(gage), "revisionId");

        (JsonElement Prepared, string Text) Report(object request, params string[] expected)
        {
            // The token ties preview and export to the prepared report; the export is written
            // under the filename the prepare answer gives.
            var prepared = Ok("calibrationReportAction", request);
            var token = Str(prepared, "token");
            Assert.Equal("image/png", Str(Ok("calibrationReportAction", new { action = "preview", token }), "mimeType"));
            Ok("calibrationReportAction", new { action = "export", token });
            var text = PdfText(Path.Combine(exports, Str(prepared, "filename")));
            foreach (var value in expected) Assert.Contains(value, text);
            return (prepared, text);
        }

        // Each call lists words the exported PDF must contain, such as the gage id, date, limits,
        // outcome and standard.
        Report(new { action = "prepare", kind = "calibration", revisionId = Str(done, "revisionId") }, "MIC-002", performedOn, "0.4998", "0.5002", "Pass", "STD-001");
        Report(new { action = "prepare", kind = "failure", revisionId = Str(failed, "revisionId") }, Str(failed, "humanGageId"), Str(failed, "performedOn"), "Fail");
        Report(new { action = "prepare", kind = "gage", gageUuid = Micrometer, revisionId = Revision(Micrometer) }, "MIC-002", performedOn, Str(Current(Micrometer), "nextDueDate"));
        Report(new { action = "prepare", kind = "standards", options = new { } }, "STD-001", "MIC-002");

        // Labels: the QR code names the gage (resolveGageScan reads it back); the batch carries Code 128.
        var single = Report(new { action = "prepare", kind = "label", gageUuid = Micrometer, revisionId = Revision(Micrometer), layout = "letter-small",
            content = "identity", includeDescription = true, customWidth = 0, customHeight = 0, copies = 1, startPosition = 1, includeQr = true }, "MIC-002");
        // The QR text must resolve through resolveGageScan to the micrometer's uuid; Assert.Single
        // also requires exactly one QR on the page.
        var qr = Barcodes(Ok("calibrationReportAction", new { action = "preview", token = Str(single.Prepared, "token") }), BarcodeFormat.QR_CODE);
        Assert.Equal(Micrometer, Str(Ok("resolveGageScan", new { input = Assert.Single(qr) }), "gageUuid"));
        var batch = Report(new { action = "prepare", kind = "label-batch", gages = new[] { new { gageUuid = Micrometer, revisionId = Revision(Micrometer) }, new { gageUuid = caliper, revisionId = Revision(caliper) } },
            layout = "letter-small", content = "identity", includeDescription = true, customWidth = 0, customHeight = 0, copies = 1, startPosition = 1, barcode = "code128" }, "MIC-002", "CAL-001");
        // Both gage ids are read as Code 128 and sorted, since decode order is not asserted.
        Assert.Equal(new[] { "CAL-001", "MIC-002" }, Barcodes(Ok("calibrationReportAction", new { action = "preview", token = Str(batch.Prepared, "token") }), BarcodeFormat.CODE_128).Order());

        // Inventory (after a settings change the shop has two revisions): PDF and CSV; email reaches the desktop mail draft, which has no client here.
        Renumber();
        var inventory = Report(new { action = "prepare", kind = "inventory", options = new { } }, "MIC-002", "CAL-001", "STD-001");
        var token = Str(inventory.Prepared, "token");
        // The CSV is written under the PDF filename with its extension changed to .csv.
        Ok("calibrationReportAction", new { action = "exportCsv", token });
        Assert.Contains("MIC-002", File.ReadAllText(Path.Combine(exports, Path.ChangeExtension(Str(inventory.Prepared, "filename"), ".csv"))));
        Assert.Equal("unavailable", Str(Ok("calibrationReportAction", new { action = "email", token }), "status"));
        // Release ends the token, so a later preview with it fails as Report.Expired; an unknown
        // report kind fails as InvalidRequest.
        Assert.True(Ok("calibrationReportAction", new { action = "release", token }).GetProperty("released").GetBoolean());
        Assert.Equal("Report.Expired", Err("calibrationReportAction", new { action = "preview", token }));
        Assert.Equal("InvalidRequest", Err("calibrationReportAction", new { action = "prepare", kind = "calendar" }));
    }

    /// <summary>
    /// Opens a newly created shop instead of the Sample Shop and checks that five calibration
    /// methods answer License.Required.
    /// </summary>
    [Fact]
    public void OutsideTheSampleShopCalibrationWorkNeedsALicence()
    {
        Ok("openStore", new { path = TestStore.CreateShop() });
        var gage = Guid.NewGuid().ToString();
        // The gage uuid is random and never saved, and the inputs below are empty, yet each answer
        // is License.Required rather than an input error.
        Assert.Equal("License.Required", Err("getCalibrationStart", new { gageUuid = gage }));
        Assert.Equal("License.Required", Err("startCalibration", new { record = new { gageUuid = gage } }));
        Assert.Equal("License.Required", Err("calibrationReportAction", new { action = "prepare", kind = "inventory", options = new { } }));
        Assert.Equal("License.Required", Err("calibrationCertificateAction", new { action = "issue", input = new { } }));
        Assert.Equal("License.Required", Err("calibrationDateAction", new { action = "correct", proposal = new { } }));
    }
}
