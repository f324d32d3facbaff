/*
 * Picks one job from the command line, or else serves requests over standard input and output.
 * One-shot modes (sample data, AI workers, reminders, scheduled backup, uninstall cleanup) return
 * an exit code without touching the pipe. Server mode first writes a ready frame. It then reads
 * framed requests one at a time, checks the protocol major, authorizes each request and dispatches
 * it to one shared AppService, and writes one response frame that carries the request's id. Every
 * frame is a 4-byte big-endian length followed by that many bytes of UTF-8 JSON.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using AllaVia.Importing;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal static class Program
{
    /// <summary>
    /// Exit codes are 0 on success and 2 when a scheduled backup reports failure. Any exception
    /// that reaches here gives 1, including a malformed frame or a request without an id in server
    /// mode.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        try
        {
            // The first three modes need an exact argument count. The later modes match their flag
            // anywhere in the list, so when several flags are given the earlier check here wins.
            if (args is { Length: 2 } && args[0] == "--build-sample-shop")
            {
                var root = args[1];
                SampleShopData.Build(root);
                return 0;
            }
            // Matches only when "--ai-extract" is the single argument.
            if (args.AsSpan().SequenceEqual(["--ai-extract"]))
                return await AiDocument.WorkerAsync();
            // If the page is not an integer, the arguments fall through to the later checks. With
            // no other flag they start the server loop.
            if (args is { Length: 3 } && args[0] == "--ai-render" && int.TryParse(args[2], out var page))
                return await AiScannedDocument.WorkerAsync(args[1], page);
            if (args.Contains("--due-reminders", StringComparer.Ordinal))
            {
                var state = RequiredArgument(args, "--state");
                // --preview is optional, but once present it must be followed by a value, or
                // RequiredArgument throws and the process exits with 1.
                var preview = args.Contains("--preview", StringComparer.Ordinal)
                    ? RequiredArgument(args, "--preview") : null;
                await DueReminderRunner.RunAsync(state, expectedPreview: preview);
                return 0;
            }
            if (args.Contains("--remove-reminder-tasks", StringComparer.Ordinal))
            {
                DueReminderTask.RemoveForUninstall(AppService.DefaultBackupStateDirectory());
                return 0;
            }
            // This runs outside the interactive sidecar so backup jobs can
            // finish after the program closes.
            if (args.Contains("--scheduled-backup", StringComparer.Ordinal))
                return RunScheduledBackup(args);
            if (args.Contains("--remove-backup-task", StringComparer.Ordinal))
            {
                var state = RequiredArgument(args, "--state");
                var status = RequiredArgument(args, "--status");
                BackupScheduler.RemoveForUninstall(state, status);
                return 0;
            }
            // Reached when no mode matched, including an empty argument list. Because the token is
            // CancellationToken.None, only end of input or an escaping exception ends the loop.
            await RunAsync(CancellationToken.None).ConfigureAwait(false);
            return 0;
        }
        catch (Exception exception)
        {
            // Request dispatch catches and supplies a public message itself.
            Console.Error.WriteLine($"AllaVia sidecar stopped: {exception}");
            return 1;
        }
    }

    /// <summary>
    /// Builds one backup request entirely from arguments and publishes it synchronously. A bad
    /// --enabled-at or --retention value throws up to Main and exits with 1. A publish that runs
    /// but does not succeed prints its error and exits with 2.
    /// </summary>
    private static int RunScheduledBackup(string[] args)
    {
        // Invariant culture makes the timestamp parse the same way under every regional setting.
        var enabledAt = DateTimeOffset.Parse(RequiredArgument(args, "--enabled-at"),
            CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        // Without --daily-time the next run is computed for "02:00". --retention must be an
        // invariant-culture integer or int.Parse throws.
        var result = BackupPublisher.PublishBackup(new BackupPublishRequest
        {
            SourcePath = RequiredArgument(args, "--store"),
            DestinationDirectory = RequiredArgument(args, "--destination"),
            LocalStateDirectory = RequiredArgument(args, "--state"),
            StatusFilePath = RequiredArgument(args, "--status"),
            ShopName = RequiredArgument(args, "--shop"),
            Actor = CurrentActor(),
            MachineName = Environment.MachineName,
            AttemptUtc = DateTimeOffset.UtcNow,
            AutomaticBackupEnabled = true,
            AutomaticEnabledAtUtc = enabledAt,
            NextScheduledUtc = BackupScheduler.NextDailyRunUtc(
                args.Contains("--daily-time", StringComparer.Ordinal)
                    ? RequiredArgument(args, "--daily-time") : "02:00"),
            RetentionCount = int.Parse(RequiredArgument(args, "--retention"), CultureInfo.InvariantCulture)
        });
        if (!result.Succeeded)
        {
            Console.Error.WriteLine(result.Error);
            return 2;
        }
        return 0;
    }

    /// <summary>
    /// Returns the token after the first occurrence of name. It throws when the flag is absent, is
    /// the last argument, or is followed by a blank token. For example, ["--state", " "] throws,
    /// while ["--state", "C:\\s"] returns "C:\\s".
    /// </summary>
    private static string RequiredArgument(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        if (index < 0 || index == args.Length - 1 || string.IsNullOrWhiteSpace(args[index + 1]))
            throw new ArgumentException($"Scheduled backup argument '{name}' is required.");
        return args[index + 1];
    }

    /// <summary>
    /// Returns a stable account id for the actor, with the user and machine names kept alongside it
    /// separately.
    /// </summary>
    internal static ActorSnapshot CurrentActor()
    {
        // A user name may repeat or change and must never identify the actor.
        // Windows' current SID is the stable per-machine account identity.
        var actorId = "local:" + Environment.UserDomainName + "\\" + Environment.UserName;
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                actorId = identity.User?.Value ?? actorId;
            }
            catch (System.Security.SecurityException)
            {
                // Restricted tokens can deny reading their own user SID.
                // Fall back to the account spelling.
            }
        }
        return new ActorSnapshot(actorId,
            Environment.UserName, Environment.MachineName);
    }

    /// <summary>
    /// Stands in for a missing "params" property, so every handler receives an object. Clone
    /// detaches the element from its parsed document, so this one static value can serve every
    /// request.
    /// </summary>
    private static readonly JsonElement EmptyParameters =
        JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// Writes the ready frame before reading anything, then handles requests strictly one after
    /// another. Responses therefore leave in request order, and no two requests ever write to the
    /// output stream at once.
    /// </summary>
    private static async Task RunAsync(CancellationToken cancellationToken)
    {
        await using var input = Console.OpenStandardInput();
        await using var output = Console.OpenStandardOutput();

        // Test hooks are on only when the variable is exactly "1". Otherwise the ready-mode and
        // protocol overrides below are ignored.
        var testHooks = StringComparer.Ordinal.Equals(
            Environment.GetEnvironmentVariable("ALLAVIA_TEST_HOOKS"), "1");
        var readyMode = testHooks
            ? Environment.GetEnvironmentVariable("ALLAVIA_TEST_READY_MODE")
            : null;
        // "hang" never writes a ready frame, because the delay is infinite and this token never
        // cancels.
        if (StringComparer.Ordinal.Equals(readyMode, "hang"))
            await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken).ConfigureAwait(false);
        // "bad-json" sends a correctly framed non-JSON payload in place of the ready frame, then
        // goes on serving requests.
        if (StringComparer.Ordinal.Equals(readyMode, "bad-json"))
        {
            await WriteInvalidReadyFrameAsync(output, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // With test hooks the ready frame can advertise another major, but incoming requests
            // are still checked against Protocol.Major.
            var readyProtocol = Protocol.Major;
            if (testHooks && int.TryParse(
                Environment.GetEnvironmentVariable("ALLAVIA_TEST_PROTOCOL_MAJOR"),
                CultureInfo.InvariantCulture, out var testProtocol))
            {
                readyProtocol = testProtocol;
            }
            // backendBuild falls back to "0.0.0" when the assembly carries no version.
            await Protocol.WriteFrameAsync(output, new
            {
                type = "ready",
                protocolMajor = readyProtocol,
                backendBuild = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0",
                backendSourceBuild = Assembly.GetExecutingAssembly()
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
                runtimeVersion = Environment.Version.ToString(),
                schemaMin = 33,
                schemaMax = 33,
                pid = Environment.ProcessId
            }, cancellationToken).ConfigureAwait(false);
        }

        // One service instance lasts the whole session and is disposed when the loop ends.
        using var service = new AppService();
        while (true)
        {
            using var request = await Protocol.ReadFrameAsync(input, cancellationToken).ConfigureAwait(false);
            // Null means the input closed cleanly between frames. A stream that ends inside a
            // frame throws instead.
            if (request is null) break;
            await HandleRequestAsync(request.RootElement, service, output, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Anything that fails before the try escapes the loop and stops the process: a non-object
    /// request, or a missing, blank or non-string id (GetString throws for non-strings). A response
    /// needs an id, so these get none.
    /// </summary>
    private static async Task HandleRequestAsync(
        JsonElement request,
        AppService service,
        Stream output,
        CancellationToken cancellationToken)
    {
        string? id = request.ValueKind == JsonValueKind.Object
            && request.TryGetProperty("id", out var idProperty)
            ? idProperty.GetString() : null;
        if (string.IsNullOrWhiteSpace(id))
            throw new InvalidDataException("A request frame did not contain an id.");
        try
        {
            // This check sits inside the try, so a mismatch gets a ProtocolMismatch response
            // rather than stopping the sidecar. A missing protocolMajor throws
            // KeyNotFoundException and is answered as InvalidRequest.
            if (request.GetProperty("protocolMajor").GetInt32() != Protocol.Major)
                throw new SidecarRequestException("ProtocolMismatch", InternalFailureGuidance);
            var method = request.GetProperty("method").GetString()!;
            var parameters = request.TryGetProperty("params", out var paramsProperty)
                ? paramsProperty : EmptyParameters;
            // Authorization runs before dispatch, so a refusal thrown here goes straight to the
            // catch and no handler runs.
            service.AuthorizeRequest(method, parameters);
            // Method names are matched ordinally and case-sensitively. Any name not listed throws
            // UnknownMethod.
            var result = method switch
            {
                "viewerAction" => service.ViewerAction(parameters),
                "aiAction" => service.AiAction(parameters),
                "reminderAction" => service.ReminderAction(parameters),
                "accessAction" => service.AccessAction(parameters),
                "licenseAction" => service.LicenseAction(parameters),
                "approvalAction" => service.ApprovalAction(parameters),
                "openStore" => service.OpenStore(parameters),
                "getDueBoard" => service.GetDueBoard(parameters),
                "getGageRegister" => service.GetGageRegister(parameters),
                "importReview" => service.ImportReview(parameters),
                "spreadsheetAction" => service.SpreadsheetAction(parameters),
                "getGageRecord" => service.GetGageRecord(parameters),
                "resolveGageScan" => service.ResolveGageScan(parameters),
                "custodyAction" => service.CustodyAction(parameters),
                "usageAction" => service.UsageAction(parameters),
                "scheduleAction" => service.ScheduleAction(parameters),
                "shopTemplateAction" => service.ShopTemplateAction(parameters),
                "getCalibrationHistory" => service.GetCalibrationHistory(parameters),
                "getCalibrationRecord" => service.GetCalibrationRecord(parameters),
                "previewReadingLimits" => service.PreviewReadingLimits(parameters),
                "calibrationInstructionAction" => service.CalibrationInstructionAction(parameters),
                "calibrationReportAction" => service.CalibrationReportAction(parameters),
                "calibrationCertificateAction" => service.CalibrationCertificateAction(parameters),
                "saveCalibrationRecord" => service.SaveCalibrationRecord(parameters),
                "previewCalibrationCorrection" => service.PreviewCalibrationCorrection(parameters),
                "getCalibrationStart" => service.GetCalibrationStart(parameters),
                "startCalibration" => service.StartCalibration(parameters),
                "completeCalibration" => service.CompleteCalibration(parameters),
                "previewCalibrationCompletion" => service.PreviewCalibrationCompletion(parameters),
                "calibrationDateAction" => service.CalibrationDateAction(parameters),
                "calibrationResultAction" => service.CalibrationResultAction(parameters),
                "verificationReleaseAction" => service.VerificationReleaseAction(parameters),
                "getProcedureLibrary" => service.GetProcedureLibrary(parameters),
                "getProcedureHistory" => service.GetProcedureHistory(parameters),
                "procedureDocumentAction" => service.ProcedureDocumentAction(parameters),
                "saveProcedure" => service.SaveProcedure(parameters),
                "getGageIdAssistance" => service.GetGageIdAssistance(parameters),
                "getGageCloneDraft" => service.GetGageCloneDraft(parameters),
                "getGageOptions" => service.GetGageOptions(parameters),
                "getPickListSettings" => service.GetPickListSettings(parameters),
                "shopSettingsAction" => service.ShopSettingsAction(parameters),
                "checkGageId" => service.CheckGageId(parameters),
                "saveGage" => service.SaveGage(parameters),
                "fileAction" => service.FileAction(parameters),
                "phoneAction" => service.PhoneAction(parameters),
                "retirePickListTerm" => service.RetirePickListTerm(parameters),
                "changeSavedTerm" => service.ChangeSavedTerm(parameters),
                "printOverdue" => service.PrintOverdue(parameters),
                "getBackupState" => service.GetBackupState(parameters),
                "databaseAction" => service.DatabaseAction(parameters),
                "dataRecoveryAction" => service.DataRecoveryAction(parameters),
                "draftTransferAction" => service.DraftTransferAction(parameters),
                "backupNow" => service.BackupNow(parameters),
                "configureAutomaticBackup" => service.ConfigureAutomaticBackup(parameters),
                "disableAutomaticBackup" => service.DisableAutomaticBackup(parameters),
                "previewRestore" => service.PreviewRestore(parameters),
                "restoreBackup" => service.RestoreBackup(parameters),
                "chooseBackupFile" => service.ChooseBackupFile(parameters),
                "chooseRestoreTarget" => service.ChooseRestoreTarget(parameters),
                _ => throw new SidecarRequestException("UnknownMethod", InternalFailureGuidance)
            };
            // Result properties reach the app in camelCase. If the serialized response is larger
            // than the frame limit, WriteFrameAsync throws before writing, and the catch sends an
            // InternalFailure response instead.
            await Protocol.WriteFrameAsync(output, new { type = "response", id, ok = true, result }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Internal detail can include user names, paths, database text,
            // or driver messages. Send a stable public code and fixed safe
            // guidance. The log keeps the original diagnostic.
            var (code, message) = TypedError(exception);
            // Only standard error receives the request id together with the full exception.
            Console.Error.WriteLine($"Request {id} failed ({code}): {exception}");
            // retryable is always false. If writing this error frame throws, the exception leaves
            // the handler and stops the process.
            await Protocol.WriteFrameAsync(output, new
            {
                type = "response",
                id,
                ok = false,
                error = new { code, message = message, retryable = false }
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    internal const string InternalFailureGuidance =
        "Something went wrong inside AllaVia. Save a support report and contact support.";

    /// <summary>
    /// Arms are tried top to bottom and the first match wins, so specific types must stay above
    /// their base types. The typed, backup, store, report, invalid-operation, IO and access-denied
    /// arms forward the exception's own message; the other arms send fixed text. For example, a
    /// FileNotFoundException lands in IoFailure, while an InvalidDataException, which is not an
    /// IOException, falls to InternalFailure.
    /// </summary>
    private static (string Code, string Message) TypedError(Exception exception)
    {
        // SQLite result code 13 is matched both bare and wrapped in a StoreException, ahead of the
        // general store arm. Either way a full disk always shows StorageFullGuidance.
        return exception switch
        {
            SidecarRequestException typed => (typed.Code, typed.Message),
            BackupValidationException => ("Backup.ValidationFailed", exception.Message),
            BackupConfigurationException => ("Backup.ConfigurationFailed", exception.Message),
            Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 13 } =>
                ("Storage.Full", StorageFullGuidance),
            StoreException when exception.InnerException is
                Microsoft.Data.Sqlite.SqliteException { SqliteErrorCode: 13 } =>
                ("Storage.Full", StorageFullGuidance),
            StoreException store => ($"Store.{store.Code}", store.Message),
            ReportRenderException report => ($"Report.{report.Code}", report.Message),
            JsonException => ("InvalidJson", "The request JSON was invalid."),
            KeyNotFoundException => ("InvalidRequest", "The request was missing a required property."),
            ArgumentException argument => ("InvalidRequest", ArgumentGuidance(argument)),
            InvalidOperationException invalid => ("InvalidData", invalid.Message),
            IOException io => ("IoFailure", io.Message),
            UnauthorizedAccessException denied => ("AccessDenied", denied.Message),
            _ => ("InternalFailure", InternalFailureGuidance)
        };
    }

    // The SQLite engine's disk-full message names file pages and engine objects
    // a shop operator must never see. Everything that reports a full disk
    // shows this text.
    internal const string StorageFullGuidance =
        "Storage is full or its size limit was reached. Save may not have completed."
        + " Keep your draft open, free space, and check the saved record before retrying.";

    /// <summary>
    /// Only ImportValidationException supplies its own text. ArgumentNullException and
    /// ArgumentOutOfRangeException derive from ArgumentException but not from each other, so their
    /// order does not matter. Every other argument error gets the generic text.
    /// </summary>
    internal static string ArgumentGuidance(ArgumentException error) => error switch
    {
        ImportValidationException validation => validation.Guidance,
        ArgumentNullException => "A required value is missing.",
        ArgumentOutOfRangeException => "Enter a value within the allowed range.",
        _ => "Check the values you entered and try again."
    };

    /// <summary>
    /// Frames "{not-json" correctly: the header is 00 00 00 09 for its 9 bytes, so the reader
    /// receives a complete frame that fails only at JSON parsing.
    /// </summary>
    private static async Task WriteInvalidReadyFrameAsync(
        Stream output, CancellationToken cancellationToken)
    {
        var payload = "{not-json"u8.ToArray();
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, payload.Length);
        await output.WriteAsync(length, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>
/// Framing shared by both directions of the pipe.
/// </summary>
internal static class Protocol
{
    /// <summary>
    /// Every request must carry exactly this major. The ready frame advertises it to the app.
    /// </summary>
    internal const int Major = 1;
    /// <summary>
    /// 32 MiB, that is 33,554,432 bytes, enforced for frames both read and written.
    /// </summary>
    internal const int MaximumFrameBytes = 32 * 1024 * 1024;
    /// <summary>
    /// Used only when writing. The anonymous frame objects are already lower camel case, so the
    /// policy mainly shapes handler results.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    internal static async Task<JsonDocument?> ReadFrameAsync(Stream input, CancellationToken cancellationToken)
    {
        var lengthBytes = new byte[4];
        // Reading one byte first separates a clean close from a truncated frame. After it,
        // ReadExactlyAsync throws EndOfStreamException if the stream ends early.
        if (await input.ReadAsync(lengthBytes.AsMemory(0, 1), cancellationToken).ConfigureAwait(false) == 0)
            return null; // Clean end of stream before another frame begins.
        await input.ReadExactlyAsync(lengthBytes.AsMemory(1), cancellationToken).ConfigureAwait(false);
        // The header is read as a signed big-endian value. For example, 00 00 01 00 gives 256,
        // while FF FF FF FF gives -1 and is rejected, as are zero and anything above the maximum.
        var length = BinaryPrimitives.ReadInt32BigEndian(lengthBytes);
        if (length <= 0 || length > MaximumFrameBytes)
            throw new InvalidDataException($"Frame length {length} is outside the allowed range.");
        var payload = new byte[length];
        await input.ReadExactlyAsync(payload, cancellationToken).ConfigureAwait(false);
        // Invalid JSON throws JsonException here, outside any request's try, so it stops the
        // server loop.
        return JsonDocument.Parse(payload);
    }

    internal static async Task WriteFrameAsync<T>(Stream output, T value, CancellationToken cancellationToken)
    {
        // Serializes first so the length is known and checked before any byte is written. An
        // oversized value leaves the stream untouched.
        var payload = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        if (payload.Length > MaximumFrameBytes)
            throw new InvalidDataException($"Frame length {payload.Length} exceeds the allowed maximum.");
        var length = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, payload.Length);
        await output.WriteAsync(length, cancellationToken).ConfigureAwait(false);
        await output.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        // Flushing after each frame lets the reader receive it at once rather than waiting on
        // buffered output.
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
