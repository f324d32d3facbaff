using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVia.Sidecar;
using AllaVia.Store;

namespace AllaVia.Tests;

/// <summary>The live read-only viewer (viewerAction) between two sidecars on 127.0.0.1.</summary>
public sealed class LiveViewerTests
{
    /// <summary>
    /// Returns the openSample context; callers take the store path and the fixture IDs from it.
    /// </summary>
    private static JsonElement OpenSample(AppService service)
    {
        // The build writes the Sample Shop bundle beside the sidecar (AllaVia.Tests.csproj).
        var context = Sidecar.Ok(service, "databaseAction", new { action = "openSample" });
        // Confirms the sample bundle was opened, not another store.
        Assert.True(context.GetProperty("isSample").GetBoolean());
        return context;
    }

    /// <summary>
    /// The sharing side as viewerAction start builds it: a host on 127.0.0.1 serving the projection of
    /// the open store. Starting it through viewerAction needs a business licence, which no build holds.
    /// </summary>
    private static LiveViewerHost Share(string path) =>
        new("127.0.0.1", 0, new LiveViewerProjection(path).Read, () => true);

    [Fact]
    public void SharingIsRefusedWithoutALicenceAndStateAndStopAnswer()
    {
        using var service = Sidecar.NewService();
        // An ordinary shop store must be open before viewerAction can report state or try to
        // start.
        Sidecar.Ok(service, "openStore", new { path = TestStore.CreateShop() });
        var state = Sidecar.Ok(service, "viewerAction", new { action = "state" });
        Assert.False(state.GetProperty("hosting").GetBoolean());
        Assert.False(state.GetProperty("connected").GetBoolean());
        // Loopback is always among the offered addresses.
        Assert.Contains("127.0.0.1", state.GetProperty("addresses").EnumerateArray().Select(a => a.GetString()));
        // Without a business licence, start is refused before any listener is opened.
        Assert.Equal("License.Required", Sidecar.Error(service, "viewerAction", new { action = "start", address = "127.0.0.1", port = 48337 }));
        // The Sample Shop allows practice writes only (SampleWriteAllowed); sharing is not one of them.
        OpenSample(service);
        Assert.Equal("License.Required", Sidecar.Error(service, "viewerAction", new { action = "start", address = "127.0.0.1", port = 48337 }));
        // Stop answers stopped even when nothing was hosting.
        Assert.True(Sidecar.Ok(service, "viewerAction", new { action = "stop" }).GetProperty("stopped").GetBoolean());
        Assert.False(Sidecar.Ok(service, "viewerAction", new { action = "state" }).GetProperty("hosting").GetBoolean());
    }

    [Fact]
    public void ViewerConnectsReadsTheRegisterAndAGageRecordThenDisconnects()
    {
        using var sharing = Sidecar.NewService();
        var path = OpenSample(sharing).GetProperty("path").GetString()!;
        // Share binds port 0, so the system picks a free port; disposing the host ends sharing.
        using var host = Share(path);
        using var viewer = Sidecar.NewService();

        // Queries before a connect are refused with NotConnected.
        Assert.Equal("Viewer.NotConnected", Sidecar.Error(viewer, "viewerAction", new { action = "query", query = new { kind = "gages" } }));
        // On connect, the result carries the shop name, which must equal the store's current shop
        // revision.
        var info = Sidecar.Ok(viewer, "viewerAction", new { action = "connect", invitation = host.Invitation.Encode() });
        var shop = StoreReader.ReadCurrent<ShopRevision>(path).Single().DisplayName;
        Assert.Equal(shop, info.GetProperty("result").GetProperty("name").GetString());
        var state = Sidecar.Ok(viewer, "viewerAction", new { action = "state" });
        Assert.True(state.GetProperty("connected").GetBoolean());
        Assert.Equal(shop, state.GetProperty("shop").GetString());

        // The register comes across as the store has it, one row per gage.
        var register = StoreReader.ReadGageRegister(path, DateOnly.FromDateTime(DateTime.Today)).Rows;
        var page = Sidecar.Ok(viewer, "viewerAction", new { action = "query", query = new { kind = "gages" } }).GetProperty("result");
        // At least two rows, so comparing the ID sets means more than a single match.
        Assert.True(register.Count >= 2);
        Assert.Equal(register.Count, page.GetProperty("totalCount").GetInt32());
        var rows = page.GetProperty("rows").EnumerateArray().ToArray();
        // The first cell of each row is the gage ID; both sides are sorted because the page order
        // may differ from the store's.
        Assert.Equal(register.Select(r => r.HumanGageId).Order(), rows.Select(r => r.GetProperty("cells")[0].GetString()).Order());
        // Searching for one ID returns that gage as the first row.
        var searched = Sidecar.Ok(viewer, "viewerAction", new { action = "query", query = new { kind = "gages", search = "MIC-001" } }).GetProperty("result");
        Assert.Equal("MIC-001", searched.GetProperty("rows")[0].GetProperty("cells")[0].GetString());

        // A gage record: its detail, with the links to its calibrations.
        var caliper = register.Single(r => r.HumanGageId == "CAL-001");
        // The gage is asked for by its UUID in hyphenated "D" form.
        var detail = Sidecar.Ok(viewer, "viewerAction", new { action = "query", query = new { kind = "gage", id = caliper.GageUuid.ToString("D") } }).GetProperty("result");
        Assert.Equal("CAL-001", detail.GetProperty("title").GetString());
        var record = StoreReader.ReadGageRecord(path, caliper.GageUuid, false);
        // The first field of the first section carries the gage's current description.
        Assert.Equal(record.Current.Description, detail.GetProperty("sections")[0].GetProperty("fields")[0].GetProperty("value").GetString());
        // The detail has one link per calibration in the record.
        Assert.Equal(record.Calibrations!.Count(), detail.GetProperty("links").GetArrayLength());

        // Only reads: a missing id and an unknown kind are refused with the host's own words.
        Assert.Equal("Viewer.Refused", Sidecar.Error(viewer, "viewerAction", new { action = "query", query = new { kind = "gage", id = "" } }));
        Assert.Equal("Viewer.Refused", Sidecar.Error(viewer, "viewerAction", new { action = "query", query = new { kind = "saveGage" } }));
        Assert.Equal("Viewer.ReadOnly", Sidecar.Error(viewer, "viewerAction", new { action = "save" }));

        // After disconnect, state reports not connected and queries are refused again.
        Assert.True(Sidecar.Ok(viewer, "viewerAction", new { action = "disconnect" }).GetProperty("disconnected").GetBoolean());
        Assert.False(Sidecar.Ok(viewer, "viewerAction", new { action = "state" }).GetProperty("connected").GetBoolean());
        Assert.Equal("Viewer.NotConnected", Sidecar.Error(viewer, "viewerAction", new { action = "query", query = new { kind = "gages" } }));
    }

    [Fact]
    public void ViewerPreviewsAndExportsASavedDocument()
    {
        using var sharing = Sidecar.NewService();
        var sample = OpenSample(sharing);
        var path = sample.GetProperty("path").GetString()!;
        // The sample's caliper fixture gives a calibration revision with a saved PDF.
        var calibration = sample.GetProperty("fixtures").GetProperty("caliper").GetProperty("calibrationRevisionId").GetString();
        using var host = Share(path);
        // Export writes here, through the chooseCopy hook below.
        var target = Path.Combine(Directory.CreateTempSubdirectory("allavia-viewer-").FullName, "copy.pdf");
        // The save dialog is a Windows part; the program's own hook takes its place.
        var access = new AttachmentAccess(Directory.CreateTempSubdirectory("allavia-cache-").FullName, chooseCopy: _ => target);
        // Built directly rather than through Sidecar.NewService, so the export hook and a temp
        // backup-state folder are in place.
        using var viewer = new AppService(backupStateDirectory: Directory.CreateTempSubdirectory("allavia-state-").FullName, attachmentAccess: access);
        Sidecar.Ok(viewer, "viewerAction", new { action = "connect", invitation = host.Invitation.Encode() });

        var detail = Sidecar.Ok(viewer, "viewerAction", new { action = "query", query = new { kind = "calibration", id = calibration } }).GetProperty("result");
        // Takes the first PDF attached to the calibration itself.
        var pdf = detail.GetProperty("documents").EnumerateArray().First(d => d.GetProperty("mimeType").GetString() == "application/pdf" && d.GetProperty("kind").GetString() == "calibration");
        var document = new { kind = pdf.GetProperty("kind").GetString(), parent = pdf.GetProperty("parent").GetString(), id = pdf.GetProperty("id").GetString() };
        // Reads the stored file record to compare the exported copy's length and hash.
        var saved = StoreReader.ReadRecordFiles(path, "calibration", calibration!, true, true).Files.Single(f => f.AttachmentRevisionId == document.id);

        // Page 0 is rendered as a PNG, and the reply gives the document's page count.
        var preview = Sidecar.Ok(viewer, "viewerAction", new { action = "preview", document, page = 0 });
        Assert.Equal("image/png", preview.GetProperty("mimeType").GetString());
        Assert.True(preview.GetProperty("pages").GetInt32() >= 1);
        // The export returns saved once the copy has been written to the hook's path.
        Assert.True(Sidecar.Ok(viewer, "viewerAction", new { action = "export", document }).GetProperty("saved").GetBoolean());
        var copy = File.ReadAllBytes(target);
        Assert.Equal(saved.ByteLength, copy.Length);
        // ToHexString yields upper-case hex, so the stored hash is compared ignoring case.
        Assert.Equal(saved.Sha256, Convert.ToHexString(SHA256.HashData(copy)), StringComparer.OrdinalIgnoreCase);

        // A document that is not one of this record's files is refused by the sharing side.
        Assert.Equal("Viewer.Refused", Sidecar.Error(viewer, "viewerAction", new { action = "export", document = document with { id = "attachment:none" } }));
    }

    [Fact]
    public void AWrongTokenAChangedCertificateOrABrokenCodeIsRefused()
    {
        using var sharing = Sidecar.NewService();
        var path = OpenSample(sharing).GetProperty("path").GetString()!;
        using var viewer = Sidecar.NewService();
        using var host = Share(path);
        var invitation = host.Invitation;
        // A fresh random 32-byte token that the host cannot have issued.
        var wrongToken = invitation with { Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)) };
        // Replaces the certificate fingerprint with the hash of unrelated text, so it cannot match
        // the host's certificate.
        var otherCertificate = invitation with { Certificate = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("other"))) };
        // Both forged codes parse, but the connection is refused, so both report Disconnected.
        Assert.Equal("Viewer.Disconnected", Sidecar.Error(viewer, "viewerAction", new { action = "connect", invitation = wrongToken.Encode() }));
        Assert.Equal("Viewer.Disconnected", Sidecar.Error(viewer, "viewerAction", new { action = "connect", invitation = otherCertificate.Encode() }));
        // A code that cannot be decoded, or one naming a non-loopback address, is rejected as an
        // invalid invitation.
        Assert.Equal("Viewer.InvalidInvitation", Sidecar.Error(viewer, "viewerAction", new { action = "connect", invitation = "GKVIEW1.not-a-code" }));
        Assert.Equal("Viewer.InvalidInvitation", Sidecar.Error(viewer, "viewerAction", new { action = "connect", invitation = (invitation with { Address = "8.8.8.8" }).Encode() }));
        // None of the failed attempts leaves the viewer connected.
        Assert.False(Sidecar.Ok(viewer, "viewerAction", new { action = "state" }).GetProperty("connected").GetBoolean());

        // A good code connects, and a refused code later leaves that connection in place.
        Sidecar.Ok(viewer, "viewerAction", new { action = "connect", invitation = invitation.Encode() });
        // The refused attempt reports Disconnected, yet state still shows the earlier connection.
        Assert.Equal("Viewer.Disconnected", Sidecar.Error(viewer, "viewerAction", new { action = "connect", invitation = wrongToken.Encode() }));
        Assert.True(Sidecar.Ok(viewer, "viewerAction", new { action = "state" }).GetProperty("connected").GetBoolean());
        // Once sharing stops, the same code reads nothing more.
        host.Dispose();
        // With the host gone, the next query fails as Disconnected rather than NotConnected.
        Assert.Equal("Viewer.Disconnected", Sidecar.Error(viewer, "viewerAction", new { action = "query", query = new { kind = "gages" } }));
    }
}
