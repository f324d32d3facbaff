using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using AllaVia.Due;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    internal object ImportReview(JsonElement parameters)
    {
        // Every action requires an open store. Only read actions are accepted.
        var source = RequireOpenStorePath();
        return RequiredString(parameters, "action") switch
        {
            "summary" => StoreReader.ReadImportReviewSummary(source),
            "page" => StoreReader.ReadImportReviewPage(
                source,
                RequiredString(parameters, "area"),
                parameters.TryGetProperty("offset", out var offset) ? offset.GetInt32() : 0,
                OptionalString(parameters, "search"),
                OptionalString(parameters, "parentField"),
                OptionalString(parameters, "parentKey")),
            "record" => StoreReader.ReadImportReviewRecord(
                source,
                RequiredString(parameters, "area"),
                RequiredString(parameters, "key")),
            _ => throw new SidecarRequestException(
                "InvalidRequest",
                "Import review supports read-only summary, page and record actions.")
        };
    }

    internal object LicenseAction(JsonElement parameters)
    {
        try
        {
            return LicenseActionCore(parameters);
        }
        catch (InvalidDataException exception)
        {
            throw new SidecarRequestException("License.Invalid", exception.Message);
        }
    }

    private object LicenseActionCore(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        if (action == "state") return licensing.State();
        if (action == "review")
        {
            // The candidate is cleared first, so a review that fails part-way leaves nothing that
            // install could accept.
            licenseCandidate = null;
            var encoded = RequiredString(parameters, "bytes");
            // The size is checked on the encoded text, before any decoding happens.
            if (encoded.Length > 32 * 1024)
                throw new SidecarRequestException("License.Invalid", "Choose a license file no larger than 16 KiB.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(encoded); }
            catch (FormatException) { throw new SidecarRequestException(
                "License.Invalid", "The license file is not readable."); }
            var candidate = licensing.Inspect(bytes);
            var previous = licensing.State();
            // The candidate holds the exact reviewed bytes, the fingerprint installed at review
            // time and a 15-minute window for install.
            licenseCandidate = new LicenseCandidate(
                bytes, candidate, previous.Fingerprint, DateTimeOffset.UtcNow.AddMinutes(15));
            return new { candidate, previous };
        }
        if (action == "install")
        {
            var candidate = licenseCandidate;
            // Install only accepts the reviewed bytes. The candidate must be unexpired, the
            // caller's fingerprint must match it, and "confirmed" must be JSON true, not a string.
            if (candidate is null || candidate.Expires < DateTimeOffset.UtcNow
                || candidate.License.Fingerprint != RequiredString(parameters, "fingerprint")
                || !parameters.TryGetProperty("confirmed", out var confirmed)
                || confirmed.ValueKind != JsonValueKind.True)
                throw new SidecarRequestException("License.ReviewRequired",
                    "Review the business name and confirm this license first.");
            // A license cannot be installed while a phone transfer is open.
            RequirePhoneClosed();
            return licensing.Install(candidate.Bytes, candidate.PreviousFingerprint);
        }
        if (action == "export")
        {
            // Export the installed file, never caller-supplied bytes.
            var installed = LicenseInstallation.ReadBounded(licensing.InstalledPath);
            // The result is discarded. The call is kept for the checks it makes on the installed
            // bytes before they are copied out.
            licensing.Inspect(installed);
            return attachmentAccess.ExportReport(
                storePath ?? licensing.InstalledPath, "AllaVia-business.gklicense", installed);
        }
        throw new SidecarRequestException("InvalidRequest", "Choose a license action.");
    }

    private sealed partial record CachedCalibrationReport(
        string Scope, string Filename, byte[] Pdf, DateTimeOffset CreatedAt);

    private string LicensedCompany()
    {
        var state = licensing.State();
        if (!state.Valid)
            throw new SidecarRequestException("License.Required", state.Message);
        // A valid state is taken to carry a company name.
        return state.Company!;
    }

    private void AuthorizeLicense(string method, JsonElement parameters)
    {
        // Startup, store, backup and read-only operations stay available without a license;
        // every other operation requires a valid business license.
        var staysAvailable = method switch
        {
            "licenseAction" or "getGageRecord" or "restoreBackup" or "openStore"
            or "backupNow" or "databaseAction" or "getGageOptions" or "getBackupState"
            or "previewRestore" or "getDueBoard" or "getGageRegister" or "resolveGageScan"
            or "getCalibrationHistory" or "getCalibrationRecord" or "previewReadingLimits"
            or "getProcedureLibrary" or "getProcedureHistory" or "getPickListSettings"
            or "chooseRestoreTarget" or "draftTransferAction" or "importReview"
            or "configureAutomaticBackup" or "disableAutomaticBackup" or "chooseBackupFile"
            or "dataRecoveryAction" => true,
            "aiAction" => parameters.TryGetProperty("action", out var action)
                && action.ValueKind == JsonValueKind.String
                && action.GetString() is "state" or "enable" or "status" or "cancel" or "help"
                    or "install" or "notices" or "choosePack" or "openReference",
            "accessAction" => parameters.TryGetProperty("action", out var accessAction)
                && accessAction.ValueKind == JsonValueKind.String
                && accessAction.GetString() is "state" or "login" or "logout" or "recover"
                    or "newRecoveryCode" or "saveRecoveryKit",
            "shopSettingsAction" => parameters.TryGetProperty("action", out var settingsAction)
                && settingsAction.ValueKind == JsonValueKind.String
                && settingsAction.GetString() is "read" or "previewNumbering" or "readCalendars" or "offerGageNumber" or "previewGageNumbering"
                    or "resolveGageNumber" or "previewStatusRule" or "readStatusRule",
            "custodyAction" => parameters.TryGetProperty("action", out var custodyAction)
                && custodyAction.ValueKind == JsonValueKind.String
                && custodyAction.GetString() is "read",
            "usageAction" => parameters.TryGetProperty("action", out var usageAction)
                && usageAction.ValueKind == JsonValueKind.String
                && usageAction.GetString() is "read",
            "scheduleAction" => parameters.TryGetProperty("action", out var scheduleAction)
                && scheduleAction.ValueKind == JsonValueKind.String
                && scheduleAction.GetString() is "read" or "preview",
            "shopTemplateAction" => parameters.TryGetProperty("action", out var templateAction)
                && templateAction.ValueKind == JsonValueKind.String
                && templateAction.GetString() is "list" or "preview",
            "fileAction" => parameters.TryGetProperty("action", out var fileAction)
                && fileAction.ValueKind == JsonValueKind.String
                && fileAction.GetString() is "read" or "list" or "preview" or "previewPhoto" or "export" or "open",
            "calibrationInstructionAction" or "procedureDocumentAction" =>
                parameters.TryGetProperty("action", out var instructionAction)
                && instructionAction.ValueKind == JsonValueKind.String
                && instructionAction.GetString() is "preview" or "export",
            "calibrationReportAction" => parameters.TryGetProperty("action", out var reportAction)
                && reportAction.ValueKind == JsonValueKind.String
                && reportAction.GetString() is "preview" or "export" or "release",
            "calibrationCertificateAction" => parameters.TryGetProperty("action", out var certificateAction)
                && certificateAction.ValueKind == JsonValueKind.String
                && certificateAction.GetString() is "review" or "preview" or "export" or "disposition",
            "approvalAction" => parameters.TryGetProperty("action", out var approvalAction)
                && approvalAction.ValueKind == JsonValueKind.String
                && approvalAction.GetString() is "list" or "get",
            "phoneAction" => parameters.TryGetProperty("action", out var phoneAction)
                && phoneAction.ValueKind == JsonValueKind.String
                && phoneAction.GetString() is "status" or "cancel" or "start",
            _ => false
        };
        if (staysAvailable) return;
        // Called only for its check. It throws when the license is not valid.
        LicensedCompany();
    }

    private void StopViewerSharing()
    {
        // Safe to call when sharing is already off.
        viewerHost?.Dispose();
        viewerHost = null;
    }

    internal object ViewerAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        if (action == "state")
            return new
            {
                sharing = viewerHost?.CheckAuthority() == true,
                connected = viewerClient is not null,
                shop = viewerShop,
                addresses = ViewerInvitation.LocalAddresses()
            };
        if (action == "stop")
        {
            StopViewerSharing();
            return new { stopped = true };
        }
        if (action == "disconnect")
        {
            viewerClient = null;
            viewerShop = null;
            return new { disconnected = true };
        }
        if (action == "start")
        {
            LicensedCompany();
            var path = RequireOpenStorePath();
            var account = CurrentAccount();
            var access = StoreReader.ReadAccessState(path, true);
            // Nothing was sent anywhere yet: no code, no authorization token. Preconditions first.
            if (sessionInvalidated ||
                account?.Role == "Viewer" ||
                access.Mode != "open" && !access.BusinessRules.CanAdminister(account, access.Mode) ||
                access.Mode == "open" && access.Configured &&
                access.BusinessRules.Administration == "owners"
                && !access.BusinessRules.CanAdminister(account, access.Mode))
                throw new SidecarRequestException("Access.AdministratorRequired",
                    "Your shop's authorized administrator must enable live Viewer sharing.");
            var address = RequiredString(parameters, "address");
            // The default port is 48337. Ports below 1024 are refused.
            var port = parameters.TryGetProperty("port", out var port0) ? port0.GetInt32() : 48337;
            if (port is < 1024 or > 65535) throw new SidecarRequestException(
                "Viewer.Port", "Choose a port from 1024 to 65535.");
            // The policy and account revisions are captured at start so the authority check can
            // notice any later change.
            var policyRevision = access.PolicyRevision;
            var accountRevision = account?.RevisionId;
            // Without a signed-in account there is no session expiry to end sharing.
            var expires = account is null ? DateTimeOffset.MaxValue : signedInUntil;
            var projection = new LiveViewerProjection(path);
            // Any existing host is stopped before the new one is created, so each start issues a
            // new invitation.
            StopViewerSharing();
            viewerHost = new LiveViewerHost(address, port, projection.Read, () =>
            {
                // Sharing ends when the open store changes, the signed-in account's revision
                // changes, the session is invalidated or the sign-in expires. These are checked
                // before the store is read.
                if (storePath != path || signedInAccount?.RevisionId != accountRevision ||
                    sessionInvalidated || DateTimeOffset.UtcNow >= expires) return false;
                try
                {
                    var current = StoreReader.ReadAccessState(path, true);
                    // With no signed-in account, only the access-policy revision has to stay the
                    // same. With an account, it must also still exist under the same revision and
                    // not be disabled.
                    return current.PolicyRevision == policyRevision && (accountRevision is null ||
                        current.Accounts.Any(a => a.RevisionId == accountRevision && !a.Disabled));
                }
                catch { return false; }
            });
            const string warning = "Live read-only sharing is on. Share the code privately; anyone " +
                "holding it can read this shop. Closing the app, switching shops, signing out, " +
                "session expiry or access-policy/account changes end sharing. Enabling sharing " +
                "again creates a new code.";
            return new
            {
                sharing = true,
                invitation = viewerHost.Invitation.Encode(),
                address,
                port = viewerHost.Invitation.Port,
                warning,
            };
        }
        if (action == "connect")
        {
            // The client is kept only after its info request succeeds, so a failed connect leaves
            // any earlier connection in place.
            var invitation = ViewerInvitation.Parse(RequiredString(parameters, "invitation").Trim());
            var client = new LiveViewerClient(invitation);
            var info = client.ReadAsync(new { kind = "info" }).GetAwaiter().GetResult();
            viewerClient = client;
            viewerShop = info.GetProperty("shop").GetString();
            return info;
        }
        // Every action below this point needs a connected Viewer.
        var remote = viewerClient ?? throw new SidecarRequestException(
            "Viewer.NotConnected", "Connect to your shop using its private Viewer code first.");
        if (action == "query")
            return remote.ReadAsync(parameters.GetProperty("query")).GetAwaiter().GetResult();
        if (action is "preview" or "export")
        {
            var (filename, contentType, bytes) = DownloadViewerDocument(
                remote, parameters.GetProperty("document"));
            if (action == "preview")
                return AttachmentPreview.Render(
                    bytes, contentType, parameters.GetProperty("page").GetInt32());
            // Validate the filename before offering the copy for saving.
            AttachmentIntake.ValidateFilename(filename, contentType);
            return attachmentAccess.ExportReport(
                storePath ?? Path.Combine(backupStateDirectory, "not-a-database.gkdb"), filename, bytes);
        }
        throw new SidecarRequestException("Viewer.ReadOnly", "Unknown Viewer action.");
    }

    // Moves the document in validated sequential chunks. Every announced size, checksum,
    // filename, content type and offset is checked; nothing is trusted to the Viewer.
    private static (string Filename, string ContentType, byte[] Bytes) DownloadViewerDocument(
        LiveViewerClient client, JsonElement document)
    {
        const int chunk = 256 * 1024;
        const int maximum = 25 * 1024 * 1024;
        var kind = RequiredString(document, "kind");
        var parent = RequiredString(document, "parent");
        var id = RequiredString(document, "id");
        string? version = document.TryGetProperty("dispositionVersion", out var v) &&
                          v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        // One 60-second budget covers the whole transfer, not each chunk.
        using var overall = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var bytes = new MemoryStream();
        string? checksum = null, filename = null, type = null;
        var declared = 0;
        do
        {
            var response = client.ReadAsync(new
            {
                kind = "document", document = kind, parent, id,
                offset = (int)bytes.Length, dispositionVersion = version
            }, overall.Token).GetAwaiter().GetResult().GetProperty("value");
            var length = response.GetProperty("length").GetInt32();
            var hash = response.GetProperty("sha256").GetString();
            var name = response.GetProperty("filename").GetString();
            var mime = response.GetProperty("mimeType").GetString();
            // The first response fixes the declared length, checksum, filename and content type.
            // Every later chunk must repeat them exactly, so a document that changes mid-transfer
            // is refused instead of being stitched together from two versions.
            if (bytes.Length == 0) { declared = length; checksum = hash; filename = name; type = mime; }
            // The declared length must be 1 byte to 25 MiB, and the server's offset must equal the
            // bytes received so far. A skipped or repeated chunk therefore fails here.
            if (declared is < 1 or > maximum || checksum is null || filename is null || type is null ||
                length != declared || hash != checksum || name != filename || mime != type ||
                response.GetProperty("offset").GetInt32() != (int)bytes.Length)
                throw new SidecarRequestException("Viewer.FileChanged",
                    "The document transfer changed or was incomplete. Refresh and try again.");
            var chunkBytes = response.GetProperty("bytes").GetBytesFromBase64();
            // Each chunk must hold 1 byte to 256 KiB and must not run past the declared length.
            // For example, a 600 KiB document takes at least three requests (256 + 256 + 88 KiB),
            // and the loop stops exactly at 600 KiB.
            if (chunkBytes.Length is < 1 or > chunk || bytes.Length + chunkBytes.Length > declared)
                throw new SidecarRequestException("Viewer.FileChanged",
                    "The document transfer changed or was incomplete. Refresh and try again.");
            bytes.Write(chunkBytes);
        } while (bytes.Length < declared);
        var body = bytes.ToArray();
        // The hash of the assembled bytes is compared as hex, ignoring case, against the checksum
        // from the first response. A mismatch returns nothing.
        if (!StringComparer.OrdinalIgnoreCase.Equals(
                Convert.ToHexString(SHA256.HashData(body)), checksum))
            throw new SidecarRequestException("Viewer.FileChanged",
                "The document failed its saved checksum. No copy was saved.");
        return (filename, type, body);
    }

    internal object PhoneAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        if (action == "status")
            return phoneTransfer?.Status ?? new { state = (string?)"idle" };
        if (action == "cancel")
        {
            StopPhone();
            return new { stopped = true };
        }
        if (action != "start")
            throw new SidecarRequestException("Phone.Invalid", "Unknown phone action.");
        // Only one active transfer is allowed. Start never replaces one that is still open.
        if (phoneTransfer?.Active == true)
            throw new SidecarRequestException(
                "Phone.Active", "A phone transfer is already open. Close it before creating another QR code.");
        var stagingKey = Environment.GetEnvironmentVariable("ALLAVIA_TEST_PHONE_STAGING_KEY");
        var endpoint = PhoneTransfer.ResolveEndpoint(
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_PHONE_ENDPOINT"),
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS") == "1", stagingKey);
        // The relay endpoint needs the user's license consent, and licensing is handed to the
        // transfer. Any other endpoint checks the license here, before the transfer is built.
        var networkConsent = endpoint.AbsoluteUri == "https://upload.phone-relay.example/";
        var licenseConsent = parameters.TryGetProperty("licenseConsent", out var consent)
            && consent.ValueKind == JsonValueKind.True;
        if (networkConsent && !licenseConsent)
            throw new SidecarRequestException(
                "Phone.ConsentRequired", "Confirm the business-license check before creating a phone-upload code.");
        if (!networkConsent) LicensedCompany();
        var destination = Destination(parameters, false);
        // Single throws when the calibration revision is missing or appears more than once.
        var calibration = destination.Kind == "calibration"
            ? StoreReader.ReadCalibrationHistory(RequireOpenStorePath()).Rows.Single(
                row => row.RevisionId == destination.Id) : null;
        var context = destination.Kind switch
        {
            "gage" => StoreReader.ReadGageRecord(
                RequireOpenStorePath(), Guid.Parse(destination.Id), false).Current.HumanGageId,
            "calibration" => $"{calibration!.HumanGageId} · Calibration {
                calibration.PerformedOn:yyyy-MM-dd}",
            _ => "New gage draft"
        };
        // The new transfer is built before the old one is stopped, so if construction throws, the
        // earlier inactive transfer is kept.
        var candidate = new PhoneTransfer(
            FileDrafts, FileScope, destination, RequiredString(parameters, "purpose"), context,
            endpoint, Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS") == "1"
                && Environment.GetEnvironmentVariable("ALLAVIA_TEST_PHONE_HTTPS") == "1",
            stagingKey, consentedLicense: networkConsent ? licensing : null, licenseLifecycleConsent: licenseConsent);
        // Disposes the earlier, already inactive transfer before the new one takes its place.
        StopPhone();
        phoneTransfer = candidate;
        return phoneTransfer.Status;
    }

    private void StopPhone()
    {
        phoneTransfer?.Dispose();
        phoneTransfer = null;
    }

    private void RequirePhoneClosed()
    {
        if (phoneTransfer?.Active == true)
            throw new SidecarRequestException("Phone.Active",
                "Close the phone-transfer panel before saving. Received files will remain in the record draft.");
    }

    public void Dispose()
    {
        // All background work is stopped. The Viewer client reference is only dropped.
        StopAi();
        StopPhone();
        StopViewerSharing();
        viewerClient = null;
    }

    internal object ProcedureDocumentAction(JsonElement parameters)
    {
        AuthorizeRequest("procedureDocumentAction", parameters);
        var action = RequiredString(parameters, "action");
        var destination = JsonSerializer.Deserialize<FileDestination>(
            parameters.GetProperty("destination"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("Files.Invalid", "An instruction destination is required.");
        var source = RequireOpenStorePath();
        const long instructionLimit = 25L * 1024 * 1024;
        if (destination.Kind == "instruction")
        {
            // The result is discarded. The call is kept for the checks it makes on the
            // destination.
            StoreReader.ReadProcedureDocument(
                source, destination.Id, destination.Revision ?? "");
            // Before an upload begins, the instruction revision must still be current.
            if ((action == "begin" && !StoreReader.ReadCurrent<AllaVia.Store.ProcedureRevision>(source).Any(row =>
                    row.EntityId == destination.Id && row.RevisionId == destination.Revision)))
                throw new SidecarRequestException("Files.Invalid",
                    "This instruction changed. Keep your draft and reload the library before uploading.");
        }
        else if (destination.Kind != "instruction-new" || !Guid.TryParse(
                destination.Id, out var draftIdentifier) || draftIdentifier == Guid.Empty ||
                destination.Revision is not null)
        {
            throw new SidecarRequestException("Files.Invalid", "The instruction draft destination is invalid.");
        }
        var scope = FileScope;
        if (action == "begin")
            return FileDrafts.Begin(
                scope, destination, "evidence", RequiredString(parameters, "filename"),
                RequiredString(parameters, "mimeType"), parameters.GetProperty("length").GetInt32(),
                RequiredString(parameters, "sha256"));
        if (action is "chunk" or "finish" or "discard" or "previewDraft" or "resume")
        {
            var identifier = RequiredGuid(parameters, "id");
            // Discard is handled before the staged draft is matched to this destination.
            if (action == "discard") return new { discarded = FileDrafts.DiscardInstruction(identifier, scope, destination) };
            var staged = FileDrafts.Get(identifier, scope);
            // A staged upload is used only with the destination and purpose it began with.
            if (staged.Destination != destination || staged.Purpose != "evidence")
                throw new SidecarRequestException("Files.Invalid", "This upload belongs to another instruction draft.");
            if (action == "resume") return new { draft = staged, received = FileDrafts.ReceivedLength(identifier, scope) };
            if (action == "chunk")
                return new { received = FileDrafts.Write(identifier, scope,
                    parameters.GetProperty("offset").GetInt32(),
                    parameters.GetProperty("bytes").GetBytesFromBase64()) };
            if (action == "finish") return FileDrafts.Finish(identifier, scope);
            return AttachmentPreview.Render(FileDrafts.Read(identifier, scope, destination), staged.MimeType,
                parameters.TryGetProperty("page", out var page) ? page.GetInt32() : 0);
        }
        if (action is not ("preview" or "export") || destination.Kind != "instruction")
            throw new SidecarRequestException("Files.Invalid", "Choose a saved instruction to preview or copy.");
        var committed = StoreReader.ReadProcedureDocument(source, destination.Id, destination.Revision);
        // A saved version whose length is null or zero has nothing to preview or export.
        if (committed.ByteLength is null or 0L)
            throw new SidecarRequestException("Files.Missing", "This instruction version has no document bytes.");
        if (action == "export")
            return attachmentAccess.ExportProcedure(
                source, destination.Id, destination.Revision, InstructionCopyFilename(committed));
        // Media-type parameters are stripped and the type lowercased. For example,
        // "Application/PDF; q=1" becomes "application/pdf".
        var sanitizedType = committed.MediaType.Split(';')[0].Trim().ToLowerInvariant();
        // The 25 MiB limit and the type list apply to preview only. Export copies the document
        // whatever its size or type.
        if (committed.ByteLength > instructionLimit || sanitizedType is not
            ("application/pdf" or "image/png" or "image/gif" or "image/bmp"
             or "image/jpeg" or "image/webp" or "image/tiff"))
            throw new SidecarRequestException(
                "Files.PreviewUnavailable",
                "This document cannot be previewed here. Save a copy to view it in an appropriate application.");
        // The buffer is sized to the stored length. The preview limit above keeps that length
        // within int range, and checked guards the cast.
        using var transient = new MemoryStream(checked((int)committed.ByteLength!.Value));
        StoreReader.CopyProcedureDocument(source, destination.Id, destination.Revision, transient);
        return AttachmentPreview.Render(
            transient.ToArray(), sanitizedType, parameters.TryGetProperty("page", out var previewPage) ? previewPage.GetInt32() : 0);
    }

    internal object ScheduleAction(JsonElement parameters)
    {
        var source = RequireOpenStorePath();
        var action = RequiredString(parameters, "action");
        if (action == "read")
            return StoreReader.ReadAdvancedSchedule(source, RequiredGuid(parameters, "gageUuid"));
        var input = JsonSerializer.Deserialize<AllaVia.Store.ScheduleChangeInput>(
            parameters.GetProperty("input"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "Supply the schedule change.");
        if (action == "preview")
            return StoreReader.PreviewScheduleChange(source, input);
        if (action != "save") throw new SidecarRequestException("InvalidRequest", "Choose a schedule action.");
        using var session = StoreWriter.Open(source, Program.CurrentActor());
        // Saving passes the review hash the caller supplied with the change.
        return session.ChangeSchedule(
            input, RequiredString(parameters, "reviewHash"), Recorder());
    }

    internal object ShopTemplateAction(JsonElement parameters)
    {
        var source = RequireOpenStorePath();
        var action = RequiredString(parameters, "action");
        if (action == "list") return StoreReader.ReadShopTemplates(source);
        if (action == "preview")
            return StoreReader.ReadShopTemplate(source, RequiredString(parameters, "revisionId"));
        if (action != "save") throw new SidecarRequestException("InvalidRequest", "Choose a template action.");
        var input = JsonSerializer.Deserialize<ShopTemplateInput>(
            parameters.GetProperty("input"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "Supply the template details.");
        using var session = StoreWriter.Open(source, Program.CurrentActor());
        return session.SaveShopTemplate(input, Recorder());
    }

    internal object UsageAction(JsonElement parameters)
    {
        var source = RequireOpenStorePath();
        var action = RequiredString(parameters, "action");
        if (action == "read")
            return StoreReader.ReadUsage(source, RequiredGuid(parameters, "gageUuid"));
        if (action != "record") throw new SidecarRequestException("InvalidRequest", "Choose a usage action.");
        var input = JsonSerializer.Deserialize<AllaVia.Store.UsageInput>(
            parameters.GetProperty("input"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "Supply the usage entry.");
        using var session = StoreWriter.Open(source, Program.CurrentActor());
        return session.RecordUsage(input, Recorder());
    }

    /// <summary>
    /// Process-wide, with at most one holder at a time.
    /// </summary>
    private static readonly SemaphoreSlim AiSlot = new(1, 1);

    private sealed class AiOperation
    {
        internal readonly string Id, Kind, Context;
        internal readonly CancellationTokenSource Cancellation;
        internal readonly DateTimeOffset Created;
        internal string State, Message;
        internal bool Finished, CancelRequested;
        internal string? RevisionId, AttachmentId, FailureCode;
        internal object? Result;
        public AiOperation(string kind, string context)
        {
            Id = Guid.NewGuid().ToString("N"); Kind = kind; Context = context;
            // The timeout starts at construction: 45 minutes for an install and 5 minutes for any
            // other kind.
            Cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(kind == "install" ? 45 : 5));
            Created = DateTimeOffset.UtcNow; State = "running"; Message = "Starting local AI…";
        }
    }

    /// <summary>
    /// A copy of the protocol options with the exact-decimal converter added.
    /// </summary>
    private static readonly JsonSerializerOptions CalibrationJson = new(Protocol.JsonOptions)
    {
        Converters = { new ExactDecimalConverter() }
    };
}
