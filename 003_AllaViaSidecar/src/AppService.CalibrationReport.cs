using System.Text.Json;
using AllaVia.Reports;
using AllaVia.Store;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Handles "prepare", which renders a PDF, caches it and returns a token and filename, and
    /// "preview", "export" and "release", which act on a cached token. Every cached report is tied
    /// to the FileScope that was current when it was prepared.
    /// </summary>
    internal object CalibrationReportAction(JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        string path = RequireOpenStorePath();
        string scope = FileScope;
        // Before any action, drop entries from another file scope or older than 15 minutes. A
        // stale token then fails below with Report.Expired instead of serving another database's
        // or account's report. ToArray collects the keys before any removal.
        foreach (KeyValuePair<string, CachedCalibrationReport> stale in calibrationReports
            .Where(p => p.Value.Scope != scope || p.Value.CreatedAt < DateTimeOffset.UtcNow.AddMinutes(-15))
            .ToArray())
        {
            calibrationReports.Remove(stale.Key);
        }

        if (action == "prepare")
        {
            // A missing "kind" means a calibration report. An explicit null becomes "" and reaches
            // the error branch.
            string kind = parameters.TryGetProperty("kind", out JsonElement reportKind)
                ? reportKind.GetString() ?? "" : "calibration";
            byte[] pdf;
            string docket, filePart, datePart = "";
            if (kind == "standards")
            {
                StandardsTraceabilityOptions options = JsonSerializer.Deserialize<StandardsTraceabilityOptions>(
                        parameters.GetProperty("options"), Protocol.JsonOptions)
                    ?? throw new SidecarRequestException("InvalidRequest", "Choose the standard-use report scope.");
                StandardsTraceabilitySnapshot report = StoreReader.ReadStandardsTraceability(path, options);
                pdf = new ReportRenderer().Render(
                    new StandardsTraceabilityReport(report, DateTimeOffset.UtcNow), LicensedCompany(),
                    SavedCompanyLogo(path, report.Shop).Logo);
                docket = "recorded-use";
                filePart = "Standards";
            }
            else if (kind == "label-batch")
            {
                GageLabelSelection[] selections = JsonSerializer.Deserialize<GageLabelSelection[]>(
                        parameters.GetProperty("gages"), Protocol.JsonOptions)
                    ?? throw new SidecarRequestException("InvalidRequest", "Choose saved gages for the batch.");
                int labelCopies = parameters.GetProperty("copies").GetInt32();
                var gages = StoreReader.ReadGageLabelBatch(path, selections, labelCopies);
                // Used only in the name: 3 gages at 2 copies each gives "batch-6-labels".
                int count = selections.Length * labelCopies;
                pdf = new ReportRenderer().Render(
                    new GageLabelReport(gages, DateTimeOffset.UtcNow, new GageLabelOptions(
                        RequiredString(parameters, "layout"), RequiredString(parameters, "content"),
                        labelCopies, parameters.GetProperty("startPosition").GetInt32(),
                        parameters.GetProperty("includeDescription").GetBoolean(),
                        parameters.TryGetProperty("includeQr", out JsonElement includeQr) && includeQr.GetBoolean())),
                    LicensedCompany(), null);
                docket = $"batch-{count}-labels";
                filePart = "Labels";
            }
            else if (kind is "gage" or "label")
            {
                GageEvidenceSnapshot gage = StoreReader.ReadGageEvidence(
                    path, Guid.Parse(RequiredString(parameters, "gageUuid")),
                    RequiredString(parameters, "revisionId"));
                IPrintableReport report = kind == "label"
                    ? new GageLabelReport(gage, DateTimeOffset.UtcNow, new GageLabelOptions(
                        RequiredString(parameters, "layout"), RequiredString(parameters, "content"),
                        parameters.GetProperty("copies").GetInt32(), parameters.GetProperty("startPosition").GetInt32(),
                        parameters.GetProperty("includeDescription").GetBoolean(),
                        parameters.TryGetProperty("includeQr", out JsonElement includeQr) && includeQr.GetBoolean()))
                    : new GageEvidenceReport(gage, DateTimeOffset.UtcNow);
                pdf = new ReportRenderer().Render(report, LicensedCompany(),
                    kind == "label" ? null : SavedCompanyLogo(path, gage.Shop).Logo);
                docket = gage.Gage.Current.HumanGageId;
                filePart = kind == "label" ? "Labels" : "Gage";
            }
            else if (kind is "calibration" or "failure")
            {
                CalibrationEvidenceSnapshot report = StoreReader.ReadCalibrationEvidence(
                    path, RequiredString(parameters, "revisionId"));
                pdf = new ReportRenderer().Render(
                    new CalibrationEvidenceReport(
                        report, DateTimeOffset.UtcNow, kind == "failure", null),
                    LicensedCompany(), SavedCompanyLogo(path, report.Shop).Logo);
                // The frozen gage id may be null, and then the name uses "gage".
                docket = report.Facts.FrozenHumanGageId ?? "gage";
                filePart = kind == "failure" ? "Affected-work" : "Calibration";
                // Only calibration and affected-work names get a "-yyyy-MM-dd" part from
                // PerformedOn.
                datePart = $"-{report.Facts.PerformedOn:yyyy-MM-dd}";
            }
            else
            {
                throw new SidecarRequestException("InvalidRequest",
                    "Choose a gage, calibration, affected-work, standards traceability or label report.");
            }
            // 25 MiB is 26,214,400 bytes. The check runs before caching, so an oversized report
            // leaves the cache as it was.
            if (pdf.Length > 25 * 1024 * 1024)
                throw new SidecarRequestException("Report.TooLarge",
                    "This report exceeds the 25 MiB preview limit. No records or files have changed.");
            // At most 4 reports stay cached. The oldest by CreatedAt is evicted until there is
            // room for this one.
            while (calibrationReports.Count >= 4)
                calibrationReports.Remove(calibrationReports.MinBy(p => p.Value.CreatedAt).Key);
            var token = Guid.NewGuid().ToString("N");
            // Keep at most 80 characters and turn anything other than an ASCII letter, digit, '-'
            // or '_' into '_'. For example, "GK 12/A" becomes "GK_12_A". The first 8 of the
            // token's 32 hex characters keep files for the same gage apart.
            var safeDocket = new string(docket.Take(80).Select(static c =>
                char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
            string filename = $"{filePart}-{safeDocket}{datePart}-{token[..8]}.pdf";
            calibrationReports.Add(token, new CachedCalibrationReport(scope, filename, pdf, DateTimeOffset.UtcNow));
            return new PreparedCalibrationReport(token, filename);
        }

        // Release succeeds even for an unknown or already expired token.
        if (action is not ("preview" or "export" or "release"))
            throw new SidecarRequestException("InvalidRequest", "Choose a saved calibration report action.");
        string token2 = RequiredString(parameters, "token");
        if (action == "release")
        {
            calibrationReports.Remove(token2);
            return new { released = true };
        }
        // Preview and export never re-render. They serve the exact bytes cached at prepare time.
        if (!calibrationReports.TryGetValue(token2, out CachedCalibrationReport? cached))
            throw new SidecarRequestException("Report.Expired",
                "This report preview expired or the database/account changed. Close it and prepare the report again.");
        return action == "export"
            ? attachmentAccess.ExportReport(path, cached.Filename, cached.Pdf)
            : AttachmentPreview.Render(cached.Pdf, "application/pdf",
                parameters.TryGetProperty("page", out JsonElement page) ? page.GetInt32() : 0);
    }

    internal JsonElement GetCalibrationRecord(JsonElement parameters)
    {
        string path = RequireOpenStorePath();
        CalibrationRecordView record = StoreReader.ReadCalibrationRecord(path, RequiredString(parameters, "revisionId"));
        return JsonSerializer.SerializeToElement(record, CalibrationJson);
    }

    internal CalibrationWriteResult SaveCalibrationRecord(JsonElement parameters) =>
        WriteCalibrationRecord(parameters, "save");

    internal CalibrationCorrectionReview PreviewCalibrationCorrection(JsonElement parameters)
    {
        // Uses the "save" input rules, so the phone-closed, file-draft and completed-record checks
        // also apply to this preview.
        CalibrationRecordInput input = ReadCalibrationSaveInput(parameters, "save");
        return StoreReader.PreviewCalibrationCorrection(RequireOpenStorePath(), input);
    }

    internal JsonElement PreviewReadingLimits(JsonElement parameters)
    {
        // An explicit null "readings" is rejected like a missing list.
        CalibrationReadingInput[] readings = JsonSerializer.Deserialize<CalibrationReadingInput[]>(
                parameters.GetProperty("readings"), CalibrationJson)
            ?? throw new SidecarRequestException("InvalidRequest", "Readings are required for a limit comparison.");
        return JsonSerializer.SerializeToElement(StoreReader.PreviewReadingLimits(
            RequireOpenStorePath(), RequiredString(parameters, "revisionId"), readings), CalibrationJson);
    }

    internal JsonElement GetCalibrationStart(JsonElement parameters)
    {
        string path = RequireOpenStorePath();
        Guid gageUuid = RequiredGuid(parameters, "gageUuid");
        GageRecordView record = StoreReader.ReadGageRecord(path, gageUuid, includeRevisions: true);
        CalibrationRecordInput draft = StoreReader.NewCalibrationRecord(path, gageUuid, ResolveAsOf(parameters, ReadOpenShop()));
        // The first active calibration in the record's order. It is null when there is none or
        // when Calibrations is null.
        string? latest = record.Calibrations?.FirstOrDefault(r => r.State == CalibrationState.Active)?.RevisionId;
        return JsonSerializer.SerializeToElement(new {
            draft,
            humanGageId = record.Current.HumanGageId,
            gageDescription = record.Current.Description,
            gageStatus = record.Current.Status,
            testPoints = record.Current.TestPoints,
            procedures = record.Current.Procedures,
            expectedLatestCalibrationRevisionId = latest,
        }, CalibrationJson);
    }

    internal CalibrationWriteResult StartCalibration(JsonElement parameters) =>
        WriteCalibrationRecord(parameters, "start");

    internal CalibrationWriteResult CompleteCalibration(JsonElement parameters) =>
        WriteCalibrationRecord(parameters, "complete");

    /// <summary>
    /// Preview needs no phone check, draft check or sign-in. Release runs the phone and draft
    /// checks before the writer opens, then passes the required reviewHash to the store.
    /// </summary>
    internal object VerificationReleaseAction(JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        VerificationReleaseProposal proposal = JsonSerializer.Deserialize<VerificationReleaseProposal>(
                parameters.GetProperty("proposal"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "A release proposal is required.");
        string path = RequireOpenStorePath();
        if (action == "preview")
            return StoreReader.PreviewVerificationRelease(path, proposal);
        if (action != "release")
            throw new SidecarRequestException("InvalidRequest", "Unknown check release action.");
        RequirePhoneClosed();
        DemandNoApprovalFileDrafts(proposal.CalibrationRevisionId, proposal.GageRevisionId);
        // The passing record's approval drafts are checked against the same gage revision.
        if (proposal.PassingRecordRevisionId is not null)
            DemandNoApprovalFileDrafts(proposal.PassingRecordRevisionId, proposal.GageRevisionId);
        ActorSnapshot actor = Recorder();
        using StoreWriter store = StoreWriter.Open(path, Program.CurrentActor());
        ActorSnapshot? authorised = null;
        // A non-empty username means the credentials are authenticated. The authorising actor is
        // the current actor carrying that account's revision and display name. Otherwise no
        // authoriser is passed.
        if (parameters.TryGetProperty("username", out JsonElement username) && !string.IsNullOrEmpty(username.GetString()))
        {
            AccessAccountView account = store.AuthenticateAccess(Credentials(parameters), Program.CurrentActor(), true);
            authorised = Program.CurrentActor() with
            {
                AccountRevisionId = account.RevisionId,
                DisplayName = account.DisplayName,
            };
        }
        return store.ReleaseVerificationCheck(
            proposal, RequiredString(parameters, "reviewHash"), actor, authorised);
    }

    /// <summary>
    /// Same shape as the release action: preview is unchecked, and "correct" needs a closed phone,
    /// no approval drafts, an optional sign-in and a reviewHash.
    /// </summary>
    internal object CalibrationDateAction(JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        CalibrationDateProposal proposal = JsonSerializer.Deserialize<CalibrationDateProposal>(
                parameters.GetProperty("proposal"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "A date correction is required.");
        string path = RequireOpenStorePath();
        if (action == "preview")
            return StoreReader.PreviewCalibrationDateCorrection(path, proposal);
        if (action != "correct")
            throw new SidecarRequestException("InvalidRequest", "Unknown date correction action.");
        RequirePhoneClosed();
        DemandNoApprovalFileDrafts(proposal.CalibrationRevisionId, proposal.GageRevisionId);
        ActorSnapshot actor = Recorder();
        using StoreWriter store = StoreWriter.Open(path, Program.CurrentActor());
        ActorSnapshot? authorised = null;
        if (parameters.TryGetProperty("username", out JsonElement username) && !string.IsNullOrEmpty(username.GetString()))
        {
            AccessAccountView account = store.AuthenticateAccess(Credentials(parameters), Program.CurrentActor(), true);
            authorised = Program.CurrentActor() with
            {
                AccountRevisionId = account.RevisionId,
                DisplayName = account.DisplayName,
            };
        }
        return store.CorrectCalibrationDate(proposal, RequiredString(parameters, "reviewHash"), actor, authorised);
    }

    /// <summary>
    /// Same shape as the date correction, for the recorded result.
    /// </summary>
    internal object CalibrationResultAction(JsonElement parameters)
    {
        string action = RequiredString(parameters, "action");
        CalibrationResultProposal proposal = JsonSerializer.Deserialize<CalibrationResultProposal>(
                parameters.GetProperty("proposal"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "A result correction is required.");
        string path = RequireOpenStorePath();
        if (action == "preview")
            return StoreReader.PreviewCalibrationResultCorrection(path, proposal);
        if (action != "correct")
            throw new SidecarRequestException("InvalidRequest", "Unknown result correction action.");
        RequirePhoneClosed();
        DemandNoApprovalFileDrafts(proposal.CalibrationRevisionId, proposal.GageRevisionId);
        ActorSnapshot actor = Recorder();
        using StoreWriter store = StoreWriter.Open(path, Program.CurrentActor());
        ActorSnapshot? authorised = null;
        if (parameters.TryGetProperty("username", out JsonElement username) && !string.IsNullOrEmpty(username.GetString()))
        {
            AccessAccountView account = store.AuthenticateAccess(Credentials(parameters), Program.CurrentActor(), true);
            authorised = Program.CurrentActor() with
            {
                AccountRevisionId = account.RevisionId,
                DisplayName = account.DisplayName,
            };
        }
        return store.CorrectCalibrationResult(proposal, RequiredString(parameters, "reviewHash"), actor, authorised);
    }

    internal CalibrationCompletionPreview PreviewCalibrationCompletion(JsonElement parameters)
    {
        CalibrationRecordInput input = JsonSerializer.Deserialize<CalibrationRecordInput>(
                parameters.GetProperty("record"), CalibrationJson)
            ?? throw new SidecarRequestException("InvalidRequest", "A calibration record is required for completion review.");
        // Completion review accepts only the record. Files reach a save only through staged
        // drafts.
        if (input.Files is not null)
            throw new SidecarRequestException("InvalidRequest", "Completion review does not accept inline file bytes.");
        return StoreReader.PreviewCalibrationCompletion(RequireOpenStorePath(), input);
    }

    /// <summary>
    /// Input is fully validated by ReadCalibrationSaveInput before the writer opens. Complete never
    /// receives a correction approval.
    /// </summary>
    private CalibrationWriteResult WriteCalibrationRecord(JsonElement parameters, string action)
    {
        CalibrationRecordInput input = ReadCalibrationSaveInput(parameters, action);
        ActorSnapshot actor = Recorder();
        using StoreWriter store = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor());
        CalibrationCorrectionAuthorization? correctionApproval = null;
        // An absent or null approval means none. Any other value is only valid with Save.
        if (parameters.TryGetProperty("approval", out JsonElement approval)
            && approval.ValueKind != JsonValueKind.Null)
        {
            if (action != "save")
                throw new SidecarRequestException("InvalidRequest",
                    "Correction approval applies only to Save on completed work.");
            AccessAccountView account = store.AuthenticateAccess(
                Credentials(approval), Program.CurrentActor(), true);
            correctionApproval = new CalibrationCorrectionAuthorization(
                RequiredString(approval, "reviewHash"), Program.CurrentActor() with
                {
                    AccountRevisionId = account.RevisionId,
                    DisplayName = account.DisplayName,
                });
        }

        return action == "complete"
            ? store.CompleteCalibrationRecord(input, actor)
            : store.SaveCalibrationRecord(input, actor, correctionApproval);
    }

    /// <summary>
    /// Rules for start, save and complete. Start requires no EntityId and one of the two work
    /// types. Save and complete require an EntityId. Inline file bytes are never accepted. A
    /// completed record's date and outcome cannot change here.
    /// </summary>
    private CalibrationRecordInput ReadCalibrationSaveInput(JsonElement parameters, string action)
    {
        RequirePhoneClosed();
        if (!parameters.TryGetProperty("record", out JsonElement jsonInput) || jsonInput.ValueKind != JsonValueKind.Object)
            throw new SidecarRequestException("InvalidRequest", "A calibration record is required.");
        CalibrationRecordInput input = JsonSerializer.Deserialize<CalibrationRecordInput>(jsonInput, CalibrationJson)
            ?? throw new SidecarRequestException("InvalidRequest", "The calibration record is invalid.");
        // Start with an EntityId, or save/complete without one, is rejected.
        if ((action == "start") != (input.EntityId is null))
            throw new SidecarRequestException("InvalidRequest",
                "Use Start for new work, or select an existing calibration to edit.");
        if (action == "start" && input.WorkType is not ("Calibration" or "Verification Check"))
            throw new SidecarRequestException("InvalidRequest",
                "Choose a full Calibration or Verification Check.");
        if (input.Files is not null)
            throw new SidecarRequestException("InvalidRequest",
                "Use this calibration's staged file selections, not inline file bytes.");
        if (parameters.TryGetProperty("fileDraft", out JsonElement draft)
            && draft.ValueKind != JsonValueKind.Null)
        {
            var destination = JsonSerializer.Deserialize<FileDestination>(
                draft.GetProperty("destination"), Protocol.JsonOptions);
            // A draft is only accepted for an existing calibration. Its destination must name this
            // calibration's expected revision in both positions.
            if (input.ExpectedRevisionId is null
                || destination != new FileDestination(
                    "calibration", input.ExpectedRevisionId, input.ExpectedRevisionId))
                throw new SidecarRequestException("Files.Invalid",
                    "Received files do not belong to the calibration being saved.");
            // Files on a save come only from the resolved draft.
            input = input with { Files = ResolveFileChanges(draft, destination) };
        }
        // A staged draft not selected by this form is an explicit keep; do not
        // discard it, because Files has an unsaved draft/selection to review.
        if (input.ExpectedRevisionId is not null
            && FileDrafts.List(FileScope, new FileDestination("calibration", input.ExpectedRevisionId, input.ExpectedRevisionId))
                .Any(file => input.Files?.Add.Any(selected => selected.Id == file.Id) != true))
            throw new SidecarRequestException("InvalidRequest",
                "Review the received file drafts in Files before saving. Include each completed file or discard unwanted/incomplete transfers. The file drafts have been kept.");
        // Creating, replacing or retiring the active calibration changes its
        // parent gage's revision. File drafts are parented to one gage revision,
        // so saving here would either be rejected or store another revision
        // after the user believed the file save succeeded. Require the gage to
        // be saved first; do NOT discard the drafts, which are the safe file buffer.
        if ((action == "start" || action == "complete")
            && FileDrafts.List(FileScope, new FileDestination(
                    "gage", input.GageUuid.ToString("D"), input.ExpectedGageRevisionId)).Count != 0)
            throw new SidecarRequestException("InvalidRequest",
                "Save or discard the gage's received file drafts before changing its calibration availability. The drafts are kept.");
        CalibrationRecordView? existing = input.ExpectedRevisionId is null
            ? null : StoreReader.ReadCalibrationRecord(RequireOpenStorePath(), input.ExpectedRevisionId);
        // On completed work, PerformedOn and Outcome must match the stored values. Changes to them
        // go through CalibrationDateAction and CalibrationResultAction.
        if (existing is not null && existing.State == CalibrationState.Completed &&
            (input.PerformedOn != existing.Record.PerformedOn || input.Outcome != existing.Record.Outcome))
            throw new SidecarRequestException("InvalidRequest",
                "Use Correct date to review the updated next due date. Completed result changes need a separate correction workflow; other record details can be saved.");
        return input;
    }

    /// <summary>
    /// A stored logo that fails to decode is treated as no logo, so the report still renders. Only
    /// the listed exception types are absorbed. Stored is returned only together with a decoded
    /// logo.
    /// </summary>
    private static (byte[]? Stored, ReportLogo? Logo) SavedCompanyLogo(string path, ShopRevision shop)
    {
        byte[]? stored = StoreReader.ReadCompanyLogo(path, shop);
        if (stored is null) return (null, null);
        try { return (stored, ReportLogo.Decode(stored)); }
        catch (Exception exception) when (
            exception is InvalidStoreCommandException or InvalidDataException or ArgumentException
            or InvalidOperationException or NotSupportedException)
        { return (null, null); }
    }

    /// <summary>
    /// Shrinks the image so its longest side is at most 1600 pixels and re-encodes it as PNG. All
    /// awaited steps share one 15-second timeout. The result must be at most 2 MiB and decodable by
    /// ReportLogo.
    /// </summary>
    private static async Task<byte[]> PrepareCompanyLogoAsync(byte[] bytes)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var cancellation = timeout.Token;
        using var input = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        // DetachStream keeps the writer's disposal from closing the input stream that is decoded
        // next.
        using (var writer = new Windows.Storage.Streams.DataWriter(input))
        {
            writer.WriteBytes(bytes);
            await writer.StoreAsync().AsTask(cancellation);
            writer.DetachStream();
        }
        // The write leaves the position at the end, and decoding needs it at the start.
        input.Seek(0);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(input).AsTask(cancellation);
        // The product is taken in ulong because uint would overflow. For example, 70,000 × 70,000
        // = 4.9e9, which is past 4,294,967,295. Zero-sized images are rejected before any pixel
        // work.
        if (decoder.PixelWidth == 0 || decoder.PixelHeight == 0 ||
            (ulong)decoder.PixelWidth * decoder.PixelHeight > 16_000_000UL)
            throw new SidecarRequestException("Logo.Invalid",
                "Choose a logo of at most 16 million pixels.");
        // Never enlarges. A 4000×2000 image gets a scale of 0.4 and becomes 1600×800. Max(1, …)
        // keeps a thin 16000×1 image at 1 pixel high instead of rounding to 0.
        double scale = Math.Min(1, 1600d / Math.Max(decoder.PixelWidth, decoder.PixelHeight));
        var width = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * scale));
        var height = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * scale));
        var pixels = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
            new Windows.Graphics.Imaging.BitmapTransform { ScaledWidth = width, ScaledHeight = height },
            Windows.Graphics.Imaging.ExifOrientationMode.RespectExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.ColorManageToSRgb)
            .AsTask(cancellation);
        // With EXIF orientation respected, the pixel buffer comes back in oriented layout. A 90°
        // or 270° turn swaps width and height, so the encoder dimensions are swapped to match.
        bool rotated = decoder.OrientedPixelWidth != decoder.PixelWidth;
        using var output = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, output).AsTask(cancellation);
        encoder.SetPixelData(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
            rotated ? height : width, rotated ? width : height, 96, 96,
            pixels.DetachPixelData());
        await encoder.FlushAsync().AsTask(cancellation);
        if (output.Size > 2 * 1024 * 1024)
            throw new SidecarRequestException(
                "Logo.Invalid", "The prepared logo exceeds 2 MiB. Choose a smaller image.");
        // The encoder leaves the position at the end, so it is rewound before reading.
        output.Seek(0);
        using var reader = new Windows.Storage.Streams.DataReader(output);
        await reader.LoadAsync((uint)output.Size).AsTask(cancellation);
        byte[] prepared = new byte[output.Size];
        reader.ReadBytes(prepared);
        // Decodes the prepared bytes once and discards the result. A PNG the report renderer
        // cannot read is rejected here rather than stored.
        ReportLogo.Decode(prepared);
        return prepared;
    }

    /// <summary>
    /// "read" returns the gage's custody. "record" writes one custody transaction as the recorder.
    /// Any other action is rejected.
    /// </summary>
    internal object CustodyAction(JsonElement parameters)
    {
        string path = RequireOpenStorePath();
        if (RequiredString(parameters, "action") == "read")
            return StoreReader.ReadCustody(path, RequiredGuid(parameters, "gageUuid"));
        if (RequiredString(parameters, "action") != "record")
            throw new SidecarRequestException("InvalidRequest", "Choose a custody action.");
        CustodyInput input = JsonSerializer.Deserialize<CustodyInput>(parameters.GetProperty("input"), Protocol.JsonOptions)
            ?? throw new SidecarRequestException("InvalidRequest", "Supply the custody transaction.");
        using StoreWriter store = StoreWriter.Open(path, Program.CurrentActor());
        return store.RecordCustody(input, Recorder());
    }
}
