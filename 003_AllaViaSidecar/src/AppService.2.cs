/*
 * Handles the sidecar's requests. Each handler takes a JSON parameters element, validates it, and
 * reads or writes the open database through StoreReader or a short-lived StoreWriter. OpenStore
 * must succeed before the other handlers are used, because they all resolve the path through
 * RequireOpenStorePath; it also resets the session, phone, import and AI state. Local AI work runs
 * as at most one background job at a time, held in aiOperation under aiLock. The caller starts a
 * job, gets its Id back, then polls or cancels it with the status and cancel actions. Due-board
 * and overdue-report handlers classify the same due snapshot against a resolved as-of date.
 */
using System.Buffers.Binary;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using AllaVia.Due;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Dispatches one AI request by its action string. The read-only actions (state, notices,
    /// choosePack, openReference) return at once. The enable, status and cancel actions change or
    /// inspect the current job. The help, certificate and install actions validate their input,
    /// then start a new background job and return its Id for polling.
    /// </summary>
    internal object AiAction(JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        if (action == "state")
        {
            lock (aiLock)
            {
                // The snapshot is taken under aiLock so the state, kind and message come from one
                // consistent moment. The activeOperation field is filled only while a job is
                // running. The last install message is shown only once that install has stopped
                // running.
                AiOperation? operation = aiOperation;
                return new
                {
                    enabled = AiEnabled,
                    installed = aiPack.Present,
                    model = aiPack.Specification.Name,
                    downloadBytes = LocalAiInstaller.DownloadBytes,
                    directory = Path.GetDirectoryName(aiPack.RuntimeDirectory),
                    activeOperation = operation is { State: "running" } ? new { operation.Id, operation.Kind, operation.Message } : null,
                    installationMessage = operation is { Kind: "install", State: not "running" } ? operation.Message : null
                };
            }
        }
        if (action == "notices")
        {
            // The notices text is read from a resource embedded in the running assembly, not from
            // disk.
            using var notices = Assembly.GetExecutingAssembly().GetManifestResourceStream("AllaVia.AiNotices")!;
            using var reader = new StreamReader(notices);
            return new { text = reader.ReadToEnd() };
        }
        if (action == "choosePack")
        {
            var choice = NativeFileDialogs.ChooseAiModel();
            // This returns the folder that contains the chosen model file, or null when the dialog
            // produced no choice.
            return new { path = choice is null ? null : Path.GetDirectoryName(choice) };
        }
        if (action == "openReference")
        {
            // Only a URL that exactly matches an entry in AiAdvice.Sources reaches the shell. Any
            // other value is rejected with AI.Invalid before Process.Start runs.
            var source = AiAdvice.Sources.SingleOrDefault(source => source.Url == RequiredString(parameters, "url")) ?? throw new SidecarRequestException("AI.Invalid", "Choose a listed reference.");
            Process.Start(new ProcessStartInfo(source.Url) { UseShellExecute = true });
            return new { opened = true };
        }
        if (action == "enable")
        {
            bool enabled = parameters.GetProperty("enabled").GetBoolean();
            // Enabling is refused until the AI pack is present. Disabling is always accepted.
            if (enabled && !aiPack.Present)
                throw new SidecarRequestException("AI.Missing", "Install the local AI files first. Ordinary help is available below.");
            Directory.CreateDirectory(Path.GetDirectoryName(AiPreferencePath)!);
            // The preference is saved as the plain text "enabled" or "disabled".
            File.WriteAllText(AiPreferencePath, enabled ? "enabled" : "disabled");
            // Turning AI off stops a running help or certificate job, but an install that is in
            // progress keeps running.
            lock (aiLock) if (!enabled && aiOperation is { Finished: false, State: "running" } running && running.Kind != "install") StopAi();
            return new { enabled };
        }
        if (action is "status" or "cancel")
        {
            AiOperation operation;
            lock (aiLock)
            {
                operation = aiOperation ?? throw new SidecarRequestException("AI.Expired", "This AI request is no longer available. Start again if you still need it.");
                // A request is expired when the id does not match the current job, or when the job
                // is too old. An install job lasts 50 minutes and any other job lasts 10. For
                // example, polling a help job created 11 minutes ago fails with AI.Expired.
                if (operation.Id != RequiredString(parameters, "id") || DateTimeOffset.UtcNow - operation.Created > TimeSpan.FromMinutes(operation.Kind == "install" ? 50 : 10))
                    throw new SidecarRequestException("AI.Expired", "This AI request is no longer available. Start again if you still need it.");
                if (action == "cancel")
                {
                    if (operation.State == "running") StopAi();
                    return new { cancelled = true };
                }
            }
            // This check runs outside aiLock so the database reads do not hold the lock. It
            // reports a change when the job's calibration is no longer current, or when its source
            // attachment is gone or marked missing. Jobs without a RevisionId, and jobs already
            // being cancelled, are never reported as changed.
            bool changed = !operation.CancelRequested && operation.RevisionId is { } changedRevisionId &&
                (StoreReader.ReadCalibrationRecord(RequireOpenStorePath(), changedRevisionId) is not { IsCurrent: true } ||
                    !StoreReader.ReadRecordFiles(RequireOpenStorePath(), "calibration", changedRevisionId, false, false).Files.Any(f => f.AttachmentRevisionId == operation.AttachmentId && !f.IsMissing));
            lock (aiLock)
            {
                // Because the lock was released during the database check, a new job may have
                // replaced this one. The reference check makes sure the reply describes the job
                // the caller asked about.
                if (!ReferenceEquals(aiOperation, operation)) throw new SidecarRequestException("AI.Expired", "This AI request is no longer available. Start again if you still need it.");
                if (changed) { StopAi(); throw new SidecarRequestException("AI.Changed", "The calibration or source file changed. Read the certificate again if you still need it."); }
                return new { operation.Id, operation.State, operation.Message, operation.Context, operation.Result, operation.FailureCode };
            }
        }
        if (action is not ("help" or "certificate" or "install"))
            throw new SidecarRequestException("AI.Invalid", "Choose an AI help, certificate or installation action.");
        // An install may start while AI is off or absent. Help and certificate reading need AI
        // both enabled and installed.
        if (action != "install" && (!AiEnabled || !aiPack.Present))
            throw new SidecarRequestException("AI.Off", "Local AI is off. You can still use the help guide and enter records yourself.");
        // Only a JSON literal true counts as consent, so a string "true" or a missing property is
        // refused.
        if (action == "install" && (!parameters.TryGetProperty("confirmed", out var confirmed) || confirmed.ValueKind != JsonValueKind.True))
            throw new SidecarRequestException("AI.Consent", "Choose Download or Use downloaded files to install local AI.");
        string context = RequiredString(parameters, "context");
        if (context.Length > 160) throw new SidecarRequestException("AI.Invalid", "Reopen this request.");
        // Only an unfinished job blocks a new one. A finished job is simply replaced at the point
        // where the new job is created.
        lock (aiLock) if (aiOperation is { Finished: false }) throw new SidecarRequestException("AI.Busy", "Finish or cancel the current AI request first.");
        string question = null!; string? revisionId = null; string? attachmentId = null, mimeType = null; byte[]? file = null;
        // The page is a zero-based index, and -1, which is also the default, means no page was
        // chosen. Index 0 is page 1 and 14 is page 15, which matches the range in the error
        // message.
        int readPageNumber = parameters.TryGetProperty("page", out var pageElement) ? pageElement.GetInt32() : -1;
        // The advice flag is read only for help requests and is false otherwise.
        bool advice = action == "help" && parameters.TryGetProperty("advice", out var adviceProperty) && adviceProperty.GetBoolean();
        string? sourceDirectory = action == "install" && parameters.TryGetProperty("sourceDirectory", out var sourceDirectoryProperty) ? sourceDirectoryProperty.GetString() : null;
        if (readPageNumber is < -1 or > 14) throw new SidecarRequestException("AI.Invalid", "Choose a certificate page between 1 and 15.");
        if (action == "help")
        {
            question = RequiredString(parameters, "question").Trim();
            if (question.Length is < 3 or > 1200) throw new SidecarRequestException("AI.Invalid", "Enter a question between 3 and 1,200 characters.");
        }
        else if (action == "certificate")
        {
            revisionId = RequiredString(parameters, "revisionId");
            attachmentId = RequiredString(parameters, "attachmentRevisionId");
            var calibration = StoreReader.ReadCalibrationRecord(RequireOpenStorePath(), revisionId);
            // Suggestions are offered only for the current revision of an in-progress calibration.
            if (calibration.State != CalibrationState.InProgress || !calibration.IsCurrent) throw new SidecarRequestException("AI.Invalid", "Certificate suggestions can be added only to the current in-progress calibration.");
            var attachment = StoreReader.ReadRecordFiles(RequireOpenStorePath(), "calibration", revisionId, false, false).Files.SingleOrDefault(f => f.AttachmentRevisionId == attachmentId);
            // The size is checked twice: first against the recorded ByteLength, then against the
            // bytes actually read. The limit is 12 × 1024 × 1024 = 12,582,912 bytes, and an empty
            // read is also rejected.
            if (attachment is null || attachment.ByteLength > 12 * 1024 * 1024) throw new SidecarRequestException("AI.Invalid", "Choose a supported certificate no larger than 12 MB already attached to this calibration.");
            mimeType = attachment.MimeType;
            file = AttachmentAccess.ReadVerified(RequireOpenStorePath(), attachment);
            if (file.Length == 0 || file.Length > 12 * 1024 * 1024)
                throw new SidecarRequestException("AI.Invalid", "Choose a PDF no larger than 12 MB.");
        }
        AiOperation job;
        // RevisionId and AttachmentId are kept on the job so that later status polls can detect
        // when the calibration or its file has changed.
        lock (aiLock)
        {
            if (aiOperation is { Finished: false }) throw new SidecarRequestException("AI.Busy", "Finish or cancel the current AI request first.");
            aiOperation = job = new(action, context); job.RevisionId = revisionId; job.AttachmentId = attachmentId;
        }
        // The job runs in the background without being awaited. Progress callbacks write
        // job.Message, which status polls read back, and the job's cancellation token lets cancel
        // or StopAi interrupt the work.
        _ = Task.Run(async () =>
        {
            try
            {
                if (action == "install") AiReply.Result(job, await LocalAiInstaller.InstallAsync(aiPack, sourceDirectory, message => job.Message = message, job.Cancellation.Token));
                else if (action == "help")
                    AiReply.Result(job, await aiPack.AnswerAsync(new LocalAiRequest(question, advice), message => job.Message = message, job.Cancellation.Token));
                else AiReply.Result(job, await aiPack.ReadCertificateAsync(Path.GetFileNameWithoutExtension(context), mimeType!, file!, page => job.Message = page, job.Cancellation.Token, readPageNumber));
            }
            catch (Exception exception)
            {
                // On any failure the job is stopped under aiLock, and the exception is turned into
                // a failure code by AiPrivacy.CodeFor before the job is marked failed.
                lock (aiLock) StopAi();
                AiReply.Fail(job, AiPrivacy.CodeFor(exception));
            }
        });
        // The caller needs this Id for the status and cancel actions.
        return new { job.Id, job.Context, job.State };
    }
    /// <summary>
    /// Guards aiOperation and every StopAi call made from this type.
    /// </summary>
    private readonly object aiLock = new();
    private readonly Dictionary<string, CachedCalibrationReport> calibrationReports = new();

    /// <summary>
    /// These hooks are settable and default to DueReminderTask, so the scheduler calls can be
    /// swapped out.
    /// </summary>
    internal Action<string, DueEmailConfiguration> ConfigureReminderTask { get; set; } = DueReminderTask.Configure;
    internal Action<string> RemoveReminderTask { get; set; } = DueReminderTask.Remove;

    /// <summary>
    /// Every dependency is optional and falls back to a production default. The backup state
    /// directory is made absolute and also roots the viewing-copy folder and the licensing state. A
    /// test AI pack is built only when the hooks flag is "1" and both the runtime and model
    /// variables are set. Otherwise the installed pack is used.
    /// </summary>
    internal AppService(string? backupStateDirectory = null, AttachmentAccess? attachmentAccess = null, Func<AutomaticBackupConfiguration, AutomaticBackupConfiguration>? configureBackup = null, Action<string, string>? disableBackup = null, LicenseInstallation? licensing = null, LocalAiPack? aiPack = null)
    {
        this.backupStateDirectory = backupStateDirectory is null ? DefaultBackupStateDirectory() : Path.GetFullPath(backupStateDirectory);
        this.attachmentAccess = attachmentAccess ?? new AttachmentAccess(Path.Combine(this.backupStateDirectory, "FileViewingCopies"));
        this.configureBackup = configureBackup ?? BackupScheduler.Enable;
        this.disableBackup = disableBackup ?? BackupScheduler.Disable;
        this.licensing = licensing ?? LicenseInstallation.Production(this.backupStateDirectory);
        this.aiPack = aiPack ?? (Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS") == "1" &&
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_AI_RUNTIME") is { } runtime &&
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_AI_MODEL") is { } model
            ? new LocalAiPack(runtime, model, LocalAiProfile.ForTrial(Environment.GetEnvironmentVariable("ALLAVIA_TEST_AI_PROFILE")), Environment.GetEnvironmentVariable("ALLAVIA_TEST_AI_PROJECTOR"))
            : LocalAiPack.Installed);
    }

    /// <summary>
    /// Opens a database and switches the session to it. AI work, reminder review and viewer sharing
    /// are stopped before the open is attempted.
    /// </summary>
    internal object OpenStore(JsonElement parameters)
    {
        string path = RequiredString(parameters, "path");
        StopAi(); reminderReview = null; StopViewerSharing(); OpenWritableOrReadOnly(path);
        // The database must hold exactly one current shop. If it does not, this throws before
        // storePath and the session fields are replaced, so the earlier path stays recorded.
        if (StoreReader.ReadCurrent<ShopRevision>(path).Count != 1)
            throw new SidecarRequestException("InvalidShop", "The database must have one current shop.");
        StopPhone();
        // A newly opened database starts with no signed-in account, no invalidated session and no
        // retained import plan.
        signedInAccount = null;
        sessionInvalidated = false;
        storePath = Path.GetFullPath(path);
        retainedImportPlan = null;
        retainedImportId = null;
        databaseGeneration++;
        return new { path = storePath, pid = Environment.ProcessId, schemaVersion = 33 };
    }

    internal GageRegisterView GetGageRegister(JsonElement parameters)
    {
        var shop = ReadOpenShop();
        // The as-of date is resolved against the open shop, and the register is built for that
        // date.
        return StoreReader.ReadGageRegister(RequireOpenStorePath(), ResolveAsOf(parameters, shop));
    }

    internal GageRecordView GetGageRecord(JsonElement parameters) =>
        StoreReader.ReadGageRecord(RequireOpenStorePath(), RequiredGuid(parameters, "gageUuid"), false);

    internal GageScanResult ResolveGageScan(JsonElement parameters) =>
        StoreReader.ResolveGageScan(RequireOpenStorePath(), RequiredString(parameters, "input"));

    internal JsonElement GetCalibrationHistory(JsonElement parameters) =>
        JsonSerializer.SerializeToElement(StoreReader.ReadCalibrationHistory(RequireOpenStorePath()), CalibrationJson);

    internal ProcedureLibraryView GetProcedureLibrary(JsonElement parameters) => StoreReader.ReadProcedureLibrary(RequireOpenStorePath());

    internal object GetProcedureHistory(JsonElement parameters) =>
        StoreReader.ReadProcedureHistory(RequireOpenStorePath(), RequiredString(parameters, "entityId"));

    /// <summary>
    /// Saves an instruction record, optionally with one drafted document attached. This is refused
    /// while the phone connection is open.
    /// </summary>
    internal ProcedureWriteResult SaveProcedure(JsonElement parameters)
    {
        RequirePhoneClosed();
        if (!parameters.TryGetProperty("record", out var recordElement) || recordElement.ValueKind != JsonValueKind.Object)
            throw new SidecarRequestException("InvalidRequest", "An instruction record is required.");
        var record = JsonSerializer.Deserialize<ProcedureRecordInput>(recordElement, Protocol.JsonOptions) ??
            throw new SidecarRequestException("InvalidRequest", "The instruction record is invalid.");
        ProcedureDocumentInput? document = null;
        if (recordElement.TryGetProperty("documentDraft", out var documentDraft) && documentDraft.ValueKind != JsonValueKind.Null)
        {
            var destination = JsonSerializer.Deserialize<FileDestination>(documentDraft.GetProperty("destination"), Protocol.JsonOptions)
                ?? throw new SidecarRequestException("Files.Invalid", "The document destination is missing.");
            // A draft for a new instruction is addressed by its draftToken, while an existing one
            // is addressed by its entity id and expected revision. A document drafted for any
            // other target is rejected.
            var expected = record.EntityId is null
                ? new FileDestination("instruction-new", RequiredGuid(recordElement, "draftToken").ToString("D"), null)
                : new FileDestination("instruction", record.EntityId, record.ExpectedRevisionId);
            if (destination != expected) throw new SidecarRequestException("Files.Invalid", "This document belongs to another instruction draft.");
            var draft = FileDrafts.Get(RequiredGuid(documentDraft, "id"), FileScope);
            // Only drafts uploaded with the "evidence" purpose can be attached as an instruction
            // document.
            if (draft.Purpose != "evidence") throw new SidecarRequestException("Files.Invalid", "Choose an instruction document.");
            document = new(draft.Filename, draft.MimeType, FileDrafts.Read(draft.Id, FileScope, destination));
        }
        // The writer is opened per request and disposed as soon as the save returns.
        using var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor());
        return writer.SaveProcedure(record, Recorder(), document);
    }

    internal GageIdAssistance GetGageIdAssistance(JsonElement parameters)
    {
        var shop = ReadOpenShop();
        var asOf = ResolveAsOf(parameters, shop);
        // The register is read for the resolved as-of date. The optional source gage is passed
        // along to GageIdAssistant.
        return GageIdAssistant.Calculate(StoreReader.ReadGageRegister(RequireOpenStorePath(), asOf).Rows,
            OptionalGuid(parameters, "sourceGageUuid"), asOf);
    }

    /// <summary>
    /// Builds a new-gage form that copies the source gage's type, range, schedule, calibrator,
    /// drawing, test points and procedures. Identity, ownership, purchase, location, photo, notes
    /// and custom fields are left blank. The ID is prefilled from the assistant's candidate, and
    /// the status is set to awaiting initial calibration.
    /// </summary>
    internal object GetGageCloneDraft(JsonElement parameters)
    {
        var sourceUuid = RequiredGuid(parameters, "sourceGageUuid");
        var source = StoreReader.ReadGageRecord(RequireOpenStorePath(), sourceUuid, false).Current;
        var identity = GetGageIdAssistance(parameters);
        return new
        {
            sourceGageUuid = sourceUuid,
            sourceHumanGageId = source.HumanGageId,
            sourceNotes = source.Notes,
            humanGageId = identity.PrefillCandidate,
            description = source.Description,
            status = "Awaiting initial calibration",
            statusParticipatesInDueList = true,
            kind = source.Kind,
            kindRevisionId = source.KindRevisionId,
            manufacturer = source.Manufacturer,
            manufacturerRevisionId = source.ManufacturerRevisionId,
            model = source.Model,
            measurementUnit = source.MeasurementUnit,
            measurementUnitRevisionId = source.MeasurementUnitRevisionId,
            rangeMinimum = source.RangeMinimum,
            rangeMaximum = source.RangeMaximum,
            resolution = source.Resolution,
            intervalValue = source.IntervalValue,
            intervalUnit = source.IntervalUnit,
            scheduleMeaning = ScheduleMeaning.InitialPending,
            serialNumber = (string?)null,
            assetNumber = (string?)null,
            traceabilityIdentifier = (string?)null,
            isReferenceStandard = source.IsReferenceStandard,
            storageLocation = (string?)null,
            inServiceDate = (DateOnly?)null,
            retirementDate = (DateOnly?)null,
            owner = (string?)null,
            ownershipKind = "shop",
            calibrator = source.Calibrator,
            calibratorRevisionId = source.CalibratorRevisionId,
            estimatedCalibrationHours = source.EstimatedCalibrationHours,
            estimatedCalibrationCost = source.EstimatedCalibrationCost,
            drawingNumber = source.DrawingNumber,
            drawingDate = source.DrawingDate,
            changeLevel = source.ChangeLevel,
            purchaseDate = (DateOnly?)null,
            purchaseCost = (decimal?)null,
            supplier = (string?)null,
            gracePeriodDays = source.GracePeriodDays,
            skipDirection = source.SkipDirection,
            assignment = (string?)null,
            photo = (object?)null,
            notes = (string?)null,
            testPoints = source.TestPoints,
            procedures = source.Procedures,
            customFields = Array.Empty<GageCustomFieldRecord>(),
            assistance = identity
        };
    }

    internal GageTermOptions GetGageOptions(JsonElement parameters) => StoreReader.ReadGageTermOptions(RequireOpenStorePath(), false);

    internal GageTermOptions GetPickListSettings(JsonElement parameters) => StoreReader.ReadGageTermOptions(RequireOpenStorePath(), true);

    /// <summary>
    /// The comparison is ordinal, so it is case-sensitive: "G-1" does not conflict with "g-1". The
    /// gage named by gageUuid is skipped so that re-saving a gage under its own ID reports the ID
    /// as available.
    /// </summary>
    internal object CheckGageId(JsonElement parameters)
    {
        string humanGageId = RequiredString(parameters, "humanGageId");
        var except = OptionalGuid(parameters, "gageUuid");
        var shop = ReadOpenShop();
        var conflict = StoreReader.ReadGageRegister(RequireOpenStorePath(), ResolveAsOf(parameters, shop)).Rows
            .SingleOrDefault(row => row.GageUuid != except && string.Equals(row.HumanGageId, humanGageId, StringComparison.Ordinal));
        return new
        {
            available = conflict is null,
            conflict = conflict is null ? null : new { conflict.GageUuid, conflict.HumanGageId, conflict.Description, conflict.Status }
        };
    }

    /// <summary>
    /// Saves a gage and returns the stored record together with its due-board bucket. This is
    /// refused while the phone connection is open.
    /// </summary>
    internal object SaveGage(JsonElement parameters)
    {
        RequirePhoneClosed();
        if (parameters.ValueKind != JsonValueKind.Object ||
            !parameters.TryGetProperty("record", out var recordElement) ||
            recordElement.ValueKind != JsonValueKind.Object)
        {
            throw new SidecarRequestException("InvalidRequest", "'record' is required.");
        }
        var record = JsonSerializer.Deserialize<GageRecordInput>(recordElement, Protocol.JsonOptions) ??
            throw new SidecarRequestException("InvalidRequest", "The gage record is invalid.");
        var shop = ReadOpenShop();
        // Any EffectiveOn value sent in the record is overwritten with the as-of date resolved for
        // the open shop.
        record = record with { EffectiveOn = ResolveAsOf(parameters, shop) };
        record = WithFileDrafts(parameters, record);
        GageWriteResult result;
        // The writer is disposed before GageSaveResponse reads the record and the due snapshot
        // back.
        using (var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor()))
            result = writer.SaveGage(record, Recorder());
        return GageSaveResponse(result, record.EffectiveOn);
    }

    private object GageSaveResponse(GageWriteResult write, DateOnly asOf)
    {
        var record = StoreReader.ReadGageRecord(RequireOpenStorePath(), write.GageUuid, false);
        // The gage is classified on the same date it was saved for. Single throws unless the
        // classification contains exactly one row for the gage.
        var boardBucket = DueEngine.Classify(ReadOpenDueSnapshot(), asOf, false)
            .Single(row => row.GageUuid == write.GageUuid).Bucket.ToString();
        return new { write, record, boardBucket };
    }

    internal object ChangeSavedTerm(JsonElement parameters)
    {
        var request = JsonSerializer.Deserialize<ChangeSavedTermInput>(parameters.GetProperty("request"), Protocol.JsonOptions) ??
            throw new SidecarRequestException("InvalidRequest", "The name change is missing.");
        using var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor());
        // Returns the receipt along with the refreshed term list, read the same way as
        // GetPickListSettings, so the caller does not need a second request.
        return new { receiptId = writer.ChangeSavedTerm(request, Recorder()), terms = StoreReader.ReadGageTermOptions(RequireOpenStorePath(), true) };
    }

    internal object RetirePickListTerm(JsonElement parameters)
    {
        var request = new RetireGageTermInput(RequiredString(parameters, "category"), RequiredString(parameters, "revisionId"), RequiredString(parameters, "targetType"));
        string revisionId;
        // The writer is closed before the terms are read again, so the returned list comes from a
        // fresh read after the retirement.
        using (var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor()))
            revisionId = writer.RetireGageTerm(request, Recorder());
        return new { commandId = revisionId, terms = StoreReader.ReadGageTermOptions(RequireOpenStorePath(), true) };
    }

    /// <summary>
    /// Builds the due board for the resolved date. A test hang may delay the request first.
    /// </summary>
    internal DueBoardDto GetDueBoard(JsonElement parameters)
    {
        TestHangIfEnabled(parameters);
        var snapshot = ReadOpenDueSnapshot();
        var shop = CurrentShop(snapshot);
        var asOf = ResolveAsOf(parameters, shop);
        var rows = DueEngine.Classify(snapshot, asOf, false);
        var workload = DueWorkload.Summarize(snapshot, rows);
        // One summary is produced per DueBucket value, in enum order, including buckets with no
        // gages, which have a count of zero.
        var summaries = Enum.GetValues<DueBucket>()
            .Select(bucket => new BoardCountDto(bucket.ToString(), workload[bucket].Count, workload[bucket].Hours, workload[bucket].Cost))
            .ToArray();
        // Rows are sorted by bucket, then due date, then ID compared ordinally. Within a bucket,
        // rows with no due date sort first, because a null DateOnly compares lower than any date.
        var detail = rows.OrderBy(row => row.Bucket).ThenBy(row => row.DueDate).ThenBy(row => row.HumanGageId, StringComparer.Ordinal)
            .Select(row => new BoardRowDto(row.GageUuid, row.HumanGageId, row.Description, row.DueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                row.AssignmentDisplay, row.StatusName, row.HasOpenDraftCalibration, row.Bucket.ToString(), row.GracePeriodDays))
            .ToArray();
        // The name of the Excluded bucket is sent separately, and the currency symbol is derived
        // from the shop's currency code.
        return new DueBoardDto(shop.DisplayName, asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), DueBucket.Excluded.ToString(), summaries, detail, ShopCurrency.Symbol(shop.CurrencyCode), shop.CurrencyCode);
    }

    internal object PrintOverdue(JsonElement parameters)
    {
        var snapshot = ReadOpenDueSnapshot();
        var shop = CurrentShop(snapshot);
        var asOf = ResolveAsOf(parameters, shop);
        // The report receives every classified row together with the shop and the as-of date.
        var report = new OverdueGagesReport(DueEngine.Classify(snapshot, asOf, false), shop.DisplayName, asOf, shop);
        var pdf = new ReportRenderer().Render(report, SampleOrLicensedCompany(), SavedCompanyLogo(RequireOpenStorePath(), shop).Logo, ReportSampleWatermark());
        string directory = ReportDirectory();
        Directory.CreateDirectory(directory);
        // A new GUID is added to the name so that prints for the same date never overwrite each
        // other, giving names like overdue-yyyy-MM-dd-followed-by-32-hex-digits.pdf.
        string path = Path.Combine(directory, $"overdue-{asOf:yyyy-MM-dd}-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, pdf);
        return new { path };
    }
}
