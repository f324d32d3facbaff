using System.Diagnostics;
using System.Text.Json;
using AllaVia.Due;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    private void DemandPortableDrafts(IReadOnlyList<DraftTextEntry> entries)
    {
        // Pending/local descriptions name exactly which already-owned operation must be checked
        // rather than forked into detached draft bytes; scheduling faults are similarly left
        // private because their replay identity may not yet be durable.
        foreach (var entry in entries)
        {
            // A malformed draft value throws from Parse before any key is examined.
            using var document = JsonDocument.Parse(entry.Value);
            var root = document.RootElement;
            // A draft is private if its key has one of these suffixes, or if it has an "attempt"
            // value other than false or null. For example, "attempt": 0 or "attempt": "" still
            // counts as private.
            bool private_ = entry.Key.EndsWith(".numbered-save", StringComparison.Ordinal)
                || entry.Key.EndsWith(".pending", StringComparison.Ordinal)
                || entry.Key.EndsWith(".date-correction", StringComparison.Ordinal)
                || entry.Key.EndsWith(".result-correction", StringComparison.Ordinal)
                || entry.Key.EndsWith(".check-release", StringComparison.Ordinal)
                || (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("attempt", out var attempt)
                    && attempt.ValueKind is not (JsonValueKind.False or JsonValueKind.Null));
            // Local settings/calendar drafts carry their save request id. If that request has
            // become the effective committed value, it is no longer portable draft content.
            if (entry.Key is "shop-settings.draft" or "shop-calendar.draft")
            {
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("requestId", out var requestId) || !requestId.TryGetGuid(out var id))
                {
                    throw DraftTransferFormat.Invalid("The company/calendar draft is unreadable. Keep it on this PC for recovery.");
                }
                // The |= keeps a private flag that was already set. The last argument selects the
                // calendar save rather than the settings save.
                private_ |= StoreReader.ContainsSettingsSave(RequireOpenStorePath(), id,
                    entry.Key == "shop-calendar.draft");
            }
            if (private_)
            {
                throw DraftTransferFormat.Invalid("Check the earlier Save on this PC before copying or recovering: "
                    + entry.Key + ". Reopen that record or Settings page and retry/check its original Save. Its local draft has not been cleared or resubmitted.");
            }
        }
    }

    private static void DemandDraftConfirmation(JsonElement parameters)
    {
        // Only a JSON true is accepted. The string "true" or a missing property is refused.
        if (!parameters.TryGetProperty("acknowledged", out var confirmed)
            || confirmed.ValueKind != JsonValueKind.True)
        {
            throw DraftTransferFormat.Invalid("Review and confirm the private draft-transfer notice first.");
        }
    }

    internal Action<string, string, string>? StartReminderOverride { get; set; }

    internal object ReminderAction(JsonElement parameters)
    {
        // Every reminder action, including reading state and cancelling a preview, requires an
        // administrator.
        DemandReminderAdministrator();

        var path = RequireOpenStorePath();
        string directory = DueReminderState.DirectoryFor(backupStateDirectory, path);
        string action = RequiredString(parameters, "action");
        if (action == "cancelPreview")
        {
            reminderReview = null;
            return new { ok = true };
        }
        if (action == "state")
        {
            return ReminderState(directory);
        }
        if (action == "preview")
        {
            // A preview intent and a Send must run the complete repeat gate while exclusive
            // mode is held; otherwise it can preview an address that commits just before send.
            using var _ = DueReminderState.Lock(directory);
            var existing = DueReminderState.Load(directory);
            bool forSend = parameters.TryGetProperty("forSend", out var send) && send.ValueKind == JsonValueKind.True;
            // A send previews the saved settings and ignores any settings in the request. A plain
            // preview uses only the request's settings.
            var raw = forSend
                ? existing?.Settings ?? throw new SidecarRequestException("Reminders.NotEnabled", "Enable reminders before sending.")
                : JsonSerializer.Deserialize<DueEmailSettings>(parameters.GetProperty("settings"), Protocol.JsonOptions)
                    ?? throw new SidecarRequestException("Reminders.Settings", "Enter the email settings.");
            // A saved password is deliberately not displayed. Preserve it only while the
            // established mail service/account/security are unchanged.
            if (!forSend && raw.Password == "" && existing is not null
                && raw.Host == existing.Settings.Host && raw.Username == existing.Settings.Username
                && raw.Port == existing.Settings.Port && raw.Security == existing.Settings.Security)
            {
                raw = raw with { Password = existing.Settings.Password };
            }
            var settings = DueReminderContent.Validate(raw);
            var preview = DueReminderContent.Preview(path, settings, DateTimeOffset.UtcNow);
            var state = StoreReader.ReadAccessState(path, create: false);
            var designation = StoreReader.ReadCurrent<ReminderSenderRevision>(path).SingleOrDefault();
            if (forSend && existing is not null)
            {
                var existingSuspension = DueReminderRunner.Suspension(existing);
                if (existingSuspension is not null)
                {
                    throw new SidecarRequestException("Reminders.Suspended", existingSuspension);
                }
            }
            // Only one review is held at a time. A new preview replaces the previous one, and the
            // review expires ten minutes after creation.
            reminderReview = new ReminderReview(
                Guid.NewGuid().ToString("N"), path, CurrentAccount()?.RevisionId, state.PolicyRevision,
                DueReminderState.Fingerprint(directory), settings, preview, designation?.RevisionId,
                DateTimeOffset.UtcNow.AddMinutes(10), forSend);

            // Intentionally exclude the personal password and recorded account identifiers.
            return new
            {
                reviewId = reminderReview.Id,
                preview,
                settings = PublicSettings(settings),
                designation,
                consent = "Only these selected gage IDs, descriptions, due dates and buckets go to these recipients through this mail service. No email has been sent.",
            };
        }
        if (action is "enable" or "send")
        {
            var review = reminderReview;
            // A review authorizes only one thing: the same preview id, within its 10 minutes, for
            // the same store, account revision and access-policy revision, plus an explicit JSON
            // true for "confirmed". ForSend must match the action, so a preview made for enabling
            // can never authorize a send.
            if (review is null || review.Id != RequiredString(parameters, "reviewId")
                || review.Expires <= DateTimeOffset.UtcNow || review.Path != path
                || review.AccountRevision != CurrentAccount()?.RevisionId
                || review.PolicyRevision != StoreReader.ReadAccessState(path, create: false).PolicyRevision
                || review.ForSend != (action == "send")
                || !parameters.TryGetProperty("confirmed", out var confirmed) || confirmed.ValueKind != JsonValueKind.True)
            {
                throw new SidecarRequestException("Reminders.Review", "Preview the current settings and message, then explicitly confirm before enabling or sending.");
            }
            using var gate = DueReminderState.Lock(directory);
            // This is checked again under the lock. Records or mail settings that change between
            // preview and confirmation produce a different fingerprint or a different message
            // hash, and the stale review is refused.
            if (DueReminderState.Fingerprint(directory) != review.ConfigurationFingerprint
                || DueReminderContent.Preview(path, review.Settings, DateTimeOffset.UtcNow).Hash != review.Preview.Hash)
            {
                throw new SidecarRequestException("Reminders.Changed", "Saved records or mail settings changed. Preview again before continuing.");
            }
            if (action == "send")
            {
                // The background process will have its own execution context. Revalidate the
                // saved configuration and remove the completed review before another
                // selectable mailbox action can begin.
                var current = DueReminderState.Load(directory);
                var suspension = DueReminderRunner.Suspension(current);
                if (suspension is not null)
                {
                    throw new SidecarRequestException("Reminders.Suspended", suspension);
                }
                reminderReview = null;
                // The state lock is released before the helper is launched, and the review was
                // already cleared above. A second "send" with the same review id is therefore
                // refused rather than starting another delivery.
                gate.Dispose();
                StartReminder(directory, current!.HelperPath, review.Preview.Hash);
                return new { started = true, message = "Delivery started in the background. Refresh delivery history for its actual outcome; starting is not proof of acceptance." };
            }
            var previous = DueReminderState.Load(directory);
            var configuration = new DueEmailConfiguration(path, StoreReader.ReadCurrent<ShopRevision>(path).Single().EntityId,
                Guid.NewGuid().ToString("N"), "pending", backupStateDirectory,
                Environment.ProcessPath ?? throw new IOException("The installed helper is unavailable."), review.Settings, false);
            // The new configuration is first persisted with Enabled false. Enabled becomes true
            // only after the shop designation commits.
            DueReminderState.Save(directory, configuration);
            bool registered = false;
            try
            {
                ConfigureReminderTask(directory, configuration);
                // This is set only after registration returns. A failure inside
                // ConfigureReminderTask therefore does not trigger removal or re-registration of
                // the task in the catch.
                registered = true;
                using (var write = StoreWriter.Open(path, Program.CurrentActor()))
                {
                    var designation = write.DesignateReminderSender(review.DesignationRevision, configuration.SenderId,
                        true, Recorder());
                    configuration = configuration with { DesignationRevision = designation.RevisionId, Enabled = true };
                    DueReminderState.Save(directory, configuration);
                }
            }
            catch
            {
                // The task and account credential are local OS state, not part of the shop
                // store transaction. Restore the prior state and remove only this pending
                // attempt if the shop designation could not be committed.
                if (registered)
                {
                    // The earlier schedule is restored only if the earlier configuration was
                    // enabled. Otherwise the task this call installed is removed.
                    if (previous?.Enabled == true) ConfigureReminderTask(directory, previous);
                    else RemoveReminderTask(directory);
                }
                // With no earlier configuration, the pending file is deleted so no half-enabled
                // sender remains.
                if (previous is not null) DueReminderState.Save(directory, previous);
                else File.Delete(DueReminderState.ConfigurationPath(directory));
                throw;
            }
            reminderReview = null;
            return new { enabled = true, message = "Daily reminders enabled on this Windows account and PC. The PC must be awake and this Windows user signed in; the app may be closed. No message was sent during setup." };
        }
        if (action == "disable")
        {
            var designation = StoreReader.ReadCurrent<ReminderSenderRevision>(path).SingleOrDefault();
            if (designation?.Enabled == true)
            {
                // The caller must supply the designation revision it displayed. A designation
                // changed since then is refused before it is disabled.
                if (designation.RevisionId != OptionalString(parameters, "expectedRevision"))
                {
                    throw new SidecarRequestException("Reminders.Changed", "Reload the designated sender before disabling it.");
                }
                // The shop designation is turned off first. Local removal below still runs when no
                // enabled designation exists, so leftover configuration on this PC can be cleared.
                using var write = StoreWriter.Open(path, Program.CurrentActor());
                write.DesignateReminderSender(designation.RevisionId, designation.SenderId, false, Recorder());
            }
            // Remove this PC's schedule and mail configuration while the state lock is held.
            using var gate = DueReminderState.Lock(directory);
            RemoveReminderTask(directory);
            File.Delete(DueReminderState.ConfigurationPath(directory));
            reminderReview = null;
            return new { enabled = false, message = "Due reminders disabled. This PC's schedule and mail credentials were removed; records and delivery history remain. A message already in transit cannot be recalled." };
        }
        if (action == "resolve")
        {
            // Recording a manually-confirmed outcome must be mutually exclusive with an
            // install, credential migration, or retry that changes the live delivery object.
            using var _ = DueReminderState.Lock(directory);
            var history = DueReminderState.History(directory);
            var id = RequiredString(parameters, "id");
            var decision = RequiredString(parameters, "decision");
            if ((decision != "accepted" && decision != "retry")
                || !parameters.TryGetProperty("confirmed", out var confirmed)
                || confirmed.ValueKind != JsonValueKind.True)
            {
                throw new SidecarRequestException("Reminders.Review", "Check the recipient, then explicitly mark delivered or allow a retry that may duplicate the message.");
            }
            // Only attempts whose outcome is still "unknown" or "sending" can be resolved.
            var item = history.Attempts.SingleOrDefault(a => a.Id == id &&
                (a.Outcome is "unknown" or "sending"))
                ?? throw new SidecarRequestException("Reminders.Changed", "This uncertain delivery is no longer available. Refresh history.");
            // Resolution/retry is valid only for the newest attempt for the same recipient
            // and day.
            var forLink = history.Attempts.Last(a => a.Day == item.Day
                && StringComparer.OrdinalIgnoreCase.Equals(a.Recipient, item.Recipient));
            if (forLink.Id != item.Id)
            {
                throw new SidecarRequestException("Reminders.Changed", "This delivery was already resolved or retried. Refresh history.");
            }
            // Retry leaves that uncertain record intact and adds a newer completion record
            // rather than rewriting it.
            var replacement = item with
            {
                Id = Guid.NewGuid().ToString("N"),
                Outcome = decision == "accepted" ? "accepted" : "refused",
                Detail = decision == "accepted" ? "Administrator marked delivered after checking the recipient." : "Administrator allowed explicit retry, accepting possible duplication.",
                AtUtc = DateTimeOffset.UtcNow,
            };
            DueReminderState.SaveHistory(directory,
                history with { Attempts = [.. history.Attempts, replacement] });
            return new { resolved = true, message = decision == "retry" ? "Retry allowed. Preview and send today's message when ready." : "Marked delivered. Today's automatic repeat is suppressed." };
        }
        throw new SidecarRequestException("Reminders.Action", "Choose a reminder settings action.");
    }

    private void DemandReminderAdministrator()
    {
        var user = CurrentAccount();
        var state = StoreReader.ReadAccessState(RequireOpenStorePath(), create: true);
        // An invalidated session is refused even if the account would otherwise be allowed.
        if (sessionInvalidated || !ReminderAdministration.Allowed(state, user))
        {
            throw new SidecarRequestException("Access.AdministratorRequired", "Your shop's authorized administrator must manage email connections and recipients.");
        }
    }

    private object ReminderState(string directory)
    {
        var designation = StoreReader.ReadCurrent<ReminderSenderRevision>(RequireOpenStorePath()).SingleOrDefault();
        DueEmailConfiguration? configuration = null;
        string? problem = null;
        try
        {
            configuration = DueReminderState.Load(directory);
            // Show the same readiness as the helper/review gates. Leave a blocked configuration
            // disableable, while clearly explaining why no daily message can be sent.
            if (configuration is not null)
            {
                problem = DueReminderRunner.Suspension(configuration);
            }
        }
        catch (Exception exception) when (exception is SidecarRequestException or IOException or UnauthorizedAccessException)
        {
            problem = exception.Message;
        }
        DueEmailHistory history;
        try { history = DueReminderState.History(directory); }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            // Do not erase a readable configuration/sender. Failing closed is safer than
            // resetting possibly non-zero attempt numbers and making retry identity ambiguous.
            history = new DueEmailHistory("Delivery history cannot be read. Sending is suspended; keep the original file for recovery. You can still disable this sender.", []);
            // A configuration problem found earlier takes precedence over the history message.
            problem ??= history.LastProblem;
        }
        return new
        {
            enabled = configuration?.Enabled == true,
            settings = configuration is null ? null : PublicSettings(configuration.Settings),
            designation,
            problem = problem ?? history.LastProblem,
            // GUI history displays the recent tail, newest first.
            history = history.Attempts.TakeLast(100).Reverse().ToArray(),
            machine = Environment.MachineName,
            account = Environment.UserName,
        };
    }

    private static object PublicSettings(DueEmailSettings settings) =>
        new
        {
            settings.Host, settings.Port, settings.Security, settings.From, settings.Username,
            passwordSaved = settings.Password.Length > 0, settings.Recipients, settings.DailyTime,
            settings.HorizonDays, settings.IncludeOverdue,
        };

    private void StartReminder(string directory, string helper, string previewHash)
    {
        // When set, the override replaces the process launch entirely.
        if (StartReminderOverride is not null)
        {
            StartReminderOverride(directory, helper, previewHash);
            return;
        }
        var start = new ProcessStartInfo(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        start.ArgumentList.Add("--due-reminders");
        start.ArgumentList.Add("--state");
        start.ArgumentList.Add(directory);
        start.ArgumentList.Add("--preview");
        start.ArgumentList.Add(previewHash);
        // Disposing releases only this process handle. The helper is not waited for or stopped.
        using var process = Process.Start(start)
            ?? throw new IOException("The reminder helper did not start. No delivery is confirmed.");
    }


    private AttachmentDraftStore FileDrafts =>
        fileDrafts ??= new AttachmentDraftStore(Path.Combine(backupStateDirectory, "FileDrafts"));

    private string FileScope
    {
        get
        {
            var path = RequireOpenStorePath();
            var shop = ReadOpenShop();
            var account = CurrentAccount();
            // The scope combines the store path and the shop id, plus the account id when someone
            // is signed in. Different accounts on the same shop therefore see separate drafts, and
            // with no account the scope is shop-only.
            return AttachmentDraftStore.Scope(path, shop.EntityId + (account is null ? "" : "\naccount:" + account.EntityId));
        }
    }

    private FileDestination Destination(JsonElement parameters, bool allowHistorical = false)
    {
        var destination = JsonSerializer.Deserialize<FileDestination>(parameters.GetProperty("destination"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("Files.Invalid", "A file destination is required.");
        if (destination.Kind == "gage")
        {
            // A gage destination must name the gage's current revision.
            if (StoreReader.ReadGageRecord(RequireOpenStorePath(), Guid.Parse(destination.Id), false).Current.RevisionId != destination.Revision)
            {
                throw new SidecarRequestException("Files.Invalid", "This gage changed. Reopen its files.");
            }
        }
        else if (destination.Kind == "calibration")
        {
            var calibrations = allowHistorical ? StoreReader.ReadHistory<CalibrationRevision>(RequireOpenStorePath()) : StoreReader.ReadCurrent<CalibrationRevision>(RequireOpenStorePath());
            // A calibration destination uses the same value for id and revision. That revision
            // must exist in the current rows, or in history when historical access is allowed.
            if (destination.Id != destination.Revision || !calibrations.Any(row => row.RevisionId == destination.Id))
            {
                throw new SidecarRequestException("Files.Invalid", "This calibration changed. Reopen its files.");
            }
        }
        else if (destination.Kind != "new" || !Guid.TryParse(destination.Id, out var newId) || newId == Guid.Empty || destination.Revision is not null)
        {
            throw new SidecarRequestException("Files.Invalid", "The file destination is invalid.");
        }
        return destination;
    }

    internal object FileAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        string scope = FileScope;
        if (action == "cleanup")
        {
            attachmentAccess.Cleanup(DateTime.UtcNow);
            return new { cleaned = FileDrafts.CleanupAbandoned(scope, DateTimeOffset.UtcNow) };
        }
        if (action == "chunk")
        {
            return new { accepted = FileDrafts.Write(RequiredGuid(parameters, "id"), scope, parameters.GetProperty("offset").GetInt32(), parameters.GetProperty("bytes").GetBytesFromBase64()) };
        }
        if (action == "finish")
        {
            return FileDrafts.Finish(RequiredGuid(parameters, "id"), scope);
        }
        if (action == "discard")
        {
            FileDrafts.Discard(RequiredGuid(parameters, "id"), scope);
            return new { discarded = true };
        }
        if (action == "read")
        {
            var path = RequireOpenStorePath();
            return new
            {
                bytes = StoreReader.ReadAttachmentChunk(path, RequiredString(parameters, "attachmentRevisionId"), parameters.GetProperty("offset").GetInt32(), 262144)
            };
        }
        // Historical records are accepted only for list, export, open and committed-file preview.
        // Draft preview, staging and saving require the current revision.
        var destination = Destination(parameters, action is "list" or "export" or "open" || action == "preview" && !parameters.TryGetProperty("draftId", out _));
        if (action == "preview")
        {
            byte[] bytes;
            string mimeType;
            if (parameters.TryGetProperty("draftId", out var draftIdValue))
            {
                var draft = FileDrafts.Get(draftIdValue.GetGuid(), scope);
                bytes = FileDrafts.Read(draft.Id, scope, destination);
                mimeType = draft.MimeType;
            }
            else
            {
                var committed = SelectedFile(parameters, destination);
                bytes = AttachmentAccess.ReadVerified(RequireOpenStorePath(), committed);
                mimeType = committed.MimeType;
            }
            return AttachmentPreview.Render(bytes, mimeType, parameters.TryGetProperty("page", out var page) ? page.GetInt32() : 0);
        }
        if (action == "previewPhoto")
        {
            var id = RequiredGuid(parameters, "id");
            var draft = FileDrafts.Get(id, scope);
            // A photo preview is limited to staged photos of at most 2097152 bytes (2 MiB).
            if (draft.Purpose != "photo" || draft.Length > 2097152)
            {
                throw new SidecarRequestException("Files.Invalid", "Choose a staged primary photo.");
            }
            return new { bytes = FileDrafts.Read(id, scope, destination), mimeType = draft.MimeType };
        }
        return action switch
        {
            "list" => ListRecordFiles(scope, destination),
            "begin" => FileDrafts.Begin(scope, destination, RequiredString(parameters, "purpose"), RequiredString(parameters, "filename"), RequiredString(parameters, "mimeType"), parameters.GetProperty("length").GetInt32(), RequiredString(parameters, "sha256")),
            "recover" => RecoverFile(parameters, scope, destination),
            "save" => SaveCalibrationFileDrafts(parameters, destination),
            "export" => attachmentAccess.Export(RequireOpenStorePath(), SelectedFile(parameters, destination)),
            "open" => attachmentAccess.Open(RequireOpenStorePath(), SelectedFile(parameters, destination)),
            _ => throw new SidecarRequestException("Files.Invalid", "Unknown file action."),
        };
    }

    private object ListRecordFiles(string scope, FileDestination destination)
    {
        var committed = destination.Kind == "new"
            ? new RecordFileView(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData([])), [], false)
            : StoreReader.ReadRecordFiles(RequireOpenStorePath(), destination.Kind, destination.Id, true, true);
        // A received draft on a viewed record has no store mutation capability.
        var drafts = committed.IsHistorical ? Array.Empty<FileDraft>() : FileDrafts.List(scope, destination);
        return new { drafts, committed };
    }

    private object RecoverFile(JsonElement parameters, string scope, FileDestination destination)
    {
        var id = RequiredGuid(parameters, "id");
        FileDrafts.Rebind(id, scope, destination);
        return new { recovered = true };
    }

    private RecordFileInfo SelectedFile(JsonElement parameters, FileDestination destination)
    {
        if (destination.Kind == "new")
        {
            throw new SidecarRequestException("Files.Invalid", "Save this record before exporting its files.");
        }
        var view = StoreReader.ReadRecordFiles(RequireOpenStorePath(), destination.Kind, destination.Id, true, true);
        var selected = view.Files.FirstOrDefault(row => row.AttachmentRevisionId == RequiredString(parameters, "attachmentRevisionId"));
        if (selected is null)
        {
            throw new SidecarRequestException("Files.Invalid", "This file is no longer on the selected record. Reopen Files.");
        }
        if (selected.IsMissing)
        {
            throw new SidecarRequestException("Files.Missing", "This record does not contain the file bytes.");
        }
        return selected;
    }

    private RecordFileChanges ResolveFileChanges(JsonElement request, FileDestination destination)
    {
        var addIds = JsonSerializer.Deserialize<Guid[]>(request.GetProperty("add"), Protocol.JsonOptions) ?? [];
        // At most 10 ids are accepted, and a repeated id is refused even when the total is under
        // 10.
        if (addIds.Length > 10 || addIds.Distinct().Count() != addIds.Length)
        {
            throw new SidecarRequestException("Files.Invalid", "Choose at most 10 distinct received files.");
        }
        var scope = FileScope;
        var names = request.TryGetProperty("names", out var nameElement)
            ? JsonSerializer.Deserialize<Dictionary<Guid, string>>(nameElement, Protocol.JsonOptions) ?? new Dictionary<Guid, string>()
            : new Dictionary<Guid, string>();
        // A name entry must refer to one of the selected drafts.
        if (names.Keys.Any(id => !addIds.Contains(id)))
        {
            throw new SidecarRequestException("Files.Invalid", "A renamed draft is not selected for Save.");
        }
        var drafts = addIds.Select(id =>
        {
            var draft = FileDrafts.Get(id, scope);
            // Only evidence drafts can be attached here. Photos go through the photo path.
            if (draft.Purpose != "evidence")
            {
                throw new SidecarRequestException("Files.Invalid", "A primary photo must use the photo destination.");
            }
            // A draft without a supplied name keeps its staged filename.
            return new RecordFileInput(id, names.GetValueOrDefault(id, draft.Filename), draft.MimeType,
                FileDrafts.Read(id, scope, destination));
        }).ToArray();
        // Rename is null when the request has no "rename" property, and remove defaults to empty.
        return new RecordFileChanges(RequiredString(request, "expectedVersion"), drafts,
            JsonSerializer.Deserialize<string[]>(request.GetProperty("remove"), Protocol.JsonOptions) ?? [],
            request.TryGetProperty("rename", out var renameElement)
                ? JsonSerializer.Deserialize<RecordFileRename[]>(renameElement, Protocol.JsonOptions)
                : null);
    }

    private object SaveCalibrationFileDrafts(JsonElement parameters, FileDestination destination)
    {
        RequirePhoneClosed();
        // Only calibration destinations are saved here.
        if (destination.Kind != "calibration")
        {
            throw new SidecarRequestException("Files.Invalid", "Gage files are committed by the normal gage Save.");
        }
        var changes = ResolveFileChanges(parameters, destination);
        using var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor());
        var revisionId = writer.SaveCalibrationFiles(destination.Id, changes, Recorder());
        var committed = StoreReader.ReadRecordFiles(RequireOpenStorePath(), destination.Kind, destination.Id, false, false);
        return new { revisionId, committed };
    }

    private GageRecordInput WithFileDrafts(JsonElement parameters, GageRecordInput input)
    {
        if (!parameters.TryGetProperty("fileDraft", out var fileElement) || fileElement.ValueKind == JsonValueKind.Null)
        {
            return input;
        }
        var destination = Destination(fileElement);
        // A gage draft must match both the gage id and the expected revision. Calibration drafts
        // are never accepted with a gage save, and "new" is accepted only when the input has no
        // gage id.
        bool mismatch = destination.Kind switch
        {
            "gage" => !input.GageUuid.HasValue || destination.Id != input.GageUuid.Value.ToString("D")
                || destination.Revision != input.ExpectedRevisionId,
            "calibration" => true,
            "new" => input.GageUuid.HasValue,
            _ => true,
        };
        if (mismatch)
        {
            throw new SidecarRequestException("Files.Invalid", "Received files do not belong to the gage being saved.");
        }
        input = input with { Files = ResolveFileChanges(fileElement, destination) };
        // The photo is replaced only when "photo" is a string. Null or absent leaves the input's
        // photo fields as they were.
        if (fileElement.TryGetProperty("photo", out var photoId) && photoId.ValueKind == JsonValueKind.String)
        {
            var id = photoId.GetGuid();
            var draft = FileDrafts.Get(id, FileScope);
            if (draft.Purpose != "photo")
            {
                throw new SidecarRequestException("Files.Invalid", "The selected file is not a primary photo.");
            }
            // A new photo takes the place of a removal requested in the same save.
            input = input with { Photo = new GagePhotoInput { Bytes = FileDrafts.Read(id, FileScope, destination), OriginalFilename = draft.Filename, MimeType = draft.MimeType }, RemovePhoto = false };
        }
        return input;
    }
}
