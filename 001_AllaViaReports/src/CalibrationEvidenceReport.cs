/*
 * Renders one calibration revision's evidence into a ReportDocumentBuilder as a calibration
 * record, spot-check record, failure and affected-work review, or certificate, chosen by the
 * constructor arguments. Compose first rejects invalid certificate and failure-review requests,
 * then writes letterhead, title, running header and a fixed sequence of sections through local
 * helpers that share the captured view, record and facts. Text and Wrap turn every printed value
 * into invariant-culture text and break long unbroken runs, while WrapText and the static
 * observations iterator feed the measurement table. JSON snapshots on corrections, releases and
 * approvals are parsed inline and must carry every property read.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AllaVia.Store;

namespace AllaVia.Reports;

/// <summary>Read-only, complete printable record of calibration evidence.</summary>
public sealed class CalibrationEvidenceReport : IPrintableReport
{
    /// <summary>
    /// The snapshot supplies every printed value; the generation time is printed only on
    /// non-certificate output, as the "Report prepared at" line.
    /// </summary>
    private readonly CalibrationEvidenceSnapshot evidence; private readonly DateTimeOffset generatedAt;
    /// <summary>
    /// When true, the title and running header change, the Impact Check summary moves up near the
    /// start, and Compose refuses records that CanReviewFailure rejects.
    /// </summary>
    private readonly bool failureReview;
    /// <summary>
    /// A non-null value turns the output into a certificate; Compose checks it against the snapshot
    /// before anything is written.
    /// </summary>
    private readonly CertificateRenderInput? certificate;
    /// <summary>
    /// Stores the arguments without checking them; every consistency check happens in Compose, so
    /// an invalid combination fails only when rendering starts.
    /// </summary>
    public CalibrationEvidenceReport(
        CalibrationEvidenceSnapshot evidence, DateTimeOffset generatedAtUtc, bool failureReview = false,
        CertificateRenderInput? certificate = null)
    { this.evidence = evidence; generatedAt = generatedAtUtc; this.failureReview = failureReview; this.certificate = certificate; }
    /// <summary>
    /// Decided from the saved record's work type, so the same snapshot always yields the same check
    /// or calibration wording throughout the document.
    /// </summary>
    private bool IsCheck => VerificationChecks.IsCheck(evidence.Calibration.Record.WorkType);
    /// <summary>
    /// Turns a store integrity failure into a report error with the same message, so callers only
    /// have to handle ReportRenderException; the approvals loop treats a null result as a request
    /// with no range.
    /// </summary>
    private static RestrictedUseInput ReadRestrictedRange(ManagerApprovalRequest request)
    {
        try { return RestrictedUse.ReadRange(request); }
        catch (StoreIntegrityException ex) { throw new ReportRenderException(ReportErrorCode.InvalidReportData, ex.Message); }
    }
    /// <summary>
    /// A certificate wins over every other choice; otherwise failure review wins, and only then do
    /// spot check and calibration differ.
    /// </summary>
    public string Title => certificate is not null ? "Calibration certificate" : !failureReview ? (!IsCheck ? "Calibration record" : "Spot check record") : "Failure and affected-work review";
    /// <summary>
    /// Requires a completed record plus any one of: an Outcome of exactly "Fail" (ordinal,
    /// case-sensitive), a stored affected-work review, or at least one earlier review entry.
    /// Compose uses the same rule to refuse failure reviews, so calling it first avoids that
    /// exception.
    /// </summary>
    public static bool CanReviewFailure(CalibrationRecordView view) =>
        view.State == CalibrationState.Completed && (
            view.Record.Outcome == "Fail" ||
            view.Record.AffectedWorkReview is not null ||
            view.EarlierReviewEvidence?.Count > 0);
    /// <summary>
    /// Every printed value passes through here. Null and whitespace strings become "Not recorded",
    /// DateOnly prints as year-month-day, and DateTimeOffset is shifted to UTC with a literal UTC
    /// suffix. Those two cases must stay above the IFormattable case because both types are
    /// IFormattable. Other numbers use the invariant culture, so a decimal 1.5 prints "1.5" on any
    /// machine.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => "Not recorded",
        string s when string.IsNullOrWhiteSpace(s) => "Not recorded",
        DateOnly v => v.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset v => v.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!
    };
    /// <summary>
    /// Splits only runs of 49 or more non-space characters into 48-rune pieces on separate lines,
    /// cutting by rune so surrogate pairs stay whole. A 100-rune token becomes lines of 48, 48 and
    /// 4 runes; a 48-character token is left unchanged.
    /// </summary>
    private static string Wrap(string value) => Regex.Replace(value, @"\S{49,}", match => string.Join("\n", match.Value.EnumerateRunes().Chunk(48).Select(chunk => string.Concat(chunk.Select(r => r.ToString())))));
    /// <summary>
    /// Blank input, a non-object root and malformed JSON all give false. When the root has a
    /// completionInputs object, dateSource is read from that object instead of the root; the answer
    /// is true only when dateSource is the exact string shop_selected_at_completion.
    /// </summary>
    private static bool WasDateChosenAtCompletion(string? snapshot)
    {
        if (string.IsNullOrWhiteSpace(snapshot)) return false;
        try
        {
            using var document = JsonDocument.Parse(snapshot);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (root.TryGetProperty("completionInputs", out var completion)) root = completion;
            return root.ValueKind == JsonValueKind.Object &&
                   root.TryGetProperty("dateSource", out var source) &&
                   source.ValueKind == JsonValueKind.String &&
                   source.GetString() == "shop_selected_at_completion";
        }
        catch (JsonException) { return false; }
    }
    /// <summary>
    /// Both validation throws come before the letterhead, so a rejected request adds nothing to the
    /// document. The local helpers declared at the end capture document, view, record and facts.
    /// Sections print in a fixed order: header lines, identity, measurement table, work details,
    /// corrections, costs and environment, standards, per-point detail, instructions, impact check
    /// with approvals, and supporting files.
    /// </summary>
    public void Compose(ReportDocumentBuilder document)
    {
        var view = evidence.Calibration;
        var record = view.Record;
        var facts = evidence.Facts;
        // A certificate needs a current, completed Calibration revision whose outcome is Pass or
        // Fail in any letter case. It also needs a non-blank number and issuer, and an Evidence
        // value equal under != to this report's snapshot. A certificate can never be combined with
        // a failure review.
        if (certificate is not null && (failureReview || !view.IsCurrent ||
            facts.State != CalibrationState.Completed ||
            !facts.WorkType.Equals("Calibration", StringComparison.OrdinalIgnoreCase) ||
            (!facts.Outcome.Equals("Pass", StringComparison.OrdinalIgnoreCase) &&
             !facts.Outcome.Equals("Fail", StringComparison.OrdinalIgnoreCase)) ||
            certificate.Evidence != evidence ||
            string.IsNullOrWhiteSpace(certificate.CertificateNumber) ||
            string.IsNullOrWhiteSpace(certificate.IssuedBy)))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "A certificate requires the reviewed completed Pass or Fail revision and its issuance details.");
        // The outcome is matched ignoring case, so "fail" counts too; the flag is always false
        // without a certificate.
        var certificateFail = certificate is not null && facts.Outcome.Equals("Fail", StringComparison.OrdinalIgnoreCase);
        // The gage's restricted use counts only when it is available and was recorded against this
        // exact calibration revision; otherwise the value is null and no release matches it below.
        var frozenRestriction = view.CurrentRestrictedUse is { Available: true } available &&
                available.CalibrationRevisionId == facts.RevisionId ? available : null;
        // Keeps approvals tied to that restricted-use approval revision. A "restricted-release"
        // counts only with an "approve" decision, a "recorded-restricted-release" counts with no
        // decision at all, and every other kind is dropped. Both the certificate wording and the
        // "current" range labels depend on this array.
        var restrictedReleases = evidence.Approvals.Where(a => a.Request.RevisionId == frozenRestriction?.ApprovalRevisionId &&
            (a.Request.Kind == "restricted-release" ? a.Decision?.Decision == "approve" :
             a.Request.Kind == "recorded-restricted-release")).ToArray();
        // This runs after the certificate check but still before any output is added.
        if (failureReview && !CanReviewFailure(view))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "Choose a completed saved record with a failed result or recorded affected-work evidence. In-progress and inactive records use Report / PDF.");
        // Letterhead and title come first on every variant, ahead of the variant-specific header
        // lines.
        document.AddShopLetterhead(evidence.Shop);
        document.AddTitle(Title);
        if (certificate is not null)
        {
            // Issuance details print only for certificates; other variants print the preparation
            // time instead.
            Line("Certificate number", certificate.CertificateNumber);
            Line("Issued at", certificate.IssuedAtUtc);
            Line("Issued by", certificate.IssuedBy);
            if (certificate.ReplacesCertificateNumber is not null)
            {
                // The replacement banner is printed bold and wrapped, since the replaced number is
                // free text.
                document.AddParagraph(Wrap($"REPLACEMENT for certificate {certificate.ReplacesCertificateNumber}"), true);
                Line("Reason for replacement", certificate.ReplacementReason);
            }
            Line("Gage ID", view.HumanGageId);
            // A failed certificate gets a NOT FOR USE banner when no restricted release matched,
            // and a FULL RANGE NOT RELEASED banner when one did. Either way the Fail result stays
            // on record.
            if (certificateFail)
            {
                document.AddParagraph(
                    restrictedReleases.Length == 0 ? "FAIL - NOT FOR USE. This document records failed calibration results. No next calibration due date is assigned by this certificate; existing dates and failure holds are unchanged." :
                    "FAIL - FULL RANGE NOT RELEASED. A separate restricted-use review was recorded. The original result remains Fail. Check the current gage record before use; this certificate does not establish current availability.", true);
                // Prints each matched range; a range that cannot be read raises a report error
                // while the certificate is being built.
                foreach (var approval in restrictedReleases)
                {
                    var range = ReadRestrictedRange(approval.Request);
                    Line("Reviewed restricted range", RestrictedUse.Describe(range));
                    Line("Conditions of use", range.Conditions);
                }
            }
        }
        else Line("Report prepared at", generatedAt);
        // Any state outside the four listed ones prints "Unknown state" rather than failing.
        var status = view.State switch { CalibrationState.NotStarted => "IN PROGRESS - NOT COMPLETED", CalibrationState.Completed => "Completed", CalibrationState.Voided => "VOIDED", CalibrationState.Superseded => "SUPERSEDED", _ => "Unknown state" };
        // The header shows at most the first 36 runes of the trimmed frozen gage ID, with CR and
        // LF turned into spaces so the header stays on one line. A blank ID yields an empty
        // string, and that segment is then left out.
        var fingerprint = string.Concat((facts.FrozenHumanGageId?.Trim() ?? "").EnumerateRunes().Take(36).Select(r => r.ToString()))
            .Replace('\r', ' ').Replace('\n', ' ');
        // Report only the known outcome values so malformed historical data cannot reach this heading.
        string? revisionOutcome = string.Equals(record.Outcome, "Pass", StringComparison.OrdinalIgnoreCase) ? "Pass" :
            string.Equals(record.Outcome, "Fail", StringComparison.OrdinalIgnoreCase) ? "Fail" : null;
        // The outcome is appended only for completed records with a recognised outcome: Completed
        // plus "fail" gives "Completed / Fail", while NotStarted plus "Pass" gives just the
        // in-progress text.
        var summary = status + (view.State == CalibrationState.Completed && revisionOutcome is not null ? " / " + revisionOutcome : "");
        // Non-certificate header: variant name, optional ID fragment, work date and summary, plus
        // " | EARLIER" when this is not the current version. On certificates, a number longer than
        // 44 characters keeps its first 27 and last 14 characters around "...": a 50-character
        // number prints as 44 characters.
        if (certificate is null)
            document.SetRunningHeader($"{(failureReview ? "Affected work" : IsCheck ? "Spot check" : "Calibration")} | {(fingerprint.Length == 0 ? "" : fingerprint + " | ")}{Text(record.PerformedOn)} | {summary}{(view.IsCurrent ? "" : " | EARLIER")}");
        else { var number = certificate.CertificateNumber; var shortNumber = number.Length <= 44 ? number : number[..27] + "..." + number[^14..]; document.SetRunningHeader("Certificate | " + shortNumber + (certificateFail ? (restrictedReleases.Length == 0 ? " | FAIL - NOT FOR USE | " : " | FAIL - RESTRICTED RANGE | ") : " | Pass | ") + certificate.IssuedAtUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); }
        // Certificates always show "Version issued", because the validation above already requires
        // a completed, current revision.
        document.AddParagraph(certificate is null ? status + " | " + (view.IsCurrent ? "Current version" : "EARLIER VERSION") : "Completed | Version issued", true);
        // These identity lines read from facts rather than the live view, so they show the values
        // stored with the revision, as their labels say.
        Line("Gage ID at calibration", facts.FrozenHumanGageId);
        Line("Description at calibration", facts.FrozenDescription);
        Line("Model / serial at calibration", Text(facts.FrozenModel) + " / " + Text(facts.FrozenSerialNumber));
        Line("Measurement unit at calibration", facts.FrozenMeasurementUnit);
        Line("Work date", record.PerformedOn);
        Line("Performed by", record.Performer?.DisplayName);
        // Prints the stored outcome exactly as saved, unlike the header, which shows only
        // normalised Pass or Fail.
        Line("Result", record.Outcome);
        // Spot checks never change the full-calibration schedule; label them accordingly rather than
        // echoing the (possibly stale/blank) completion-time schedule snapshot.
        if (!certificateFail)
            Line("Next due date at completion", IsCheck ? "Not set by a spot check" :
                view.State == CalibrationState.Completed ? Text(facts.DueDateAtCompletion) : "Not completed");
        // The note appears only for a completed, passing full calibration whose due-input snapshot
        // marks the date as chosen at completion.
        if (!IsCheck && view.State == CalibrationState.Completed &&
            string.Equals(record.Outcome, "Pass", StringComparison.OrdinalIgnoreCase) &&
            WasDateChosenAtCompletion(facts.DueInputsSnapshot))
            document.AddParagraph("Next due date was chosen at completion; no interval was applied.", false);
        // In a failure review the Impact Check and approvals are printed here, near the top; the
        // matching call near the end is skipped for failure reviews, so that block appears exactly
        // once.
        if (failureReview)
        {
            Line("Work date / type", Text(record.PerformedOn) + " / " + record.WorkType);
            Line("Result", record.Outcome);
            document.AddParagraph("Blank Impact Check fields have not been assessed. Check the gage's current status before use.", false);
            // This compares exactly against "Fail", so a differently cased outcome also gets the
            // explanatory note.
            if (record.Outcome != "Fail")
                document.AddParagraph("The selected revision does not record Fail. Its retained affected-work evidence is printed without changing that result or assuming an earlier hold was released.", false);
            if (IsCheck) document.AddParagraph("This review concerns a spot check, not a failed full calibration. Check and calibration holds are separate.", false);
            EndCalibrationSummary();
            Heading("Calibration details");
        }
        // Prints the measurement-results table, then the attribute and legacy details for each
        // observation.
        EnvironmentSummary();
        Heading("Work details");
        Line("Recorded by", view.RecordedBy);
        Line("Recorded at", view.RecordedAtUtc);
        // Fields prints the present values one per line and gathers the blank labels into a single
        // "Not recorded" line.
        Fields(("Work time (shop local)", record.PerformedLocalTime), ("Shop time zone", view.ShopTimeZoneId));
        Line("Work type", record.WorkType);
        if (IsCheck) document.AddParagraph("This is a spot check, not a full calibration. Completing this check does not reset the full-calibration last date or next due date. A passing recheck does not itself release an earlier failed-check hold.", false);
        Fields(("Service provider", record.Provider?.DisplayName), ("Department", record.Department?.DisplayName), ("As-found condition", record.AsFoundCondition));
        // A null flag maps to null, which Line prints as "Not recorded"; only true and false
        // become Yes and No.
        Line("Adjustment recorded", evidence.AdjustmentRecorded switch { true => "Yes", false => "No", _ => null });
        Heading("Record ID numbers (for audit)");
        Line("Calibration record number", facts.RevisionId);
        // The internal gage UUID is printed only on certificates.
        if (certificate is not null)
            Line("AllaVia record ID", record.GageUuid);
        // The statement section appears when there is certificate wording, or when failure wording
        // exists for a completed record whose outcome is exactly "Fail". The same failure
        // condition is repeated inside, so a record can show either wording or both.
        if (!string.IsNullOrWhiteSpace(evidence.Shop.CertificateStatement) ||
            (view.State == CalibrationState.Completed && record.Outcome == "Fail" &&
             !string.IsNullOrWhiteSpace(evidence.Shop.FailureStatement)))
        {
            Heading(certificate is null ? "Company statement" : "Certificate statement");
            Line("Shop wording revision", evidence.Shop.RevisionId);
            if (!string.IsNullOrWhiteSpace(evidence.Shop.CertificateStatement)) Line("Calibration report wording", evidence.Shop.CertificateStatement);
            if (view.State == CalibrationState.Completed && record.Outcome == "Fail" && !string.IsNullOrWhiteSpace(evidence.Shop.FailureStatement))
                Line("Failed-result wording", evidence.Shop.FailureStatement);
            // Reopens work details so the fields that follow do not appear under the statement
            // heading.
            Heading("Work details (continued)");
        }
        // Certificate number and issuer here are the values supplied with the work record,
        // separate from any certificate this report issues.
        Fields(("Findings / notes", record.Findings), ("Required action", record.ActionRequired), ("Certificate number supplied", record.CertificateNumber), ("Certificate issuer supplied", record.CertificateIssuer));
        Line("Schedule at completion", facts.ScheduleMeaningAtCompletion);
        Fields(("Uncertainty value", record.UncertaintyValue), ("Uncertainty unit", record.UncertaintyUnit), ("Uncertainty basis", record.UncertaintyKind));
        // Looks up the view's revision, not facts.RevisionId. SingleOrDefault throws if two saved
        // versions share that ID, and gives null if none match, which prints "Not recorded".
        var version = view.SavedVersions?.SingleOrDefault(v => v.RevisionId == view.RevisionId);
        Line("Revision reason", version?.RevisionReason);
        if (view.ImportedCompletion is { } imported)
        {
            Heading("Imported calibration return status");
            document.AddParagraph("The imported record did not include a starting status or start time.", false);
            Line("Previous calibration record", imported.PreviousCalibrationRevisionId);
            Line("Status before completion", imported.AvailabilityAtReview ?? "Blank");
            // Tells apart a status that was never chosen (a failed completion) from one
            // deliberately chosen as blank.
            Line("Chosen return status", !imported.StatusWasChosen ? "Not chosen - failed completion" : imported.ChosenStatus ?? "Blank (explicitly chosen)");
            Line("Status after completion", imported.AvailabilityAfterCompletion ?? "Blank");
        }
        // Only corrections recorded against this revision are printed; each prints under its own
        // repeated heading.
        var earlierCorrections = (view.DateCorrections ?? Array.Empty<CalibrationDateCorrection>())
            .Where(c => c.CalibrationRevisionId == facts.RevisionId);
        foreach (var correction in earlierCorrections)
        {
            Heading("Date correction recorded on this record");
            // The snapshot must be valid JSON holding calibrationPerformedOn, originalDueDate and
            // correctedDueDate or recordedDueDate; a missing property throws and stops rendering.
            // The corrected date comes from the record itself, not from the snapshot.
            using var snapshot = JsonDocument.Parse(correction.SnapshotJson);
            var values = snapshot.RootElement;
            Line("Original calibration date", values.GetProperty("calibrationPerformedOn").GetString());
            Line("Corrected calibration date", record.PerformedOn);
            // Due dates are left off failed certificates here too, matching the earlier rule that
            // a failed certificate assigns no due date.
            if (!certificateFail)
            {
                Line("Previous current due date", values.GetProperty("originalDueDate").GetString());
                Line("Recalculated next due date", (values.TryGetProperty("correctedDueDate", out var corrected) ? corrected : values.GetProperty("recordedDueDate")).GetString());
            }
            Line("Requested by", correction.RequestedBy);
            Line("Date correction reason", correction.Reason);
            // Null means a current Manager approval was not involved at all, so the line
            // is a true statement rather than an absent value.
            Line("Date correction approved by", correction.ApprovedBy ?? "Open editing - no authenticated Manager approval");
            Line("Correction recorded at", correction.RecordedAtUtc);
            Line("Original calibration record", correction.PreviousCalibrationRevisionId);
        }
        Heading("Costs, references and environment");
        // A pair becomes "missing" only when both halves are null; estimated 2 with no actual
        // prints "2 / Not recorded".
        Fields(("Estimated / actual hours", record.EstimatedHours is null && record.ActualHours is null ? null : Text(record.EstimatedHours) + " / " + Text(record.ActualHours)),
               ("Estimated / actual cost (currency not specified)", record.EstimatedCost is null && record.ActualCost is null ? null : Text(record.EstimatedCost) + " / " + Text(record.ActualCost)),
               ("Account", record.AccountReference), ("Job", record.JobReference), ("Purchase order", record.PurchaseOrder), ("Customer reference", record.CustomerReference));
        // Each condition's kind serves as its label, and the value and unit share one line.
        foreach (var condition in record.Environment ?? Array.Empty<CalibrationEnvironmentInput>())
        {
            Line(condition.Kind, Text(condition.Value) + " " + condition.Unit);
            if (condition.Note is not null) Line("Observation note", condition.Note);
        }
        // The pattern is true both for a null list and for an empty one.
        if (record.Environment?.Count is not > 0) document.AddParagraph("No environmental conditions recorded.", false);
        Heading("Reference standards - recorded at use");
        foreach (var standard in record.Standards ?? Array.Empty<CalibrationStandardInput>()) Standard(standard);
        if (record.Standards?.Count is not > 0) document.AddParagraph("No reference standards recorded for the whole calibration.", false);
        Heading("Measurement plan and details");
        if (view.Points.Count == 0) document.AddParagraph("No measurement points recorded.", false);
        // Point numbers are positions in view.Points, starting at 1, not stored identifiers.
        var pointOrder = 0;
        // The comparison rule and explanation are printed only when they differ from the previous
        // observation's. This state runs across all points and readings, and an observation
        // without an evaluation resets it, so the next evaluated observation prints its method
        // again.
        var hasPreviousMethod = false;
        string? previousRule = null, previousExplanation = null;
        foreach (var point in view.Points)
        {
            Heading($"Point {++pointOrder}: {Wrap(point.Point.Name)}");
            Line("Type / unit / tolerance type", $"{point.Point.Kind} / {Text(point.Point.Unit)} / {point.Point.ToleranceKind}");
            Line("Nominal / minimum / maximum", $"{Text(point.Point.Nominal)} / {Text(point.Point.Minimum)} / {Text(point.Point.Maximum)}");
            Fields(("Lower / upper tolerance", point.Point.LowerTolerance is null && point.Point.UpperTolerance is null ? null : $"{Text(point.Point.LowerTolerance)} / {Text(point.Point.UpperTolerance)} ({point.Point.ToleranceKind})"),
                   ("Recorded decimal precision", point.Point.DecimalPrecision));
            // A point has no reliable comment delimiter of its own; print the stored text as one
            // Unicode-wrapped value rather than interpreting stray commas.
            if (point.Point.Comments is not null) Line("Point notes", point.Point.Comments);
            if (point.Point.FormulaText is not null) Line("Formula recorded with the point", point.Point.FormulaText);
            foreach (var required in point.RequiredStandards)
                Line("Planned standard", $"{required.HumanGageIdAtFreeze}; {Text(required.TraceabilityIdentifierAtFreeze)}; {Text(required.RequirementNote)}");
            // Readings are matched to the point by point revision and ordered by Sequence;
            // readings that match no listed point are never printed in this section.
            var readings = (record.Readings ?? Array.Empty<CalibrationReadingInput>()).Where(r => r.PointRevisionId == point.Point.RevisionId).OrderBy(r => r.Sequence).ToArray();
            if (readings.Length == 0) document.AddParagraph("No readings recorded for this point.", false);
            var readingOrder = 0;
            foreach (var reading in readings)
            {
                document.AddParagraph($"Reading {++readingOrder}", true);
                Line("Reading unit / original precision", Text(reading.Unit) + " / " + Text(reading.OriginalPrecision));
                Line("Operator-recorded result", reading.EvaluatedResult);
                if (reading.LimitedUseMinimum is not null || reading.LimitedUseMaximum is not null || reading.LimitedUseReason is not null)
                {
                    Line("Limited-use minimum / maximum", Text(reading.LimitedUseMinimum) + " / " + Text(reading.LimitedUseMaximum));
                    Line("Limited-use reason", reading.LimitedUseReason);
                }
                // Yields the main observation first, then each repeat in stored order with its
                // RepeatNumber. The label is "Main observation" here, while the table uses the
                // static iterator's "Main".
                IEnumerable<(string Label, int? Repeat, decimal? Found, decimal? Left, string? Legacy, AttributeReadingInput? Attributes)> observations()
                {
                    yield return ("Main observation", null, reading.AsFoundValue, reading.AsLeftValue, reading.AttributeResult, reading.AttributeReadings);
                    foreach (var supplied in reading.Repeats ?? Array.Empty<CalibrationRepeatInput>())
                        yield return ($"Repeat {supplied.RepeatNumber}", supplied.RepeatNumber, supplied.AsFoundValue, supplied.AsLeftValue, supplied.AttributeResult, supplied.AttributeReadings);
                }
                // For a plain numeric point, the value pair is repeated only when its invariant
                // text is longer than 12 characters. For example, 123456.789012 is 13 characters
                // and is repeated; shorter values appear only in the table.
                void LegacyOrStructured(string label, int? repeat, decimal? found, decimal? left, string? legacy, AttributeReadingInput? attributes)
                {
                    // Keep ordinary numeric readings in the main table; repeat the values only when
                    // attributes, stored legacy text, or very unusual numbers need this detail.
                    if (point.Point.Kind == TestPointKind.Attribute || attributes is not null || legacy is not null ||
                        Text(found).Length > 12 || Text(left).Length > 12)
                    Line(label + " - numeric as found / as left", Text(found) + " / " + Text(left));
                    // Matches an evaluation by reading revision and repeat number, with null for
                    // the main observation. Duplicate matches make SingleOrDefault throw.
                    var evaluation = view.LimitEvaluations?.SingleOrDefault(e => e.ReadingRevisionId == reading.ReadingRevisionId && e.RepeatNumber == repeat);
                    if (evaluation is null) { document.AddParagraph(label + ": No saved numeric comparison for this observation.", false); hasPreviousMethod = false; }
                    else
                    {
                        var sameRule = hasPreviousMethod && StringComparer.Ordinal.Equals(previousRule, evaluation.RuleVersion) &&
                                       StringComparer.Ordinal.Equals(previousExplanation, evaluation.Explanation);
                        if (!sameRule) { document.AddParagraph(label + " comparison method", true); Line("Saved comparison rule", evaluation.RuleVersion); }
                        // Limits are repeated in full only beyond 12 characters and comparison
                        // strings beyond 20, the widths at which the table breaks them.
                        if (Text(evaluation.LowerLimit).Length > 12 || Text(evaluation.UpperLimit).Length > 12)
                            Line(label + " - compared lower / upper limit", Text(evaluation.LowerLimit) + " / " + Text(evaluation.UpperLimit));
                        if (evaluation.AsFound.Length > 20 || evaluation.AsLeft.Length > 20)
                            Line(label + " - comparison as found / as left", evaluation.AsFound + " / " + evaluation.AsLeft);
                        if (!sameRule) Line("Comparison explanation", evaluation.Explanation);
                        // The method state is updated after every evaluated observation, so the
                        // next one compares against the latest rule.
                        previousRule = evaluation.RuleVersion; previousExplanation = evaluation.Explanation; hasPreviousMethod = true;
                    }
                }
                foreach (var observation in observations())
                {
                    LegacyOrStructured(observation.Label, observation.Repeat, observation.Found, observation.Left, observation.Legacy, observation.Attributes);
                }
                // Standards recorded for this reading print after all of its observations.
                foreach (var standard in reading.Standards ?? Array.Empty<CalibrationStandardInput>()) Standard(standard);
            }
        }
        Heading("Work instructions");
        foreach (var instruction in view.Instructions)
        {
            // The instruction identity, revision and title are joined raw, so a null part prints
            // as empty text rather than "Not recorded".
            Line("Instruction", $"{instruction.Identity} / {instruction.Revision} / {instruction.Title}");
            Line("File type / size", instruction.MediaType + " / " + Text(instruction.ByteLength));
        }
        if (view.Instructions.Count == 0)
            document.AddParagraph("No instruction documents were saved with this calibration.", false);
        if (view.ImportedInstructionReferences?.Count > 0)
        {
            Heading("Imported instruction references");
            document.AddParagraph("The imported source identifies these instructions but does not identify the version used.", false);
            foreach (var reference in view.ImportedInstructionReferences)
            {
                // Falls back from identity, to the source instruction key, to a fixed placeholder;
                // exactly one of these becomes the name.
                var name = !string.IsNullOrWhiteSpace(reference.Identity) ? reference.Identity :
                    !string.IsNullOrWhiteSpace(reference.InstructionKey) ? "Source instruction " + reference.InstructionKey : "Instruction name not recorded";
                // Blank title parts are dropped; the import-record part is never blank, because
                // Text turns a missing key into "Not recorded".
                Line("Reference", string.Join(" / ", new[] { name, reference.Title, "Import record " + Text(reference.SourceReferenceKey) }
                    .Where(value => !string.IsNullOrWhiteSpace(value))));
            }
        }
        // Non-failure reports print the Impact Check and approvals after the instructions instead
        // of near the top.
        if (!failureReview) EndCalibrationSummary();
        SupportingFiles();
        // Every label and value pair goes through Text and then Wrap, so missing values read "Not
        // recorded" and long tokens break.
        void Line(string label, object? value) => document.AddParagraph(Wrap(label + ": " + Text(value)), false);
        void Heading(string title) => document.AddHeading(title);
        void Fields(params (string Label, object? Value)[] fields)
        {
            var missing = new List<string>();
            foreach (var (label, value) in fields)
            {
                // A field counts as missing when it is null or a whitespace string; zero and false
                // still print.
                if (value is null || value is string s && string.IsNullOrWhiteSpace(s)) missing.Add(label);
                else Line(label, value);
            }
            // The missing labels are joined in call order: two blanks give "Not recorded: Account,
            // Job.".
            if (missing.Count > 0) document.AddParagraph(Wrap("Not recorded: " + string.Join(", ", missing) + "."), false);
        }
        // Prints the four at-use values of one standard; callers invoke it per record-level or
        // per-reading standard.
        void Standard(CalibrationStandardInput standard)
        {
            Line("Standard ID recorded at use", standard.HumanGageIdAtUse);
            Line("Traceability ID at use", standard.TraceabilityIdentifierAtUse);
            Line("Certificate at use", standard.CertificateNumberAtUse);
            Line("Due state / date at use", Text(standard.DueStateAtUse) + " / " + Text(standard.DueDateAtUse));
        }
        // Makes two passes over the same points and readings: first it builds one table row per
        // observation, then it prints attribute and legacy detail for the observations that need
        // it. Both passes number points and readings the same way, so the detail headings match
        // the table's "point / reading" cells.
        void EnvironmentSummary()
        {
            Heading("Measurement results");
            var rows = new List<IReadOnlyList<string>>();
            var point = 0;
            foreach (var item in view.Points)
            {
                point++; var reading = 0;
                foreach (var supplied in (record.Readings ?? Array.Empty<CalibrationReadingInput>()).Where(r => r.PointRevisionId == item.Point.RevisionId).OrderBy(r => r.Sequence))
                {
                    reading++;
                    // This calls the static iterator, because the per-reading local iterator is
                    // not in scope here; rows are therefore labelled "Main" and "Repeat n".
                    foreach (var observation in observations(supplied))
                    {
                        var evaluation = view.LimitEvaluations?.SingleOrDefault(e => e.ReadingRevisionId == supplied.ReadingRevisionId && e.RepeatNumber == observation.Repeat);
                        // A blank point unit leaves the second line of the nominal cell empty;
                        // otherwise the unit is broken every 6 runes.
                        var unit = string.IsNullOrWhiteSpace(item.Point.Unit) ? "" : WrapText(item.Point.Unit, 6);
                        // Cells use zero-width breaks at per-column widths: 8 for the nominal, 4
                        // for the reading unit, 12 for values and limits, and 20 for comparison
                        // strings. A missing evaluation prints fixed text in both comparison
                        // columns.
                        rows.Add(new[] { $"{point} / {reading}", observation.Label, WrapText(item.Point.Nominal, 8) + "\n" + unit,
                            string.IsNullOrWhiteSpace(supplied.Unit) ? "Not\nrecorded" : WrapText(supplied.Unit, 4), WrapText(observation.Found),
                            WrapText(observation.Left), evaluation is null ? "Not recorded" : "Lower: " + WrapText(evaluation.LowerLimit) + "\nUpper: " + WrapText(evaluation.UpperLimit),
                            evaluation is null ? "No saved check" : "Found: " + WrapText(evaluation.AsFound, 20) + "\nLeft: " + WrapText(evaluation.AsLeft, 20) });
                    }
                }
            }
            // The eight headers and eight relative widths must stay in step with the eight cells
            // of each row.
            if (rows.Count == 0) document.AddParagraph("No readings recorded.", false);
            else document.AddTable(new TableColumns<string>(new[] { "Point / reading", "Observation", "Nominal", "Reading unit", "As found", "As left", "Saved limits", "Saved comparison" }),
                rows, new TableColumns<double>(new[] { .6, .8, .7, .6, 1, 1, 1.2, 1.3 }));
            // Numbering restarts so the second pass repeats the first pass's point numbers.
            point = 0;
            foreach (var item in view.Points)
            {
                point++; var reading = 0;
                foreach (var supplied in (record.Readings ?? Array.Empty<CalibrationReadingInput>()).Where(r => r.PointRevisionId == item.Point.RevisionId).OrderBy(r => r.Sequence))
                {
                    reading++;
                    foreach (var observation in observations(supplied))
                    {
                        // Plain numeric observations are skipped; the detail is printed only for
                        // attribute points, structured attributes or legacy text.
                        if (item.Point.Kind != TestPointKind.Attribute && observation.Attributes is null && observation.Legacy is null) continue;
                        Heading($"Point {point} / reading {reading} - {observation.Label}: attribute results");
                        if (item.Point.Kind == TestPointKind.Attribute || observation.Attributes is not null)
                        {
                            Line("Attribute as found", observation.Attributes?.AsFound); Line("Attribute as left", observation.Attributes?.AsLeft);
                        }
                        if (observation.Legacy is not null) Line("Imported pass/fail result (As Found or As Left not recorded)", observation.Legacy);
                    }
                }
            }
        }
        // Prints the Impact Check, any earlier imported findings, the spot-check release review
        // (for checks only) and every approval; it is called once per document.
        void EndCalibrationSummary()
        {
            Heading("Out-of-Tolerance Impact Check");
            if (record.AffectedWorkReview is not { } review)
                document.AddParagraph("No Impact Check recorded for this version.", false);
            else
            {
                // Known cause codes get readable wording; any other code prints as stored.
                Line("Cause", review.Cause switch
                {
                    "incident" => "Known incident / dropped",
                    "drift" => "Drift / wear",
                    "unknown" => "Unknown cause",
                    "other" => "Another cause",
                    _ => review.Cause
                });
                Line("Cause details", review.CauseDetails);
                Line("Incident date / local time", Text(review.IncidentOn) + " / " + Text(review.IncidentLocalTime));
                Line("Selected known-good calibration record", review.KnownGoodCalibrationRevisionId);
                Line("Parts to check from", Text(review.ExposureStart) + " / " + Text(review.ExposureStartLocalTime));
                Line("Parts to check through", Text(review.ExposureEnd) + " / " + Text(review.ExposureEndLocalTime));
                Line("Why parts before this date are safe", review.PeriodRationale);
                Line("Affected jobs", review.AffectedJobs);
                Line("Affected parts / products", review.AffectedPartsProducts);
                Line("Affected inspections", review.AffectedInspections);
                Line("Containment", review.Containment);
                Line("Reinspection", review.Reinspection);
                Line("Conclusions", review.Conclusions);
                Line("Customer notification reference", review.CustomerNotificationReference);
            }
            // Earlier imported findings are separate, retained evidence. They must not
            // coalesce into the selected reused record's own Impact Check text.
            foreach (var earlier in view.EarlierReviewEvidence ?? Array.Empty<OotDisposition>())
            {
                Heading("Imported affected-work findings");
                Line("Affected work", earlier.AffectedWork);
                Line("Evaluation", earlier.Evaluation);
                Line("Disposition", earlier.Disposition);
                Line("Customer notification", earlier.CustomerNotificationReference);
            }
            if (IsCheck)
            {
                Heading("Spot check release review");
                document.AddParagraph("A recorded release does not change the failed result, reapprove other revisions, or certify current availability. Other holds may remain.", false);
                // Only releases recorded against this revision count. Each snapshot must hold a
                // proposal with effectiveOn and passingRecordRevisionId, plus
                // availabilityAfterRelease and an integer otherHolds, or rendering stops with an
                // exception.
                var releases = (view.VerificationReleases ?? Array.Empty<VerificationCheckRelease>())
                    .Where(r => r.CalibrationRevisionId == evidence.Facts.RevisionId).ToArray();
                foreach (var release in releases)
                {
                    using var snapshot = JsonDocument.Parse(release.SnapshotJson);
                    var values = snapshot.RootElement;
                    var proposal = values.GetProperty("proposal");
                    Line("Requested by", release.RequestedBy);
                    // A null approver means the release was recorded without a Manager, and the
                    // line says so instead of "Not recorded".
                    Line("Release reviewed by", release.ApprovedBy ?? "Open editing - no authenticated Manager approval");
                    Line("Release recorded at", release.RecordedAtUtc);
                    Line("Release effective date", proposal.GetProperty("effectiveOn").GetString());
                    Line("Availability after this release", values.GetProperty("availabilityAfterRelease").GetString());
                    Line("Other failed-check holds remaining", values.GetProperty("otherHolds").GetInt32());
                    Line("Release reason", release.Reason);
                    Line("Evidence supporting release", release.EvidenceSummary);
                    Line("Supporting passing record", proposal.GetProperty("passingRecordRevisionId").GetString());
                    Line("Gage record reviewed", release.ReviewedGageRevisionId);
                    Line("Release review fingerprint (SHA-256)", release.ReviewHash);
                }
                if (releases.Length == 0) document.AddParagraph("No release review recorded for this check version.", false);
            }
            Heading("Approvals and releases");
            foreach (var approval in evidence.Approvals)
            {
                // The two recorded kinds are self-recorded returns, so they are labelled as
                // recorded rather than requested and get no decision lines.
                var returnToService = approval.Request.Kind is "recorded-release" or "recorded-restricted-release";
                var historicalCorrection = false;
                Line("Requested action", approval.Request.Kind);
                Line(returnToService ? "Recorded by / at" : "Requested by / at", approval.Request.RequestedBy + " / " + Text(approval.Request.RequestedAtUtc));
                Line("Requested reason", approval.Request.Reason);
                if (returnToService)
                    document.AddParagraph(approval.Request.Kind == "recorded-restricted-release" ?
                        "Restricted use recorded under open editing - no authenticated Manager approval. The full result remains Fail. Calibration and due dates were unchanged." :
                        "Return to service recorded under open editing - no authenticated Manager approval. Calibration and due dates were unchanged.", false);
                // Every approval is checked for a range; null means the request carries none.
                var range = ReadRestrictedRange(approval.Request);
                if (range is not null)
                {
                    // A range is shown as granted when it was recorded or approved, and as current
                    // only when it is also among the matched restricted releases. An approved
                    // range for another restricted-use revision therefore prints as "Earlier
                    // restricted range".
                    var displayed = returnToService || approval.Decision?.Decision == "approve";
                    var current = displayed && restrictedReleases.Any(r => r.Request.RevisionId == approval.Request.RevisionId);
                    Line(current ? "Restricted range at report generation or issuance" :
                        displayed ? "Earlier restricted range" : "Proposed restricted range", RestrictedUse.Describe(range));
                    Line("Conditions of use", range.Conditions);
                    Line("Verification evidence", range.Verification);
                    document.AddParagraph(displayed ? current ?
                        "This was the selected restricted-use approval when this document was generated. The original Fail and readings are retained; check the current gage record before use." :
                        "Historical approval only. This range is no longer the available restricted range. This entry grants no current permission to use the gage." :
                        approval.Decision?.Decision == "decline" ? "This range was declined. No permission to use the gage was granted." :
                        "This range is awaiting approval. No permission to use the gage has been granted.", false);
                }
                if (approval.Request.Kind == "result-correction")
                {
                    // Result-correction snapshots need originalOutcome, a proposal with Outcome
                    // and CalibrationRevisionId, and, when preservesCurrentState is true, a
                    // laterCalibrations array. preservesCurrentState must be a JSON boolean when
                    // present.
                    using var snapshot = JsonDocument.Parse(approval.Request.SnapshotJson);
                    var values = snapshot.RootElement;
                    historicalCorrection = values.TryGetProperty("preservesCurrentState", out var preserved) &&
                                           preserved.GetBoolean();
                    Line("Result correction", values.GetProperty("originalOutcome").GetString() + " -> " + values.GetProperty("proposal").GetProperty("Outcome").GetString());
                    Line("Original calibration record", values.GetProperty("proposal").GetProperty("CalibrationRevisionId").GetString());
                    document.AddParagraph(historicalCorrection
                        ? "A newer completed calibration was on record. This correction left the gage's status and dates unchanged."
                        : "Calibration and due dates were unchanged. The gage was held Out of Tolerance. This correction does not authorize return to service; later availability decisions are separate.", false);
                    // Later calibrations are listed only for corrections that kept the current
                    // state, because only those left a newer record in charge.
                    if (historicalCorrection)
                        foreach (var calibration in values.GetProperty("laterCalibrations").EnumerateArray())
                        {
                            Line("Later completed calibration", calibration.GetProperty("PerformedOn").GetString() + " / " + calibration.GetProperty("Outcome").GetString());
                            Line("Later calibration record", calibration.GetProperty("RevisionId").GetString());
                        }
                    if (approval.Decision is null)
                        document.AddParagraph("Recorded under open editing - no authenticated Manager approval.", false);
                }
                // Plain corrections have no target status, so they get a disclaimer instead of a
                // status line.
                if (approval.Request.Kind != "correction")
                    Line(historicalCorrection ? "Status unchanged / correction date" : "Target status / effective date", Text(approval.Request.TargetStatus) + " / " + Text(approval.Request.EffectiveOn));
                else document.AddParagraph("Completed-record correction only; does not approve an affected-work assessment or release a gage to service.", false);
                // Decision lines are left off recorded kinds, which never have a Manager decision.
                if (!returnToService)
                {
                    Line("Decision", approval.Decision?.Decision ?? "No decision recorded");
                    Line("Manager", approval.Decision?.ManagerName);
                    Line("Decision at", approval.Decision?.DecidedAtUtc);
                    Line("Decision reason", approval.Decision?.Reason);
                }
                Line("Approval number", approval.Request.RevisionId);
                // The label follows the correction type, since the same gage revision ID means
                // different things for each type.
                Line(historicalCorrection ? "Unchanged gage record" : approval.Request.Kind == "result-correction" ? "Gage record after correction" : "Gage record reviewed", approval.Request.GageRevisionId);
                // Compares the file-set version seen at approval with the one printed here; any
                // difference prints No.
                Line("Supporting files match this report", approval.Request.FilesVersion == evidence.Files.Version ? "Yes" : "No - different files were reviewed");
            }
            if (evidence.Approvals.Count == 0) document.AddParagraph("No approvals or releases recorded for this version.", false);
        }
        // Lists file metadata only, then every saved revision with its state, author and reason.
        void SupportingFiles()
        {
            Heading("Supporting files");
            document.AddParagraph("Attachments are not included in this PDF.", false);
            foreach (var file in evidence.Files.Files)
            {
                // Size is printed as the raw byte count, and a missing file is still listed along
                // with its fingerprint.
                Line("Filename", file.Filename); Line("File type / size / on file?", $"{file.MimeType} / {file.ByteLength} / {(file.IsMissing ? "Missing" : "On file")}"); Line("File fingerprint (SHA-256)", file.Sha256);
            }
            if (evidence.Files.Files.Count == 0) document.AddParagraph("No supporting files recorded for this revision.", false);
            Heading("Revision history");
            // A null list prints the heading with no entries and no placeholder text.
            foreach (var saved in view.SavedVersions ?? Array.Empty<CalibrationSavedVersion>())
                document.AddParagraph(Wrap($"{(saved.IsCurrent ? "Current revision" : "Earlier revision")}: {Text(saved.RevisionId)}\n" +
                    $"State / work date: {saved.State} / {Text(saved.PerformedOn)}\n" +
                    $"Recorded by / at: {Text(saved.RecordedBy)} / {Text(saved.RecordedAtUtc)}\n" +
                    $"Reason: {Text(saved.RevisionReason)}"), false);
        }
    }
    /// <summary>
    /// Used by the measurement table: the main observation, labelled "Main" with a null repeat
    /// number, then the repeats in stored order.
    /// </summary>
    internal static IEnumerable<(string Label, int? Repeat, decimal? Found, decimal? Left, string? Legacy, AttributeReadingInput? Attributes)> observations(CalibrationReadingInput reading)
    {
        yield return ("Main", null, reading.AsFoundValue, reading.AsLeftValue, reading.AttributeResult, reading.AttributeReadings);
        foreach (var supplied in reading.Repeats ?? Array.Empty<CalibrationRepeatInput>())
            yield return ($"Repeat {supplied.RepeatNumber}", supplied.RepeatNumber, supplied.AsFoundValue, supplied.AsLeftValue, supplied.AttributeResult, supplied.AttributeReadings);
    }
    /// <summary>
    /// Breaks each non-whitespace run into pieces of the given rune count joined by zero-width
    /// spaces, so table cells can wrap without visible marks. With the default of 12,
    /// "0.000123456789" (14 characters) becomes "0.0001234567", an invisible break and "89".
    /// </summary>
    internal static string WrapText(object? value, int length = 12) => Regex.Replace(Text(value), @"\S+", match => string.Join("\u200B", match.Value.EnumerateRunes().Chunk(length).Select(chunk => string.Concat(chunk.Select(r => r.ToString())))));
}
