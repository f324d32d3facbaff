using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;
using AllaVia.Due;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    private readonly object aiLock = new();
    /// <summary>
    /// These are settable so the scheduled reminder task can be replaced.
    /// </summary>
    internal Action<string, DueEmailConfiguration> ConfigureReminderTask { get; set; } = DueReminderTask.Configure;
    internal Action<string> RemoveReminderTask { get; set; } = DueReminderTask.Remove;
    private readonly Dictionary<string, CachedCalibrationReport> calibrationReports = new();

    /// <summary>
    /// Any argument left null gets its production default. Attachment viewing copies live in a
    /// "FileViewingCopies" folder under the backup state directory.
    /// </summary>
    internal AppService(string? backupStateDirectory = null, AttachmentAccess? attachmentAccess = null,
        Func<AutomaticBackupConfiguration, AutomaticBackupConfiguration>? configureBackup = null,
        Action<string?, string>? disableBackup = null, LicenseInstallation? licensing = null,
        LocalAiPack? aiPack = null)
    {
        this.backupStateDirectory = backupStateDirectory is null
            ? DefaultBackupStateDirectory() : Path.GetFullPath(backupStateDirectory);
        this.attachmentAccess = attachmentAccess ?? new AttachmentAccess(Path.Combine(
            this.backupStateDirectory, "FileViewingCopies"));
        this.configureBackup = configureBackup ?? BackupScheduler.Enable;
        this.disableBackup = disableBackup ?? BackupScheduler.Disable;
        this.licensing = licensing ?? LicenseInstallation.Production(this.backupStateDirectory);
        // The test AI pack is used only when ALLAVIA_TEST_HOOKS is exactly "1" and both the
        // runtime and model variables are set. The profile and projector variables are optional.
        this.aiPack = aiPack ?? (Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS") == "1"
            && Environment.GetEnvironmentVariable("ALLAVIA_TEST_AI_RUNTIME") is { } runtime
            && Environment.GetEnvironmentVariable("ALLAVIA_TEST_AI_MODEL") is { } model
                ? new LocalAiPack(runtime, model,
                    LocalAiProfile.ForTrial(Environment.GetEnvironmentVariable("ALLAVIA_TEST_AI_PROFILE")),
                    Environment.GetEnvironmentVariable("ALLAVIA_TEST_AI_PROJECTOR"))
                : LocalAiPack.Installed);
    }

    internal object AiAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        // The running operation is reported only while its state is "running". An install message
        // appears as a problem only once that install is no longer running.
        if (action == "state") lock (aiLock) return new
        {
            enabled = AiEnabled, available = aiPack.Present, model = aiPack.Specification.Name,
            requiredBytes = LocalAiInstaller.DownloadBytes,
            modelFolder = Path.GetDirectoryName(aiPack.RuntimeDirectory),
            operation = aiOperation is { State: "running" } operationState
                ? new { id = operationState.Id, kind = operationState.Kind, message = operationState.Message } : null,
            installProblem = aiOperation is { Kind: "install" } installOperation
                && installOperation.State is not "running" ? installOperation.Message : null
        };
        if (action == "notices")
        {
            using var notices = Assembly.GetExecutingAssembly().GetManifestResourceStream("AllaVia.AiNotices")!;
            using var reader = new StreamReader(notices);
            return new { text = reader.ReadToEnd() };
        }
        if (action == "choosePack")
        {
            var executable = NativeFileDialogs.ChooseAiModel();
            return new { folder = executable is null ? null : Path.GetDirectoryName(executable) };
        }
        if (action == "openReference")
        {
            // The id must match exactly one listed reference. The URL is opened through the shell,
            // which uses the default handler.
            var source = AiAdvice.Sources.SingleOrDefault(source => source.Id == RequiredString(parameters, "id"))
                ?? throw new SidecarRequestException("AI.Invalid", "Choose a listed reference.");
            Process.Start(new ProcessStartInfo(source.Url) { UseShellExecute = true });
            return new { opened = true };
        }
        if (action == "enable")
        {
            var enabled = parameters.GetProperty("enabled").GetBoolean();
            // Enabling requires the pack to be present. Disabling is always allowed.
            if (enabled && !aiPack.Present) throw new SidecarRequestException("AI.Missing",
                "Install the local AI files first. Ordinary help is available below.");
            Directory.CreateDirectory(Path.GetDirectoryName(AiPreferencePath)!);
            File.WriteAllText(AiPreferencePath, enabled ? "enabled" : "disabled");
            // Disabling stops a running help or certificate job but leaves a running install
            // alone. The preference file is written first either way.
            lock (aiLock) { if (!enabled && aiOperation is { Finished: false, State: "running" } operation && operation.Kind != "install") StopAi(); }
            return new { enabled };
        }
        if (action is "status" or "cancel")
        {
            AiOperation operation;
            lock (aiLock)
            {
                operation = aiOperation ?? throw new SidecarRequestException("AI.Expired",
                    "This AI request is no longer available. Start again if you still need it.");
                // Requests expire by age: install jobs after 50 minutes, all other jobs after 10.
                // A request whose id does not match the current operation is treated as expired
                // too.
                if (operation.Id != RequiredString(parameters, "id") || DateTimeOffset.UtcNow - operation.Created
                    > TimeSpan.FromMinutes(operation.Kind == "install" ? 50 : 10))
                    throw new SidecarRequestException("AI.Expired",
                        "This AI request is no longer available. Start again if you still need it.");
                // Cancel returns cancelled = true even when the operation already finished. It is
                // stopped only while running.
                if (action == "cancel") { if (operation.State == "running") StopAi(); return new { cancelled = true }; }
            }
            // The change check reads the store, so it runs outside the lock. It never triggers for
            // help or install jobs, which have no RevisionId, or for a job the user already
            // cancelled. It also triggers when the source attachment is no longer linked or is
            // marked missing.
            var changed = !operation.CancelRequested && operation.RevisionId is { } operationRevisionId
                && (!StoreReader.ReadCalibrationRecord(RequireOpenStorePath(), operationRevisionId).IsCurrent
                    || !StoreReader.ReadRecordFiles(RequireOpenStorePath(), "calibration", operationRevisionId,
                        includeRevisions: false, includePurged: false).Files.Any(file =>
                            file.AttachmentRevisionId == operation.AttachmentId && !file.IsMissing));
            // Another request may have replaced aiOperation while the store was being read, so
            // identity is checked again before the result is reported or the job is stopped.
            lock (aiLock)
            {
                if (!ReferenceEquals(aiOperation, operation))
                    throw new SidecarRequestException("AI.Expired",
                    "This AI request is no longer available. Start again if you still need it.");
                if (changed) { StopAi(); throw new SidecarRequestException("AI.Changed",
                    "The calibration or source file changed. Read the certificate again if you still need it."); }
                return new { id = operation.Id, state = operation.State, message = operation.Message,
                    context = operation.Context, result = operation.Result, failureCode = operation.FailureCode };
            }
        }
        if (action is not ("help" or "certificate" or "install")) throw new SidecarRequestException("AI.Invalid",
            "Choose an AI help, certificate or installation action.");
        // Install is allowed while AI is disabled or the pack is missing, because it is the way to
        // get the pack.
        if (action != "install" && (!AiEnabled || !aiPack.Present)) throw new SidecarRequestException("AI.Off",
            "Local AI is off. You can still use the help guide and enter records yourself.");
        // Consent must be the JSON literal true. A string "true" or a missing property is refused.
        if (action == "install" && (!parameters.TryGetProperty("confirmed", out var consent)
            || consent.ValueKind != JsonValueKind.True))
            throw new SidecarRequestException("AI.Consent",
                "Choose Download or Use downloaded files to install local AI.");
        var context = RequiredString(parameters, "context");
        // The context is limited to 160 characters.
        if (context.Length > 160) throw new SidecarRequestException("AI.Invalid", "Reopen this request.");
        // Only one unfinished AI operation may exist at a time. A finished one may be replaced.
        lock (aiLock) if (aiOperation is { Finished: false }) throw new SidecarRequestException("AI.Busy",
            "Finish or cancel the current AI request first.");
        string? question = null, revisionId = null, attachmentId = null, mimeType = null;
        byte[]? file = null;
        // Pages are zero-based. A value of 0 to 14 is shown to the user as 1 to 15, and -1 means
        // no page was given.
        var readPage = parameters.TryGetProperty("page", out var pageValue) ? pageValue.GetInt32() : -1;
        var advice = action == "help" && parameters.TryGetProperty("advice", out var adviceValue)
            && adviceValue.GetBoolean();
        string? sourceDirectory = action == "install"
            && parameters.TryGetProperty("sourceDirectory", out var directoryValue) ? directoryValue.GetString() : null;
        if (readPage is < -1 or > 14) throw new SidecarRequestException("AI.Invalid",
            "Choose a certificate page between 1 and 15.");
        if (action == "help")
        {
            question = RequiredString(parameters, "question").Trim();
            // The question is trimmed before its length is checked, so surrounding spaces do not
            // count toward 3 to 1,200.
            if (question.Length is < 3 or > 1200)
                throw new SidecarRequestException("AI.Invalid", "Enter a question between 3 and 1,200 characters.");
        }
        else if (action == "certificate")
        {
            revisionId = RequiredString(parameters, "revisionId");
            attachmentId = RequiredString(parameters, "attachmentRevisionId");
            var record = StoreReader.ReadCalibrationRecord(RequireOpenStorePath(), revisionId);
            // Suggestions may target only the current revision of an in-progress calibration.
            if (record.State != CalibrationState.InProgress || !record.IsCurrent)
                throw new SidecarRequestException("AI.Invalid",
                    "Certificate suggestions can be added only to the current in-progress calibration.");
            var linked = StoreReader.ReadRecordFiles(RequireOpenStorePath(), "calibration", revisionId,
                    includeRevisions: false, includePurged: false).Files.SingleOrDefault(item =>
                        item.AttachmentRevisionId == attachmentId);
            // The recorded length is checked before the bytes are read. The limit is 12 × 1024 ×
            // 1024 = 12,582,912 bytes.
            if (linked is null || linked.ByteLength > 12 * 1024 * 1024)
                throw new SidecarRequestException("AI.Invalid",
                    "Choose a supported certificate no larger than 12 MB already attached to this calibration.");
            mimeType = linked.MimeType;
            file = AttachmentAccess.ReadVerified(RequireOpenStorePath(), linked);
            // The bytes actually read are checked again, because they can differ from the recorded
            // length. An empty file is rejected as well.
            if (file.Length == 0 || file.Length > 12 * 1024 * 1024)
                throw new SidecarRequestException("AI.Invalid", "Choose a PDF no larger than 12 MB.");
        }
        AiOperation job;
        lock (aiLock)
        {
            // Starting a job replaces any finished earlier operation. A background task that still
            // holds the old job then fails every ReferenceEquals check and never writes into the
            // new one.
            if (aiOperation is { Finished: false }) throw new SidecarRequestException("AI.Busy",
                "Finish or cancel the current AI request first.");
            job = aiOperation = new AiOperation(action, context);
            job.RevisionId = revisionId;
            job.AttachmentId = attachmentId;
        }
        // The job runs in the background, and the caller gets only its id. Progress and the result
        // are read later through the "status" action.
        _ = Task.Run(async () =>
        {
            try
            {
                if (action == "install")
                {
                    await LocalAiInstaller.InstallAsync(sourceDirectory!, job.Cancellation.Token);
                    lock (aiLock)
                    {
                        job.State = "succeeded";
                        job.Message = AiPack.System.Restarted
                            ? "AI files were installed. Close and reopen AllaVia to use AI."
                            : "AI files were installed on this computer.";
                    }
                    return;
                }
                // The pack is loaded only if the runtime reported ready.
                var runtimeReady = await LocalAiPack.EnsureRuntimeAsync(aiPack.RuntimeDirectory, job.Cancellation.Token);
                if (runtimeReady) await aiPack.EnsureResidentAsync(job.Cancellation.Token);
                Dictionary<string, object?>? result = null;
                // The manufacturer entry always comes first and has no URL, followed by every
                // listed reference.
                var sources = new[] { new
                {
                    id = AiAdvice.ManufacturerId, title = "Manufacturer calibration guidance",
                    identifier = "(not included)", editionDate = "(not included)", url = (string?)null
                } }.Concat(AiAdvice.Sources.Select(advised => new
                {
                    id = advised.Id, title = advised.Title, identifier = advised.Identifier,
                    editionDate = advised.EditionDate, url = advised.Url
                }));
                if (action == "help")
                {
                    var shop = StoreReader.ReadCurrent<ShopRevision>(RequireOpenStorePath()).SingleOrDefault();
                    var answer = await aiPack.AnswerAsync(context, question!, shop?.Revision.DisplayName, job.Cancellation.Token);
                    // draftRevision is Environment.TickCount64, the milliseconds since system
                    // start, written as plain invariant digits.
                    result = new()
                    {
                        ["kind"] = CalibrationDrafts.HelpKind, ["context"] = context,
                        ["text"] = answer.Text, ["preview"] = answer.Preview,
                        ["draftRevision"] = Environment.TickCount64.ToString("D", CultureInfo.InvariantCulture),
                        ["sources"] = sources
                    };
                    if (advice && FollowAiAdvice(answer.Text) is { } advised)
                    {
                        // Advice uses today's local date, not the shop as-of date used by the
                        // board.
                        var records = BuildCalibrationHelpRecords(StoreReader.ReadGageRegister(
                            RequireOpenStorePath(), DateOnly.FromDateTime(DateTime.Today)).Rows);
                        result["advice"] = BuildAdvice(Adviseable(records, advised.WhatsDue,
                            advised.WhosDue, advised.Completed), "Ask", advised.WhatsDue, advised.WhosDue,
                            advised.Completed, advised.QueryState);
                    }
                }
                else if (await aiPack.ReadCertificateAsync(revisionId!, attachmentId!, file!, readPage,
                    job.Cancellation.Token) is CertificateReadingResult certificate)
                    result = new()
                    {
                        ["kind"] = CalibrationDrafts.CertificateKind, ["context"] = context,
                        ["revisionId"] = revisionId, ["attachmentRevisionId"] = attachmentId,
                        ["notes"] = certificate.Notes, ["fields"] = certificate.Suggestions,
                        ["sources"] = sources
                    };
                else
                {
                    // A bad certificate archive is rethrown so it reaches the shared
                    // InvalidDataException handler below instead of the plain failed path.
                    if (aiPack.LastCertificateFailure == CertificateReadingFailure.BadArchive)
                        throw new InvalidDataException();
                    lock (aiLock)
                    {
                        // A timeout is reported as "cancelled" and any other reading failure as
                        // "failed". Nothing is changed if the user already cancelled or another
                        // job took over.
                        if (ReferenceEquals(aiOperation, job) && !job.CancelRequested)
                            StopAi(aiPack.LastCertificateFailure == CertificateReadingFailure.Timeout ? "cancelled" : "failed");
                    }
                    return;
                }
                lock (aiLock)
                {
                    // A result that arrives after a cancel or after the job was replaced is
                    // dropped, so a stale answer never overwrites the current operation.
                    if (!ReferenceEquals(aiOperation, job) || job.CancelRequested) return;
                    job.Result = result; job.State = "succeeded";
                    job.Message = result["kind"] is CalibrationDrafts.HelpKind
                        ? "Your suggested answer is ready." : "Your suggestions are ready.";
                }
            }
            catch (OperationCanceledException) { lock (aiLock) { if (ReferenceEquals(aiOperation, job)) StopAi("cancelled"); } }
            catch (InvalidDataException)
            { lock (aiLock) { if (ReferenceEquals(aiOperation, job)) StopAi(
                LocalAiInstaller.LastFailure == InstallFailure.OutsideFolder ? "outsideFolder"
                : LocalAiInstaller.LastFailure == InstallFailure.TooLarge ? "tooLarge" : "badPackage"); } }
            catch (UnauthorizedAccessException) { lock (aiLock) { if (ReferenceEquals(aiOperation, job)) StopAi("access"); } }
            catch (IOException) { lock (aiLock) { if (ReferenceEquals(aiOperation, job)) StopAi("storage"); } }
            catch (Exception) { lock (aiLock) { if (ReferenceEquals(aiOperation, job)) StopAi("error"); } }
        });
        return new { id = job.Id, context = job.Context, state = job.State };
    }

    /// <summary>
    /// AI work, the reminder review and viewer sharing are stopped before the new database is
    /// checked. If the check fails, they stay stopped while storePath still points at the previous
    /// database.
    /// </summary>
    internal object OpenStore(JsonElement parameters)
    {
        var requested = RequiredString(parameters, "path");
        StopAi();
        reminderReview = null;
        StopViewerSharing();
        // Nothing is written here, and the writer is disposed at once. Any exception from opening
        // stops the switch before storePath or the session state changes.
        using (StoreWriter.Open(requested, Program.CurrentActor()))
        {
        }

        // The database must hold exactly one current shop. Zero shops and two or more are both
        // rejected.
        if (StoreReader.ReadCurrent<ShopRevision>(requested).Count != 1)
        {
            throw new SidecarRequestException("InvalidShop", "The database must have one current shop.");
        }

        // Session state is reset only after the new database passed both checks. The generation
        // counter changes on every successful open.
        StopPhone();
        signedInAccount = null;
        sessionInvalidated = false;
        storePath = Path.GetFullPath(requested);
        retainedImportPlan = null;
        retainedImportId = null;
        databaseGeneration++;
        return new { path = storePath, process = Environment.ProcessId, operations = 26 };
    }

    internal GageRegisterView GetGageRegister(JsonElement parameters) =>
        StoreReader.ReadGageRegister(RequireOpenStorePath(), ResolveAsOf(parameters, ReadOpenShop()));

    internal GageRecordView GetGageRecord(JsonElement parameters) =>
        StoreReader.ReadGageRecord(RequireOpenStorePath(), RequiredGuid(parameters, "gageUuid"));

    internal GageScanResult ResolveGageScan(JsonElement parameters) =>
        StoreReader.ResolveGageScan(RequireOpenStorePath(), RequiredString(parameters, "input"));

    internal JsonElement GetCalibrationHistory(JsonElement parameters) =>
        JsonSerializer.SerializeToElement(StoreReader.ReadCalibrationHistory(RequireOpenStorePath()),
            CalibrationJson);

    internal ProcedureLibraryView GetProcedureLibrary(JsonElement parameters) =>
        StoreReader.ReadProcedureLibrary(RequireOpenStorePath());

    internal object GetProcedureHistory(JsonElement parameters) =>
        StoreReader.ReadProcedureHistory(RequireOpenStorePath(), RequiredString(parameters, "entityId"));

    internal ProcedureWriteResult SaveProcedure(JsonElement parameters)
    {
        RequirePhoneClosed();
        if (!parameters.TryGetProperty("record", out var recordElement) ||
            recordElement.ValueKind != JsonValueKind.Object)
        {
            throw new SidecarRequestException("InvalidRequest", "An instruction record is required.");
        }

        var record = JsonSerializer.Deserialize<ProcedureRecordInput>(recordElement, Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "The instruction record is invalid.");
        ProcedureDocumentInput? document = null;
        if (recordElement.TryGetProperty("documentDraft", out var draft) &&
            draft.ValueKind != JsonValueKind.Null)
        {
            var draftDestination = JsonSerializer.Deserialize<FileDestination>(
                draft.GetProperty("destination"), Protocol.JsonOptions) ??
                throw new SidecarRequestException("Files.Invalid", "The document destination is missing.");
            // A new instruction's draft is keyed by its draftToken in "D" format, with no
            // revision. An existing instruction's draft is keyed by entity id and the expected
            // revision, so a draft made against an older revision is rejected.
            var expectedDestination = record.EntityId is null
                ? new FileDestination("instruction-new", RequiredGuid(recordElement, "draftToken").ToString("D"), null)
                : new FileDestination("instruction", record.EntityId, record.ExpectedRevisionId);
            if (draftDestination != expectedDestination)
            {
                throw new SidecarRequestException("Files.Invalid", "This document belongs to another instruction draft.");
            }

            var fileDraft = FileDrafts.Get(RequiredGuid(draft, "id"), FileScope);
            // Only drafts with the "evidence" purpose are accepted as instruction documents.
            if (fileDraft.Purpose != "evidence")
            {
                throw new SidecarRequestException("Files.Invalid", "Choose an instruction document.");
            }

            document = new ProcedureDocumentInput(fileDraft.Filename, fileDraft.MimeType,
                FileDrafts.Read(fileDraft.Id, FileScope, draftDestination));
        }

        // The writer is opened only after every draft check, so a rejected draft leaves the store
        // untouched.
        using var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor());
        return writer.SaveProcedure(record, Recorder(), document);
    }

    internal GageIdAssistance GetGageIdAssistance(JsonElement parameters)
    {
        var shop = ReadOpenShop();
        var asOf = ResolveAsOf(parameters, shop);
        var sourceUuid = OptionalGuid(parameters, "sourceGageUuid");
        var register = StoreReader.ReadGageRegister(RequireOpenStorePath(), asOf);
        return GageIdAssistant.Calculate(register.Rows, sourceUuid, asOf);
    }

    /// <summary>
    /// The clone copies the gage type, range, interval and cost data. Serial number, certificate,
    /// calibration dates, location and custom fields are cleared, and the status is set to awaiting
    /// initial calibration.
    /// </summary>
    internal object GetGageCloneDraft(JsonElement parameters)
    {
        var sourceUuid = RequiredGuid(parameters, "sourceGageUuid");
        var source = StoreReader.ReadGageRecord(RequireOpenStorePath(), sourceUuid).Current;
        var assistance = GetGageIdAssistance(parameters);
        return new
        {
            sourceGageUuid = sourceUuid,
            humanGageId = source.HumanGageId,
            notes = source.Notes,
            assistedHumanGageId = assistance.PrefillCandidate,
            description = source.Description,
            status = "Awaiting initial calibration",
            previewMode = true,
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
            scheduleMeaning = ScheduleMeaning.Frequency,
            lastCalibratedOn = (string?)null,
            referenceDueOn = (string?)null,
            serialNumber = (string?)null,
            isReferenceStandard = source.IsReferenceStandard,
            certificateNumber = (string?)null,
            lastCalibratedAt = (DateOnly?)null,
            nextDueAt = (DateOnly?)null,
            lastResult = (string?)null,
            lastCalibratedBy = "shop",
            calibrator = source.Calibrator,
            calibratorRevisionId = source.CalibratorRevisionId,
            estimatedCalibrationHours = source.EstimatedCalibrationHours,
            estimatedCalibrationCost = source.EstimatedCalibrationCost,
            drawingNumber = source.DrawingNumber,
            drawingDate = source.DrawingDate,
            changeLevel = source.ChangeLevel,
            approximateCalibrationDate = (DateOnly?)null,
            approximateSpacingDays = (decimal?)null,
            approximatePattern = (string?)null,
            gracePeriodDays = source.GracePeriodDays,
            skipDirection = source.SkipDirection,
            internalLocation = (string?)null,
            location = (object?)null,
            legacyLocation = (string?)null,
            readings = source.TestPoints,
            procedures = source.Procedures,
            customFields = Array.Empty<GageCustomFieldRecord>(),
            assistance = assistance
        };
    }

    internal GageTermOptions GetGageOptions(JsonElement parameters) => StoreReader.ReadGageTermOptions(RequireOpenStorePath(), false);

    internal GageTermOptions GetPickListSettings(JsonElement parameters) =>
        StoreReader.ReadGageTermOptions(RequireOpenStorePath(), true);

    internal object CheckGageId(JsonElement parameters)
    {
        var humanGageId = RequiredString(parameters, "humanGageId");
        var except = OptionalGuid(parameters, "gageUuid");
        var shop = ReadOpenShop();
        var asOf = ResolveAsOf(parameters, shop);
        // The id comparison is ordinal, so it is case-sensitive. The gage being edited is
        // excluded. If two other rows already share the id, SingleOrDefault throws instead of
        // reporting a duplicate.
        var duplicate = StoreReader.ReadGageRegister(RequireOpenStorePath(), asOf).Rows
            .SingleOrDefault(row => row.GageUuid != except && StringComparer.Ordinal.Equals(row.HumanGageId, humanGageId));
        return new { available = duplicate is null, duplicate = duplicate is null ? null : new
        {
            gageUuid = duplicate.GageUuid, humanGageId = duplicate.HumanGageId,
            description = duplicate.Description, status = duplicate.Status
        } };
    }

    internal object SaveGage(JsonElement parameters)
    {
        RequirePhoneClosed();
        if (parameters.ValueKind != JsonValueKind.Object || !parameters.TryGetProperty("record", out var recordElement) ||
            recordElement.ValueKind != JsonValueKind.Object)
        {
            throw new SidecarRequestException("InvalidRequest", "'record' is required.");
        }

        var record = JsonSerializer.Deserialize<GageRecordInput>(recordElement, Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "The gage record is invalid.");
        var shop = ReadOpenShop();
        // EffectiveOn always comes from the resolved as-of date, so any value the client sent is
        // replaced.
        record = record with { EffectiveOn = ResolveAsOf(parameters, shop) };
        record = WithFileDrafts(parameters, record);
        GageWriteResult result;
        // The writer is disposed before GageSaveResponse reads the saved gage back.
        using (var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor()))
        {
            result = writer.SaveGage(record, Recorder());
        }
        return GageSaveResponse(result, record.EffectiveOn);
    }

    private object GageSaveResponse(GageWriteResult result, DateOnly effectiveOn)
    {
        var record = StoreReader.ReadGageRecord(RequireOpenStorePath(), result.GageUuid);
        // Single throws if the saved gage is missing from the classification or appears twice.
        var bucket = DueEngine.Classify(ReadOpenDueSnapshot(), effectiveOn)
            .Single(row => row.GageUuid == result.GageUuid).Bucket.ToString();
        return new { result, record, dueBucket = bucket };
    }

    internal object ChangeSavedTerm(JsonElement parameters)
    {
        var request = JsonSerializer.Deserialize<ChangeSavedTermInput>(parameters.GetProperty("request"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "The name change is missing.");
        using var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor());
        return new { revisionId = writer.ChangeSavedTerm(request, Recorder()), options = StoreReader.ReadGageTermOptions(RequireOpenStorePath(), true) };
    }

    internal object RetirePickListTerm(JsonElement parameters)
    {
        var request = new RetireGageTermInput(RequiredString(parameters, "category"),
            RequiredString(parameters, "revisionId"), RequiredString(parameters, "targetType"));
        string? valueRevisionId;
        using (var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor()))
        {
            valueRevisionId = writer.RetireGageTerm(request, Recorder());
        }
        return new { revisionId = valueRevisionId, options = StoreReader.ReadGageTermOptions(RequireOpenStorePath(), true) };
    }

    internal DueBoardDto GetDueBoard(JsonElement parameters)
    {
        TestHangIfEnabled(parameters);
        var snapshot = ReadOpenDueSnapshot();
        var shop = CurrentShop(snapshot);
        var asOf = ResolveAsOf(parameters, shop);
        var rows = DueEngine.Classify(snapshot, asOf);
        var workload = DueWorkload.Summarize(snapshot, rows);
        // There is one count per DueBucket value, in enum order.
        var counts = Enum.GetValues<DueBucket>().Select(bucket => new BoardCountDto(bucket.ToString(),
            workload[bucket].Count, workload[bucket].Hours, workload[bucket].Cost)).ToArray();
        // Rows are ordered by bucket in enum order, then by due date with undated rows first, then
        // by gage id using ordinal comparison.
        var boardRows = rows.OrderBy(row => row.Bucket).ThenBy(row => row.DueDate)
            .ThenBy(row => row.HumanGageId, StringComparer.Ordinal)
            .Select(row => new BoardRowDto(row.GageUuid, row.HumanGageId, row.Description,
                row.DueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), row.AssignmentDisplay,
                row.StatusName, row.HasOpenDraftCalibration,
                row.Bucket.ToString())).ToArray();
        return new DueBoardDto(shop.DisplayName, asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            DueBucket.FlaggedForEngineerReview.ToString(), counts, boardRows);
    }

    internal object PrintOverdue(JsonElement parameters)
    {
        var snapshot = ReadOpenDueSnapshot();
        var shop = CurrentShop(snapshot);
        var asOf = ResolveAsOf(parameters, shop);
        var report = new OverdueGagesReport(DueEngine.Classify(snapshot, asOf), shop.DisplayName, asOf);
        var pdf = new Reports.ReportRenderer().Render(
            report, LicensedCompany(), SavedCompanyLogo(RequireOpenStorePath(), shop).Item2);
        var directory = ReportDirectory();
        Directory.CreateDirectory(directory);
        // The file name holds the as-of date plus a GUID in "N" form (32 hex digits), so repeated
        // prints on the same day never overwrite each other.
        var path = Path.Combine(directory, $"overdue-{asOf:yyyy-MM-dd}-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, pdf);
        return new { path };
    }
}
