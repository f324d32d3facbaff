/*
 * Handles sidecar requests for import review, business licensing, live read-only Viewer sharing,
 * phone uploads, procedure documents and the private Sample Shop. Each handler reads an action
 * string from the JSON parameters, dispatches on it, and reports failures as
 * SidecarRequestException codes. AuthorizeLicense decides per method and action whether a valid
 * license is needed, and LicensedCompany enforces it. State shared across calls includes the
 * staged license candidate (review must come before install, within 15 minutes), the Viewer host
 * and client, the single phone transfer, and the cached Sample ownership record, which is read
 * once and then reused.
 */
namespace AllaVia.Sidecar;

using System.Diagnostics.CodeAnalysis;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using AllaVia.ForeignDb;
using AllaVia.Store;
using UglyToad.PdfPig;

sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Read-only dispatch over the open store; "page" and "record" also need an area, and a missing
    /// offset means the first page.
    /// </summary>
    internal object ImportReview(System.Text.Json.JsonElement parameters)
    {
        string path = RequireOpenStorePath(), action = RequiredString(parameters, "action");
        return action switch
        {
            "summary" => StoreReader.ReadImportReviewSummary(path),
            "page" => StoreReader.ReadImportReviewPage(path, RequiredString(parameters, "area"),
                parameters.TryGetProperty("offset", out var offset) ? offset.GetInt32() : 0,
                OptionalString(parameters, "search"), OptionalString(parameters, "parentField"),
                OptionalString(parameters, "parentKey")),
            "record" => StoreReader.ReadImportReviewRecord(path, RequiredString(parameters, "area"),
                RequiredString(parameters, "key")),
            _ => throw new SidecarRequestException("InvalidRequest", "Import review supports read-only summary, page and record actions."),
        };
    }

    /// <summary>
    /// Parsing a license can raise InvalidDataException, which is reported as License.Invalid with
    /// the same message; other exceptions pass through unchanged.
    /// </summary>
    internal object LicenseAction(System.Text.Json.JsonElement parameters)
    {
        try { return LicenseActionCore(parameters); }
        catch (InvalidDataException exception)
        {
            throw new SidecarRequestException("License.Invalid", exception.Message);
        }
    }

    object LicenseActionCore(System.Text.Json.JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        // The `with` expression returns a copy with IsSample set from the current store, leaving
        // the licensing state itself untouched.
        if (action == "state") return licensing.State() with { IsSample = IsSampleStore };
        if (action == "review")
        {
            // The stage is cleared first, so a rejected or unreadable file never leaves an earlier
            // candidate available to install.
            licenseCandidate = null;
            string text = RequiredString(parameters, "bytes");
            // This limits the base64 text before decoding; 32768 characters decode to at most
            // 24576 bytes.
            if (text.Length > 32 * 1024)
                throw new SidecarRequestException("License.Invalid", "This isn't a license file. Choose your .gklicense file.");
            byte[] bytes;
            try { bytes = Convert.FromBase64String(text); }
            catch (FormatException) { throw new SidecarRequestException("License.Invalid", "The license file is not readable."); }
            var candidate = licensing.Inspect(bytes);
            var current = licensing.State();
            // Stores the reviewed bytes, the parsed candidate and the fingerprint installed at
            // review time, valid for 15 minutes; install accepts only this staged copy.
            licenseCandidate = new(bytes, candidate, current.Fingerprint, DateTimeOffset.UtcNow.AddMinutes(15));
            return new { candidate, current };
        }
        if (action == "install")
        {
            var staged = licenseCandidate;
            // Install needs an unexpired stage, the reviewed license's fingerprint echoed back,
            // and confirmed as JSON true (a string "true" or 1 is refused); installing 16 minutes
            // after review gives License.ReviewRequired.
            if (staged is null || staged.Expires < DateTimeOffset.UtcNow ||
                staged.License.Fingerprint != RequiredString(parameters, "fingerprint") ||
                !parameters.TryGetProperty("confirmed", out var confirmed) ||
                confirmed.ValueKind != System.Text.Json.JsonValueKind.True)
                throw new SidecarRequestException("License.ReviewRequired", "Review the business name and confirm this license first.");
            // Installing is refused while a phone transfer is open.
            RequirePhoneClosed();
            // The fingerprint captured at review time is passed along with the reviewed bytes.
            return licensing.Install(staged.Bytes, staged.PreviousFingerprint);
        }
        if (action == "export")
        {
            // The installed file is read with a bound and parsed again before export, so an
            // unreadable license surfaces as License.Invalid through LicenseAction.
            byte[] installed = LicenseInstallation.ReadBounded(licensing.InstalledPath);
            licensing.Inspect(installed);
            // With no store open, the installed license path is used as the export location.
            return attachmentAccess.ExportReport(storePath ?? licensing.InstalledPath,
                "AllaVia-business.gklicense", installed);
        }
        throw new SidecarRequestException("InvalidRequest", "Choose a license action.");
    }

    /// <summary>
    /// Returns the licensed company name or throws License.Required with the state's own message;
    /// most callers use it only as a gate and ignore the name.
    /// </summary>
    string LicensedCompany()
    {
        var state = licensing.State();
        if (!state.Valid) throw new SidecarRequestException("License.Required", state.Message);
        return state.Company;
    }

    void AuthorizeLicense(string method, System.Text.Json.JsonElement parameters)
    {
        // These methods are read-only or are needed to reach a licensed state (opening, restoring,
        // backing up, managing the license), so they never check the license.
        if (method is "licenseAction" or "getGageRecord" or "restoreBackup" or "openStore" or "backupNow"
            or "databaseAction" or "getGageOptions" or "getBackupState" or "previewRestore"
            or "getDueBoard" or "getGageRegister" or "resolveGageScan" or "getCalibrationHistory" or "getCalibrationRecord"
            or "previewReadingLimits" or "getProcedureLibrary" or "getProcedureHistory" or "getPickListSettings"
            or "chooseRestoreTarget" or "draftTransferAction" or "importReview"
            or "configureAutomaticBackup" or "disableAutomaticBackup" or "chooseBackupFile" or "dataRecoveryAction")
            return;
        // The action is read only when it is a JSON string; otherwise it is null, matches none of
        // the lists below and falls through to the license check, except for spreadsheetAction,
        // where null is not "commit" and so passes.
        string? action = parameters.TryGetProperty("action", out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() : null;
        if (method == "spreadsheetAction" && action != "commit") return;
        // The `is ... or ...` pattern applies entirely to action, so this means aiAction together
        // with any one of the listed actions.
        if (method == "aiAction" && action is "state" or "enable" or "status" or "cancel" or "help"
            or "install" or "notices" or "choosePack" or "openReference")
            return;
        if (method == "accessAction" && action is "state" or "login" or "logout" or "recover"
            or "newRecoveryCode" or "saveRecoveryKit")
            return;
        if (method == "shopSettingsAction" && action is "read" or "previewNumbering" or "readCalendars"
            or "offerGageNumber" or "previewGageNumbering" or "resolveGageNumber" or "previewStatusRule" or "readStatusRule")
            return;
        if (method == "custodyAction" && action == "read") return;
        if (method == "usageAction" && action == "read") return;
        if (method == "scheduleAction" && action is "read" or "preview") return;
        if (method == "shopTemplateAction" && action is "list" or "preview") return;
        if (method == "fileAction" && action is "read" or "list" or "preview" or "previewPhoto"
            or "export" or "open") return;
        // Either method name, combined with a preview or export action.
        if (method is "calibrationInstructionAction" or "procedureDocumentAction" &&
            action is "preview" or "export") return;
        if (method == "calibrationReportAction" &&
            action is "preview" or "export" or "exportCsv" or "email" or "release") return;
        if (method == "calibrationCertificateAction" &&
            action is "review" or "preview" or "export" or "disposition") return;
        if (method == "approvalAction" && action is "list" or "get") return;
        if (method == "phoneAction" && action is "status" or "cancel" or "start") return;
        // Writes that SampleWriteAllowed accepts on the Sample Shop skip the license check.
        if (IsSampleStore && SampleWriteAllowed(method, action)) return;
        // Everything not exempted above requires a valid license.
        LicensedCompany();
    }

    /// <summary>
    /// Does nothing when no host exists; the field is cleared so the state action reports that
    /// sharing is off.
    /// </summary>
    void StopViewerSharing()
    {
        viewerHost?.Dispose();
        viewerHost = null;
    }

    internal object ViewerAction(System.Text.Json.JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        // Hosting reports the host's authority check and is false when there is no host.
        if (action == "state") return new { hosting = viewerHost?.CheckAuthority() ?? false,
            connected = viewerClient is not null, shop = viewerShop, addresses = ViewerInvitation.LocalAddresses() };
        if (action == "stop") { StopViewerSharing(); return new { stopped = true }; }
        // Only forgets the client and shop name; any sharing this app is hosting keeps running.
        if (action == "disconnect") { viewerClient = null; viewerShop = null; return new { disconnected = true }; }
        if (action == "start")
        {
            // Starting to share requires a valid license.
            LicensedCompany();
            string path = RequireOpenStorePath();
            var account = CurrentAccount();
            var access = StoreReader.ReadAccessState(path, true);
            // With && binding tighter than ||, sharing is refused when the session is invalidated,
            // the account is a Viewer, a non-open store's rules deny administration, or an open
            // store is configured for owner-only administration and the account can't administer.
            if (sessionInvalidated || account?.Role == "Viewer" || (access.Mode != "open" &&
                    !access.BusinessRules.CanAdminister(account, access.Mode) ||
                    access.Mode == "open" && access.Configured &&
                    access.BusinessRules.Administration == "owners" &&
                    !access.BusinessRules.CanAdminister(account, access.Mode)))
                throw new SidecarRequestException("Access.AdministratorRequired", "Your shop's authorized administrator must enable live Viewer sharing.");
            string address = RequiredString(parameters, "address");
            // The default port is 48337; ports below 1024 are rejected, so a request for 80 fails
            // with Viewer.Port.
            int port = parameters.TryGetProperty("port", out var requestedPort) ? requestedPort.GetInt32() : 48337;
            if (port is < 1024 or > 65535) throw new SidecarRequestException("Viewer.Port", "Choose a port from 1024 to 65535.");
            // Policy revision, account revision and expiry are captured now; the authority check
            // compares every later request against them.
            string policyRevision = access.PolicyRevision;
            string? accountRevision = account?.RevisionId;
            // With nobody signed in there is no time limit, only the store and policy checks.
            DateTimeOffset expires = account is null ? DateTimeOffset.MaxValue : signedInUntil;
            var projection = new LiveViewerProjection(path);
            // Any previous host is disposed before the new one is created, so at most one host
            // exists.
            StopViewerSharing();
            viewerHost = new(address, port, projection.Read, () =>
            {
                // Every request revalidates the owning store, signed-in account, expiry
                // and administrator policy.
                if (storePath != path || signedInAccount?.RevisionId != accountRevision ||
                    sessionInvalidated || DateTimeOffset.UtcNow >= expires) return false;
                // The access state is re-read on each request; any failure to read it denies the
                // request.
                try
                {
                    var current = StoreReader.ReadAccessState(path, true);
                    // The captured account revision must still exist and not be disabled; with no
                    // account, only the policy revision has to match.
                    return current.PolicyRevision == policyRevision &&
                        (accountRevision is null || current.Accounts.Any(candidate =>
                            candidate.RevisionId == accountRevision && !candidate.Disabled));
                }
                catch { return false; }
            });
            // The reported port is taken from the invitation.
            return new { hosting = true, invitation = viewerHost.Invitation.Encode(), address, port = viewerHost.Invitation.Port,
                message = "Live read-only sharing is on. Share the code privately; anyone holding it can read this shop. Closing the app, switching shops, signing out, session expiry or access-policy/account changes end sharing. Enabling sharing again creates a new code." };
        }
        if (action == "connect")
        {
            // The client is stored only after its info request succeeds, so a failed connect keeps
            // any earlier connection.
            var invitation = ViewerInvitation.Parse(RequiredString(parameters, "invitation").Trim());
            var client = new LiveViewerClient(invitation);
            var info = client.ReadAsync(new { kind = "info" }, default).GetAwaiter().GetResult();
            viewerClient = client;
            viewerShop = info.GetProperty("customerName").GetString();
            return info;
        }
        // Every remaining action needs an established connection.
        var active = viewerClient ?? throw new SidecarRequestException("Viewer.NotConnected", "Connect to your shop using its private Viewer code first.");
        if (action == "query")
        {
            var query = parameters.GetProperty("query");
            return active.ReadAsync(query, default).GetAwaiter().GetResult();
        }
        if (action is "preview" or "export")
        {
            var (name, mime, bytes) = DownloadViewerDocument(active, parameters.GetProperty("document"));
            // Preview renders the downloaded bytes in memory; nothing is written to disk.
            if (action == "preview") return AttachmentPreview.Render(bytes, mime, parameters.GetProperty("page").GetInt32());
            // The remote filename is checked against its MIME type before any copy is saved.
            AttachmentIntake.ValidateFilename(name, mime);
            // With no local store open, a path under the backup state directory is passed as the
            // export location.
            string localStore = storePath ?? Path.Combine(backupStateDirectory, "not-a-database.gkdb");
            return attachmentAccess.ExportReport(localStore, name, bytes);
        }
        throw new SidecarRequestException("Viewer.ReadOnly", "Unknown Viewer action.");
    }

    /// <summary>
    /// Downloads a remote document in chunks, asking each time from the number of bytes already
    /// received. The first reply fixes length, SHA-256, filename and MIME type, and every later
    /// reply must repeat them. For a 600 KiB file served at the 256 KiB maximum, the requests use
    /// offsets 0, 262144 and 524288 and receive 256, 256 and 88 KiB.
    /// </summary>
    static (string Filename, string MimeType, byte[] Bytes) DownloadViewerDocument(
        LiveViewerClient client, System.Text.Json.JsonElement document)
    {
        // A single 60-second budget covers all chunk requests together, not each one.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        using var bytes = new MemoryStream();
        string? sha = null, filename = null, mime = null;
        int length = 0;
        do
        {
            var result = client.ReadAsync(new
            {
                kind = "document",
                documentKind = RequiredString(document, "kind"),
                parent = RequiredString(document, "parent"),
                id = RequiredString(document, "id"),
                offset = (int)bytes.Length,
                dispositionVersion = document.TryGetProperty("dispositionVersion", out var disposition)
                    && disposition.ValueKind == System.Text.Json.JsonValueKind.String ? disposition.GetString() : null,
            }, cancellation.Token).GetAwaiter().GetResult();
            var value = result.GetProperty("result");
            int resultLength = value.GetProperty("byteLength").GetInt32();
            string resultSha = value.GetProperty("sha256").GetString()!;
            string resultFilename = value.GetProperty("filename").GetString()!;
            string resultMime = value.GetProperty("mimeType").GetString()!;
            // Only the first reply, sent while nothing has been received, sets the values the
            // later replies are checked against.
            if (bytes.Length == 0)
            {
                length = resultLength; sha = resultSha; filename = resultFilename; mime = resultMime;
            }
            byte[] chunk = value.GetProperty("dataBase64").GetBytesFromBase64();
            // Rejects a total outside 1 byte to 25 MiB, any change in metadata, a reply offset
            // other than the bytes held, chunks outside 1 byte to 256 KiB, and any chunk that
            // would pass the declared length.
            if (length is < 1 or > 25 * 1024 * 1024 || sha is null || filename is null || mime is null ||
                resultLength != length || resultSha != sha || resultFilename != filename ||
                resultMime != mime || value.GetProperty("offset").GetInt32() != bytes.Length ||
                chunk.Length is < 1 or > 256 * 1024 || bytes.Length + chunk.Length > length)
                throw new SidecarRequestException("Viewer.FileChanged", "The document transfer changed or was incomplete. Refresh and try again.");
            bytes.Write(chunk);
        }
        while (bytes.Length < length);
        byte[] completed = bytes.ToArray();
        // Convert.ToHexString yields uppercase hex, so the comparison ignores case to accept
        // lowercase digests from the sender.
        if (!StringComparer.OrdinalIgnoreCase.Equals(Convert.ToHexString(SHA256.HashData(completed)), sha))
            throw new SidecarRequestException("Viewer.FileChanged", "The document failed its saved checksum. No copy was saved.");
        return (filename!, mime!, completed);
    }

    internal object PhoneAction(System.Text.Json.JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        // Without a transfer the status is a plain idle state.
        if (action == "status") return (object?)phoneTransfer?.Status ?? new { state = "idle" };
        if (action == "cancel") { StopPhone(); return new { cancelled = true }; }
        if (action != "start") throw new SidecarRequestException("Phone.Invalid", "Unknown phone action.");
        // Only an active transfer blocks a new one; a finished one is replaced below.
        if (phoneTransfer?.Active == true) throw new SidecarRequestException("Phone.Active", "A phone transfer is already open. Close it before creating another QR code.");
        // The staging key and endpoint can be overridden by environment variables, and
        // ResolveEndpoint is also told whether test hooks are on.
        string? keyText = Environment.GetEnvironmentVariable("ALLAVIA_TEST_PHONE_STAGING_KEY");
        var endpoint = PhoneTransfer.ResolveEndpoint(Environment.GetEnvironmentVariable("ALLAVIA_TEST_PHONE_ENDPOINT"),
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS") == "1", keyText);
        // On the dedicated upload endpoint the license check is handed to the transfer, which
        // requires explicit consent; any other endpoint needs a valid license right now.
        bool dedicatedEndpoint = endpoint.AbsoluteUri == PhoneTransfer.ProductionOrigin;
        bool promisedVerification = parameters.TryGetProperty("licenseConsent", out var consent) &&
            consent.ValueKind == System.Text.Json.JsonValueKind.True;
        if (dedicatedEndpoint && !promisedVerification)
            throw new SidecarRequestException("Phone.ConsentRequired", "Confirm the business-license check before creating a phone-upload code.");
        if (!dedicatedEndpoint) LicensedCompany();
        FileDestination destination = Destination(parameters, false);
        // Single throws unless exactly one history row has the destination's revision id.
        var calibration = destination.Kind == "calibration"
            ? StoreReader.ReadCalibrationHistory(RequireOpenStorePath()).Rows.Single(row => row.RevisionId == destination.Id)
            : null;
        // The label is the gage's human id, or that id followed by the calibration's performed-on
        // day in year-month-day form, or "New gage draft" for anything else.
        string label = destination.Kind switch
        {
            "gage" => StoreReader.ReadGageRecord(RequireOpenStorePath(), Guid.Parse(destination.Id), false).Current.HumanGageId,
            "calibration" => $"{calibration!.HumanGageId} · Calibration {calibration.PerformedOn:yyyy-MM-dd}",
            _ => "New gage draft",
        };
        // The HTTPS test flag counts only when test hooks are on as well.
        var next = new PhoneTransfer(FileDrafts, FileScope, destination, RequiredString(parameters, "purpose"), label, endpoint,
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS") == "1" &&
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_PHONE_HTTPS") == "1", keyText,
            licensing: dedicatedEndpoint ? licensing : null,
            licenseConsent: promisedVerification);
        // The new transfer is built before the old one is stopped, so a failing constructor leaves
        // the existing transfer in place.
        StopPhone();
        phoneTransfer = next;
        return phoneTransfer.Status;
    }

    void StopPhone() { phoneTransfer?.Dispose(); phoneTransfer = null; }
    /// <summary>
    /// Guard for save paths; files already received stay in the record draft.
    /// </summary>
    void RequirePhoneClosed()
    {
        if (phoneTransfer?.Active == true)
            throw new SidecarRequestException("Phone.Active", "Close the phone-transfer panel before saving. Received files will remain in the record draft.");
    }
    public void Dispose()
    {
        // Stops the AI, the phone transfer and any hosted sharing, and drops the Viewer client.
        StopAi(); StopPhone(); StopViewerSharing(); viewerClient = null;
    }

    internal object ProcedureDocumentAction(System.Text.Json.JsonElement parameters)
    {
        // Authorization runs before the destination or the store is read.
        AuthorizeRequest("procedureDocumentAction", parameters);
        string action = RequiredString(parameters, "action");
        // A JSON null destination is rejected as Files.Invalid.
        var destination = System.Text.Json.JsonSerializer.Deserialize<FileDestination>(parameters.GetProperty("destination"), Protocol.JsonOptions) ??
            throw new SidecarRequestException("Files.Invalid", "An instruction destination is required.");
        string path = RequireOpenStorePath();
        if (destination.Kind == "instruction")
        {
            // Validate the selected revision before draft allocation or export.
            StoreReader.ReadProcedureDocument(path, destination.Id, destination.Revision ?? "");
            // New uploads are accepted only against the instruction's current revision, so a stale
            // library view is refused.
            if (action == "begin" && !StoreReader.ReadCurrent<ProcedureRevision>(path).Any(row =>
                    row.EntityId == destination.Id && row.RevisionId == destination.Revision))
                throw new SidecarRequestException("Files.Invalid", "This instruction changed. Keep your draft and reload the library before uploading.");
        }
        else if (destination.Kind != "instruction-new" || !Guid.TryParse(destination.Id, out var newReference) ||
            newReference == Guid.Empty || destination.Revision is not null)
            throw new SidecarRequestException("Files.Invalid", "The instruction draft destination is invalid.");
        // Every draft operation below uses this same ownership scope.
        string ownershipScope = FileScope;
        // Begin declares filename, MIME type, length and SHA-256 up front, and always uses the
        // evidence purpose.
        if (action == "begin")
            return FileDrafts.Begin(ownershipScope, destination, "evidence", RequiredString(parameters, "filename"),
                RequiredString(parameters, "mimeType"), parameters.GetProperty("length").GetInt32(), RequiredString(parameters, "sha256"));
        if (action is "chunk" or "finish" or "discard" or "previewDraft" or "resume")
        {
            var draftId = RequiredGuid(parameters, "id");
            // Discard gets the destination itself and skips the ownership check below.
            if (action == "discard")
                return new { discarded = FileDrafts.DiscardInstruction(draftId, ownershipScope, destination) };
            var owned = FileDrafts.Get(draftId, ownershipScope);
            // The draft must have been begun for this same destination with the evidence purpose,
            // so an id can't be reused against another instruction.
            if (owned.Destination != destination || owned.Purpose != "evidence")
                throw new SidecarRequestException("Files.Invalid", "This upload belongs to another instruction draft.");
            // Resume returns the bytes received so far, so the client can continue from that
            // offset.
            if (action == "resume") return new { draft = owned, offset = FileDrafts.ReceivedLength(draftId, ownershipScope) };
            if (action == "chunk") return new { offset = FileDrafts.Write(draftId, ownershipScope,
                parameters.GetProperty("offset").GetInt32(), parameters.GetProperty("bytes").GetBytesFromBase64()) };
            if (action == "finish") return FileDrafts.Finish(draftId, ownershipScope);
            // Draft previews default to the first page.
            return AttachmentPreview.Render(FileDrafts.Read(draftId, ownershipScope, destination), owned.MimeType,
                parameters.TryGetProperty("page", out var page) ? page.GetInt32() : 0);
        }
        // Only preview and export of a saved instruction remain.
        if (action is not ("preview" or "export") || destination.Kind != "instruction")
            throw new SidecarRequestException("Files.Invalid", "Choose a saved instruction to preview or copy.");
        var row = StoreReader.ReadProcedureDocument(path, destination.Id, destination.Revision);
        // A null or zero recorded length means no stored content.
        if (row.ByteLength is null || row.ByteLength.Value == 0) throw new SidecarRequestException("Files.Missing", "This file is missing from the record.");
        if (action == "export") return attachmentAccess.ExportProcedure(path, destination.Id, destination.Revision!, InstructionCopyFilename(row));
        const long previewLimit = 25L * 1024 * 1024;
        // MIME parameters and case are dropped, so "Application/PDF; name=a" becomes
        // "application/pdf".
        string mime = row.MediaType.Split(';')[0].Trim().ToLowerInvariant();
        // Previews are limited to 25 MiB and to PDF and common image types.
        if (row.ByteLength.Value > previewLimit || mime is not ("application/pdf" or "image/png" or "image/gif" or "image/bmp" or "image/jpeg" or "image/webp" or "image/tiff"))
            throw new SidecarRequestException("Files.PreviewUnavailable", "This document cannot be previewed here. Save a copy to view it in an appropriate application.");
        // The buffer is sized to the recorded length, which the 25 MiB limit keeps well within int
        // range.
        using var bytes = new MemoryStream(checked((int)row.ByteLength.Value));
        StoreReader.CopyProcedureDocument(path, destination.Id, destination.Revision, bytes);
        return AttachmentPreview.Render(bytes.ToArray(), mime, parameters.TryGetProperty("page", out var proceduresPage) ? proceduresPage.GetInt32() : 0);
    }

    /// <summary>
    /// Every Sample file lives under this folder; the workspace id in "N" format is 32 hex digits
    /// without hyphens.
    /// </summary>
    string SampleRoot => Path.Combine(backupStateDirectory, "SampleShop");
    string SampleStatePath => Path.Combine(SampleRoot, "ownership.bin");
    string SampleDirectory(SampleOwnership ownership) => Path.Combine(SampleRoot, ownership.WorkspaceId.ToString("N"));
    string SampleDatabase(SampleOwnership ownership) => Path.Combine(SampleDirectory(ownership), "sample-shop.gkdb");
    /// <summary>
    /// Practice imports sit under Imports, outside the workspace directory that holds the practice
    /// database.
    /// </summary>
    string SampleImportTarget(SampleOwnership ownership) => Path.Combine(SampleRoot, "Imports", ownership.WorkspaceId.ToString("N"), "practice-import.gkdb");

    /// <summary>
    /// Loads the ownership record once and caches it, including a null result when there is no
    /// file. An unreadable record sets a flag that makes every later call fail until
    /// SaveSampleOwnership writes a new record.
    /// </summary>
    SampleOwnership? ReadSampleOwnership()
    {
        if (sampleOwnershipUnreadable)
            throw new SidecarRequestException("Sample.Unavailable", "Reset the Sample Shop to recover its practice files. Your shop databases have not changed.");
        if (sampleOwnershipLoaded) return sampleOwnership;
        // Marked as loaded before reading, so a missing file is cached as null and isn't checked
        // again.
        sampleOwnershipLoaded = true;
        if (!File.Exists(SampleStatePath)) return null;
        try
        {
            // A link found on the state path throws IOException, which is caught below and marks
            // the record unreadable.
            DemandSamplePath(SampleStatePath);
            byte[] protectedBytes = File.ReadAllBytes(SampleStatePath);
            // Files over 1 MiB are refused before decryption.
            if (protectedBytes.Length > 1024 * 1024) throw new InvalidDataException("Sample ownership file is too large.");
            // Windows data protection for the current user with fixed entropy, so only the same
            // user account can decrypt the record.
            byte[] plain = ProtectedData.Unprotect(protectedBytes, SampleEntropy, DataProtectionScope.CurrentUser);
            var value = System.Text.Json.JsonSerializer.Deserialize<SampleOwnership>(plain, Protocol.JsonOptions);
            // Only version 1 records with a workspace id, files, fixtures and the expected
            // practice shop id are accepted.
            if (value is null || value.Version != 1 || value.WorkspaceId == Guid.Empty ||
                value.Bundle is null || value.Bundle.Version != 1 || value.Bundle.Files is null ||
                value.Bundle.Fixtures is null || value.Bundle.ShopEntityId != "sample-machine-shop")
                throw new InvalidDataException("Sample ownership is not recognized.");
            sampleOwnership = value;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException or System.Text.Json.JsonException or InvalidDataException)
        {
            // Never use a corrupted record to authorize destructive private-directory cleanup.
            sampleOwnershipUnreadable = true;
            throw new SidecarRequestException("Sample.Unavailable", "The saved Sample Shop could not be opened. Your shop databases have not changed. Reset the Sample Shop to make a new practice copy.");
        }
        return sampleOwnership;
    }

    /// <summary>
    /// Writes through a uniquely named temporary file, flushed to disk, and then moves it over the
    /// state file, so a reader sees either the old record or the new one in full. The cache and the
    /// unreadable flag change only after the move succeeds.
    /// </summary>
    void SaveSampleOwnership(SampleOwnership value)
    {
        Directory.CreateDirectory(SampleRoot);
        // The state path is checked for links before anything is written.
        DemandSamplePath(SampleStatePath);
        string temp = Path.Combine(SampleRoot, "ownership-" + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            byte[] protectedBytes = ProtectedData.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(value, Protocol.JsonOptions),
                SampleEntropy, DataProtectionScope.CurrentUser);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, SampleStatePath, overwrite: true);
            sampleOwnership = value;
            sampleOwnershipLoaded = true;
            sampleOwnershipUnreadable = false;
        }
        finally
        {
            // Deletes the temporary file when encryption, writing or the move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Requires the full path to lie under the Sample root and refuses any link on the way up. The
    /// trailing separator keeps a sibling such as SampleShopOld from matching.
    /// </summary>
    void DemandSamplePath(string path)
    {
        // A link/junction must not make an import or reset affect another folder
        // even when an expanded path is inside the Sample tree.
        string root = Path.GetFullPath(SampleRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        path = Path.GetFullPath(path);
        if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Sample files must remain inside the private Sample Shop folder.");
        // The walk climbs from the file through its parents and stops above the root. For the root
        // C:\B\SampleShop\ (16 characters), the folder C:\B\SampleShop (15 characters) is still
        // checked, and C:\B ends the loop.
        for (FileSystemInfo? item = new FileInfo(path); item is not null && item.FullName.Length >= root.Length - 1; )
        {
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Sample files cannot use linked folders or files.");
            item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent;
        }
    }

    /// <summary>
    /// Returns true only for the practice database or the recorded practice import, checked in
    /// order of cost: prefix, ownership record, exact path, links, existence, then the shop
    /// identity stored inside.
    /// </summary>
    bool IsSamplePath(string? path)
    {
        if (path is null) return false;
        string full = Path.GetFullPath(path);
        string typedRoot = Path.GetFullPath(SampleRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Paths outside the Sample root return false before the ownership record is read, so an
        // unreadable record only affects Sample paths.
        if (!full.StartsWith(typedRoot, StringComparison.OrdinalIgnoreCase)) return false;
        SampleOwnership? ownership = ReadSampleOwnership();
        if (ownership is null) return false;
        bool isPractice = string.Equals(Path.GetFullPath(path), SampleDatabase(ownership), StringComparison.OrdinalIgnoreCase);
        // The import target counts only after an imported shop identity has been recorded.
        bool isPracticeImport = ownership.ImportedShopIdentity is not null &&
            string.Equals(Path.GetFullPath(path), SampleImportTarget(ownership), StringComparison.OrdinalIgnoreCase);
        if (!isPractice && !isPracticeImport) return false;
        DemandSamplePath(path);
        if (!File.Exists(path)) return false;
        string? expectedShop = isPractice ? ownership.Bundle.ShopEntityId : ownership.ImportedShopIdentity;
        // The store's single current shop row must carry the expected id; a store with no shop row
        // returns false.
        return StoreReader.ReadCurrent<ShopRevision>(path).SingleOrDefault()?.EntityId == expectedShop;
    }

    /// <summary>
    /// Re-evaluated on every access and reads the open store each time.
    /// </summary>
    bool IsSampleStore => IsSamplePath(storePath);

    /// <summary>
    /// True when the open store is the Sample Shop and the license is not valid.
    /// </summary>
    bool UnlicensedSampleShop() => IsSampleStore && !licensing.State().Valid;
}
