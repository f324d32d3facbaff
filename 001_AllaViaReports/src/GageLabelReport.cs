/*
 * Builds label text for one or more gages: each label holds a list of text lines with font size
 * and bold flag, the human gage ID, and an optional QR payload. The constructor validates the
 * options and the total label count, then builds every label up front, so bad data throws before
 * anything is composed. Full labels depend on Content ("identity" or "schedule"). Compact labels
 * take their lines from a selected field list instead. Compose only passes the computed page count
 * to the document builder.
 */
using System.Globalization;
using AllaVia.Store;

namespace AllaVia.Reports;

public sealed class GageLabelReport : IPrintableReport
{
    internal sealed record Label(
        string HumanGageId,
        IReadOnlyList<(string Text, double Size, bool Bold)> Lines,
        string? IdentityPayload);

    public string Title => "Gage labels";
    public GageLabelOptions Options { get; }
    internal IReadOnlyList<Label> Labels { get; }
    /// <summary>
    /// Each label is repeated Copies times.
    /// </summary>
    internal int TotalLabels => Labels.Count * Options.Copies;
    /// <summary>
    /// Ceiling division over the slots used, counting the empty slots before StartPosition. For
    /// example, StartPosition 3, 5 labels × 2 copies = 10, and 8 slots gives (2 + 10 + 7) / 8 = 2
    /// pages.
    /// </summary>
    internal int Pages => (Options.StartPosition - 1 + TotalLabels + Options.Slots - 1)
        / Options.Slots;

    public GageLabelReport(GageEvidenceSnapshot evidence, DateTimeOffset generatedAtUtc,
        GageLabelOptions options) : this([evidence], generatedAtUtc, options)
    {
    }

    public GageLabelReport(IReadOnlyList<GageEvidenceSnapshot> evidence,
        DateTimeOffset generatedAtUtc, GageLabelOptions options)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(options);
        // Validate runs before Copies is read, so the limit below uses checked options.
        options.Validate();
        Options = options;
        // The cap covers copies too. For example, 100 gages × 3 copies = 300 labels, which is
        // rejected even though the gage count is allowed.
        if (evidence.Count < 1 || evidence.Count > 256
            || evidence.Count * options.Copies > 256)
        {
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "Choose 1-256 total labels per PDF. Nothing was omitted.");
        }

        Labels = evidence.Select(item => CreateLabel(item, generatedAtUtc, options)).ToArray();
    }

    private static Label CreateLabel(GageEvidenceSnapshot evidence, DateTimeOffset generatedAtUtc,
        GageLabelOptions options)
    {
        // A missing date prints as "Not recorded" rather than an empty line.
        static string Date(DateOnly? value) => value?.ToString("yyyy-MM-dd",
            CultureInfo.InvariantCulture) ?? "Not recorded";
        // Scales each base size by the option multiplier. For example, 8 × 1.25 = 10.
        double Scale(double size) => size * options.FontMultiplier;
        string Prefixed(string prefix, string value)
            => (options.ShowFieldPrefixes ? prefix : "") + value;
        ArgumentNullException.ThrowIfNull(evidence);
        var gage = evidence.Gage.Current;
        // QR appears only when explicitly chosen, so it gets the ID check.
        string? payload = null;
        if (options.BarcodeKind == "qr")
        {
            // An empty Guid would encode as a meaningless ID, so the label is refused instead.
            if (gage.GageUuid == Guid.Empty)
            {
                throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                    "This gage has no ID AllaVia can put in a QR code. Turn off the QR code and print a text label.");
            }
            payload = GageIdentityCode.Encode(gage.GageUuid);
        }
        // The payload is computed first, so compact labels carry the QR code too.
        if (options.Compact)
        {
            return CreateCompactLabel(evidence, options, payload);
        }
        var lines = new List<(string Text, double Size, bool Bold)>
        {
            (options.Content == "identity" ? "GAGE IDENTIFICATION" : "CALIBRATION STATUS",
                Scale(7), true), (gage.HumanGageId, Scale(16), true)
        };
        if (options.IncludeDescription && !string.IsNullOrWhiteSpace(gage.Description))
        {
            lines.Add((gage.Description, Scale(8), false));
        }
        lines.Add((Prefixed("Serial: ", Value(gage.SerialNumber)), Scale(8), false));
        // A null Calibrations list counts as empty, so there is no pending calibration.
        bool inProgress = (evidence.Gage.Calibrations ?? [])
            .Any(calibration => calibration.State == CalibrationState.Pending);
        var policy = gage.RestrictedUse;
        if (policy is not null)
        {
            // A pending calibration overrides the policy, so the range is shown only when both
            // allow it.
            bool available = policy.Available && !inProgress;
            lines.Add(((available
                ? "RESTRICTED USE: " + RestrictedUse.Describe(policy.Range)
                : "NOT AVAILABLE - CHECK CURRENT RECORD"), Scale(8), true));
            if (available)
            {
                lines.Add(("Conditions: " + policy.Range.Conditions, Scale(8), true));
            }
        }
        if (options.Content == "schedule")
        {
            string status = Value(gage.Status);
            // The text is swapped only when the recorded status is exactly "Restricted use". For
            // example, a pending calibration on such a gage prints "IN PROGRESS / NOT AVAILABLE".
            if (policy is not null && (!policy.Available || inProgress)
                && status == "Restricted use") status = "NOT AVAILABLE";
            if (inProgress) status = "IN PROGRESS / " + status;
            lines.Add(("Recorded status: " + status, Scale(8), true));
            if (gage.RetirementDate is { } retirement)
            {
                lines.Add(("Retirement date: " + Date(retirement), Scale(8), true));
            }
            lines.Add((Prefixed("Last cal (recorded): ", Date(gage.LastCalibrationDate)),
                Scale(8), false));
            // Non-date schedule meanings get fixed wording. Any other meaning prints the recorded
            // next-due date, or "Not recorded".
            string due = gage.ScheduleMeaning switch
            {
                ScheduleMeaning.NoSchedule => "No schedule",
                ScheduleMeaning.NotApplicable => "Not applicable",
                ScheduleMeaning.NeverCalibrated => "Never calibrated",
                _ => Date(gage.NextDueDate)
            };
            lines.Add((Prefixed("Next due (recorded): ", due), Scale(8), true));
        }
        // The print time is shown in the shop's time zone when it can be resolved.
        lines.Add(("Printed: " + PrintedAt(generatedAtUtc,
            evidence.Shop.TimeZoneId), Scale(6.5), false));
        lines.Add(("Check the current record before use.", Scale(6.5), false));
        return new Label(gage.HumanGageId, lines, payload);
    }

    /// <summary>
    /// Formats the instant in the named zone. A blank or unresolvable zone falls back to UTC, and
    /// the text is suffixed " UTC" so it never reads as local time.
    /// </summary>
    private static string PrintedAt(DateTimeOffset generatedAtUtc, string? timeZoneId)
    {
        if (!string.IsNullOrWhiteSpace(timeZoneId))
        {
            try
            {
                var local = TimeZoneInfo.ConvertTime(generatedAtUtc,
                    TimeZoneInfo.FindSystemTimeZoneById(timeZoneId));
                return local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is TimeZoneNotFoundException
                or InvalidTimeZoneException)
            {
                // Historical data or a foreign database may contain a zone this build lacks; the
                // label keeps the instant rather than inventing a local rendering for it.
            }
        }
        // Converting to offset zero first makes the fallback text UTC whatever offset the caller
        // passed.
        return generatedAtUtc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm",
            CultureInfo.InvariantCulture) + " UTC";
    }

    private static Label CreateCompactLabel(GageEvidenceSnapshot evidence,
        GageLabelOptions options, string? payload)
    {
        var gage = evidence.Gage.Current;
        // With no explicit field list, schedule labels show ID plus due date and identity labels
        // show only the ID.
        IReadOnlyList<string> fields = options.Fields ?? (options.Content == "schedule"
            ? ["id", "nextDueDate"] : ["id"]);
        var lines = new List<(string Text, double Size, bool Bold)>
        {
            (gage.HumanGageId, options.ScaledFont(7, 9, 14), true)
        };
        double size = options.ScaledFont(5, 6, 8);
        // Unlike full labels, missing or blank values are left out here instead of printed as "Not
        // recorded".
        void AddField(string field, string prefix, string? value, bool bold = false)
        {
            if (fields.Contains(field) && !string.IsNullOrWhiteSpace(value))
            {
                lines.Add(((options.ShowFieldPrefixes ? prefix : "") + value, size, bold));
            }
        }
        AddField("description", "", gage.Description);
        AddField("serial", "S/N ", gage.SerialNumber);
        bool inProgress = (evidence.Gage.Calibrations ?? [])
            .Any(calibration => calibration.State == CalibrationState.Pending);
        AddField("status", "", inProgress ? "In progress / " + gage.Status : gage.Status,
            bold: true);
        AddField("lastCalibrationDate", "Cal ",
            gage.LastCalibrationDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // A null result here means no due date is recorded, so AddField drops the due line.
        string? nextDue = gage.ScheduleMeaning switch
        {
            ScheduleMeaning.NoSchedule => "No schedule",
            ScheduleMeaning.NotApplicable => "Not applicable",
            ScheduleMeaning.NeverCalibrated => "Never calibrated",
            _ => gage.NextDueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
        };
        AddField("nextDueDate", "Due ", nextDue, bold: true);
        AddField("location", "", gage.StorageLocation);
        AddField("owner", "", gage.Owner);
        // The restricted-use lines are tied to the status field and are not listed as fields of
        // their own.
        if (fields.Contains("status") && gage.RestrictedUse is { } policy)
        {
            lines.Add(((policy.Available && !inProgress
                ? "Restricted: " + RestrictedUse.Describe(policy.Range) : "Not available", size,
                true)));
            if (policy.Available && !inProgress)
                lines.Add((policy.Range.Conditions, size, false));
        }
        return new Label(gage.HumanGageId, lines, payload);
    }

    public void Compose(ReportDocumentBuilder document) => document.AddBlankLabelPages(Pages);

    /// <summary>
    /// Turns blank values into "Not recorded" so a label line is never empty.
    /// </summary>
    internal static string Value(string? value) =>
        string.IsNullOrWhiteSpace(value) ? "Not recorded" : value;
}
