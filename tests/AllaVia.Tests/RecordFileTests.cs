using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;

namespace AllaVia.Tests;

/// <summary>Record files (fileAction) and phone upload (phoneAction, PhoneTransfer).</summary>
public sealed class RecordFileTests
{
    /// <summary>
    /// Two folders above the folder of this source file; the phone relay scripts are found under
    /// stubs there.
    /// </summary>
    private static readonly string Repo = RepoRoot();

    /// <summary>
    /// The CallerFilePath attribute supplies this source file's path when the argument is left out.
    /// </summary>
    private static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    /// <summary>The training bundle the program copies the Sample Shop from (the build writes it).</summary>
    private static string SampleBundle() => Path.Combine(AppContext.BaseDirectory, "SampleShop");

    /// <summary>
    /// Opens the Sample Shop copy and checks that the service reports it as the sample. The
    /// returned context carries the fixtures, the path and the example paths.
    /// </summary>
    private static JsonElement OpenSample(AppService service)
    {
        SampleBundle();
        var context = Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        // Several rules tested below differ inside the Sample Shop, for example whether files can
        // be staged without a licence.
        Assert.True(context.GetProperty("isSample").GetBoolean());
        return context;
    }

    /// <summary>
    /// Reads a file from the training bundle next to the test binaries.
    /// </summary>
    private static byte[] SampleFile(string name) => File.ReadAllBytes(Path.Combine(SampleBundle(), name));

    /// <summary>
    /// Uses the caliper fixture's calibration revision as both the id and the revision of the
    /// destination.
    /// </summary>
    private static object CalibrationOf(JsonElement sample)
    {
        var id = sample.GetProperty("fixtures").GetProperty("caliper").GetProperty("calibrationRevisionId").GetString();
        return new { kind = "calibration", id, revision = id };
    }

    /// <summary>
    /// The revision is the gage's current revision at the moment of the call. A destination built
    /// before a later save stays bound to the older revision, as the drafts test shows.
    /// </summary>
    private static object GageOf(AppService service, string gageUuid) => new
    {
        kind = "gage", id = gageUuid,
        revision = Sidecar.Ok(service, "getGageRecord", new { gageUuid }).GetProperty("current").GetProperty("revisionId").GetString(),
    };

    /// <summary>begin, then 256 KiB chunks, then finish, as the desktop app sends a file.</summary>
    private static JsonElement Upload(AppService service, object destination, string filename, string mimeType, byte[] bytes,
        string purpose = "evidence", string? sha256 = null)
    {
        // begin declares the length and a hash. The hash is lowercase hex of the real bytes unless
        // a sha256 is passed in.
        var id = Sidecar.Ok(service, "fileAction", new
        {
            action = "begin", destination, purpose, filename, mimeType, length = bytes.Length,
            sha256 = sha256 ?? Convert.ToHexStringLower(SHA256.HashData(bytes)),
        }).GetProperty("id").GetString();
        // Each chunk reply gives the next offset to send from. With 262,144-byte (256 KiB) pieces,
        // a 600,000-byte file goes as chunks at 0, 262,144 and 524,288, the last one 75,712 bytes.
        // An empty file sends no chunk.
        for (var offset = 0; offset < bytes.Length;)
            offset = Sidecar.Ok(service, "fileAction", new
            {
                action = "chunk", id, offset, bytes = Convert.ToBase64String(bytes, offset, Math.Min(262_144, bytes.Length - offset)),
            }).GetProperty("offset").GetInt32();
        // When a hash is passed in, finish is skipped and only the id is returned, so the caller
        // can call finish itself and check the refusal.
        return sha256 is null ? Sidecar.Ok(service, "fileAction", new { action = "finish", id }) : JsonSerializer.SerializeToElement(new { id });
    }

    [Fact]
    public void FilesUploadedInChunksAreSavedOnTheCalibrationAndReadBack()
    {
        // A new service has no drafts, so the list counts below see only this test's uploads.
        using var service = Sidecar.NewService();
        var sample = OpenSample(service);
        var destination = CalibrationOf(sample);
        byte[] pdf = SampleFile("sample-vendor-certificate.pdf"), png = SampleFile("sample-micrometer.png");

        var certificate = Upload(service, destination, "certificate.pdf", "application/pdf", pdf);
        var photo = Upload(service, destination, "bench.png", "image/png", png);
        // The finish reply reports the draft as complete.
        Assert.True(certificate.GetProperty("complete").GetBoolean());

        var listed = Sidecar.Ok(service, "fileAction", new { action = "list", destination });
        // Unsaved drafts are listed apart from the files already saved on the calibration.
        Assert.Equal(2, listed.GetProperty("drafts").GetArrayLength());
        // The saved count is taken first because the Sample Shop calibration may already have
        // files.
        var before = listed.GetProperty("saved").GetProperty("files").GetArrayLength();

        // The save is checked against the version from list. names renames the photo draft as it
        // is saved, and the certificate keeps its upload name.
        var saved = Sidecar.Ok(service, "fileAction", new
        {
            action = "save", destination, expectedVersion = listed.GetProperty("saved").GetProperty("version").GetString(),
            add = new[] { certificate.GetProperty("id").GetString(), photo.GetProperty("id").GetString() },
            names = new Dictionary<string, string> { [photo.GetProperty("id").GetString()!] = "bench photo.png" },
            remove = Array.Empty<string>(),
        });
        // A successful save reports the id of the command it recorded.
        Assert.True(saved.TryGetProperty("commandId", out _));

        // The store read back: both files on the calibration, the rename kept, the bytes whole.
        var calibration = sample.GetProperty("fixtures").GetProperty("caliper").GetProperty("calibrationRevisionId").GetString()!;
        var path = sample.GetProperty("path").GetString()!;
        var files = StoreReader.ReadRecordFiles(path, "calibration", calibration, false, false).Files;
        // Exactly the two drafts were added to the files saved before.
        Assert.Equal(before + 2, files.Count);
        Assert.Contains(files, file => file.Filename == "bench photo.png" && file.MimeType == "image/png");
        var stored = files.Single(file => file.Filename == "certificate.pdf");

        // read hands the saved file back in 256 KiB pieces.
        using var copy = new MemoryStream();
        // Each read starts at the number of bytes copied so far and returns the next piece, until
        // the saved ByteLength is reached.
        while (copy.Length < stored.ByteLength)
            copy.Write(Sidecar.Ok(service, "fileAction", new
            {
                action = "read", attachmentRevisionId = stored.AttachmentRevisionId, offset = (int)copy.Length,
            }).GetProperty("bytes").GetBytesFromBase64());
        // The round trip must give back the uploaded PDF byte for byte.
        Assert.Equal(pdf, copy.ToArray());
    }

    [Fact]
    public void StagedAndReceivedFilesPreviewAsPagesAndPhotos()
    {
        using var service = Sidecar.NewService();
        var sample = OpenSample(service);
        var destination = CalibrationOf(sample);

        // stageLocal reads a file from this computer into a draft.
        var staged = Sidecar.Ok(service, "fileAction", new
        {
            action = "stageLocal", destination, path = Path.Combine(SampleBundle(), "sample-vendor-certificate.pdf"),
        });
        // stageLocal works out the mime type from the file it reads.
        Assert.Equal("application/pdf", staged.GetProperty("mimeType").GetString());
        // A staged file is complete at once; no chunks or finish are needed.
        Assert.True(staged.GetProperty("complete").GetBoolean());

        // A PDF draft previews as a rendered page image.
        var page = Sidecar.Ok(service, "fileAction", new { action = "preview", destination, draftId = staged.GetProperty("id").GetString(), page = 0 });
        // The PDF draft is rendered to a PNG image of the requested page.
        Assert.Equal("image/png", page.GetProperty("mimeType").GetString());
        // The reply gives the page count and the image width.
        Assert.True(page.GetProperty("pages").GetInt32() >= 1 && page.GetProperty("width").GetInt32() > 0);

        // A gage's photo draft is handed back as the image itself.
        var gage = GageOf(service, sample.GetProperty("fixtures").GetProperty("micrometer").GetProperty("gageUuid").GetString()!);
        // The photo draft is uploaded with purpose "photo" against the gage, not the calibration.
        var png = SampleFile("sample-micrometer.png");
        // Purpose "photo" is what lets previewPhoto accept this draft below.
        var photo = Upload(service, gage, "micrometer.png", "image/png", png, "photo");
        // previewPhoto needs the same destination the draft was made for.
        var shown = Sidecar.Ok(service, "fileAction", new { action = "previewPhoto", destination = gage, id = photo.GetProperty("id").GetString() });
        Assert.Equal("image/png", shown.GetProperty("mimeType").GetString());
        // The photo preview is the uploaded bytes unchanged, not a rendering.
        Assert.Equal(png, shown.GetProperty("bytes").GetBytesFromBase64());

        // An evidence draft is not a photo, and a file type the records don't take is refused.
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "fileAction", new { action = "previewPhoto", destination, id = staged.GetProperty("id").GetString() }));
        // The bundle's JSON file is not a type record files take, so stageLocal refuses it.
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "fileAction", new
        {
            action = "stageLocal", destination, path = Path.Combine(SampleBundle(), "fixtures.json"),
        }));
    }

    [Fact]
    public void DraftsAreDiscardedRecoveredAfterTheGageChangesAndAbandonedOnesCleanedUp()
    {
        // The state folder is where this service keeps draft manifests; the test edits one below.
        var state = Directory.CreateTempSubdirectory("allavia-state-").FullName;
        // backupStateDirectory puts the FileDrafts folder under the temp folder made above.
        using var service = new AppService(backupStateDirectory: state);
        var path = OpenSample(service).GetProperty("path").GetString()!;
        var uuid = Guid.NewGuid();
        // The human gage id takes 6 hex characters of the new uuid, so repeated runs against the
        // same store do not clash.
        var record = TestStore.Gage(uuid, "J11-" + uuid.ToString("N")[..6], new DateOnly(2024, 1, 2));
        var first = Sidecar.Ok(service, "saveGage", new { record = JsonSerializer.SerializeToElement(record, Protocol.JsonOptions) });
        // This first revision is what the "older" destination below stays bound to.
        var firstRevision = first.GetProperty("record").GetProperty("current").GetProperty("revisionId").GetString();
        // Both drafts below are made for this revision, before the gage is saved again.
        var older = new { kind = "gage", id = uuid.ToString("D"), revision = firstRevision };
        var png = SampleFile("sample-micrometer.png");
        // Upload finishes this draft, so it is complete and survives the cleanup below.
        var received = Upload(service, older, "gage.png", "image/png", png).GetProperty("id").GetString();
        var discarded = Upload(service, older, "spare.png", "image/png", png).GetProperty("id").GetString();
        // discard removes the second draft, so only one draft is listed later.
        Assert.True(Sidecar.Ok(service, "fileAction", new { action = "discard", id = discarded }).GetProperty("discarded").GetBoolean());

        // The gage is saved again; its draft still lists, but is bound to the older revision.
        Sidecar.Ok(service, "saveGage", new { record = JsonSerializer.SerializeToElement(record with { ExpectedRevisionId = firstRevision, Model = "Mk II" }, Protocol.JsonOptions) });
        // Re-reads the gage so the destination carries the revision made by the second save.
        var current = GageOf(service, uuid.ToString("D"));
        // Drafts for the older revision still list under the current destination.
        var drafts = Sidecar.Ok(service, "fileAction", new { action = "list", destination = current }).GetProperty("drafts");
        // Only the received draft is left; the discarded one is gone.
        Assert.Equal(received, drafts.EnumerateArray().Single().GetProperty("id").GetString());
        // A draft bound to an older revision cannot be previewed until it is recovered.
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "fileAction", new { action = "preview", destination = current, draftId = received }));

        // recover binds the draft to the current revision given in the destination.
        Assert.True(Sidecar.Ok(service, "fileAction", new { action = "recover", destination = current, id = received }).GetProperty("recovered").GetBoolean());
        // After recover, the preview that was refused before succeeds.
        Assert.Equal("image/png", Sidecar.Ok(service, "fileAction", new { action = "preview", destination = current, draftId = received }).GetProperty("mimeType").GetString());

        // cleanup removes unfinished drafts older than seven days and keeps the rest.
        var abandoned = Sidecar.Ok(service, "fileAction", new
        {
            action = "begin", destination = current, purpose = "evidence", filename = "late.png", mimeType = "image/png",
            length = png.Length, sha256 = Convert.ToHexString(SHA256.HashData(png)),
        }).GetProperty("id").GetGuid();
        // Each draft has a JSON manifest named by its id in N format under FileDrafts.
        var manifest = Path.Combine(state, "FileDrafts", abandoned.ToString("N") + ".json");
        // The manifest is loaded as a plain dictionary so that only createdUtc changes.
        var aged = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(manifest))!;
        // Eight days back is beyond the seven-day limit cleanup applies to unfinished drafts.
        aged["createdUtc"] = JsonSerializer.SerializeToElement(DateTimeOffset.UtcNow.AddDays(-8));
        File.WriteAllText(manifest, JsonSerializer.Serialize(aged));
        // Only the aged, unfinished draft is removed; the finished received draft is younger and
        // kept.
        Assert.Equal(1, Sidecar.Ok(service, "fileAction", new { action = "cleanup" }).GetProperty("removed").GetInt32());
        var left = Sidecar.Ok(service, "fileAction", new { action = "list", destination = current });
        // The list reply here also supplies the saved version used by the gage save below.
        Assert.Equal(received, left.GetProperty("drafts").EnumerateArray().Single().GetProperty("id").GetString());

        // save: a gage's files and photo are attached when the gage is saved with its file draft.
        var photo = Upload(service, current, "front.png", "image/png", png, "photo").GetProperty("id").GetString();
        // The revision is read again because the previous saveGage created a new current revision.
        var revision = Sidecar.Ok(service, "getGageRecord", new { gageUuid = uuid }).GetProperty("current").GetProperty("revisionId").GetString();
        // The gage save carries the file draft. The received draft is added as a file, and the
        // photo draft becomes the gage's photo.
        Sidecar.Ok(service, "saveGage", new
        {
            record = JsonSerializer.SerializeToElement(record with { ExpectedRevisionId = revision, Model = "Mk II" }, Protocol.JsonOptions),
            fileDraft = new
            {
                destination = current, expectedVersion = left.GetProperty("saved").GetProperty("version").GetString(),
                add = new[] { received }, remove = Array.Empty<string>(), photo,
            },
        });
        // Only gage.png becomes a record file; the photo draft is stored as the photo, not as a
        // file.
        Assert.Equal("gage.png", StoreReader.ReadRecordFiles(path, "gage", uuid.ToString("D"), false, false).Files.Single().Filename);
        // The stored photo bytes equal the uploaded PNG.
        Assert.Equal(png, StoreReader.ReadGageRecord(path, uuid).Current.Photo!.Bytes);
    }

    [Fact]
    public void SavedFilesAreExportedAsCopiesAndOpenedFromAReadOnlyCache()
    {
        // The export target lives in its own temp folder.
        var target = Path.Combine(Directory.CreateTempSubdirectory("allavia-copy-").FullName, "copy.pdf");
        // The chooseCopy lambda captures this variable, so changing choice below changes what the
        // save hook returns.
        var choice = target;
        // openCopy stores the path it was given here, so the test can inspect the opened copy.
        string? opened = null;
        // The save dialog and the shell's open are Windows parts; the program's own hooks take their place.
        var access = new AttachmentAccess(Directory.CreateTempSubdirectory("allavia-cache-").FullName,
            chooseCopy: _ => choice, openCopy: path => opened = path);
        // Injects the attachment hooks and uses a separate state folder.
        using var service = new AppService(backupStateDirectory: Directory.CreateTempSubdirectory("allavia-state-").FullName, attachmentAccess: access);
        var sample = OpenSample(service);
        var destination = CalibrationOf(sample);
        // The Sample Shop calibration already has a saved PDF attachment.
        var files = Sidecar.Ok(service, "fileAction", new { action = "list", destination }).GetProperty("saved").GetProperty("files");
        var pdf = files.EnumerateArray().First(file => file.GetProperty("mimeType").GetString() == "application/pdf");
        var attachmentRevisionId = pdf.GetProperty("attachmentRevisionId").GetString();
        var bytes = SampleFile("sample-vendor-certificate.pdf");
        // The saved hash is uppercase hex of the bundle PDF, so the stored file is that PDF.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)), pdf.GetProperty("sha256").GetString());

        // export writes the saved bytes to the path the hook returns.
        Assert.True(Sidecar.Ok(service, "fileAction", new { action = "export", destination, attachmentRevisionId }).GetProperty("saved").GetBoolean());
        Assert.Equal(bytes, File.ReadAllBytes(target));
        // A target ending in .txt does not match the saved PDF, and export refuses it.
        choice = Path.ChangeExtension(target, ".txt");
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "fileAction", new { action = "export", destination, attachmentRevisionId }));
        // An attachment id that is not on the record is refused.
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "fileAction", new { action = "export", destination, attachmentRevisionId = "attachment:none" }));

        // open writes a copy into the cache folder and hands its path to openCopy.
        Assert.True(Sidecar.Ok(service, "fileAction", new { action = "open", destination, attachmentRevisionId }).GetProperty("opened").GetBoolean());
        Assert.Equal(bytes, File.ReadAllBytes(opened!));
        // The opened copy is marked read-only.
        Assert.True(File.GetAttributes(opened!).HasFlag(FileAttributes.ReadOnly));
    }

    [Fact]
    public void FileChecksThatUploadsRestOn()
    {
        // A new service, so the Single on the draft list below sees only the draft this test made.
        using var service = Sidecar.NewService();
        var sample = OpenSample(service);
        var destination = CalibrationOf(sample);
        var png = SampleFile("sample-micrometer.png");

        // A wrong SHA-256 is refused at finish and the draft stays unfinished.
        var wrong = Upload(service, destination, "wrong.png", "image/png", png, sha256: new string('0', 64)).GetProperty("id").GetString();
        // finish compares the received bytes with the declared all-zero hash and refuses them.
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "fileAction", new { action = "finish", id = wrong }));
        // The refused draft stays listed, so it can still be discarded or cleaned up.
        var listed = Sidecar.Ok(service, "fileAction", new { action = "list", destination }).GetProperty("drafts").EnumerateArray().Single();
        // It stays unfinished after the refused finish.
        Assert.False(listed.GetProperty("complete").GetBoolean());

        // A chunk past the bytes received, and an empty or a path-like name are refused.
        var id = Sidecar.Ok(service, "fileAction", new
        {
            action = "begin", destination, purpose = "evidence", filename = "late.png", mimeType = "image/png",
            length = png.Length, sha256 = Convert.ToHexString(SHA256.HashData(png)),
        }).GetProperty("id").GetString();
        // Nothing has been received yet, so a chunk at offset 10 leaves a gap and is refused.
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "fileAction", new { action = "chunk", id, offset = 10, bytes = Convert.ToBase64String(png, 10, 10) }));
        // A blank filename fails request validation, which gives InvalidRequest rather than
        // Files.Invalid.
        Assert.Equal("InvalidRequest", Sidecar.Error(service, "fileAction", new
        {
            action = "begin", destination, purpose = "evidence", filename = " ", mimeType = "image/png", length = 1, sha256 = new string('a', 64),
        }));
        // A name with a path part is refused as invalid.
        Assert.Equal("Files.Invalid", Sidecar.Error(service, "fileAction", new
        {
            action = "begin", destination, purpose = "evidence", filename = "../a.png", mimeType = "image/png", length = 1, sha256 = new string('a', 64),
        }));

        // Outside the Sample Shop, without a licence, files are read but not staged.
        using var shop = Sidecar.NewService();
        // A new shop from TestStore, outside the Sample Shop, opened without a licence.
        Sidecar.Ok(shop, "openStore", new { path = TestStore.CreateShop() });
        // A destination for a record not yet saved: kind "new" with a new id and no revision.
        var fresh = new { kind = "new", id = Guid.NewGuid().ToString("D"), revision = (string?)null };
        // Listing drafts needs no licence and returns an empty list.
        Assert.Equal(0, Sidecar.Ok(shop, "fileAction", new { action = "list", destination = fresh }).GetProperty("drafts").GetArrayLength());
        // begin needs a licence outside the Sample Shop.
        Assert.Equal("License.Required", Sidecar.Error(shop, "fileAction", new
        {
            action = "begin", destination = fresh, purpose = "evidence", filename = "a.png", mimeType = "image/png", length = 1, sha256 = new string('a', 64),
        }));
    }

    // ---- phone upload ---------------------------------------------------------------------------

    /// <summary>The relay stand-in on the code's trial endpoint, 127.0.0.1:8787.</summary>
    private sealed class Relay : IDisposable
    {
        /// <summary>
        /// The relay's Python process, kept so Dispose can stop it.
        /// </summary>
        private readonly Process process;

        /// <summary>
        /// Starts relay.py on port 8787, the address Transfer resolves.
        /// </summary>
        internal Relay()
        {
            // Only standard output is redirected; the constructor reads the relay's first line
            // from it.
            var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
            foreach (var argument in new[] { Path.Combine(Repo, "stubs", "phone-relay", "relay.py"), "--port", "8787" })
                start.ArgumentList.Add(argument);
            process = Process.Start(start)!;
            // Blocks until the relay prints a line starting with "listening", so no transfer
            // connects before the port is open.
            Assert.StartsWith("listening", process.StandardOutput.ReadLine());
        }

        public void Dispose()
        {
            // Kill, then wait for the exit, so the port is released before the next relay starts
            // on it.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
    }

    /// <summary>The phone stand-in: pairs through the QR address and uploads one file; its exit code and output.</summary>
    private static (int Code, string Output) Phone(string qr, string file, params string[] options)
    {
        // Both streams are redirected so the assertions can show what the phone printed.
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The argument order is the script, --qr and the QR address, then the options, then the
        // file path last.
        foreach (var argument in new[] { Path.Combine(Repo, "stubs", "phone-relay", "phone.py"), "--qr", qr }.Concat(options).Append(file))
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously while standard output is read to the end, so
        // neither pipe can fill and stall the child.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        // Fails the test if the phone takes longer than 60 seconds.
        Assert.True(process.WaitForExit(60_000));
        // Output and error are joined; callers use the text as the assertion message and search it
        // for rejections.
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>
    /// Reads a non-public instance property of AppService by name. The ! and the cast make a wrong
    /// name or type throw.
    /// </summary>
    private static T Private<T>(AppService service, string name) =>
        (T)typeof(AppService).GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(service)!;

    /// <summary>A transfer as PhoneAction builds it once the licence check has passed: the service's draft store and scope.</summary>
    private static PhoneTransfer Transfer(AppService service, object destination, string purpose, bool blockedSocket = false)
    {
        // The anonymous destination goes through JSON into a FileDestination with the protocol's
        // options, the same shape a request carries.
        var value = JsonSerializer.SerializeToElement(destination);
        // Built from the service's own draft store and scope, so received files show up in that
        // service's fileAction list.
        var transfer = new PhoneTransfer(Private<AttachmentDraftStore>(service, "FileDrafts"), Private<string>(service, "FileScope"),
            JsonSerializer.Deserialize<FileDestination>(value, Protocol.JsonOptions)!, purpose, "test record",
            PhoneTransfer.ResolveEndpoint("http://127.0.0.1:8787/", true), blockedSocket);
        // Waits up to about 20 seconds, 200 times 100 ms, for the QR address, and stops early if
        // the transfer ends.
        for (var wait = 0; transfer.Status.QrUrl is null && transfer.Active && wait < 200; wait++) Thread.Sleep(100);
        Assert.NotNull(transfer.Status.QrUrl);
        return transfer;
    }

    /// <summary>
    /// The two runs cover a WebSocket upload and an HTTP upload with the socket blocked.
    /// </summary>
    [Theory]
    [InlineData("ws", false)]
    [InlineData("http", true)]
    public void PhoneUploadsAnEncryptedPhotoThroughTheRelayIntoTheFileDraft(string transport, bool blockedSocket)
    {
        using var service = Sidecar.NewService();
        var sample = OpenSample(service);
        var gage = GageOf(service, sample.GetProperty("fixtures").GetProperty("micrometer").GetProperty("gageUuid").GetString()!);
        var photo = Path.Combine(SampleBundle(), "sample-micrometer.png");
        using var relay = new Relay();
        // blockedSocket makes the transfer fall back from the WebSocket.
        var transfer = Transfer(service, gage, "photo", blockedSocket);
        // Before any phone connects, the transfer waits.
        Assert.Equal("waiting", transfer.Status.State);

        // The phone pairs through the QR address and sends the photo over the chosen transport.
        var phone = Phone(transfer.Status.QrUrl!, photo, "--transport", transport);
        // On failure the assertion shows the phone's output.
        Assert.True(phone.Code == 0, phone.Output);
        // The transport reported is "websocket", or "https" when the socket is blocked.
        Assert.Equal(("received", 1, blockedSocket ? "https" : "websocket"),
            (transfer.Status.State, transfer.Status.ReceivedFiles, transfer.Status.Transport));

        // phoneAction status and cancel act on the transfer the service holds.
        typeof(AppService).GetField("phoneTransfer", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(service, transfer);
        // Once the transfer is set into the service's private field, phoneAction status reports
        // it.
        var status = Sidecar.Ok(service, "phoneAction", new { action = "status" });
        Assert.Equal("received", status.GetProperty("state").GetString());
        // receivedBytes equals the photo's size on disk.
        Assert.Equal(new FileInfo(photo).Length, status.GetProperty("receivedBytes").GetInt64());
        // While a phone transfer is active, fileAction save is refused with Phone.Active, whatever
        // its destination.
        Assert.Equal("Phone.Active", Sidecar.Error(service, "fileAction", new { action = "save", destination = CalibrationOf(sample), add = Array.Empty<string>(), remove = Array.Empty<string>(), expectedVersion = "x" }));
        Assert.True(Sidecar.Ok(service, "phoneAction", new { action = "cancel" }).GetProperty("cancelled").GetBoolean());
        // cancel ends the transfer the service holds.
        Assert.Equal("ended", transfer.Status.State);
        // After cancel the service reports idle.
        Assert.Equal("idle", Sidecar.Ok(service, "phoneAction", new { action = "status" }).GetProperty("state").GetString());

        // The photo waits in the gage's file draft, whole.
        var draft = Sidecar.Ok(service, "fileAction", new { action = "list", destination = gage }).GetProperty("drafts").EnumerateArray().Single();
        // The received photo waits as a complete photo draft on the gage.
        Assert.Equal(("photo", true), (draft.GetProperty("purpose").GetString(), draft.GetProperty("complete").GetBoolean()));
        var shown = Sidecar.Ok(service, "fileAction", new { action = "previewPhoto", destination = gage, id = draft.GetProperty("id").GetString() });
        // The draft's bytes equal the photo file.
        Assert.Equal(File.ReadAllBytes(photo), shown.GetProperty("bytes").GetBytesFromBase64());
    }

    [Fact]
    public void PhoneUploadRulesAndTheLicenceGate()
    {
        // A new service with no phone transfer, so status starts idle.
        using var service = Sidecar.NewService();
        var sample = OpenSample(service);
        var calibration = CalibrationOf(sample);
        var gage = GageOf(service, sample.GetProperty("fixtures").GetProperty("micrometer").GetProperty("gageUuid").GetString()!);

        // start needs a licence, in the Sample Shop too: on the trial endpoint at once, on the
        // production endpoint once the licence check is agreed to.
        var start = new { action = "start", purpose = "evidence", destination = calibration, licenseConsent = true };
        // start without licenseConsent is refused before any licence check.
        Assert.Equal("Phone.ConsentRequired", Sidecar.Error(service, "phoneAction", new { action = "start", purpose = "evidence", destination = calibration }));
        // With consent given but no licence held, start is refused, in the Sample Shop too.
        Assert.Equal("License.Required", Sidecar.Error(service, "phoneAction", start));
        Environment.SetEnvironmentVariable("ALLAVIA_TEST_HOOKS", "1");
        Environment.SetEnvironmentVariable("ALLAVIA_TEST_PHONE_ENDPOINT", "http://127.0.0.1:8787/");
        // The trial endpoint still needs a licence. The finally block clears both settings even if
        // the assertion fails.
        try { Assert.Equal("License.Required", Sidecar.Error(service, "phoneAction", start)); }
        finally
        {
            Environment.SetEnvironmentVariable("ALLAVIA_TEST_HOOKS", null);
            Environment.SetEnvironmentVariable("ALLAVIA_TEST_PHONE_ENDPOINT", null);
        }
        // The refused starts left no transfer behind.
        Assert.Equal("idle", Sidecar.Ok(service, "phoneAction", new { action = "status" }).GetProperty("state").GetString());
        // Another port on the same host is not accepted as an endpoint.
        Assert.Throws<SidecarRequestException>(() => PhoneTransfer.ResolveEndpoint("http://127.0.0.1:9999/", true));
        // The 8787 address is refused when the second argument is false; Transfer passes true.
        Assert.Throws<SidecarRequestException>(() => PhoneTransfer.ResolveEndpoint("http://127.0.0.1:8787/", false));

        // The relay is needed only for the transfers built directly below.
        using var relay = new Relay();
        // A wrong hash and a PDF sent as a photo are refused to the phone, and no draft completes.
        using (var transfer = Transfer(service, calibration, "evidence"))
        {
            // The PDF is sent as evidence, with a declared hash that does not match it.
            var pdf = Path.Combine(SampleBundle(), "sample-vendor-certificate.pdf");
            var phone = Phone(transfer.Status.QrUrl!, pdf, "--sha256", new string('0', 64));
            // The phone exits with a non-zero code when its file is rejected.
            Assert.NotEqual(0, phone.Code);
            // The rejection reaches the phone as FileRejected.
            Assert.Contains("FileRejected", phone.Output);
            // The transfer counts no received file.
            Assert.Equal(0, transfer.Status.ReceivedFiles);
        }
        using (var transfer = Transfer(service, gage, "photo"))
        {
            // A PDF sent to a photo transfer is refused.
            var phone = Phone(transfer.Status.QrUrl!, Path.Combine(SampleBundle(), "sample-vendor-certificate.pdf"));
            // The phone is told which image types a photo may be.
            Assert.Contains("Send a JPEG, PNG, WebP or GIF photo.", phone.Output);
        }
        // Neither rejected upload left a complete draft on the calibration.
        Assert.DoesNotContain(Sidecar.Ok(service, "fileAction", new { action = "list", destination = calibration }).GetProperty("drafts").EnumerateArray(),
            draft => draft.GetProperty("complete").GetBoolean());
        // The refused PDF left no draft at all on the gage.
        Assert.Equal(0, Sidecar.Ok(service, "fileAction", new { action = "list", destination = gage }).GetProperty("drafts").GetArrayLength());
    }
}
