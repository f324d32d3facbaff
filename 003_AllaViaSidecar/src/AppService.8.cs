/*
 * Serves two groups of JSON requests: administration of daily due-date reminder emails, and
 * staging and handling of files attached to gage and calibration records. For reminders, a preview
 * stores one time-limited review in reminderReview. Enable and send then accept that review only
 * if it still matches the request, account, access policy and mode, and they recheck the state
 * fingerprint and preview hash under the state lock. For files, bytes are staged as drafts under a
 * scope keyed by store, shop and account. Destination checks each destination before use. Saving
 * turns the selected drafts into RecordFileChanges for the store writer.
 */
using AllaVia.Due;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Dispatches on the "action" string. Every action, even cancelPreview, first passes the
    /// administrator check and needs an open store. The local state directory comes from
    /// backupStateDirectory and the store path.
    /// </summary>
    internal object ReminderAction(JsonElement parameters)
    {
        DemandReminderAdministrator(); var path = RequireOpenStorePath(); var state = DueReminderState.DirectoryFor(backupStateDirectory, path); var action = RequiredString(parameters, "action");
        if (action == "cancelPreview") { reminderReview = null; return new { cancelled = true }; }
        if (action == "state") return ReminderState(state);
        if (action == "preview")
        {
            // The using declaration holds the state lock until the preview block ends, so the
            // loaded configuration and the fingerprint taken below come from one consistent state.
            using var gate = DueReminderState.Lock(state); var existing = DueReminderState.Load(state);
            var forSend = parameters.TryGetProperty("forSend", out var send) && send.ValueKind == JsonValueKind.True;
            // A send always previews the saved settings and ignores any settings in the request,
            // so with no saved configuration there is nothing to send. A setup preview instead
            // takes the draft settings from the request.
            var draft = forSend ? existing?.Settings ?? throw new SidecarRequestException("Reminders.NotEnabled", "Enable reminders before sending.") : JsonSerializer.Deserialize<DueEmailSettings>(parameters.GetProperty("settings"), Protocol.JsonOptions) ?? throw new SidecarRequestException("Reminders.Settings", "Enter the email settings.");
            // An empty password keeps the saved one only when host, username, port and security
            // all match the saved settings. This lets recipients or times be edited without typing
            // the password again. If any connection field differs, Validate receives the empty
            // password as given.
            if (!forSend && draft.Password == "" && existing is not null && draft.Host == existing.Settings.Host && draft.Username == existing.Settings.Username && draft.Port == existing.Settings.Port && draft.Security == existing.Settings.Security) draft = draft with { Password = existing.Settings.Password };
            draft = DueReminderContent.Validate(draft); var storePath = path; var preview = DueReminderContent.Preview(storePath, draft, DateTimeOffset.UtcNow); var access = StoreReader.ReadAccessState(storePath, includeAccounts: false); var sender = StoreReader.ReadCurrent<ReminderSenderRevision>(storePath).SingleOrDefault();
            // Suspension blocks only send previews. Enabling can still be previewed while sending
            // is suspended.
            if (forSend && existing is not null && DueReminderRunner.Suspension(existing) is { } suspension) throw new SidecarRequestException("Reminders.Suspended", suspension);
            // The review records the inputs that enable or send will compare later, and it expires
            // ten minutes after the preview. There is one slot, so a newer preview replaces the
            // older review.
            reminderReview = new(Guid.NewGuid().ToString("N"), storePath, CurrentAccount()?.RevisionId, access.PolicyRevision, DueReminderState.Fingerprint(state), draft, preview, sender?.RevisionId, DateTimeOffset.UtcNow.AddMinutes(10), forSend);
            return new { reviewId = reminderReview.Id, preview, settings = PublicSettings(draft), designation = sender, message = "The preview includes gage IDs, descriptions, due dates and due status. No email has been sent." };
        }
        if (action is "enable" or "send")
        {
            var review = reminderReview;
            // Every condition must hold. The same review id and path, an unchanged account
            // revision and policy revision, a mode that matches (a preview made without forSend
            // cannot be used for "send"), an unexpired review, and "confirmed" sent as JSON true,
            // not just a truthy value.
            if (review is null || review.Id != RequiredString(parameters, "reviewId") || review.Expires <= DateTimeOffset.UtcNow || review.Path != path || review.AccountRevision != CurrentAccount()?.RevisionId || review.PolicyRevision != StoreReader.ReadAccessState(path, includeAccounts: false).PolicyRevision || review.ForSend != (action == "send") || !(parameters.TryGetProperty("confirmed", out var confirmed) && confirmed.ValueKind == JsonValueKind.True)) throw new SidecarRequestException("Reminders.Review", "Preview the email and confirm its recipients before enabling reminders or sending.");
            // Checked again under the lock. A changed state fingerprint, or a freshly computed
            // preview hash that differs because saved records changed, means the user approved
            // something that no longer matches.
            using var gate = DueReminderState.Lock(state); if (DueReminderState.Fingerprint(state) != review.ConfigurationFingerprint || DueReminderContent.Preview(review.Path, review.Settings, DateTimeOffset.UtcNow).Hash != review.Preview.Hash) throw new SidecarRequestException("Reminders.Changed", "Saved records or mail settings changed. Preview again before continuing.");
            if (action == "send")
            {
                // Suspension is checked again under the lock, because it may have begun after the
                // preview.
                var configuration = DueReminderState.Load(state)!; if (DueReminderRunner.Suspension(configuration) is { } suspension) throw new SidecarRequestException("Reminders.Suspended", suspension);
                // The review is cleared before launch, so one preview can start only one delivery.
                // The response reports only that the helper started, not the delivery outcome.
                reminderReview = null; gate.Dispose(); StartReminder(state, configuration.HelperPath, review.Preview.Hash); return new { started = true, message = "Delivery started. Refresh the history to see whether the email server accepted it." };
            }
            // The previous configuration is kept for rollback. The new one is saved first as
            // "pending" with a fresh sender id, Enabled false and the current process as helper.
            // It becomes enabled only after both the scheduling and the store designation succeed.
            var previous = DueReminderState.Load(state); var shop = StoreReader.ReadCurrent<ShopRevision>(review.Path).Single(); var next = new DueEmailConfiguration(review.Path, shop.EntityId, Guid.NewGuid().ToString("N"), "pending", backupStateDirectory, Environment.ProcessPath ?? throw new IOException("The installed helper is unavailable."), review.Settings, false); DueReminderState.Save(state, next);
            // Order: schedule the task, designate this sender in the store, then save Enabled true
            // with the designation revision. If any step throws, the scheduled flag shows whether
            // the task must be put back (the previous enabled task, or none). The previous
            // configuration file is then restored or deleted, and the exception is rethrown.
            var scheduled = false; try { ConfigureReminderTask(state, next); scheduled = true; using var writer = StoreWriter.Open(review.Path, Program.CurrentActor()); var designated = writer.DesignateReminderSender(review.DesignationRevision, next.SenderId, true, Recorder()); next = next with { DesignationRevision = designated.RevisionId, Enabled = true }; DueReminderState.Save(state, next); }
            catch { if (scheduled) { if (previous?.Enabled == true) ConfigureReminderTask(state, previous); else RemoveReminderTask(state); } if (previous is not null) DueReminderState.Save(state, previous); else File.Delete(DueReminderState.ConfigurationPath(state)); throw; }
            // Reached only on success. After a failure the review stays set.
            reminderReview = null;
            return new { enabled = true, message = "Daily reminders enabled on this PC. No email was sent during setup." };
        }
        if (action == "disable")
        {
            // The store's sender designation is cleared first. It is cleared only when it is
            // enabled, and only when the caller's expectedRevision matches, so a sender changed
            // elsewhere is not turned off unseen.
            var sender = StoreReader.ReadCurrent<ReminderSenderRevision>(path).SingleOrDefault();
            if (sender?.Enabled == true) { if (sender.RevisionId != OptionalString(parameters, "expectedRevision")) throw new SidecarRequestException("Reminders.Changed", "The sending PC changed. Refresh reminder settings before disabling reminders."); using var writer = StoreWriter.Open(path, Program.CurrentActor()); writer.DesignateReminderSender(sender.RevisionId, sender.SenderId, false, Recorder()); }
            // The local task and configuration are always removed, even when the store had no
            // enabled sender. The delivery history file is left in place.
            using var gate = DueReminderState.Lock(state); RemoveReminderTask(state); File.Delete(DueReminderState.ConfigurationPath(state)); reminderReview = null;
            return new { enabled = false, message = "Due reminders disabled. This PC's schedule and mail credentials were removed; records and delivery history remain. A message already in transit cannot be recalled." };
        }
        if (action == "resolve")
        {
            // Resolving appends to history under the state lock. Earlier attempts are never
            // rewritten.
            using var gate = DueReminderState.Lock(state); var history = DueReminderState.History(state); var id = RequiredString(parameters, "id"); var decision = RequiredString(parameters, "decision");
            // Both an allowed decision and an explicit JSON true confirmation are required,
            // because "retry" can lead to a duplicate email.
            if (decision is not ("accepted" or "retry") || !parameters.TryGetProperty("confirmed", out var confirmed) || confirmed.ValueKind != JsonValueKind.True) throw new SidecarRequestException("Reminders.Review", "Check with the recipient, then choose Mark delivered or Allow retry. A retry could send a duplicate.");
            // The pattern binds before &&, so this matches the given id only when its outcome is
            // "unknown" or "sending".
            var item = history.Attempts.SingleOrDefault(a => a.Id == id && a.Outcome is "unknown" or "sending") ?? throw new SidecarRequestException("Reminders.Changed", "This delivery is no longer awaiting review. Refresh history.");
            // Only the newest attempt for the same day and recipient (recipient compared ignoring
            // case) can be resolved. Example: attempt A is unknown, then resolved by appending B.
            // A later request for A fails here, because B is now the last entry.
            if (history.Attempts.Last(a => a.Day == item.Day && StringComparer.OrdinalIgnoreCase.Equals(a.Recipient, item.Recipient)).Id != item.Id) throw new SidecarRequestException("Reminders.Changed", "This delivery was already resolved or retried. Refresh history.");
            var note = decision == "accepted" ? "Marked delivered after checking with the recipient." : "Retry allowed after checking with the recipient. A duplicate may be sent.";
            // The resolution is a new entry with a new id and time. "retry" is recorded with the
            // outcome "refused".
            var resolved = item with { Id = Guid.NewGuid().ToString("N"), Outcome = decision == "accepted" ? "accepted" : "refused", Detail = note, AtUtc = DateTimeOffset.UtcNow };
            DueReminderState.SaveHistory(state, history with { Attempts = [.. history.Attempts, resolved] });
            return new { resolved = true, message = decision == "retry" ? "Retry allowed. Preview and send today's message when ready." : "Marked delivered. This recipient will not receive another automatic reminder for the same shop date." };
        }
        throw new SidecarRequestException("Reminders.Action", "Choose a reminder settings action.");
    }
    private void DemandReminderAdministrator()
    {
        // Unlike the other reads in this class, access here is read with includeAccounts true.
        var account = CurrentAccount(); var access = StoreReader.ReadAccessState(RequireOpenStorePath(), includeAccounts: true);
        // An invalidated session is refused even when the account would otherwise be allowed.
        if (sessionInvalidated || !ReminderAdministration.Allowed(access, account)) throw new SidecarRequestException("Access.AdministratorRequired", "Your shop's authorized administrator must manage email connections and recipients.");
    }
    /// <summary>
    /// Builds the read-only status view. Errors reading the configuration or history become problem
    /// text instead of failing the request, so an administrator can still see the sender and
    /// disable it.
    /// </summary>
    private object ReminderState(string directory)
    {
        var sender = StoreReader.ReadCurrent<ReminderSenderRevision>(RequireOpenStorePath()).SingleOrDefault();
        DueEmailConfiguration? configuration = null; string? suspension = null;
        try { configuration = DueReminderState.Load(directory); if (configuration is not null) suspension = DueReminderRunner.Suspension(configuration); }
        catch (Exception exception) when (exception is SidecarRequestException or IOException or UnauthorizedAccessException) { suspension = exception.Message; }
        DueEmailHistory history;
        try { history = DueReminderState.History(directory); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { history = new("Delivery history cannot be read. Sending is suspended; keep the original file for recovery. You can still disable this sender.", []); suspension ??= history.LastProblem; }
        // Returns at most the last 100 attempts, newest first. With 250 attempts, entries 151 to
        // 250 are returned in reverse order.
        return new { enabled = configuration?.Enabled == true, settings = configuration is null ? null : PublicSettings(configuration.Settings), designation = sender, problem = suspension ?? history.LastProblem, attempts = history.Attempts.TakeLast(100).Reverse().ToArray(), computer = Environment.MachineName, windowsUser = Environment.UserName };
    }
    /// <summary>
    /// The password itself is never returned. Only hasPassword tells the client that one is saved.
    /// </summary>
    private static object PublicSettings(DueEmailSettings settings) => new { settings.Host, settings.Port, settings.Security, settings.From, settings.Username, hasPassword = settings.Password.Length > 0, settings.Recipients, settings.DailyTime, settings.HorizonDays, settings.IncludeOverdue };
    private void StartReminder(string directory, string helper, string previewHash)
    {
        // When the hook is set, it replaces the process launch entirely.
        if (StartReminderOverride is { } hook)
        {
            hook(directory, helper, previewHash);
            return;
        }

        var startInfo = new ProcessStartInfo(helper) { UseShellExecute = false, CreateNoWindow = true };
        // ArgumentList escapes each item separately, so a path with spaces stays one argument.
        foreach (var argument in new[] { "--due-reminders", "--state", directory, "--preview", previewHash })
            startInfo.ArgumentList.Add(argument);
        // The process handle is disposed at once and the call never waits for exit. A null start
        // becomes an IOException.
        using var process = Process.Start(startInfo) ?? throw new IOException("The reminder helper did not start. No delivery is confirmed.");
    }
    /// <summary>
    /// Created on first use, in a FileDrafts folder under backupStateDirectory.
    /// </summary>
    private AttachmentDraftStore FileDrafts => fileDrafts ??= new(Path.Combine(backupStateDirectory, "FileDrafts"));
    /// <summary>
    /// The scope pairs the store path with the shop entity id and, when signed in, "\naccount:"
    /// plus the account entity id. Drafts staged under one account therefore fall under a different
    /// scope than those of another account or of no account.
    /// </summary>
    private string FileScope => AttachmentDraftStore.Scope(
        RequireOpenStorePath(), ReadOpenShop().EntityId + (CurrentAccount() is { } account ? "\naccount:" + account.EntityId : ""));
    /// <summary>
    /// Accepts only "gage", "calibration" or "new". allowHistorical lets calibration revisions that
    /// are no longer current through.
    /// </summary>
    private FileDestination Destination(JsonElement parameters, bool allowHistorical = false)
    {
        var destination = JsonSerializer.Deserialize<FileDestination>(parameters.GetProperty("destination"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("Files.Invalid", "A file destination is required.");
        if (destination.Kind == "gage")
        {
            var gage = StoreReader.ReadGageRecord(RequireOpenStorePath(), Guid.Parse(destination.Id), includeHistoricalPhotoBytes: false);
            // A gage destination must name the gage's current revision, so files staged against an
            // older revision are refused.
            if (gage.Current.RevisionId != destination.Revision)
                throw new SidecarRequestException("Files.Invalid", "This gage changed. Reopen its files.");
        }
        else if (destination.Kind == "calibration")
        {
            var rows = allowHistorical
                ? StoreReader.ReadHistory<CalibrationRevision>(RequireOpenStorePath())
                : StoreReader.ReadCurrent<CalibrationRevision>(RequireOpenStorePath());
            // A calibration destination uses its revision id as its id, so the two must be equal,
            // and that revision must appear among the rows read.
            if (destination.Id != destination.Revision
                || !rows.Any(row => row.RevisionId == destination.Id))
                throw new SidecarRequestException("Files.Invalid", "This calibration changed. Reopen its files.");
        }
        else if (destination.Kind != "new" || !Guid.TryParse(destination.Id, out var uuid)
            || uuid == Guid.Empty || destination.Revision is not null)
        {
            // Reached for an unknown kind, or for "new" with a missing or empty GUID or with any
            // revision.
            throw new SidecarRequestException("Files.Invalid", "The file destination is invalid.");
        }
        return destination;
    }
    internal object FileAction(JsonElement parameters)
    {
        // The scope is computed before dispatch, so every file action needs an open store and
        // shop.
        var action = RequiredString(parameters, "action"); var scope = FileScope;
        if (action == "cleanup")
        {
            // Both cleanups use the current time. Only the count of abandoned drafts is returned.
            attachmentAccess.Cleanup(DateTime.UtcNow);
            return new { removed = FileDrafts.CleanupAbandoned(scope, DateTimeOffset.UtcNow) };
        }
        // Writes one base64 chunk at the given offset and returns the offset that Write reports.
        if (action == "chunk") return new
        {
            offset = FileDrafts.Write(RequiredGuid(parameters, "id"), scope,
            parameters.GetProperty("offset").GetInt32(), parameters.GetProperty("bytes").GetBytesFromBase64())
        };
        if (action == "finish") return FileDrafts.Finish(RequiredGuid(parameters, "id"), scope);
        if (action == "discard")
        {
            FileDrafts.Discard(RequiredGuid(parameters, "id"), scope);
            return new { discarded = true };
        }
        // Reads saved attachment bytes in 262,144-byte (256 KiB) chunks by attachment revision id,
        // without a destination check.
        if (action == "read")
            return new
            {
                bytes = StoreReader.ReadAttachmentChunk(RequireOpenStorePath(),
                RequiredString(parameters, "attachmentRevisionId"),
                parameters.GetProperty("offset").GetInt32(), 262_144)
            };

        // Historical records are allowed for list, export, open and previews of saved files.
        // Previewing a draft needs a current destination.
        var destination = Destination(parameters, action is "list" or "export" or "open"
            || (action == "preview" && !parameters.TryGetProperty("draftId", out _)));
        if (action == "preview")
        {
            byte[] bytes; string filename;
            if (parameters.TryGetProperty("draftId", out var draftId))
            {
                var draft = FileDrafts.Get(draftId.GetGuid(), scope);
                // The draft is read through the destination, so a draft previewed for one record
                // is checked against that record.
                bytes = FileDrafts.Read(draft.Id, scope, destination);
                filename = draft.MimeType;
            }
            else
            {
                var file = SelectedFile(parameters, destination);
                bytes = AttachmentAccess.ReadVerified(RequireOpenStorePath(), file);
                filename = file.MimeType;
            }
            // Without a "page", page 0 is rendered.
            return AttachmentPreview.Render(bytes, filename, parameters.TryGetProperty("page", out var page) ? page.GetInt32() : 0);
        }
        if (action == "previewPhoto")
        {
            var id = RequiredGuid(parameters, "id");
            var draft = FileDrafts.Get(id, scope);
            // A photo draft must have the "photo" purpose and be at most 2,097,152 bytes (2 MiB).
            if (draft.Purpose != "photo" || draft.Length > 2_097_152)
                throw new SidecarRequestException("Files.Invalid", "Choose the gage photo you received.");
            return new { bytes = FileDrafts.Read(id, scope, destination), mimeType = draft.MimeType };
        }
        return action switch
        {
            "list" => ListRecordFiles(scope, destination),
            "begin" => FileDrafts.Begin(scope, destination, RequiredString(parameters, "purpose"),
            RequiredString(parameters, "filename"), RequiredString(parameters, "mimeType"),
            parameters.GetProperty("length").GetInt32(), RequiredString(parameters, "sha256")),
            "stageLocal" => StageLocalFile(scope, destination, RequiredString(parameters, "path")),
            "recover" => RecoverFile(parameters, scope, destination),
            "save" => SaveCalibrationFileDrafts(parameters, destination),
            "export" => attachmentAccess.Export(RequireOpenStorePath(), SelectedFile(parameters, destination)),
            "open" => attachmentAccess.Open(RequireOpenStorePath(), SelectedFile(parameters, destination)),
            _ => throw new SidecarRequestException("Files.Invalid", "Unknown file action.")
        };
    }
    /// <summary>
    /// Stages a file from a local path as an "evidence" draft. The type is chosen by extension,
    /// then AttachmentIntake checks the bytes.
    /// </summary>
    private FileDraft StageLocalFile(string scope, FileDestination destination, string path)
    {
        var full = Path.GetFullPath(path); var filename = Path.GetFileName(full);
        var mimeType = Path.GetExtension(filename).ToLowerInvariant() switch
        {
            ".pdf" => "application/pdf",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            ".heic" or ".heif" => throw new SidecarRequestException("Files.Invalid", filename + " is an HEIC/HEIF photo. Export it as JPEG or PNG, then add that copy."),
            _ => throw new SidecarRequestException("Files.Invalid", filename + " isn't supported. Add a PDF, JPEG, PNG, WebP or GIF.")
        };
        // Open once, size the already-open descriptor and read it from the same offset.
        using var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Sizes must be 1 to 26,214,400 bytes (25 MiB), so the checked cast below cannot overflow.
        if (stream.Length < 1) throw new SidecarRequestException("Files.Invalid", filename + " is empty.");
        if (stream.Length > 26_214_400) throw new SidecarRequestException("Files.Invalid", filename + " is larger than 25 MB. Choose a smaller file.");
        var buffer = new byte[checked((int)stream.Length)];
        stream.ReadExactly(buffer);
        AttachmentIntake.Validate(filename, mimeType, buffer);
        // Convert.ToHexString gives an uppercase hex SHA-256 of the whole buffer, which is
        // declared when the draft begins.
        var checksum = Convert.ToHexString(SHA256.HashData(buffer));
        var draft = FileDrafts.Begin(scope, destination, "evidence", filename, mimeType, buffer.Length, checksum);
        // Writes in 262,144-byte chunks. A 600,000-byte file is written at offsets 0, 262,144 and
        // 524,288 with sizes 262,144, 262,144 and 75,712.
        for (int offset = 0; offset < buffer.Length; offset += 262_144)
            FileDrafts.Write(draft.Id, scope, offset, buffer.AsSpan(offset, Math.Min(262_144, buffer.Length - offset)).ToArray());
        // Finish is called only after every chunk has been written.
        return FileDrafts.Finish(draft.Id, scope);
    }
    private object ListRecordFiles(string scope, FileDestination destination)
    {
        // An unsaved record has no committed files, so it gets an empty view whose hash is the
        // SHA-256 of empty input.
        var committed = destination.Kind == "new"
            ? new RecordFileView(Convert.ToHexString(SHA256.HashData([])), [], false)
            : StoreReader.ReadRecordFiles(RequireOpenStorePath(), destination.Kind, destination.Id, true, true);
        // A historical record shows its committed files but none of the staged drafts.
        return new
        {
            drafts = committed.IsHistorical ? Array.Empty<FileDraft>() : FileDrafts.List(scope, destination),
            saved = committed
        };
    }
    private object RecoverFile(JsonElement parameters, string scope, FileDestination destination)
    {
        // Moves an existing draft in this scope to the given destination.
        FileDrafts.Rebind(RequiredGuid(parameters, "id"), scope, destination);
        return new { recovered = true };
    }
    /// <summary>
    /// Finds a saved file on the destination by attachment revision id. It fails when the file is
    /// not on the record or is marked missing.
    /// </summary>
    private RecordFileInfo SelectedFile(JsonElement parameters, FileDestination destination)
    {
        if (destination.Kind == "new") throw new SidecarRequestException("Files.Invalid", "Save this record before exporting its files.");
        var id = RequiredString(parameters, "attachmentRevisionId");
        var file = StoreReader.ReadRecordFiles(RequireOpenStorePath(), destination.Kind, destination.Id, true, true)
            .Files.FirstOrDefault(row => row.AttachmentRevisionId == id);
        if (file is null) throw new SidecarRequestException("Files.Invalid", "This file is no longer on the selected record. Reopen Files.");
        if (file.IsMissing) throw new SidecarRequestException("Files.Missing", "This file is missing from the record.");
        return file;
    }
    private RecordFileChanges ResolveFileChanges(JsonElement request, FileDestination destination)
    {
        // "add" is required. Example: [a, b, a] fails the distinct check, and eleven ids fail the
        // limit.
        var ids = JsonSerializer.Deserialize<Guid[]>(request.GetProperty("add"), Protocol.JsonOptions) ?? [];
        if (ids.Length > 10 || ids.Distinct().Count() != ids.Length)
            throw new SidecarRequestException("Files.Invalid", "Choose at most 10 distinct received files.");
        var scope = FileScope;
        var names = request.TryGetProperty("names", out var value)
            ? JsonSerializer.Deserialize<Dictionary<Guid, string>>(value, Protocol.JsonOptions) ?? []
            : [];
        // A new name may be given only for a draft that is also being added.
        if (names.Keys.Any(id => !ids.Contains(id)))
            throw new SidecarRequestException("Files.Invalid", "A renamed draft is not selected for Save.");
        var inputs = ids.Select(id =>
        {
            var draft = FileDrafts.Get(id, scope);
            // Only "evidence" drafts can be added here. Photos go through the gage photo path.
            if (draft.Purpose != "evidence") throw new SidecarRequestException("Files.Invalid", "A primary photo must use the photo destination.");
            return new RecordFileInput(id, names.GetValueOrDefault(id, draft.Filename), draft.MimeType, FileDrafts.Read(id, scope, destination));
        }).ToArray();
        // "remove" is required and defaults to empty when null. "rename" is null when absent.
        return new(RequiredString(request, "expectedVersion"), inputs,
            JsonSerializer.Deserialize<string[]>(request.GetProperty("remove"), Protocol.JsonOptions) ?? [],
            request.TryGetProperty("rename", out var renames) ? JsonSerializer.Deserialize<RecordFileRename[]>(renames, Protocol.JsonOptions) : null);
    }
    private object SaveCalibrationFileDrafts(JsonElement parameters, FileDestination destination)
    {
        RequirePhoneClosed();
        // Gage files are saved with the gage itself, so only calibration destinations are saved
        // here.
        if (destination.Kind != "calibration") throw new SidecarRequestException("Files.Invalid", "Gage files are kept when you Save the gage.");
        var changes = ResolveFileChanges(parameters, destination);
        using var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor());
        var id = writer.SaveCalibrationFiles(destination.Id, changes, Recorder());
        // After the write, the files are read again with both flags false, unlike the listing and
        // selection reads above.
        return new { commandId = id, saved = StoreReader.ReadRecordFiles(RequireOpenStorePath(), destination.Kind, destination.Id, false, false) };
    }
    private GageRecordInput WithFileDrafts(JsonElement parameters, GageRecordInput input)
    {
        // An absent or null "fileDraft" leaves the gage input unchanged.
        if (!parameters.TryGetProperty("fileDraft", out var draft) || draft.ValueKind == JsonValueKind.Null) return input;
        var destination = Destination(draft);
        // A calibration destination is always accepted. A new gage (no GageUuid) needs a "new"
        // destination. An existing gage needs a "gage" destination with its id in "D" format and
        // the expected revision.
        if (destination.Kind != "calibration" && (input.GageUuid is null
            ? destination.Kind != "new"
            : destination.Kind != "gage" || destination.Id != input.GageUuid.Value.ToString("D")
            || destination.Revision != input.ExpectedRevisionId))
            throw new SidecarRequestException("Files.Invalid", "Received files do not belong to the gage being saved.");
        input = input with { Files = ResolveFileChanges(draft, destination) };
        // A photo is taken only when given as a GUID string. It must be a "photo" draft, and
        // choosing it cancels any photo removal.
        if (draft.TryGetProperty("photo", out var photo) && photo.ValueKind == JsonValueKind.String)
        {
            var id = photo.GetGuid(); var draftFile = FileDrafts.Get(id, FileScope);
            if (draftFile.Purpose != "photo") throw new SidecarRequestException("Files.Invalid", "The selected file is not a primary photo.");
            input = input with { Photo = new GagePhotoInput { Bytes = FileDrafts.Read(id, FileScope, destination), OriginalFilename = draftFile.Filename, MimeType = draftFile.MimeType }, RemovePhoto = false };
        }
        return input;
    }
}
