/*
 * Tests the local AI features through the sidecar: the extract and render worker processes that
 * read a PDF from standard input, the aiAction job commands, and the spreadsheet column suggestion
 * job. TrialService sets five process-wide environment variables before it builds the service, so
 * the AI pack comes from stubs/llama and from two small files in this test's temp folder. Dispose
 * clears those variables and deletes the folder. Pdf builds the certificate used as input, and
 * SampleCalibrationWithCertificate attaches it through the fileAction begin, chunk, finish and
 * save sequence. Finish polls a started job until its state is no longer running.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;

namespace AllaVia.Tests;

/// <summary>
/// Local AI: the --ai-extract / --ai-render workers, aiAction (help, certificate, install, state,
/// cancel ...) and the spreadsheet column suggestion, with the llama.cpp stand-ins in stubs/llama
/// chosen through the code's own trial settings (ALLAVIA_TEST_HOOKS, ALLAVIA_TEST_AI_*). The
/// stand-in model and projector are small files: the pack's size and SHA-256 checks stay in force.
/// </summary>
public sealed class LocalAiTests : IDisposable
{
    /// <summary>
    /// The repository root is two folders above the folder that holds this source file; stubs/llama
    /// is found from there.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(SourceFolder(), "..", ".."));
    /// <summary>
    /// Paired by index with the values array in TrialService, so the two lists must keep the same
    /// order and length.
    /// </summary>
    private static readonly string[] Settings = ["ALLAVIA_TEST_HOOKS", "ALLAVIA_TEST_AI_RUNTIME", "ALLAVIA_TEST_AI_MODEL", "ALLAVIA_TEST_AI_PROFILE", "ALLAVIA_TEST_AI_PROJECTOR"];
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, and
    /// Dispose deletes it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("allavia-ai-").FullName;

    /// <summary>
    /// When the argument is left out, the CallerFilePath attribute supplies the path of this source
    /// file, so the result does not depend on the working directory.
    /// </summary>
    private static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    public void Dispose()
    {
        // Environment variables belong to the whole process. Clearing them keeps the install test,
        // which needs the pack from the user's local data, from seeing the trial pack.
        foreach (var name in Settings) Environment.SetEnvironmentVariable(name, null);
        // Deletes recursively, so any pack folder a test created under the temp folder goes with
        // it.
        Directory.Delete(folder, true);
    }

    /// <summary>A service whose AI pack is the stand-in runtime, as Program builds it from the trial settings.</summary>
    private AppService TrialService()
    {
        // These small text files do not have the sizes or SHA-256 hashes the pack expects. The
        // scanned-page and spreadsheet tests rely on that to reach their failure paths.
        File.WriteAllText(Path.Combine(folder, "model.gguf"), "stand-in model");
        File.WriteAllText(Path.Combine(folder, "vision.gguf"), "stand-in projector");
        // In order: "1" turns the hooks on, then the runtime folder, the model file, the profile
        // name and the projector file.
        string[] values = ["1", Path.Combine(Repo, "stubs", "llama"), Path.Combine(folder, "model.gguf"), "qwen35-4b", Path.Combine(folder, "vision.gguf")];
        for (var i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], values[i]);
        // The service is built only after the variables are set, so it picks the trial pack up
        // when it starts.
        return Sidecar.NewService();
    }

    /// <summary>A text PDF (Helvetica, no images) with the given (x, y, text) runs on each page.</summary>
    internal static byte[] Pdf(params (int X, int Y, string Text)[][] pages)
    {
        // Objects are numbered from 1: the catalog is 1, the page tree 2 and the font 3. Page i is
        // object 4+2i and its content stream is 5+2i, so two pages give Kids "4 0 R 6 0 R" with
        // contents 5 and 7.
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            $"<< /Type /Pages /Kids [{string.Join(' ', pages.Select((_, i) => $"{4 + 2 * i} 0 R"))}] /Count {pages.Length} >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>" };
        for (var i = 0; i < pages.Length; i++)
        {
            // Each run sets an absolute text matrix at (X, Y) and shows the text inside a literal
            // string. The text must therefore not contain unbalanced parentheses or backslashes.
            var stream = "BT /F1 11 Tf\n" + string.Concat(pages[i].Select(l => $"1 0 0 1 {l.X} {l.Y} Tm ({l.Text}) Tj\n")) + "ET";
            objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Resources << /Font << /F1 3 0 R >> >> /Contents {5 + 2 * i} 0 R >>");
            // The Length is a character count. It equals the byte count because the whole file is
            // encoded as ASCII.
            objects.Add($"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each offset is taken before its object is appended. It is a correct byte offset because
        // every character is one ASCII byte.
        for (var i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n"); }
        var xref = pdf.Length;
        // Entry 0 is the head of the free list. Every xref entry, this one included, is exactly 20
        // bytes long, ending in space and newline.
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        // Size counts the objects plus the free entry 0. startxref gives the byte offset where the
        // xref table starts.
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>
    /// Page 1 has six runs and page 2 has two, which gives the eight lines the extract test
    /// expects. "Job No. 55-B" shares y = 660 with the purchase order but sits at x = 320, and it
    /// is the fifth run on page 1.
    /// </summary>
    private static readonly byte[] Certificate = Pdf(
        [(72, 720, "Calibration Certificate"), (72, 700, "Certificate No.: CAL-2041"), (72, 680, "Issued by: Northside Metrology Lab"),
         (72, 660, "Purchase Order: PO-7781"), (320, 660, "Job No. 55-B"), (72, 640, "Instrument: Outside micrometer 0-1 in")],
        [(72, 720, "Page 2 readings"), (72, 700, "Nominal 0.2500 As found 0.2502 As left 0.2500")]);

    /// <summary>
    /// Runs a sidecar worker process: it writes the input to standard input and closes it so the
    /// worker sees end of input. It reads all output before waiting for the exit, and parses the
    /// output as one JSON document even when the exit code is not zero. Clone gives an element that
    /// does not depend on the parsed document.
    /// </summary>
    private static (int Exit, JsonElement Reply) Worker(byte[] input, params string[] arguments)
    {
        using var process = Sidecar.StartProcess(arguments);
        process.StandardInput.BaseStream.Write(input);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, JsonDocument.Parse(output).RootElement.Clone());
    }

    private static JsonElement Finish(AppService service, JsonElement started)
    {
        var id = started.GetProperty("id").GetString();
        // Up to 200 polls 100 ms apart, about 20 seconds. It returns the first status whose state
        // is anything other than "running", whether done, failed or cancelled.
        for (var i = 0; i < 200; i++)
        {
            var status = Sidecar.Ok(service, "aiAction", new { action = "status", id });
            if (status.GetProperty("state").GetString() != "running") return status;
            Thread.Sleep(100);
        }
        throw new TimeoutException("The AI job did not finish.");
    }

    /// <summary>Opens the Sample Shop, turns local AI on and attaches the certificate to the practice vendor calibration.</summary>
    private static (string Store, string Revision, string Attachment) SampleCalibrationWithCertificate(AppService service)
    {
        // openSample returns the fixtures of the Sample Shop, including the revision of the vendor
        // calibration used as the destination.
        var sample = Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        var revision = sample.GetProperty("fixtures").GetProperty("vendorCalibration").GetProperty("calibrationRevisionId").GetString()!;
        // AI is turned on here so that callers can start a certificate job right after this helper
        // returns.
        Sidecar.Ok(service, "aiAction", new { action = "enable", enabled = true });
        var destination = new { kind = "calibration", id = revision, revision };
        // This version is passed as expectedVersion in the save below, so the save is checked
        // against the file list read here.
        var version = Sidecar.Ok(service, "fileAction", new { action = "list", destination }).GetProperty("saved").GetProperty("version").GetString();
        // begin announces the length and the uppercase hex SHA-256. The single chunk then sends
        // every byte at offset 0, and finish checks the bytes against those two values.
        var draft = Sidecar.Ok(service, "fileAction", new { action = "begin", destination, purpose = "evidence", filename = "vendor-cert.pdf",
            mimeType = "application/pdf", length = Certificate.Length, sha256 = Convert.ToHexString(SHA256.HashData(Certificate)) }).GetProperty("id").GetString();
        Sidecar.Ok(service, "fileAction", new { action = "chunk", id = draft, offset = 0, bytes = Convert.ToBase64String(Certificate) });
        Sidecar.Ok(service, "fileAction", new { action = "finish", id = draft });
        // The save adds the finished draft and removes nothing. The new attachment is then picked
        // out of the saved files by its filename.
        var saved = Sidecar.Ok(service, "fileAction", new { action = "save", destination, add = new[] { draft }, remove = Array.Empty<string>(), expectedVersion = version });
        var attachment = saved.GetProperty("saved").GetProperty("files").EnumerateArray()
            .Single(f => f.GetProperty("filename").GetString() == "vendor-cert.pdf").GetProperty("attachmentRevisionId").GetString()!;
        // The store path is returned so that tests can read the calibration back through
        // StoreReader.
        return (sample.GetProperty("currentPath").GetString()!, revision, attachment);
    }

    [Fact]
    public void ExtractAndRenderWorkersReadThePdfFromStandardInput()
    {
        // The worker takes the PDF bytes on standard input, not as a file path.
        var (exit, reply) = Worker(Certificate, "--ai-extract");
        Assert.Equal(0, exit);
        var lines = reply.GetProperty("document").GetProperty("lines").EnumerateArray().ToArray();
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Certificate)), reply.GetProperty("document").GetProperty("sha256").GetString());
        // 6 runs on page 1 plus 2 on page 2 give 8 lines.
        Assert.Equal(8, lines.Length);
        var job = lines.Single(l => l.GetProperty("text").GetString() == "Job No. 55-B");
        Assert.Equal((1, 5, 320.0, 660.0), (job.GetProperty("page").GetInt32(), job.GetProperty("line").GetInt32(), job.GetProperty("x").GetDouble(), job.GetProperty("y").GetDouble()));
        // The last line is the second run on page 2.
        Assert.Equal((2, 2), (lines[^1].GetProperty("page").GetInt32(), lines[^1].GetProperty("line").GetInt32()));
        // Empty input is refused with the failure "size".
        Assert.Equal("size", Worker([], "--ai-extract").Reply.GetProperty("failure").GetString());
        // The `is var` pattern always matches; it only binds the tuple so that exit code and
        // failure are checked together: exit 2 and "unreadable".
        Assert.Equal((2, "unreadable"), (Worker("not a pdf"u8.ToArray(), "--ai-extract") is var bad ? (bad.Exit, bad.Reply.GetProperty("failure").GetString()) : default));

        (exit, reply) = Worker(Certificate, "--ai-render", "application/pdf", "1");
        // Render takes the mime type and a page number as arguments and reads the PDF from
        // standard input.
        Assert.Equal(0, exit);
        var preview = reply.GetProperty("preview");
        // The reply gives the page it rendered and the document's total of 2 pages.
        Assert.Equal(("image/png", 1, 2), (preview.GetProperty("mimeType").GetString(), preview.GetProperty("page").GetInt32(), preview.GetProperty("pages").GetInt32()));
        // Only the first 11 base64 characters are compared, against the fixed start of the image
        // header.
        Assert.Equal("iVBORw0KGgo", preview.GetProperty("bytes").GetString()![..11]);
        // A mime type other than PDF makes the worker exit with code 2.
        Assert.Equal(2, Worker(Certificate, "--ai-render", "text/plain", "0").Exit);
        // Page 15 is beyond the two-page certificate and also gives exit code 2.
        Assert.Equal(2, Worker(Certificate, "--ai-render", "application/pdf", "15").Exit);
    }

    [Fact]
    public void HelpIsAnsweredFromTheGuideAndAdviceFromItsReferences()
    {
        using var service = TrialService();
        Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        // notices works before AI is turned on, and its text names the runtime library.
        Assert.Contains("llama.cpp", Sidecar.Ok(service, "aiAction", new { action = "notices" }).GetProperty("text").GetString());
        // Asking for help while AI is off is refused, even though the pack is present.
        Assert.Equal("AI.Off", Sidecar.Error(service, "aiAction", new { action = "help", context = "guide", question = "How do I back up?" }));
        Sidecar.Ok(service, "aiAction", new { action = "enable", enabled = true });
        var state = Sidecar.Ok(service, "aiAction", new { action = "state" });
        // installed is true only because the trial settings point at a runtime and model files.
        Assert.True(state.GetProperty("enabled").GetBoolean() && state.GetProperty("installed").GetBoolean());

        // help starts a job and returns its id at once; Finish polls until the job ends.
        var help = Finish(service, Sidecar.Ok(service, "aiAction", new { action = "help", context = "guide", question = "How do I import gages from a spreadsheet?" }));
        Assert.Equal("done", help.GetProperty("state").GetString());
        var source = help.GetProperty("result").GetProperty("answer").GetProperty("sources").EnumerateArray().Single();
        // The topic number counts from 1 into AiHelp.Topics, and the title is that topic's
        // Section.
        Assert.Equal(AiHelp.Topics[source.GetProperty("topic").GetInt32() - 1].Section, source.GetProperty("title").GetString());
        Assert.Equal("Import gages from a spreadsheet", source.GetProperty("title").GetString());

        var advice = Finish(service, Sidecar.Ok(service, "aiAction", new { action = "help", context = "guide", advice = true, question = "How often should I calibrate a micrometer?" }));
        var answer = advice.GetProperty("result").GetProperty("answer");
        Assert.Contains("micrometers", answer.GetProperty("text").GetString());
        // Every source cited in advice must be one of the ids in AiAdvice.Sources.
        Assert.All(answer.GetProperty("sources").EnumerateArray(), s => Assert.Contains(AiAdvice.Sources, r => r.Id == s.GetProperty("id").GetString()));

        // A question about failing goes to the guide without the model.
        var routed = Finish(service, Sidecar.Ok(service, "aiAction", new { action = "help", context = "guide", question = "Why did my gage fail?" }));
        // chooseTopic asks the user to pick a guide topic instead of giving a model answer.
        Assert.True(routed.GetProperty("result").GetProperty("answer").GetProperty("chooseTopic").GetBoolean());
        // A two-letter question is refused as invalid.
        Assert.Equal("AI.Invalid", Sidecar.Error(service, "aiAction", new { action = "help", context = "guide", question = "hi" }));
        // openReference refuses a URL of its own choosing.
        Assert.Equal("AI.Invalid", Sidecar.Error(service, "aiAction", new { action = "openReference", url = "https://example.com/" }));
    }

    [Fact]
    public void CertificateFieldsAreSuggestedFromTheirOwnLabelledLines()
    {
        using var service = TrialService();
        var (store, revision, attachment) = SampleCalibrationWithCertificate(service);
        // The certificate job reads the attachment already saved on the calibration revision.
        var job = Finish(service, Sidecar.Ok(service, "aiAction", new { action = "certificate", context = "vendor-cert.pdf", revisionId = revision, attachmentRevisionId = attachment }));
        Assert.Equal("done", job.GetProperty("state").GetString());
        var result = job.GetProperty("result");
        // sourceSha256 ties the suggestions to the exact bytes of the certificate.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Certificate)), result.GetProperty("sourceSha256").GetString());
        var suggested = result.GetProperty("suggestions").EnumerateArray().ToDictionary(s => s.GetProperty("field").GetString()!, s => s);
        // Exactly these four fields are suggested; Order sorts the keys so the comparison does not
        // depend on the reply's order.
        Assert.Equal(["certificateIssuer", "certificateNumber", "jobReference", "purchaseOrder"], suggested.Keys.Order());
        Assert.Equal("CAL-2041", suggested["certificateNumber"].GetProperty("value").GetString());
        // A suggestion carries the source line it came from, here the text of the fifth line on
        // page 1.
        Assert.Equal("Job No. 55-B", suggested["jobReference"].GetProperty("source").GetProperty("text").GetString());
        // Nothing is applied: the calibration stays the current in-progress record with its file.
        var calibration = StoreReader.ReadCalibrationRecord(store, revision);
        // Suggestions are only returned: the calibration is still the current revision and still
        // in progress.
        Assert.True(calibration.IsCurrent && calibration.State == CalibrationState.InProgress);
        Assert.Contains(StoreReader.ReadRecordFiles(store, "calibration", revision, false, false).Files, f => f.AttachmentRevisionId == attachment);

        // A scanned page needs the image model, whose size and SHA-256 the stand-in projector fails.
        job = Finish(service, Sidecar.Ok(service, "aiAction", new { action = "certificate", context = "vendor-cert.pdf", revisionId = revision, attachmentRevisionId = attachment, page = 0 }));
        // page = 0 sends the request to the image model, whose file checks fail with
        // InvalidDataException.
        Assert.Equal(("failed", "InvalidDataException"), (job.GetProperty("state").GetString(), job.GetProperty("failureCode").GetString()));
        // An attachment id that names no file on the revision is refused before any job starts.
        Assert.Equal("AI.Invalid", Sidecar.Error(service, "aiAction", new { action = "certificate", context = "c.pdf", revisionId = revision, attachmentRevisionId = "attachment:none" }));
        // A page beyond the two-page certificate is refused before any job starts.
        Assert.Equal("AI.Invalid", Sidecar.Error(service, "aiAction", new { action = "certificate", context = "c.pdf", revisionId = revision, attachmentRevisionId = attachment, page = 15 }));
    }

    [Fact]
    public void CertificateReadingOutsideTheSampleShopNeedsALicence()
    {
        using var service = TrialService();
        // A new shop created by TestStore, not the Sample Shop, and no licence is held.
        Sidecar.Ok(service, "openStore", new { path = TestStore.CreateShop() });
        Sidecar.Ok(service, "aiAction", new { action = "enable", enabled = true });
        // The licence check refuses the request with ids that name no saved record, so the ids are
        // never reported as invalid.
        Assert.Equal("License.Required", Sidecar.Error(service, "aiAction", new { action = "certificate", context = "c.pdf", revisionId = "calibration-ui:x", attachmentRevisionId = "attachment:x" }));
        // Help stays available without a licence.
        Assert.Equal("done", Finish(service, Sidecar.Ok(service, "aiAction", new { action = "help", context = "guide", question = "How do I back up the shop?" })).GetProperty("state").GetString());
    }

    [Fact]
    public void CancelStopsTheRunningJobAndOnlyTheCurrentJobAnswers()
    {
        // The trial pack is needed so that help can start a real job that stays running long
        // enough to be cancelled.
        using var service = TrialService();
        Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        Sidecar.Ok(service, "aiAction", new { action = "enable", enabled = true });
        var started = Sidecar.Ok(service, "aiAction", new { action = "help", context = "guide", question = "How do I add a gage?" });
        // Only one AI job runs at a time, so a second help request while the first runs is refused
        // as busy.
        Assert.Equal("AI.Busy", Sidecar.Error(service, "aiAction", new { action = "help", context = "guide", question = "How do I back up?" }));
        // cancel takes the id of the running job and reports whether it cancelled it.
        Assert.True(Sidecar.Ok(service, "aiAction", new { action = "cancel", id = started.GetProperty("id").GetString() }).GetProperty("cancelled").GetBoolean());
        var status = Finish(service, started);
        // A cancelled job ends with state "cancelled" and failure code "Cancelled".
        Assert.Equal(("cancelled", "Cancelled"), (status.GetProperty("state").GetString(), status.GetProperty("failureCode").GetString()));
        // A status request for an id other than the current job's is answered with AI.Expired.
        Assert.Equal("AI.Expired", Sidecar.Error(service, "aiAction", new { action = "status", id = "another" }));
        Sidecar.Ok(service, "aiAction", new { action = "enable", enabled = false });
        // Turning AI off is reflected in state straight away.
        Assert.False(Sidecar.Ok(service, "aiAction", new { action = "state" }).GetProperty("enabled").GetBoolean());
    }

    [Fact]
    public void InstallNeedsConsentAndKeepsTheSizeAndHashChecks()
    {
        // Without the trial settings the pack is the installed one under the user's local data.
        using var service = Sidecar.NewService();
        // No environment settings are set here, so this service uses the installed pack location.
        Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        var state = Sidecar.Ok(service, "aiAction", new { action = "state" });
        Assert.False(state.GetProperty("installed").GetBoolean());
        // AI cannot be turned on while no pack is installed.
        Assert.Equal("AI.Missing", Sidecar.Error(service, "aiAction", new { action = "enable", enabled = true }));
        // install without confirmed = true is refused as needing consent.
        Assert.Equal("AI.Consent", Sidecar.Error(service, "aiAction", new { action = "install", context = "install" }));

        // Offline files of the wrong size are refused before anything is installed.
        var pack = Directory.CreateDirectory(Path.Combine(folder, "pack")).FullName;
        // An empty runtime folder and two small files form an offline source whose sizes do not
        // match the pack.
        Directory.CreateDirectory(Path.Combine(pack, "runtime"));
        File.WriteAllText(Path.Combine(pack, "model.gguf"), "stand-in model");
        File.WriteAllText(Path.Combine(pack, "vision.gguf"), "stand-in projector");
        // sourceDirectory installs from local files instead of downloading. The job still checks
        // each file's size and hash.
        var job = Finish(service, Sidecar.Ok(service, "aiAction", new { action = "install", context = "install", confirmed = true, sourceDirectory = pack }));
        Assert.Equal(("failed", "InvalidDataException"), (job.GetProperty("state").GetString(), job.GetProperty("failureCode").GetString()));
        state = Sidecar.Ok(service, "aiAction", new { action = "state" });
        Assert.False(state.GetProperty("installed").GetBoolean());
        // state reports the failed job's message as installationMessage.
        Assert.Equal(job.GetProperty("message").GetString(), state.GetProperty("installationMessage").GetString());
        // The folder that would hold the pack has no subfolders, so nothing was left behind after
        // the refusal.
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(state.GetProperty("directory").GetString())!));
    }

    [Fact]
    public void SpreadsheetColumnSuggestionRunsAsAnAiJobBehindThePackChecks()
    {
        using var service = TrialService();
        var sample = Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        // The Sample Shop provides example files; this is the path of its xlsx example.
        var path = sample.GetProperty("examplesPaths").GetProperty("xlsx").GetString();
        // Column 0 is already bound, and confirmed, to HumanGageId. The suggestion is asked to map
        // the rest of the header in row 1 of the Gages sheet.
        var profile = new { sheet = "Gages", headerStart = 1, headerEnd = 1, bindings = new[] { new { column = 0, field = "HumanGageId", confirmed = true } } };
        // The suggestion is gated by the AI switch like the aiAction commands.
        Assert.Equal("AI.Off", Sidecar.Error(service, "spreadsheetAction", new { action = "suggest", path, context = "sheet", profile }));
        Sidecar.Ok(service, "aiAction", new { action = "enable", enabled = true });
        var job = Finish(service, Sidecar.Ok(service, "spreadsheetAction", new { action = "suggest", path, context = "sheet", profile }));
        // The free-memory query and the pack's runtime and model hashes come before llama-cli runs;
        // the stand-in pack does not pass them, so no mapping is suggested.
        Assert.Equal("failed", job.GetProperty("state").GetString());
        // A failed suggestion job carries a null result, not an empty mapping.
        Assert.Equal(JsonValueKind.Null, job.GetProperty("result").ValueKind);
        // The message tells the user to map the columns by hand.
        Assert.Contains("Choose the columns yourself", job.GetProperty("message").GetString());
    }
}
