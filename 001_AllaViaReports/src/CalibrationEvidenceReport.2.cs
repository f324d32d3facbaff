using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AllaVia.Store;

namespace AllaVia.Reports;

public sealed class CalibrationEvidenceReport : IPrintableReport
{
    /// <summary>
    /// Set once from the constructor: the evidence snapshot, the generation time, the
    /// failure-review flag and the certificate input.
    /// </summary>
    private CalibrationEvidenceSnapshot an;
    private DateTimeOffset ao;
    private bool ap;
    private CertificateRenderInput? aq;

    /// <summary>
    /// A certificate input selects certificate mode. failureReview selects the affected-work
    /// review. Compose rejects the two together.
    /// </summary>
    public CalibrationEvidenceReport(
        CalibrationEvidenceSnapshot evidence,
        DateTimeOffset generatedAtUtc,
        bool failureReview = false,
        CertificateRenderInput? certificate = null)
    {
        an = evidence;
        ao = generatedAtUtc;
        ap = failureReview;
        aq = certificate;
    }

    private bool IsCheck => VerificationChecks.IsCheck(an.Calibration.Record.WorkType);

    /// <summary>
    /// Turns a store integrity failure into a report-data error with the same message, so callers
    /// only handle ReportRenderException.
    /// </summary>
    private static RestrictedUseInput? ReadRestrictedRange(ManagerApprovalRequest request)
    {
        try
        {
            return RestrictedUse.ReadRange(request);
        }
        catch (StoreIntegrityException exception)
        {
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, exception.Message);
        }
    }

    /// <summary>
    /// Precedence: a certificate input always wins, then failure review, then check versus
    /// calibration.
    /// </summary>
    public string Title => aq is null ? ap ? "Failure and affected-work review" : IsCheck ? "Verification check record" : "Calibration record" : "Calibration certificate";

    /// <summary>
    /// Requires a Current record plus one of these: an outcome of exactly "Fail" (case-sensitive
    /// here), a structured affected-work review, or at least one earlier disposition entry. Null
    /// earlier evidence counts as none.
    /// </summary>
    public static bool CanReviewFailure(CalibrationRecordView view) =>
        view.State == CalibrationState.Current && (
            view.Record.Outcome == "Fail" ||
            view.Record.AffectedWorkReview is not null ||
            view.EarlierReviewEvidence?.Count > 0);

    /// <summary>
    /// Null or whitespace becomes "Not recorded". Timestamps are converted to UTC, and all
    /// formatting uses the invariant culture, so 1.5m prints "1.5" under any system locale.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => "Not recorded",
        string text when string.IsNullOrWhiteSpace(text) => "Not recorded",
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset time => time.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!
    };

    /// <summary>
    /// Breaks only runs of 49 or more non-whitespace characters, into 48-rune lines split by
    /// newlines. A 100-character token becomes lines of 48, 48 and 4. A 48-character token is left
    /// as is. Splitting by rune keeps surrogate pairs whole.
    /// </summary>
    private static string Wrap(string value) => Regex.Replace(value, @"\S{49,}", match =>
        string.Join("\n", match.Value.EnumerateRunes().Chunk(48).Select(chunk =>
            string.Concat(chunk.Select(r => r.ToString())))));

    /// <summary>
    /// True only when dateSource equals "shop_selected_at_completion". It is read from
    /// completionInputs when that property exists, otherwise from the root. Blank, malformed or
    /// non-object JSON gives false and does not fail the report.
    /// </summary>
    private static bool WasDateChosenAtCompletion(string? snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot))
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(snapshot);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            // When completionInputs is present, the root object is not consulted even if it also
            // has dateSource. A non-object completionInputs gives false.
            if (root.TryGetProperty("completionInputs", out var atCompletion))
            {
                root = atCompletion;
            }
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("dateSource", out var source) &&
                   source.ValueKind == JsonValueKind.String &&
                   source.GetString() == "shop_selected_at_completion";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public void Compose(ReportDocumentBuilder document)
    {
        var view = an.Calibration;
        var record = view.Record;
        var facts = an.Facts;
        // A certificate is refused unless every check holds: no failure-review mode, the current
        // revision in Current state, work type Calibration, a Pass or Fail outcome (any case), the
        // same snapshot instance the certificate input was built from, and a non-blank number and
        // issuer. Loosening any one allows a certificate for evidence it was not issued against.
        if (aq is not null &&
            (ap ||
             !view.IsCurrent ||
             facts.State != CalibrationState.Current ||
             !facts.WorkType.Equals("Calibration", StringComparison.OrdinalIgnoreCase) ||
             (!facts.Outcome.Equals("Pass", StringComparison.OrdinalIgnoreCase) && !facts.Outcome.Equals("Fail", StringComparison.OrdinalIgnoreCase)) ||
             aq.Evidence != an ||
             string.IsNullOrWhiteSpace(aq.CertificateNumber) ||
             string.IsNullOrWhiteSpace(aq.IssuedBy)))
        {
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "A certificate requires the reviewed completed Pass or Fail revision and its issuance details.");
        }
        bool certificateFail = aq is not null && facts.Outcome.Equals("Fail", StringComparison.OrdinalIgnoreCase);
        // A restriction belongs to this report only when it is available and was recorded against
        // this exact calibration revision. A restriction from another revision gives null here.
        var frozenRestriction = view.CurrentRestrictedUse is { Available: true } restriction &&
                                restriction.CalibrationRevisionId == facts.RevisionId
            ? restriction : null;
        // Only releases tied to the frozen restriction's approval revision count: recorded
        // restricted releases, or restricted-release requests whose decision is exactly "approve".
        // This array drives the FAIL banner wording, the certificate header and the "at report
        // generation or issuance" label below.
        var restrictedReleases = an.Approvals.Where(a =>
            a.Request.RevisionId == frozenRestriction?.ApprovalRevisionId &&
            (a.Request.Kind == "recorded-restricted-release" ||
             (a.Request.Kind == "restricted-release" && a.Decision?.Decision == "approve"))).ToArray();
        // Runs after the certificate check, so a certificate combined with failure-review mode is
        // rejected by that check first.
        if (ap && !CanReviewFailure(view))
        {
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose a completed saved record with a failed result or recorded affected-work evidence. In-progress and inactive records use Report / PDF.");
        }

        document.AddTitle(Title);
        document.AddParagraph(Wrap(an.Shop.DisplayName), emphasized: true);
        if (!string.IsNullOrWhiteSpace(an.Shop.LegalName))
        {
            Field("Legal name", an.Shop.LegalName);
        }
        document.AddParagraph(aq is null ? "Shop and licensed-to names are current at report generation; calibration evidence below belongs to the selected saved revision." : "Shop identity, wording and calibration evidence are frozen at issuance. The original issued PDF is retained unchanged.");
        if (aq is not null)
        {
            Field("Certificate number", aq.CertificateNumber);
            Field("Issued at", aq.IssuedAtUtc);
            Field("Issued by (not necessarily the performer)", aq.IssuedBy);
            if (aq.ReplacesCertificateNumber is not null)
            {
                document.AddParagraph(Wrap("REPLACEMENT for certificate " + aq.ReplacesCertificateNumber), emphasized: true);
                Field("Reason for replacement", aq.ReplacementReason);
                document.AddParagraph("The replaced document remains in certificate history with its original number and PDF unchanged.");
            }
            Field("Linked register gage ID", view.HumanGageId);
            document.AddParagraph("This certificate describes the identified saved calibration, not the gage's current availability or permission to use it. Check current status and certificate history before use. No accreditation is claimed.");
            if (certificateFail)
            {
                document.AddParagraph(restrictedReleases.Length == 0
                    ? "FAIL - NOT FOR USE. This document records failed calibration results. No next calibration due date is assigned by this certificate; existing dates and failure holds are unchanged."
                    : "FAIL - FULL RANGE NOT RELEASED. A separate restricted-use review was recorded. The original result remains Fail. Check the current gage record before use; this certificate does not establish current availability.", emphasized: true);
                foreach (var approval in restrictedReleases)
                {
                    // The range is read again from each selected release request. An integrity
                    // failure surfaces as a report-data error.
                    var range = ReadRestrictedRange(approval.Request)!;
                    Field("Reviewed restricted range", RestrictedUse.Describe(range));
                    Field("Conditions of use", range.Conditions);
                }
            }
        }
        else
        {
            // Certificates print their issue time instead, so the generation time only appears in
            // other modes.
            Field("Report prepared at", ao);
        }

        string state = view.State switch
        {
            CalibrationState.InProgress => "IN PROGRESS - NOT COMPLETED",
            CalibrationState.Current => "Completed",
            CalibrationState.Void => "VOIDED",
            CalibrationState.Superseded => "SUPERSEDED",
            _ => "Unknown state"
        };
        // The first 36 runes of the trimmed ID, with CR and LF turned into spaces so the running
        // header stays on one line. A blank ID drops its header segment.
        string gageForHeader = string.Concat((facts.FrozenHumanGageId?.Trim() ?? "").EnumerateRunes().Take(36).Select(r => r.ToString())).Replace('\r', ' ').Replace('\n', ' ');
        // Normalises the casing of Pass and Fail. Any other outcome is left out of the header, and
        // even Pass or Fail is shown only for Current records.
        string? outcomeForHeader = string.Equals(record.Outcome, "Pass", StringComparison.OrdinalIgnoreCase) ? "Pass" : string.Equals(record.Outcome, "Fail", StringComparison.OrdinalIgnoreCase) ? "Fail" : null;
        string resultForHeader = state + (view.State == CalibrationState.Current && outcomeForHeader is not null ? " / " + outcomeForHeader : "");
        if (aq is null)
        {
            document.SetRunningHeader($"{(ap ? "Affected work" : IsCheck ? "Verification check" : "Calibration")} | {(gageForHeader.Length == 0 ? "" : gageForHeader + " | ")}{Text(record.PerformedOn)} | {resultForHeader}{(view.IsCurrent ? "" : " | EARLIER")}");
        }
        else
        {
            // Long numbers keep both ends. A 50-character number prints its first 27 characters,
            // "...", and its last 14, giving 44 in all, the same cap as untruncated numbers.
            string numberForHeader = aq.CertificateNumber.Length <= 44 ? aq.CertificateNumber
                : aq.CertificateNumber[..27] + "..." + aq.CertificateNumber[^14..];
            // For example "Certificate | C-101 | FAIL - RESTRICTED RANGE | 2024-03-05". The issue
            // date always prints as a UTC-free calendar date.
            document.SetRunningHeader($"Certificate | {numberForHeader}{(certificateFail ? (restrictedReleases.Length == 0 ? " | FAIL - NOT FOR USE | " : " | FAIL - RESTRICTED RANGE | ") : " | Pass | ")}{aq.IssuedAtUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        }
        document.AddParagraph(
            aq is null ? $"{state} | {(view.IsCurrent ? "Current saved revision" : "EARLIER SAVED REVISION")}" : "Completed | Current saved revision at issuance",
            emphasized: true);
        document.AddParagraph(aq is null ? "Saved records only. Unsaved edits and received file drafts are excluded. This is not a newly issued certificate or a claim of accreditation." : "Saved records only. Unsaved edits and received file drafts are excluded. Blank evidence is shown as not recorded; issuance does not fill in missing observations.");
        Field("Gage ID at calibration", facts.FrozenHumanGageId);
        Field("Description at calibration", facts.FrozenDescription);
        Field("Model / serial at calibration", $"{Text(facts.FrozenModel)} / {Text(facts.FrozenSerialNumber)}");
        Field("Measurement unit at calibration", facts.FrozenMeasurementUnit);
        Field("Work date", record.PerformedOn);
        Field("Performed by", record.Performer?.DisplayName);
        Field("Recorded result (not inferred from readings)", record.Outcome);
        // Failed certificates omit due dates because their banner states none is assigned. The
        // date-correction section follows the same rule.
        if (!certificateFail)
        {
            Field("Next due date recorded with this saved revision (not today's due date)", IsCheck ? "Not set by a verification check" : (view.State == CalibrationState.Current ? Text(facts.DueDateAtCompletion) : "Not completed"));
        }
        // Shown only for a completed passing calibration whose due date was picked by hand at
        // completion.
        if (!IsCheck && view.State == CalibrationState.Current &&
            string.Equals(record.Outcome, "Pass", StringComparison.OrdinalIgnoreCase) &&
            WasDateChosenAtCompletion(facts.DueInputsSnapshot))
        {
            document.AddParagraph("Next due date was chosen at completion; no interval was applied.");
        }

        // Failure review puts the affected-work assessment before the measurement evidence. The
        // call near the end is skipped in this mode, so it prints only once.
        if (ap)
        {
            Field("Work date / type", $"{Text(record.PerformedOn)} / {record.WorkType}");
            Field("Recorded result (not inferred from readings)", record.Outcome);
            document.AddParagraph("This report records the saved review, not a new approval or permission to use the gage. Blank assessment fields mean not recorded, not that no work was affected. Exposure dates are not inferred from the last calibration.");
            if (record.Outcome != "Fail")
            {
                document.AddParagraph("The selected revision does not record Fail. Its retained affected-work evidence is printed without changing that result or assuming an earlier hold was released.");
            }
            if (IsCheck)
            {
                document.AddParagraph("This review concerns a verification check, not a failed full calibration. Check and calibration holds are separate.");
            }
            AffectedWork();
            Section("Supporting saved calibration evidence");
        }

        Results();
        Section("Saved work details");
        Field("Calibration revision", facts.RevisionId);
        if (aq is not null)
        {
            Field("Stable gage UUID", record.GageUuid);
        }
        Field("Recorded by", view.RecordedBy);
        Field("Recorded at", view.RecordedAtUtc);
        FieldList(("Work time (shop local)", record.PerformedLocalTime), ("Shop time zone", view.ShopTimeZoneId));
        Field("Work type", record.WorkType);
        if (IsCheck)
        {
            document.AddParagraph("This is a verification check, not a full calibration. Completing this check does not reset the full-calibration last date or next due date. A passing recheck does not itself release an earlier failed-check hold.");
        }
        FieldList(("Service provider", record.Provider?.DisplayName), ("Department", record.Department?.DisplayName), ("As-found condition", record.AsFoundCondition));
        Field("Adjustment recorded", an.AdjustmentRecorded is { } adjustmentRecorded ? adjustmentRecorded ? "Yes" : "No" : null);
        // The section appears if either statement exists. The Fail test here must match the one
        // guarding the failed-result wording below, or the heading can print with no wording under
        // it.
        if (!string.IsNullOrWhiteSpace(an.Shop.CertificateStatement) ||
            (view.State == CalibrationState.Current && record.Outcome == "Fail" && !string.IsNullOrWhiteSpace(an.Shop.FailureStatement)))
        {
            Section(aq is null ? "Current shop-supplied report wording" : "Shop-supplied certificate wording frozen at issuance");
            document.AddParagraph(aq is null ? "Wording as of report preparation, not frozen calibration evidence or an authenticated approval. It does not change the recorded result or authorize use." : "Shop-supplied wording is retained with this issuance. It is not an authenticated approval and does not change the recorded result or authorize use.");
            Field("Shop wording revision", an.Shop.RevisionId);
            if (!string.IsNullOrWhiteSpace(an.Shop.CertificateStatement))
            {
                Field("Calibration report wording", an.Shop.CertificateStatement);
            }
            if (view.State == CalibrationState.Current && record.Outcome == "Fail" && !string.IsNullOrWhiteSpace(an.Shop.FailureStatement))
            {
                Field("Failed-result wording", an.Shop.FailureStatement);
            }
            Section("Saved work details (continued)");
        }
        FieldList(("Findings / notes", record.Findings), ("Required action", record.ActionRequired), ("Certificate number supplied", record.CertificateNumber), ("Certificate issuer supplied", record.CertificateIssuer));
        Field("Schedule meaning captured with this record", facts.ScheduleMeaningAtCompletion);
        FieldList(("Uncertainty value", record.UncertaintyValue), ("Uncertainty unit", record.UncertaintyUnit), ("Uncertainty kind", record.UncertaintyKind));
        // SingleOrDefault throws if two saved versions share the viewed revision ID. Null versions
        // give no revision reason.
        var current = view.SavedVersions?.SingleOrDefault(v => v.RevisionId == view.RevisionId);
        Field("Revision reason", current?.RevisionReason);
        if (view.ImportedCompletion is { } imported)
        {
            Section("Imported completion availability");
            document.AddParagraph("The status before the imported work and its original start time were not recorded. These are the availability decisions at completion, not the gage's current release status.");
            Field("Unfinished calibration revision completed", imported.PreviousCalibrationRevisionId);
            Field("Availability at completion review", imported.AvailabilityAtReview ?? "Blank");
            // Tells "not chosen" apart from a deliberately chosen blank status.
            Field("Chosen return status", !imported.StatusWasChosen ? "Not chosen - failed completion" : imported.ChosenStatus ?? "Blank (explicitly chosen)");
            Field("Availability recorded at completion", imported.AvailabilityAfterCompletion ?? "Blank");
            document.AddParagraph("A chosen return status is not Manager approval to release an existing failure hold. Later corrections and release decisions are recorded separately.");
        }
        // Only corrections recorded by this revision are printed. Null corrections print none.
        foreach (var correction in view.DateCorrections?.Where(c => c.CalibrationRevisionId == facts.RevisionId) ?? [])
        {
            Section("Date correction recorded by this revision");
            // Unlike the due-input snapshot above, a malformed snapshot or a missing property here
            // throws and ends the render. It is not turned into a ReportRenderException.
            using var document2 = JsonDocument.Parse(correction.SnapshotJson);
            var root = document2.RootElement;
            Field("Original calibration date", root.GetProperty("originalDate").GetString());
            Field("Corrected calibration date", record.PerformedOn);
            if (!certificateFail)
            {
                Field("Previous current due date", root.GetProperty("originalDueDate").GetString());
                Field("Recalculated next due date", root.GetProperty("nextDueDate").GetString());
            }
            Field("Requested by", correction.RequestedBy);
            Field("Date correction reason", correction.Reason);
            Field("Date correction approved by", correction.ApprovedBy ?? "Open editing - no authenticated Manager approval");
            Field("Correction recorded at", correction.RecordedAtUtc);
            Field("Original calibration revision", correction.PreviousCalibrationRevisionId);
            document.AddParagraph("The original dates and evidence remain in history. This date-only correction does not reapprove the result, readings or affected-work assessment.");
        }
        Section("Costs, references and environment");
        FieldList(
            ("Estimated / actual hours", record.EstimatedHours is null && record.ActualHours is null ? null : $"{Text(record.EstimatedHours)} / {Text(record.ActualHours)}"),
            ("Estimated / actual cost (currency not specified)", record.EstimatedCost is null && record.ActualCost is null ? null : $"{Text(record.EstimatedCost)} / {Text(record.ActualCost)}"),
            ("Account", record.AccountReference),
            ("Job", record.JobReference),
            ("Purchase order", record.PurchaseOrder),
            ("Customer reference", record.CustomerReference));
        foreach (var environment in record.Environment ?? [])
        {
            Field(environment.Kind, Text(environment.Value) + " " + environment.Unit);
            if (environment.Note is not null)
            {
                Field("Observation note", environment.Note);
            }
        }
        // True for a null list as well as an empty one.
        if (record.Environment?.Count is not > 0)
        {
            document.AddParagraph("No environment observations recorded.");
        }
        Section("Reference standards - recorded at use");
        document.AddParagraph("These are saved observations, not a check of the standards' current status or certificate validity.");
        foreach (var standard in record.Standards ?? [])
        {
            DescribeStandard(standard);
        }
        if (record.Standards?.Count is not > 0)
        {
            document.AddParagraph("No whole-calibration standard-use evidence recorded. Reading-specific evidence follows where present.");
        }

        Section("Measurement plan and details");
        document.AddParagraph("Recorded results are separate from numeric limit checks. Only saved comparisons are printed; old readings are not recalculated for this report. Comparisons use the preceding method unless another is shown.");
        if (view.Points.Count == 0)
        {
            document.AddParagraph("No measurement points were frozen with this record.");
        }
        // These three variables carry across all points and readings, so an unchanged comparison
        // rule and explanation are printed once. Observe updates them, and an observation without
        // a saved comparison resets the chain so the next one prints its method again.
        int pointNumber = 0;
        bool hasPreviousMethod = false;
        string? previousRule = null;
        string? previousExplanation = null;
        foreach (var item in view.Points)
        {
            var point = item.Point;
            Section($"Point {++pointNumber}: {Wrap(point.Name)}");
            FieldList(("Kind / unit / tolerance kind", $"{point.Kind} / {Text(point.Unit)} / {point.ToleranceKind}"), ("Nominal / minimum / maximum", $"{Text(point.Nominal)} / {Text(point.Minimum)} / {Text(point.Maximum)}"), ("Lower / upper tolerance", point.LowerTolerance is null && point.UpperTolerance is null ? null : $"{Text(point.LowerTolerance)} / {Text(point.UpperTolerance)} ({point.ToleranceKind})"), ("Recorded decimal precision", point.DecimalPrecision));
            if (point.Comments is not null)
            {
                Field("Point notes", point.Comments);
            }
            if (point.FormulaText is not null)
            {
                Field("Retained formula (not executed by this report)", point.FormulaText);
            }
            foreach (var required in item.RequiredStandards)
            {
                Field("Planned standard (not proof of use)", $"{required.HumanGageIdAtFreeze}; {Text(required.TraceabilityIdentifierAtFreeze)}; {Text(required.RequirementNote)}");
            }

            // Readings are matched by point revision and printed in Sequence order. The results
            // table uses the same filter and order, so reading numbers agree.
            var readings = (record.Readings ?? []).Where(r => r.PointRevisionId == point.RevisionId).OrderBy(r => r.Sequence).ToArray();
            if (readings.Length == 0)
            {
                document.AddParagraph("No readings recorded for this point.");
            }
            int number = 0;
            foreach (var reading in readings)
            {
                document.AddParagraph($"Reading {++number}", emphasized: true);
                Field("Reading unit / original precision", Text(reading.Unit) + " / " + Text(reading.OriginalPrecision));
                Field("Operator-recorded result", reading.EvaluatedResult);
                if (reading.LimitedUseMinimum is not null || reading.LimitedUseMaximum is not null || reading.LimitedUseReason is not null)
                {
                    Field("Limited-use minimum / maximum", Text(reading.LimitedUseMinimum) + " / " + Text(reading.LimitedUseMaximum));
                    Field("Limited-use reason", reading.LimitedUseReason);
                }
                Observe("Main observation", null, reading.AsFoundValue, reading.AsLeftValue, reading.AttributeResult, reading.AttributeReadings);
                foreach (var repeat in reading.Repeats ?? [])
                {
                    Observe($"Repeat {repeat.RepeatNumber}", repeat.RepeatNumber, repeat.AsFoundValue, repeat.AsLeftValue, repeat.AttributeResult, repeat.AttributeReadings);
                }
                foreach (var standard in reading.Standards ?? [])
                {
                    DescribeStandard(standard);
                }

                void Observe(string label, int? repeat, decimal? found, decimal? left, string? legacy, AttributeReadingInput? attributes)
                {
                    // Values up to 12 characters already show whole in the results table, which
                    // splits longer ones with zero-width spaces every 12 runes. Longer values, and
                    // all attribute-related observations, are repeated here on one line.
                    if (point.Kind == TestPointKind.Attribute || attributes is not null || legacy is not null || Text(found).Length > 12 || Text(left).Length > 12)
                    {
                        Field(label + " - numeric as found / as left", Text(found) + " / " + Text(left));
                    }
                    // A null repeat number matches the main observation. SingleOrDefault throws if
                    // two saved evaluations share a reading revision and repeat number.
                    var evaluation = view.LimitEvaluations?.SingleOrDefault(e => e.ReadingRevisionId == reading.ReadingRevisionId && e.RepeatNumber == repeat);
                    if (evaluation is null)
                    {
                        document.AddParagraph(label + ": No saved numeric comparison for this observation.");
                        hasPreviousMethod = false;
                        return;
                    }
                    bool repeatsMethod = hasPreviousMethod && StringComparer.Ordinal.Equals(previousRule, evaluation.RuleVersion) && StringComparer.Ordinal.Equals(previousExplanation, evaluation.Explanation);
                    if (!repeatsMethod)
                    {
                        document.AddParagraph(label + " comparison method", emphasized: true);
                        Field("Saved comparison rule", evaluation.RuleVersion);
                    }
                    // The 12 and 20 limits match the chunk lengths used for limits and comparison
                    // text in the results table. Change them together.
                    if (Text(evaluation.LowerLimit).Length > 12 || Text(evaluation.UpperLimit).Length > 12)
                    {
                        Field($"{label} - compared lower / upper limit", Text(evaluation.LowerLimit) + " / " + Text(evaluation.UpperLimit));
                    }
                    if (evaluation.AsFound.Length > 20 || evaluation.AsLeft.Length > 20)
                    {
                        Field($"{label} - comparison as found / as left", $"{evaluation.AsFound} / {evaluation.AsLeft}");
                    }
                    if (!repeatsMethod)
                    {
                        Field("Comparison explanation", evaluation.Explanation);
                    }
                    previousRule = evaluation.RuleVersion;
                    previousExplanation = evaluation.Explanation;
                    hasPreviousMethod = true;
                }
            }
        }

        Section("Frozen work-instruction references");
        document.AddParagraph("Reference manifest only; instruction documents remain available from this saved calibration's Work instructions page.");
        foreach (var document2 in view.Instructions)
        {
            Field("Instruction", $"{document2.Identity} / {document2.Revision} / {document2.Title}");
            Field("Media type / stored bytes", document2.MediaType + " / " + Text(document2.ByteLength));
        }
        if (view.Instructions.Count == 0)
        {
            document.AddParagraph("No instruction documents were saved with this calibration.");
        }
        if (view.ImportedInstructionReferences?.Count > 0)
        {
            Section("Imported instruction references");
            document.AddParagraph("The source names these instructions, but does not establish which version was used. These references are not frozen instruction documents.");
            foreach (var reference in view.ImportedInstructionReferences)
            {
                string identity = !string.IsNullOrWhiteSpace(reference.Identity)
                    ? reference.Identity
                    : !string.IsNullOrWhiteSpace(reference.InstructionKey)
                        ? "Source instruction " + reference.InstructionKey
                        : "Instruction name not recorded";
                // The import-record part is never blank, so each reference prints at least that
                // part.
                Field("Reference", string.Join(" / ", new[] { identity, reference.Title, "Import record " + Text(reference.SourceReferenceKey) }.Where(value => !string.IsNullOrWhiteSpace(value))));
            }
        }

        if (!ap)
        {
            AffectedWork();
        }
        Manifest();

        void Field(string label, object? value) => document.AddParagraph(Wrap(label + ": " + Text(value)));
        void Section(string title) => document.AddHeading(title);
        // Present values print one per line. Missing ones are collected into a single trailing
        // line, for example "Not recorded: Account, Job.".
        void FieldList(params (string label, object? value)[] fields)
        {
            var missing = new List<string>();
            foreach (var (label, value) in fields)
            {
                // Only null and whitespace strings count as missing. Zero and other non-string
                // values still print.
                if (value is null || value is string text && string.IsNullOrWhiteSpace(text))
                {
                    missing.Add(label);
                    continue;
                }
                Field(label, value);
            }
            if (missing.Count > 0)
            {
                document.AddParagraph(Wrap("Not recorded: " + string.Join(", ", missing) + "."));
            }
        }

        void DescribeStandard(CalibrationStandardInput standard)
        {
            Field("Standard ID recorded at use", standard.HumanGageIdAtUse);
            Field("Traceability ID at use", standard.TraceabilityIdentifierAtUse);
            Field("Certificate at use", standard.CertificateNumberAtUse);
            Field("Due state / date at use", Text(standard.DueStateAtUse) + " / " + Text(standard.DueDateAtUse));
        }

        // Yields the main observation with a null repeat number, then each repeat, which is the
        // key used to find saved evaluations.
        static IEnumerable<(string label, int? repeat, decimal? found, decimal? left, string? legacy, AttributeReadingInput? attributes)> Observations(CalibrationReadingInput reading)
        {
            yield return ("Main", null, reading.AsFoundValue, reading.AsLeftValue, reading.AttributeResult, reading.AttributeReadings);
            foreach (var repeat in reading.Repeats ?? [])
            {
                yield return ($"Repeat {repeat.RepeatNumber}", repeat.RepeatNumber, repeat.AsFoundValue, repeat.AsLeftValue, repeat.AttributeResult, repeat.AttributeReadings);
            }
        }

        // Unlike Wrap, this splits every non-whitespace run longer than the given length with
        // zero-width spaces, so table cells can wrap without visible marks. A 30-character value
        // with length 12 becomes pieces of 12, 12 and 6.
        static string At(object? value, int length = 12) => Regex.Replace(Text(value), @"\S+", match =>
            string.Join("\u200B", match.Value.EnumerateRunes().Chunk(length).Select(chunk =>
                string.Concat(chunk.Select(r => r.ToString())))));

        void Results()
        {
            Section("Measurement results");
            document.AddParagraph("Saved numeric readings and comparisons.");
            var resultRows = new List<IReadOnlyList<string>>();
            int pointCount = 0;
            foreach (var item in view.Points)
            {
                pointCount++;
                int reading = 0;
                foreach (var row in (record.Readings ?? []).Where(r => r.PointRevisionId == item.Point.RevisionId).OrderBy(r => r.Sequence))
                {
                    reading++;
                    foreach (var observation in Observations(row))
                    {
                        var evaluation = view.LimitEvaluations?.SingleOrDefault(e => e.ReadingRevisionId == row.ReadingRevisionId && e.RepeatNumber == observation.repeat);
                        string unit = string.IsNullOrWhiteSpace(item.Point.Unit) ? "" : At(item.Point.Unit, 6);
                        resultRows.Add(new[] { $"{pointCount} / {reading}", observation.label, At(item.Point.Nominal, 8) + "\n" + unit, string.IsNullOrWhiteSpace(row.Unit) ? "Not\nrecorded" : At(row.Unit, 4), At(observation.found, 12), At(observation.left, 12),
                            evaluation is null ? "Not recorded" : "Lower: " + At(evaluation.LowerLimit, 12) + "\nUpper: " + At(evaluation.UpperLimit, 12), evaluation is null ? "No saved check" : "Found: " + At(evaluation.AsFound, 20) + "\nLeft: " + At(evaluation.AsLeft, 20) });
                    }
                }
            }
            if (resultRows.Count == 0)
            {
                document.AddParagraph("No readings recorded.");
            }
            else
            {
                // The eight headers, the eight cells of each row and the eight width fractions
                // must stay the same length.
                document.AddTable(["Point / reading", "Observation", "Nominal", "Reading unit", "As found", "As left", "Saved limits", "Saved comparison"], resultRows, [.6, .8, .7, .6, 1, 1, 1.2, 1.3]);
            }

            // Second pass, so attribute sections follow the table. Point and reading numbers are
            // counted the same way as in the table.
            int pointCount2 = 0;
            foreach (var item in view.Points)
            {
                pointCount2++;
                int reading = 0;
                foreach (var row in (record.Readings ?? []).Where(r => r.PointRevisionId == item.Point.RevisionId).OrderBy(r => r.Sequence))
                {
                    reading++;
                    foreach (var observation in Observations(row))
                    {
                        if (item.Point.Kind != TestPointKind.Attribute && observation.legacy is null && observation.attributes is null)
                        {
                            continue;
                        }
                        Section($"Point {pointCount2} / reading {reading} - {observation.label}: attribute results");
                        if (item.Point.Kind == TestPointKind.Attribute || observation.attributes is not null)
                        {
                            Field("Attribute as found", observation.attributes?.AsFound);
                            Field("Attribute as left", observation.attributes?.AsLeft);
                        }
                        if (observation.legacy is not null)
                        {
                            Field("Legacy attribute result (phase not recorded)", observation.legacy);
                        }
                    }
                }
            }
        }

        void AffectedWork()
        {
            Section("Affected-work assessment");
            if (record.AffectedWorkReview is { } affected)
            {
                // Unrecognised cause codes are printed as stored.
                string cause = affected.Cause switch { "incident" => "Known incident / dropped", "drift" => "Drift / wear", "unknown" => "Unknown cause", "other" => "Another cause", _ => affected.Cause };
                Field("Cause", cause);
                Field("Cause details", affected.CauseDetails);
                Field("Incident date / local time", Text(affected.IncidentOn) + " / " + Text(affected.IncidentLocalTime));
                Field("Selected known-good calibration revision", affected.KnownGoodCalibrationRevisionId);
                Field("Assessed exposure start / local time", Text(affected.ExposureStart) + " / " + Text(affected.ExposureStartLocalTime));
                Field("Assessed exposure end / local time", Text(affected.ExposureEnd) + " / " + Text(affected.ExposureEndLocalTime));
                Field("Period rationale", affected.PeriodRationale);
                Field("Affected jobs", affected.AffectedJobs);
                Field("Affected parts / products", affected.AffectedPartsProducts);
                Field("Affected inspections", affected.AffectedInspections);
                Field("Containment", affected.Containment);
                Field("Reinspection", affected.Reinspection);
                Field("Conclusions", affected.Conclusions);
                Field("Customer notification reference", affected.CustomerNotificationReference);
            }
            else
            {
                document.AddParagraph("No structured affected-work assessment recorded for this revision.");
            }
            foreach (var disposition in view.EarlierReviewEvidence ?? [])
            {
                Section("Retained legacy disposition evidence");
                Field("Affected work", disposition.AffectedWork);
                Field("Evaluation", disposition.Evaluation);
                Field("Disposition", disposition.Disposition);
                Field("Customer notification", disposition.CustomerNotificationReference);
            }

            if (IsCheck)
            {
                Section("Verification check release review");
                document.AddParagraph("A recorded release does not change the failed result, reapprove other revisions, or certify current availability. Other holds may remain.");
                // Only releases recorded against this exact check revision are listed.
                var releases = (view.VerificationReleases ?? []).Where(r => r.CalibrationRevisionId == facts.RevisionId).ToArray();
                foreach (var release in releases)
                {
                    // A missing proposal, date, availability or hold-count property throws here.
                    // otherHolds must be a JSON number that fits Int32.
                    using var document2 = JsonDocument.Parse(release.SnapshotJson);
                    var root = document2.RootElement;
                    var proposal = root.GetProperty("proposal");
                    Field("Requested by", release.RequestedBy);
                    Field("Release reviewed by", release.ApprovedBy ?? "Open editing - no authenticated Manager approval");
                    Field("Release recorded at", release.RecordedAtUtc);
                    Field("Release effective date", proposal.GetProperty("effectiveOn").GetString());
                    Field("Availability after this release", root.GetProperty("availabilityAfterRelease").GetString());
                    Field("Other failed-check holds remaining", root.GetProperty("otherHolds").GetInt32());
                    Field("Release reason", release.Reason);
                    Field("Evidence supporting release", release.EvidenceSummary);
                    Field("Supporting passing record revision", proposal.GetProperty("passingRecordRevisionId").GetString());
                    Field("Gage revision reviewed", release.ReviewedGageRevisionId);
                    Field("Release review SHA-256", release.ReviewHash);
                }
                if (releases.Length == 0)
                {
                    document.AddParagraph("No release review recorded for this exact saved check revision.");
                }
            }
            Section("Approvals and recorded releases: corrections, affected work and return to service");
            document.AddParagraph("Later or earlier revision approvals are not carried over. A recorded approval is not a new approval or a statement of current availability.");
            foreach (var approval in an.Approvals)
            {
                string kind = approval.Request.Kind;
                // Recorded kinds have no Manager decision, so the decision fields are skipped for
                // them below.
                bool recorded = kind is "recorded-release" or "recorded-restricted-release";
                bool statusUnchanged = false;
                Field("Requested action", approval.Request.Kind);
                Field(recorded ? "Recorded by / at" : "Requested by / at", $"{approval.Request.RequestedBy} / {Text(approval.Request.RequestedAtUtc)}");
                Field("Requested reason", approval.Request.Reason);
                if (recorded)
                {
                    document.AddParagraph(approval.Request.Kind == "recorded-restricted-release"
                        ? "Restricted use recorded under open editing - no authenticated Manager approval. The full result remains Fail. Calibration and due dates were unchanged."
                        : "Return to service recorded under open editing - no authenticated Manager approval. Calibration and due dates were unchanged.");
                }
                var restricted = ReadRestrictedRange(approval.Request);
                if (restricted is not null)
                {
                    // Recorded restricted releases count as approved without a decision. Only one
                    // matching the frozen restriction is labelled current.
                    bool approved = recorded || approval.Decision?.Decision == "approve";
                    bool frozenSelection = approved && restrictedReleases.Any(r => r.Request.RevisionId == approval.Request.RevisionId);
                    Field(frozenSelection ? "Restricted range at report generation or issuance" : approved ? "Earlier restricted range" : "Proposed restricted range", RestrictedUse.Describe(restricted));
                    Field("Conditions of use", restricted.Conditions);
                    Field("Verification evidence", restricted.Verification);
                    document.AddParagraph(approved
                        ? frozenSelection
                            ? "This was the selected restricted-use approval when this document was generated. The original Fail and readings are retained; check the current gage record before use."
                            : "Historical approval only. This range is no longer the available restricted range. This entry grants no current permission to use the gage."
                        : approval.Decision?.Decision == "decline"
                            ? "This range was declined. No permission to use the gage was granted."
                            : "This range is awaiting approval. No permission to use the gage has been granted.");
                }
                if (approval.Request.Kind == "result-correction")
                {
                    using var document2 = JsonDocument.Parse(approval.Request.SnapshotJson);
                    var root = document2.RootElement;
                    // A missing preservesCurrentState property means false. A value that is
                    // present must be a JSON boolean, or GetBoolean throws.
                    statusUnchanged = root.TryGetProperty("preservesCurrentState", out var preserved) && preserved.GetBoolean();
                    Field("Result correction", root.GetProperty("originalOutcome").GetString() + " -> " + root.GetProperty("proposal").GetProperty("Outcome").GetString());
                    Field("Original calibration revision", root.GetProperty("proposal").GetProperty("CalibrationRevisionId").GetString());
                    document.AddParagraph(statusUnchanged
                        ? "A newer completed calibration was on record. This correction left the gage's status and dates unchanged."
                        : "Calibration and due dates were unchanged. The gage was held Out of Tolerance. This correction does not authorize return to service; later availability decisions are separate.");
                    if (statusUnchanged)
                    {
                        foreach (var later in root.GetProperty("laterCalibrations").EnumerateArray())
                        {
                            Field("Later completed calibration", later.GetProperty("PerformedOn").GetString() + " / " + later.GetProperty("Outcome").GetString());
                            Field("Later calibration revision", later.GetProperty("RevisionId").GetString());
                        }
                    }
                    if (approval.Decision is null)
                    {
                        document.AddParagraph("Recorded under open editing - no authenticated Manager approval.");
                    }
                }
                // "correction" is a separate kind from "result-correction" and has no target
                // status.
                if (approval.Request.Kind != "correction")
                {
                    Field(statusUnchanged ? "Status unchanged / correction date" : "Target status / effective date", Text(approval.Request.TargetStatus) + " / " + Text(approval.Request.EffectiveOn));
                }
                else
                {
                    document.AddParagraph("Completed-record correction only; does not approve an affected-work assessment or release a gage to service.");
                }
                if (!recorded)
                {
                    Field("Decision", approval.Decision?.Decision ?? "No decision recorded");
                    Field("Manager", approval.Decision?.ManagerName);
                    Field("Decision at", approval.Decision?.DecidedAtUtc);
                    Field("Decision reason", approval.Decision?.Reason);
                }
                Field("Approval request ID", approval.Request.RevisionId);
                Field(statusUnchanged ? "Unchanged gage revision" : approval.Request.Kind == "result-correction" ? "Gage revision after correction" : "Gage revision reviewed", approval.Request.GageRevisionId);
                // Compares the file-set version the approval reviewed with the one printed in the
                // manifest.
                Field("Same supporting-file set as this report", approval.Request.FilesVersion == an.Files.Version ? "Yes" : "No - this approval reviewed a different file set");
            }
            if (an.Approvals.Count == 0)
            {
                document.AddParagraph("No approval requests or open-shop releases recorded for this exact revision.");
            }
        }

        void Manifest()
        {
            Section("Supporting-file manifest");
            document.AddParagraph("Files are not embedded in this report. Open Files on the selected saved version to preview them or save a copy.");
            foreach (var file in an.Files.Files)
            {
                Field("Filename", file.Filename);
                Field("Type / bytes / availability", $"{file.MimeType} / {file.ByteLength} / {(file.IsMissing ? "MISSING CONTENT" : "Stored content (not independently checked by this report)")}");
                Field("Recorded SHA-256", file.Sha256);
            }
            if (an.Files.Files.Count == 0)
            {
                document.AddParagraph("No supporting files recorded for this revision.");
            }

            Section("Saved revision history (index at report generation)");
            foreach (var version in view.SavedVersions ?? [])
            {
                document.AddParagraph(Wrap(
                    $"{(version.IsCurrent ? "Current revision" : "Earlier revision")}: {Text(version.RevisionId)}\n" +
                    $"State / work date: {version.State} / {Text(version.PerformedOn)}\n" +
                    $"Recorded by / at: {Text(version.RecordedBy)} / {Text(version.RecordedAtUtc)}\n" +
                    $"Reason: {Text(version.RevisionReason)}"));
            }
        }
    }
}
