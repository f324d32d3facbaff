/*
 * Handles the sidecar's report and calibration requests, reading JSON parameters and answering
 * from the open store. Report requests work in two phases. "prepare" renders a PDF, plus a CSV for
 * inventory, into the in-memory calibrationReports cache under a random token tied to FileScope.
 * Later actions look up that token to preview, export, e-mail or release the report. Corrections
 * and releases share one shape: "preview" only reads through StoreReader. The committing action
 * checks that the phone is closed and that no drafts exist, takes dbMark, opens a StoreWriter and
 * may authenticate an approving account. Calibration saves, starts and completions all go through
 * WriteCalibrationRecord.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using AllaVia.Store;
using AllaVia.Due;
using AllaVia.ForeignDb;
using AllaVia.Importing;
using AllaVia.Reports;
using UglyToad.PdfPig;

namespace AllaVia.Sidecar;

internal sealed partial class AppService : IDisposable
{
    /// <summary>
    /// Every call first prunes the cache, then either prepares a report and returns its token, or
    /// acts on a token from an earlier prepare. Any action that reaches the cache lookup finds no
    /// entry for a token from another scope or older than 15 minutes; a release of such a token
    /// simply removes nothing.
    /// </summary>
    internal object CalibrationReportAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        var path = RequireOpenStorePath();
        var scope = FileScope;
        // An entry is dropped when its scope differs from the current FileScope or it was created
        // more than 15 minutes ago; for example, an entry from 16 minutes ago is removed here.
        // ToArray collects the matches before any removal.
        foreach (var expired in calibrationReports.Where(p => p.Value.Scope != scope || p.Value.CreatedAt < DateTimeOffset.UtcNow.AddMinutes(-15)).ToArray()) calibrationReports.Remove(expired.Key);
        if (action == "prepare")
        {
            // The hash is the uppercase hex SHA-256 of the UTF-8 scope string and is returned to
            // the caller. If the caller sends it back as expectedScope and it differs, the
            // database or account changed since the report was opened. If expectedScope is absent,
            // the check is skipped.
            var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
            if (parameters.TryGetProperty("expectedScope", out var scopeProperty) && scopeProperty.GetString() != hash)
                throw new SidecarRequestException("Report.ScopeChanged", "The database or signed-in user changed. Open the report again from the record you want.");
            // A missing kind means "calibration". A kind that is present but null falls through to
            // the final InvalidRequest throw.
            var kind = parameters.TryGetProperty("kind", out var kindProperty) ? kindProperty.GetString() : "calibration";
            // Only the inventory branch sets reportCsv. Only the inventory and calibration/failure
            // branches add a date suffix to the file name.
            byte[]? reportCsv = null; var reportSuffix = "";
            byte[] pdf;
            string downloadBase;
            string downloadReport;
            if (kind == "inventory")
            {
                var options = JsonSerializer.Deserialize<GageInventoryOptions>(parameters.GetProperty("options"), Protocol.JsonOptions)
                    ?? throw new SidecarRequestException("InvalidRequest", "Choose the inventory report filters.");
                // The commit stamp is read before the inventory and due reads and again after
                // them. A difference means a write landed in between, and the days-overdue figures
                // could then disagree with the listed gages.
                var before = StoreReader.ReadCommitStamp(path);
                var evidence = StoreReader.ReadGageInventory(path, options);
                // Days overdue are counted only for rows past grace that have a due date. With
                // AsOf day number 1000 and due day 990, the gage gets 10. ToDictionary throws if
                // the same GageUuid appears twice.
                var ages = AllaVia.Due.DueEngine.Classify(ReadOpenDueSnapshot(), evidence.AsOf)
                    .Where(row => row.Bucket == AllaVia.Due.DueBucket.OverdueBeyondGrace && row.DueDate.HasValue)
                    .ToDictionary(row => row.GageUuid, row => evidence.AsOf.DayNumber - row.DueDate!.Value.DayNumber);
                if (before != StoreReader.ReadCommitStamp(path))
                    throw new SidecarRequestException("Report.Changed", "The shop changed while preparing the inventory. Create the report again.");
                // The overdue ages are attached only after the stamp check has passed, so a
                // rejected read never reaches the renderer.
                evidence = evidence with { DaysOverdue = ages };
                var report = new GageInventoryReport(evidence);
                pdf = new ReportRenderer().Render(report, SampleOrLicensedCompany(), SavedCompanyLogo(path, evidence.Shop).Logo, ReportSampleWatermark());
                // The CSV comes from the same report object as the PDF, so both show the same
                // rows.
                reportCsv = report.Csv();
                downloadBase = "gages"; downloadReport = "Inventory"; reportSuffix = $"-{evidence.AsOf:yyyy-MM-dd}";
            }
            else if (kind == "standards")
            {
                var options = JsonSerializer.Deserialize<StandardsTraceabilityOptions>(parameters.GetProperty("options"), Protocol.JsonOptions)
                    ?? throw new SidecarRequestException("InvalidRequest", "Choose the standard-use report scope.");
                var snapshot = StoreReader.ReadStandardsTraceability(path, options);
                pdf = new ReportRenderer().Render(new StandardsTraceabilityReport(snapshot, DateTimeOffset.UtcNow), SampleOrLicensedCompany(), SavedCompanyLogo(path, snapshot.Shop).Logo, ReportSampleWatermark());
                downloadBase = "recorded-use"; downloadReport = "Standards";
            }
            else if (kind == "label-batch")
            {
                var selections = JsonSerializer.Deserialize<GageLabelSelection[]>(parameters.GetProperty("gages"), Protocol.JsonOptions)
                    ?? throw new SidecarRequestException("InvalidRequest", "Choose saved gages for the batch.");
                // copies and startPosition are required; GetProperty throws when either is
                // missing.
                var copies = parameters.GetProperty("copies").GetInt32();
                var batch = StoreReader.ReadGageLabelBatch(path, selections, copies);
                // Label sheets are rendered without the company logo.
                pdf = new ReportRenderer().Render(new GageLabelReport(batch, DateTimeOffset.UtcNow, ReadLabelOptions(parameters, copies, parameters.GetProperty("startPosition").GetInt32())), SampleOrLicensedCompany(), null, ReportSampleWatermark());
                // The name carries the total label count: 3 gages with 2 copies each gives
                // "batch-6-labels".
                downloadBase = $"batch-{selections.Length * copies}-labels"; downloadReport = "Labels";
            }
            else if (kind == "gage" || kind == "label")
            {
                // Gage and label reports share one evidence read for the given gage UUID and
                // revision.
                var evidence = StoreReader.ReadGageEvidence(path, Guid.Parse(RequiredString(parameters, "gageUuid")), RequiredString(parameters, "revisionId"));
                IPrintableReport printable = kind == "label"
                    ? new GageLabelReport(evidence, DateTimeOffset.UtcNow, ReadLabelOptions(parameters, parameters.GetProperty("copies").GetInt32(), parameters.GetProperty("startPosition").GetInt32()))
                    : new GageEvidenceReport(evidence, DateTimeOffset.UtcNow);
                // As with batch labels, single label sheets are rendered without the logo; gage
                // reports include it.
                pdf = new ReportRenderer().Render(printable, SampleOrLicensedCompany(), kind == "label" ? null : SavedCompanyLogo(path, evidence.Shop).Logo, ReportSampleWatermark());
                downloadBase = evidence.Gage.Current.HumanGageId; downloadReport = kind == "label" ? "Labels" : "Gage";
            }
            else if (kind == "calibration" || kind == "failure")
            {
                var evidence = StoreReader.ReadCalibrationEvidence(path, RequiredString(parameters, "revisionId"));
                pdf = new ReportRenderer().Render(new CalibrationEvidenceReport(evidence, DateTimeOffset.UtcNow, kind == "failure"), SampleOrLicensedCompany(), SavedCompanyLogo(path, evidence.Shop).Logo, ReportSampleWatermark());
                // An affected-work report reuses calibration evidence, with the boolean flag set,
                // and gets the "Affected-work" prefix. A missing frozen gage id falls back to
                // "gage".
                downloadBase = evidence.Facts.FrozenHumanGageId ?? "gage"; downloadReport = kind == "failure" ? "Affected-work" : "Calibration"; reportSuffix = $"-{evidence.Facts.PerformedOn:yyyy-MM-dd}";
            }
            else throw new SidecarRequestException("InvalidRequest", "Choose a gage, calibration, affected-work, standards traceability or label report.");
            // The limit is 25 × 1,048,576 = 26,214,400 bytes, checked separately for the PDF and
            // the CSV. The check runs before caching, so an oversized report is never stored.
            if (pdf.Length > 25 * 1_048_576 || (reportCsv is { Length: > 25 * 1_048_576 }))
                throw new SidecarRequestException("Report.TooLarge", "This report exceeds the 25 MB preview limit. No records or files have changed.");
            // The cache holds at most four reports. Before each add, the oldest entries by
            // CreatedAt are evicted until three remain, so a fifth prepare drops the earliest.
            while (calibrationReports.Count >= 4)
                calibrationReports.Remove(calibrationReports.MinBy(p => p.Value.CreatedAt).Key);
            // The token is 32 hex digits. Its first 8 go into the file name, so two prepares of
            // the same record produce different names.
            var token = Guid.NewGuid().ToString("N");
            // The base is cut to 80 characters, and every character except ASCII letters, digits,
            // '-' and '_' becomes '_'. For example, "G 12/A" becomes "G_12_A", giving a name like
            // "Gage-G_12_A-1a2b3c4d.pdf".
            var baseName = new string(downloadBase.Take(80).Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
            var filename = $"{downloadReport}-{baseName}{reportSuffix}-{token[..8]}.pdf";
            calibrationReports.Add(token, new CachedCalibrationReport(scope, filename, pdf, DateTimeOffset.UtcNow, reportCsv));
            // The scope hash goes back with the token so the client can send it as expectedScope
            // on its next prepare.
            return new PreparedCalibrationReport(token, filename, hash);
        }
        // The action is validated before the token is read, so an unknown action fails even
        // without a token.
        if (action is not ("preview" or "export" or "exportCsv" or "email" or "release")) throw new SidecarRequestException("InvalidRequest", "Choose a saved calibration report action.");
        var token2 = RequiredString(parameters, "token");
        if (action == "release")
        {
            // Release succeeds even when the token is unknown or already pruned, so calling it
            // twice is harmless.
            calibrationReports.Remove(token2);
            return new { released = true };
        }
        // A token is missing here after the 15-minute expiry, a scope change, eviction by a newer
        // prepare, or a release.
        if (!calibrationReports.TryGetValue(token2, out var cached))
            throw new SidecarRequestException("Report.Expired", "This report preview expired or the database/account changed. Close it and prepare the report again.");
        if (action == "email") return attachmentAccess.EmailReport(cached.Filename, cached.Pdf);
        if (action == "exportCsv")
        {
            // Only the inventory branch of prepare stores CSV bytes.
            if (cached.Csv is null) throw new SidecarRequestException("InvalidRequest", "CSV is available for the inventory report.");
            // The CSV reuses the PDF's file name with the extension changed, so both exports pair
            // up.
            return attachmentAccess.ExportReport(path, Path.ChangeExtension(cached.Filename, ".csv"), cached.Csv, allowOverwrite: true);
        }
        if (action == "export") return attachmentAccess.ExportReport(path, cached.Filename, cached.Pdf, allowOverwrite: true);
        // Anything reaching this line is "preview"; a missing page means page 0.
        return AttachmentPreview.Render(cached.Pdf, "application/pdf", parameters.TryGetProperty("page", out var pageProperty) ? pageProperty.GetInt32() : 0);
    }

    /// <summary>
    /// Builds label options from the request. layout, content, includeDescription, customWidth and
    /// customHeight are required. includeQr is false unless the request sends true. Font scale and
    /// QR position treat a missing, null or empty string the same, falling back to "normal" and
    /// "right". Field prefixes stay on unless the request sends exactly JSON false.
    /// </summary>
    private static GageLabelOptions ReadLabelOptions(JsonElement parameters, int copies, int start) =>
        new(RequiredString(parameters, "layout"), RequiredString(parameters, "content"), copies, start,
            parameters.GetProperty("includeDescription").GetBoolean(),
            parameters.TryGetProperty("includeQr", out var qr) && qr.GetBoolean(),
            parameters.TryGetProperty("barcode", out var code) ? code.GetString() : null,
            parameters.TryGetProperty("fields", out var fields) ? JsonSerializer.Deserialize<string[]>(fields, Protocol.JsonOptions) : null,
            RequiredDouble(parameters, "customWidth"), RequiredDouble(parameters, "customHeight"),
            parameters.TryGetProperty("customUnit", out var unit) ? unit.GetString() : null,
            // Older clients never sent these; serializer defaults preserve the pre-style labels and existing references.
            (parameters.TryGetProperty("fontScale", out var scale) ? scale.GetString() : null) is { Length: > 0 } fontScale ? fontScale : "normal",
            (parameters.TryGetProperty("qrPosition", out var position) ? position.GetString() : null) is { Length: > 0 } qrPosition ? qrPosition : "right",
            !parameters.TryGetProperty("showFieldPrefixes", out var prefixes) || prefixes.ValueKind != JsonValueKind.False);

    internal JsonElement GetCalibrationRecord(JsonElement parameters) =>
        JsonSerializer.SerializeToElement(StoreReader.ReadCalibrationRecord(RequireOpenStorePath(), RequiredString(parameters, "revisionId")), CalibrationJson);

    internal CalibrationWriteResult SaveCalibrationRecord(JsonElement parameters) => WriteCalibrationRecord(parameters, "save");

    /// <summary>
    /// Parses the record as a "save", so the correction preview applies the same input rules a real
    /// save would.
    /// </summary>
    internal CalibrationCorrectionReview PreviewCalibrationCorrection(JsonElement parameters)
    {
        var input = ReadCalibrationSaveInput(parameters, "save");
        return StoreReader.PreviewCalibrationCorrection(RequireOpenStorePath(), input);
    }

    internal JsonElement PreviewReadingLimits(JsonElement parameters)
    {
        var path = RequireOpenStorePath();
        var revision = RequiredString(parameters, "revisionId");
        // Rejects a missing or non-array readings value and anything over 2,000 rows, before any
        // row is parsed.
        if (!parameters.TryGetProperty("readings", out var readings) || readings.ValueKind != JsonValueKind.Array || readings.GetArrayLength() > 2000)
            throw new SidecarRequestException("InvalidRequest", "Provide up to 2,000 readings for a limit comparison.");
        // Malformed numbers belong to the one row being typed, not the rest of the sheet.
        var parsed = new List<CalibrationReadingInput>();
        // parsedIndexes maps a position in parsed back to the row's original index. If rows 0, 1
        // and 2 arrive and row 1 is malformed, parsed holds rows 0 and 2 and parsedIndexes is [0,
        // 2].
        var parsedIndexes = new List<int>();
        // The result has one slot per submitted row. Failed rows are filled in the catch below,
        // and parsed rows are filled from the store's previews.
        var previews = new ReadingLimitPreview[readings.GetArrayLength()];
        foreach (var (row, index) in readings.EnumerateArray().Select((row, index) => (row, index)))
            try
            {
                var reading = JsonSerializer.Deserialize<CalibrationReadingInput>(row, CalibrationJson)
                    ?? throw new JsonException("A reading is required.");
                parsed.Add(reading);
                parsedIndexes.Add(index);
            }
            catch (Exception error) when (error is SidecarRequestException or JsonException)
            {
                var message = error is SidecarRequestException request
                    ? request.Message
                    : "Check this row's numbers and repeat readings. Use a decimal number for each numeric reading.";
                previews[index] = new ReadingLimitPreview(index, "", [
                    new ReadingLimitResult(null, null, null, "Could not check limits", "Could not check limits", message)
                ]);
            }
        // Only parsed rows go to the store, and the code reads each returned ReadingIndex as a
        // position in parsed.
        foreach (var preview in StoreReader.PreviewReadingLimits(path, revision, parsed))
        {
            var sourceIndex = parsedIndexes[preview.ReadingIndex];
            // Following the example, a preview with ReadingIndex 1 lands in slot 2 with its index
            // rewritten to 2, so the client can match it to the row it typed.
            previews[sourceIndex] = preview with { ReadingIndex = sourceIndex };
        }
        return JsonSerializer.SerializeToElement(previews, CalibrationJson);
    }

    internal JsonElement GetCalibrationStart(JsonElement parameters)
    {
        var path = RequireOpenStorePath();
        var gageUuid = RequiredGuid(parameters, "gageUuid");
        var gage = StoreReader.ReadGageRecord(path, gageUuid, true);
        var current = gage.Current;
        // Calendar day from the opened shop, not the host's date, so suggestions match the intake clock.
        var template = StoreReader.NewCalibrationRecord(path, gageUuid, ResolveAsOf(parameters, ReadOpenShop()));
        // inProgressRevisionId is the first calibration in the Started state, or null when there
        // is none or Calibrations is null.
        return JsonSerializer.SerializeToElement(new
        {
            record = template,
            current.HumanGageId,
            current.Description,
            current.Status,
            current.TestPoints,
            current.Procedures,
            warnings = StoreReader.ReadCustody(path, gageUuid).CheckoutWarnings,
            inProgressRevisionId = gage.Calibrations?.FirstOrDefault(r => r.State == CalibrationState.InProgress)?.RevisionId
        }, CalibrationJson);
    }

    /// <summary>
    /// Starting shares the save path, so the writer call is SaveCalibrationRecord, and an approval
    /// is rejected for this action.
    /// </summary>
    internal CalibrationWriteResult StartCalibration(JsonElement parameters) => WriteCalibrationRecord(parameters, "start");

    internal CalibrationWriteResult CompleteCalibration(JsonElement parameters) => WriteCalibrationRecord(parameters, "complete");

    /// <summary>
    /// The proposal is parsed before the action is checked, so a missing or null proposal fails
    /// even for an unknown action. "preview" only reads; "release" runs the checks below in order
    /// before opening a writer.
    /// </summary>
    internal object VerificationReleaseAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        var proposal = JsonSerializer.Deserialize<VerificationReleaseProposal>(parameters.GetProperty("proposal"), Protocol.JsonOptions)
                       ?? throw new SidecarRequestException("InvalidRequest", "A release proposal is required.");
        var path = RequireOpenStorePath();
        if (action == "preview") return StoreReader.PreviewVerificationRelease(path, proposal);
        if (action != "release") throw new SidecarRequestException("InvalidRequest", "Unknown check release action.");
        // The phone and draft checks run before dbMark is taken or the writer is opened, so a
        // rejected release opens nothing.
        RequirePhoneClosed();
        DemandNoApprovalFileDrafts(proposal.CalibrationRevisionId, proposal.GageRevisionId);
        // When the release names a passing record, that record's revision is checked for drafts
        // too, against the same gage revision.
        if (proposal.PassingRecordRevisionId is not null) DemandNoApprovalFileDrafts(proposal.PassingRecordRevisionId, proposal.GageRevisionId);
        // dbMark is taken before the writer opens and is passed to the write call.
        var dbMark = Recorder();
        using var writer = StoreWriter.Open(path, Program.CurrentActor());
        ActorSnapshot? elevator = null;
        // A non-empty username means another account approves the release. The credentials are
        // checked with the writer's AuthenticateAccess, and the current actor is copied with that
        // account's revision id and display name. Without a username, elevator stays null.
        if (parameters.TryGetProperty("username", out var username) && !string.IsNullOrEmpty(username.GetString()))
        {
            var account = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor());
            elevator = Program.CurrentActor() with { AccountRevisionId = account.RevisionId, DisplayName = account.DisplayName };
        }
        return writer.ReleaseVerificationCheck(proposal, RequiredString(parameters, "reviewHash"), dbMark, elevator);
    }

    /// <summary>
    /// Uses the same preview-or-commit sequence as VerificationReleaseAction, with one draft check
    /// for the calibration and gage revisions, and commits through CorrectCalibrationDate.
    /// </summary>
    internal object CalibrationDateAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        var proposal = JsonSerializer.Deserialize<CalibrationDateProposal>(parameters.GetProperty("proposal"), Protocol.JsonOptions)
                       ?? throw new SidecarRequestException("InvalidRequest", "A date correction is required.");
        var path = RequireOpenStorePath();
        if (action == "preview") return StoreReader.PreviewCalibrationDateCorrection(path, proposal);
        if (action != "correct") throw new SidecarRequestException("InvalidRequest", "Unknown date correction action.");
        RequirePhoneClosed();
        DemandNoApprovalFileDrafts(proposal.CalibrationRevisionId, proposal.GageRevisionId);
        var dbMark = Recorder();
        using var writer = StoreWriter.Open(path, Program.CurrentActor());
        ActorSnapshot? elevator = null;
        if (parameters.TryGetProperty("username", out var username) && !string.IsNullOrEmpty(username.GetString()))
        {
            var account = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor());
            elevator = Program.CurrentActor() with { AccountRevisionId = account.RevisionId, DisplayName = account.DisplayName };
        }
        return writer.CorrectCalibrationDate(proposal, RequiredString(parameters, "reviewHash"), dbMark, elevator);
    }

    /// <summary>
    /// Same sequence as the date correction, committing through CorrectCalibrationResult instead.
    /// </summary>
    internal object CalibrationResultAction(JsonElement parameters)
    {
        var action = RequiredString(parameters, "action");
        var proposal = JsonSerializer.Deserialize<CalibrationResultProposal>(parameters.GetProperty("proposal"), Protocol.JsonOptions)
                       ?? throw new SidecarRequestException("InvalidRequest", "A result correction is required.");
        var path = RequireOpenStorePath();
        if (action == "preview") return StoreReader.PreviewCalibrationResultCorrection(path, proposal);
        if (action != "correct") throw new SidecarRequestException("InvalidRequest", "Unknown result correction action.");
        RequirePhoneClosed();
        DemandNoApprovalFileDrafts(proposal.CalibrationRevisionId, proposal.GageRevisionId);
        var dbMark = Recorder();
        using var writer = StoreWriter.Open(path, Program.CurrentActor());
        ActorSnapshot? elevator = null;
        if (parameters.TryGetProperty("username", out var username) && !string.IsNullOrEmpty(username.GetString()))
        {
            var account = writer.AuthenticateAccess(Credentials(parameters), Program.CurrentActor());
            elevator = Program.CurrentActor() with { AccountRevisionId = account.RevisionId, DisplayName = account.DisplayName };
        }
        return writer.CorrectCalibrationResult(proposal, RequiredString(parameters, "reviewHash"), dbMark, elevator);
    }

    /// <summary>
    /// Completion review takes the record without inline file bytes; any Files value causes a
    /// rejection before the store is read.
    /// </summary>
    internal CalibrationCompletionPreview PreviewCalibrationCompletion(JsonElement parameters)
    {
        var input = JsonSerializer.Deserialize<CalibrationRecordInput>(parameters.GetProperty("record"), CalibrationJson)
                    ?? throw new SidecarRequestException("InvalidRequest", "A calibration record is required for completion review.");
        if (input.Files is not null) throw new SidecarRequestException("InvalidRequest", "Completion review does not accept inline file bytes.");
        return StoreReader.PreviewCalibrationCompletion(RequireOpenStorePath(), input);
    }

    /// <summary>
    /// Shared by start, save and complete. The record is parsed before dbMark is taken and the
    /// writer opened, so a malformed record opens nothing. "complete" goes to
    /// CompleteCalibrationRecord, and every other action goes to SaveCalibrationRecord.
    /// </summary>
    private CalibrationWriteResult WriteCalibrationRecord(JsonElement parameters, string action)
    {
        var input = ReadCalibrationSaveInput(parameters, action);
        var dbMark = Recorder();
        using var writer = StoreWriter.Open(RequireOpenStorePath(), Program.CurrentActor());
        CalibrationCorrectionAuthorization? correction = null;
        // An approval object that is present and not JSON null carries its own credentials and
        // reviewHash; they are read from the approval object, not the top-level parameters.
        if (parameters.TryGetProperty("approval", out var approval) && approval.ValueKind != JsonValueKind.Null)
        {
            // Approval is allowed only with "save"; for "start" or "complete" it throws before the
            // credentials are checked.
            if (action != "save") throw new SidecarRequestException("InvalidRequest", "Correction approval applies only to Save on completed work.");
            var account = writer.AuthenticateAccess(Credentials(approval), Program.CurrentActor());
            correction = new CalibrationCorrectionAuthorization(RequiredString(approval, "reviewHash"), Program.CurrentActor() with
            {
                AccountRevisionId = account.RevisionId,
                DisplayName = account.DisplayName
            });
        }
        // A completion never receives the correction authorization; only a save can pass one, and
        // it is null when no approval was sent.
        return action == "complete"
            ? writer.CompleteCalibrationRecord(input, dbMark)
            : writer.SaveCalibrationRecord(input, dbMark, correction);
    }
}
