using System.Globalization;
using AllaVia.Store;

namespace AllaVia.Reports;

/// <summary>Complete recorded data for one gage, its plan and calibration index.</summary>
public sealed class GageEvidenceReport(GageEvidenceSnapshot evidence, DateTimeOffset generatedAtUtc) : IPrintableReport
{
    public string Title => "Gage record and calibration history";
    /// <summary>
    /// Formats every printed value. Null or blank becomes "Not recorded", dates use ISO order and
    /// numbers use invariant culture, so output does not depend on the machine's locale.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => "Not recorded", string s when string.IsNullOrWhiteSpace(s) => "Not recorded", DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
        IFormattable formatted => formatted.ToString(null, CultureInfo.InvariantCulture), _ => value.ToString()!
    };
    /// <summary>
    /// Breaks any run of 49 or more non-space characters into lines of 48 runes, so long IDs or
    /// hashes cannot overflow the page. For example, 100 letters become lines of 48, 48 and 4.
    /// Chunking by rune keeps surrogate pairs together.
    /// </summary>
    private static string Wrap(string value) => System.Text.RegularExpressions.Regex.Replace(
        value, @"\S{49,}", m => string.Join('\n', m.Value.EnumerateRunes().Chunk(48)
            .Select(c => string.Concat(c.Select(r => r.ToString())))));
    /// <summary>
    /// States without a label print "Unknown state" rather than failing the report.
    /// </summary>
    private static string State(CalibrationState state) => state switch
    {
        CalibrationState.InProgress => "IN PROGRESS - NOT COMPLETED", CalibrationState.Completed => "Completed", CalibrationState.Voided => "VOIDED", CalibrationState.Superseded => "SUPERSEDED", _ => "Unknown state"
    };
    public void Compose(ReportDocumentBuilder document)
    {
        var g = evidence.Gage.Current; document.AddTitle(Title);
        document.AddParagraph(Wrap(evidence.Shop.DisplayName), true);
        if (!string.IsNullOrWhiteSpace(evidence.Shop.LegalName)) Field("Legal name", evidence.Shop.LegalName);
        // The running header holds at most 45 runes of the ID, with line breaks turned into
        // spaces, so it stays on one line. It is truncated rather than wrapped.
        var id = string.Concat(g.HumanGageId.EnumerateRunes().Take(45).Select(r => r.ToString())).Replace('\r', ' ').Replace('\n', ' '); document.SetRunningHeader("Gage record | " + id + " | Saved-data snapshot");
        document.AddParagraph("Saved data only; unsaved edits and file drafts are excluded. This is not a calibration certificate, an accreditation claim or authorization to use this gage. Shop names and current details are as of report preparation.", italic: false);
        Field("Prepared at", generatedAtUtc); Field("Gage ID", g.HumanGageId); Field("Description", g.Description); Field("Saved gage revision", g.RevisionId); Field("Recorded by / at", Text(g.ActorDisplayName) + " / " + Text(g.RecordedAtUtc));
        document.AddHeading("Identity and availability"); Field("Recorded status", g.Status);
        // The fields print whether or not the release is still available. Only the heading
        // changes, so a lapsed release stays visible.
        if (g.RestrictedUse is { } r) { document.AddHeading(r.Available ? "Restricted use" : "Earlier restricted-use release - not currently available"); Field("Verified range", RestrictedUse.Describe(r.Range)); Field("Conditions of use", r.Range.Conditions); Field("Verification evidence", r.Range.Verification); Field("Reviewed by", r.ReviewedBy); Field("Effective date", r.EffectiveOn); Field("Release receipt", r.ApprovalRevisionId); }
        // A null calibration list counts as empty here and in the history section below.
        Field("In-progress work", (evidence.Gage.Calibrations ?? []).Count(c => c.State == CalibrationState.InProgress));
        document.AddParagraph("Dates below do not override a retired status, failure hold or unfinished calibration. A recorded Pass in history does not itself authorize return to service.");
        Field("Type", g.Kind); Field("Manufacturer / model", Text(g.Manufacturer) + " / " + Text(g.Model)); Field("Serial / asset", Text(g.SerialNumber) + " / " + Text(g.AssetNumber)); Field("Traceability identifier", g.TraceabilityIdentifier); Field("Reference standard", g.IsReferenceStandard ? "Yes" : "No"); Field("Unit", g.MeasurementUnit); Field("Range minimum / maximum", Text(g.RangeMinimum) + " / " + Text(g.RangeMaximum)); Field("Resolution", g.Resolution); Field("Owner / ownership", Text(g.Owner) + " / " + Text(g.OwnershipKind)); Field("Assigned to", g.Assignment); Field("Storage location", g.StorageLocation); Field("In service", g.InServiceDate); Field("Retirement date", g.RetirementDate);
        // The unit is appended only when an interval value exists, so a missing interval prints
        // "Not recorded" rather than a bare unit.
        document.AddHeading("Current calibration schedule"); Field("Schedule meaning", g.ScheduleMeaning); Field("Interval", g.IntervalValue is null ? null : Text(g.IntervalValue) + " " + Text(g.IntervalUnit)); Field("Last full-calibration date", g.LastCalibrationDate); Field("Next due date", g.NextDueDate); Field("Last calibrated by", g.LastCalibratedBy); Field("Expected calibrator", g.Calibrator); Field("Estimated hours / cost (currency not specified)", Text(g.EstimatedCalibrationHours) + " / " + Text(g.EstimatedCalibrationCost)); Field("Skip direction", g.SkipDirection); Field("Grace period days", g.GracePeriodDays); Field("Interval determination", g.IntervalDeterminationKind); Field("Interval source", g.IntervalCitation); Field("Interval source URL", g.IntervalCitationUri);
        // A custom field's unit is added only when it is non-null.
        document.AddHeading("Purchase, drawing and notes"); Field("Supplier", g.Supplier); Field("Purchase date / cost (currency not specified)", Text(g.PurchaseDate) + " / " + Text(g.PurchaseCost)); Field("Drawing / date / change level", Text(g.DrawingNumber) + " / " + Text(g.DrawingDate) + " / " + Text(g.ChangeLevel)); Field("Notes", g.Notes); foreach (var field in g.CustomFields) Field("Custom field - " + field.Name, Text(field.DisplayValue) + (field.Unit is null ? "" : " " + field.Unit));
        document.AddHeading("Current measurement plan and instructions"); document.AddParagraph("Plan requirements are not calibration readings or proof that a standard was used. Read each saved calibration report for frozen plans, readings, actual standard use, approvals and earlier corrections.");
        if (g.TestPoints.Count == 0) document.AddParagraph("No measurement points recorded.");
        foreach (var point in g.TestPoints) { Field("Measurement point", point.Name); Field("Kind / unit", Text(point.Kind) + " / " + Text(point.Unit)); Field("Nominal / minimum / maximum", Text(point.Nominal) + " / " + Text(point.Minimum) + " / " + Text(point.Maximum)); Field("Lower / upper tolerance", Text(point.LowerTolerance) + " / " + Text(point.UpperTolerance)); Field("Comments", point.Comments); foreach (var standard in point.Standards) Field("Required standard (current register ID)", standard.HumanGageId + " / " + Text(standard.RequirementNote)); }
        if (g.Procedures.Count == 0) document.AddParagraph("No linked instructions recorded.");
        foreach (var procedure in g.Procedures) Field("Instruction reference (document not embedded)", procedure.Title + " / " + procedure.RevisionCode + " / " + procedure.Purpose);
        document.AddHeading("Calibration and verification history"); document.AddParagraph("Latest saved revision of each work record at preparation, including unfinished and voided work. This is an index, not the complete revision/evidence archive. Results are recorded values, not inferred from readings. Verification checks do not reset full-calibration dates.");
        // History prints in the order the snapshot supplies. No sorting is done here.
        if ((evidence.Gage.Calibrations ?? []).Count == 0) document.AddParagraph("No calibration or verification records.");
        foreach (var c in evidence.Gage.Calibrations ?? []) { document.AddHeading(Text(c.PerformedOn) + " | " + Wrap(c.WorkType) + " | " + State(c.State)); Field("Recorded result", c.Outcome); Field("As-found condition", c.AsFoundCondition); Field("Performed by / provider", Text(c.PerformedBy) + " / " + Text(c.Provider)); Field("Certificate reference", c.CertificateNumber); Field("Actual hours / cost (currency not specified)", Text(c.ActualHours) + " / " + Text(c.ActualCost)); Field("Findings", c.Findings); Field("Saved calibration revision", c.RevisionId); Field("Recorded by / at", Text(c.RecordedBy) + " / " + Text(c.RecordedAtUtc)); }
        document.AddHeading("Gage files - manifest only"); document.AddParagraph("File bytes are not embedded. Calibration files are listed in their separate saved-record reports.");
        // A missing photo record produces no line at all. Files flagged missing are still listed
        // with their recorded size and hash.
        if (g.Photo is { } p) { Field("Primary photo", p.OriginalFilename); Field("Photo bytes / missing", p.ByteLength.ToString(CultureInfo.InvariantCulture) + " / " + (p.IsMissing ? "Yes" : "No")); Field("Photo SHA-256", p.ContentSha256); }
        if (evidence.Files.Files.Count == 0) document.AddParagraph("No supporting gage files recorded.");
        foreach (var f in evidence.Files.Files) { Field("File", f.Filename); Field("Bytes / missing", f.ByteLength.ToString(CultureInfo.InvariantCulture) + " / " + (f.IsMissing ? "Yes" : "No")); Field("SHA-256", f.Sha256); }

        // Wraps label and value together, so a long value is broken even after its label is
        // prepended.
        void Field(string label, object? value) => document.AddParagraph(Wrap(label + ": " + Text(value)));
    }
}
