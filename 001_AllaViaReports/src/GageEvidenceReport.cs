/*
 * Turns one gage's evidence snapshot into a printed record by calling the document builder in a
 * fixed order: letterhead, title, running header, then sections for identity, status, restricted
 * use, schedule, purchase and notes, measurement plan, calibration history and files. Nearly every
 * line goes through the local Meta helper, which formats the value with Text and splits over-long
 * words with Wrap. Text gives every missing or blank value the same "Not recorded" wording and
 * prints dates and numbers the same way on any machine locale. The snapshot and timestamp are set
 * once at construction and only read afterwards.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using AllaVia.Store;

namespace AllaVia.Reports;

/// <summary>Full corrected history and current state of one gage.</summary>
public sealed class GageEvidenceReport : IPrintableReport
{
    private GageEvidenceSnapshot Evidence;
    /// <summary>
    /// Printed as "Prepared at". Text converts it to UTC, so the offset it was created with does
    /// not change the printed time.
    /// </summary>
    private DateTimeOffset GeneratedAtUtc;

    public GageEvidenceReport(GageEvidenceSnapshot evidence,
        DateTimeOffset generatedAtUtc)
    { Evidence = evidence; GeneratedAtUtc = generatedAtUtc; }
    public string Title => "Gage record and calibration history";

    /// <summary>
    /// DateOnly and DateTimeOffset are themselves IFormattable, so their arms must stay above the
    /// general one to keep their fixed formats. A DateTimeOffset of 14:30 at +02:00 prints as
    /// 12:30:00 UTC. Other formattables use the invariant culture, so 1.5 never prints as 1,5.
    /// </summary>
    private static string Text(object? value) => value switch
    { null => "Not recorded",
      string s when string.IsNullOrWhiteSpace(s) => "Not recorded",
      string => value.ToString()!,
      DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
      DateTimeOffset date => date.ToUniversalTime().ToString(
        "yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
      IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
      _ => value.ToString()! };

    /// <summary>
    /// Only runs of 49 or more non-whitespace characters are split, into 48-rune lines, so ordinary
    /// words are left alone. Chunking by rune never cuts a surrogate pair, and a 100-character
    /// token becomes lines of 48, 48 and 4.
    /// </summary>
    private static string Wrap(string value)
        => Regex.Replace(value, @"\S{49,}", match
            => string.Join("\n", match.Value.EnumerateRunes().Chunk(48)
                .Select(chunk => string.Concat(chunk.Select(r => r.ToString())))));

    /// <summary>
    /// Unfinished, voided and superseded records are printed in capitals so they stand out in the
    /// history headings. Any unlisted value prints as "Unknown state".
    /// </summary>
    private static string State(CalibrationState state) => state switch
    { CalibrationState.InProgress => "IN PROGRESS - NOT COMPLETED",
      CalibrationState.Completed => "Completed",
      CalibrationState.Voided => "VOIDED",
      CalibrationState.Superseded => "SUPERSEDED",
      _ => "Unknown state" };
    private static string ScheduleText(ScheduleMeaning value) => value switch
    { ScheduleMeaning.Scheduled => "Scheduled", ScheduleMeaning.NeverCalibrated => "Never calibrated",
      ScheduleMeaning.NotApplicable => "Not applicable", _ => "No schedule" };
    /// <summary>
    /// Null or empty gives an empty string, which Text later prints as "Not recorded". Any other
    /// unrecognised direction is described as "Date unchanged".
    /// </summary>
    private static string SkipText(string? value) => value switch
    { "forward" => "Next available date", "backward" => "Prior available date", null or "" => "", _ => "Date unchanged" };
    /// <summary>
    /// An unknown code is shown with underscores turned into spaces, so "leased_in" prints as
    /// "leased in". Null or empty becomes an empty string that Text then prints as "Not recorded".
    /// </summary>
    private static string OwnershipText(string? value) => value switch
    { "shop" => "Shop owned", "employee" => "Employee owned", "customer" => "Customer owned",
      "other" => "Other business owned", "owned" => "Owned", null or "" => "", _ => value.Replace('_', ' ') };
    private static string IntervalKindText(string? value) => value switch
    { "shop_entered" => "Entered by the shop", "copied_from_sibling" => "Copied from the source gage",
      null or "" => "", _ => value.Replace('_', ' ') };

    /// <summary>
    /// Sections appear in the output in exactly the order of these calls, so moving a block here
    /// moves it in the report.
    /// </summary>
    public void Compose(ReportDocumentBuilder document)
    {
        GageRecordVersion gage = Evidence.Gage.Current;
        document.AddShopLetterhead(Evidence.Shop); document.AddTitle(Title);
        // The header copy of the ID is cut to 45 runes, and CR and LF become spaces, so it stays
        // on one header line. The full ID is still printed in the body.
        string gageId = string.Concat(gage.HumanGageId.EnumerateRunes().Take(45)
            .Select(r => r.ToString())).Replace('\r', ' ').Replace('\n', ' ');
        document.SetRunningHeader("Gage record | " + gageId + " | Gage details");
        void Meta(string label, object? value) => document.AddParagraph(Wrap(label + ": " + Text(value)));
        Meta("Prepared at", GeneratedAtUtc);
        Meta("Gage ID", gage.HumanGageId); Meta("Description", gage.Description);
        Meta("Gage record number", gage.RevisionId);
        // Each part is formatted separately, so a missing half shows as "Not recorded" while the
        // other half still prints. The joined string is never blank, so the outer Text leaves it
        // unchanged.
        Meta("Recorded by / at", Text(gage.ActorDisplayName) + " / " + Text(gage.RecordedAtUtc));
        document.AddHeading("Gage details and status");
        Meta("Recorded status", gage.Status);
        RestrictedUseView? restricted = gage.RestrictedUse;
        // The block appears only when a restricted-use record exists. Its heading tells a current
        // release apart from an earlier one that is not currently available.
        if (restricted is not null)
        {
            document.AddHeading(restricted.Available
                ? "Restricted use"
                : "Earlier restricted-use release - not currently available");
            Meta("Verified range", RestrictedUse.Describe(restricted.Range));
            Meta("Conditions of use", restricted.Range.Conditions);
            Meta("Verification evidence", restricted.Range.Verification);
            Meta("Reviewed by", restricted.ReviewedBy);
            Meta("Effective date", restricted.EffectiveOn);
            Meta("Release approval number", restricted.ApprovalRevisionId);
        }
        // Calibrations may be null, so every access here and in the history section falls back to
        // an empty array. With no records the count prints as 0.
        Meta("In-progress work", (Evidence.Gage.Calibrations ?? Array.Empty<GageCalibrationHistoryRecord>()).Count(c => c.State == CalibrationState.InProgress));
        document.AddParagraph("Dates below do not override a retired status, failure hold or unfinished calibration. A recorded Pass in history does not itself authorize return to service.");
        Meta("Type", gage.Kind); Meta("Manufacturer / model", Text(gage.Manufacturer) + " / " + Text(gage.Model));
        Meta("Serial / asset", Text(gage.SerialNumber) + " / " + Text(gage.AssetNumber));
        Meta("Traceability identifier", gage.TraceabilityIdentifier);
        Meta("Reference standard", gage.IsReferenceStandard ? "Yes" : "No");
        Meta("Unit", gage.MeasurementUnit); Meta("Range minimum / maximum", Text(gage.RangeMinimum) + " / " + Text(gage.RangeMaximum));
        Meta("Resolution", gage.Resolution); Meta("Owner / ownership", Text(gage.Owner) + " / " + Text(OwnershipText(gage.OwnershipKind)));
        Meta("Assigned to", gage.Assignment);
        Meta("Storage location", gage.StorageLocation); Meta("In service", gage.InServiceDate);
        Meta("Retirement date", gage.RetirementDate);
        document.AddHeading("Current calibration schedule");
        Meta("Schedule", ScheduleText(gage.ScheduleMeaning));
        // Passing null when there is no value makes the whole line read "Not recorded" rather than
        // "Not recorded" followed by a unit.
        Meta("Interval", gage.IntervalValue is null ? null : Text(gage.IntervalValue) + " " + Text(gage.IntervalUnit));
        Meta("Last full-calibration date", gage.LastCalibrationDate);
        Meta("Next due date", gage.NextDueDate);
        Meta("Last calibrated by", gage.LastCalibratedBy);
        Meta("Expected calibrator", gage.Calibrator);
        Meta("Estimated hours / cost (currency not specified)", Text(gage.EstimatedCalibrationHours) + " / " + Text(gage.EstimatedCalibrationCost));
        Meta("Non-working due dates", SkipText(gage.SkipDirection));
        Meta("Grace period days", gage.GracePeriodDays);
        Meta("Interval determination", IntervalKindText(gage.IntervalDeterminationKind));
        Meta("Interval source", gage.IntervalCitation); Meta("Interval source URL", gage.IntervalCitationUri);
        document.AddHeading("Purchase, drawing and notes");
        Meta("Supplier", gage.Supplier);
        Meta("Purchase date / cost", Text(gage.PurchaseDate) + " / "
            + Text(ShopCurrency.Format(gage.PurchaseCost, Evidence.Shop.CurrencyCode)));
        Meta("Drawing / date / change level", Text(gage.DrawingNumber) + " / " + Text(gage.DrawingDate) + " / " + Text(gage.ChangeLevel));
        Meta("Notes", gage.Notes);
        // The unit is appended, with a space, only when one is recorded.
        foreach (GageCustomFieldRecord field in gage.CustomFields)
            Meta("Custom field - " + field.Name, Text(field.DisplayValue) + (field.Unit is null ? "" : " " + field.Unit));
        document.AddHeading("Current measurement plan and instructions");
        document.AddParagraph("Planned measurement points and required standards. Actual readings and standards used are listed in each calibration report.");
        // Each empty-list notice is written before its loop, so an empty section still explains
        // why it has no entries.
        if (gage.TestPoints.Count == 0) document.AddParagraph("No measurement points recorded.");
        foreach (GageTestPointRecord point in gage.TestPoints)
        {
            Meta("Measurement point", point.Name);
            Meta("Kind / unit", Text(point.Kind) + " / " + Text(point.Unit));
            Meta("Nominal / minimum / maximum", Text(point.Nominal) + " / " + Text(point.Minimum) + " / " + Text(point.Maximum));
            Meta("Lower / upper tolerance", Text(point.LowerTolerance) + " / " + Text(point.UpperTolerance));
            Meta("Comments", point.Comments);
            foreach (GageTestPointStandardRecord standard in point.Standards)
                Meta("Required standard (current register ID)", standard.HumanGageId + " / " + Text(standard.RequirementNote));
        }
        if (gage.Procedures.Count == 0) document.AddParagraph("No linked instructions recorded.");
        foreach (GageProcedureRecord procedure in gage.Procedures)
            Meta("Instruction reference (document not embedded)", procedure.Title + " / " + procedure.RevisionCode + " / " + procedure.Purpose);
        document.AddHeading("Calibration and spot-check history");
        document.AddParagraph("Latest version of each calibration and spot check, including unfinished and voided records. Spot checks do not reset calibration due dates.");
        if ((Evidence.Gage.Calibrations ?? Array.Empty<GageCalibrationHistoryRecord>()).Count == 0)
            document.AddParagraph("No calibration or spot check records.");
        // There is one heading per record, in list order. Only WorkType is wrapped, since the date
        // and state text have fixed formats.
        foreach (GageCalibrationHistoryRecord calibration in Evidence.Gage.Calibrations ?? Array.Empty<GageCalibrationHistoryRecord>())
        {
            document.AddHeading(Text(calibration.PerformedOn)
                + " | " + Wrap(calibration.WorkType) + " | " + State(calibration.State));
            Meta("Recorded result", calibration.Outcome);
            Meta("As-found condition", calibration.AsFoundCondition);
            Meta("Performed by / provider", Text(calibration.PerformedBy) + " / " + Text(calibration.Provider));
            Meta("Certificate reference", calibration.CertificateNumber);
            Meta("Actual hours / cost (currency not specified)", Text(calibration.ActualHours) + " / " + Text(calibration.ActualCost));
            Meta("Findings", calibration.Findings);
            Meta("Calibration record number", calibration.RevisionId);
            Meta("Recorded by / at", Text(calibration.RecordedBy) + " / " + Text(calibration.RecordedAtUtc));
        }
        document.AddHeading("Gage files");
        document.AddParagraph("Attachments are not included in this PDF. Calibration attachments are listed in their calibration reports.");
        AllaVia.Store.GagePhotoRecord? photo = gage.Photo;
        // Size and the missing flag are joined directly rather than through Text, so they print as
        // a raw value and Yes/No.
        if (photo is not null) { Meta("Primary photo", photo.OriginalFilename); Meta("Photo size / missing", photo.ByteLength + " / " + (photo.IsMissing ? "Yes" : "No")); Meta("Photo file fingerprint (SHA-256)", photo.ContentSha256); }
        if (Evidence.Files.Files.Count == 0) document.AddParagraph("No supporting gage files recorded.");
        foreach (RecordFileInfo file in Evidence.Files.Files)
        {
            Meta("File", file.Filename);
            Meta("File size / missing", file.ByteLength + " / " + (file.IsMissing ? "Yes" : "No"));
            Meta("File fingerprint (SHA-256)", file.Sha256);
        }
    }
}
