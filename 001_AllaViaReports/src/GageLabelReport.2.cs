using System.Globalization;
using AllaVia.Store;

namespace AllaVia.Reports;

/// <summary>Bounded gage labels; one to 256 saved record snapshots.</summary>
public sealed class GageLabelReport : IPrintableReport
{
    public string Title => "Gage labels";
    public GageLabelOptions Options { get; }

    internal IReadOnlyList<Label> Labels { get; }
    internal int TotalLabels => Labels.Count * Options.Copies;
    /// <summary>
    /// Blank leading slots count toward paging. With StartPosition 3, 5 records × 2 copies and 6
    /// slots, (2 + 10 + 5) / 6 gives 2 pages.
    /// </summary>
    internal int Pages => (Options.StartPosition - 1 + TotalLabels + Options.Slots - 1) / Options.Slots;

    public GageLabelReport(GageEvidenceSnapshot evidence, DateTimeOffset generatedAtUtc, GageLabelOptions options)
        : this([evidence], generatedAtUtc, options)
    {
    }

    public GageLabelReport(
        IReadOnlyList<GageEvidenceSnapshot> evidence,
        DateTimeOffset generatedAtUtc,
        GageLabelOptions options)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();
        Options = options;
        // Copies multiply the count, so the 256 limit applies to printed labels, not just records.
        if (evidence.Count is < 1 or > 256 ||
            evidence.Count * options.Copies > 256)
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "Choose 1-256 total labels per PDF. Nothing was omitted.");
        // Labels are built eagerly, so a missing QR identity fails at construction, before any
        // rendering.
        Labels = evidence.Select(item => CreateLabel(item, generatedAtUtc, options)).ToArray();
    }

    private static Label CreateLabel(GageEvidenceSnapshot evidence,
        DateTimeOffset generatedAtUtc, GageLabelOptions options)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        var record = evidence.Gage.Current;
        string? payload = null;
        if (options.IncludeQr) {
            // An empty GUID gives no gage identity, so refuse instead of encoding it.
            if (record.GageUuid == Guid.Empty) {
                throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                    "This saved gage has no stable identity for a QR code. " +
                    "Turn off QR code to print a text label.");
            }
            payload = "allavia:gage:" + record.GageUuid.ToString("D");
        }
        // Keep the heading and gage ID as the first two lines. The renderer starts the QR code
        // beside the third line and narrows lines from there on.
        var lines = new List<(string Text, double Size, bool Bold)> {
            (options.Content == "identity" ? "GAGE IDENTIFICATION" :
                "CALIBRATION STATUS - SAVED SNAPSHOT", 7, true),
            (record.HumanGageId, 16, true),
        };
        if (options.IncludeDescription && !string.IsNullOrWhiteSpace(record.Description))
            lines.Add((record.Description, 8, false));
        lines.Add(("Serial: " + OrNotRecorded(record.SerialNumber), 8, false));

        static string Date(DateOnly? value)
            => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "Not recorded";
        var calibrationInProgress =
            (evidence.Gage.Calibrations ?? []).Any(c => c.State == CalibrationState.InProgress);
        var restricted = record.RestrictedUse;
        if (restricted is not null) {
            // The restricted-use range is printed only while it is available and no calibration is
            // in progress. Otherwise a warning replaces it.
            var active = restricted.Available && !calibrationInProgress;
            lines.Add((active
                ? "RESTRICTED USE: " + RestrictedUse.Describe(restricted.Range)
                : "NOT AVAILABLE - CHECK CURRENT RECORD", 8, true));
            if (active) {
                lines.Add(("Conditions: " + restricted.Range.Conditions, 8, true));
            }
        }
        if (options.Content == "schedule")
        {
            var status = OrNotRecorded(record.Status);
            // A recorded "Restricted use" status must not suggest the gage is usable when the
            // restriction is not active.
            if (restricted is not null && (!restricted.Available || calibrationInProgress) &&
                status == "Restricted use") {
                status = "NOT AVAILABLE";
            }
            if (calibrationInProgress) status = "IN PROGRESS / " + status;
            lines.Add(("Recorded status: " + status, 8, true));
            if (record.RetirementDate is { } retirement) {
                lines.Add(("Retirement date: " + Date(retirement), 8, true));
            }
            lines.Add(("Last cal (recorded): " + Date(record.LastCalibrationDate), 8, false));
            // Any other meaning shows the recorded next due date, or "Not recorded" when it is
            // null.
            var due = record.ScheduleMeaning switch {
                ScheduleMeaning.Never => "No schedule",
                ScheduleMeaning.NoIntervalObserved => "Never calibrated",
                ScheduleMeaning.NotApplicable => "Not applicable",
                _ => Date(record.NextDueDate),
            };
            lines.Add(("Next due (recorded): " + due, 8, true));
        }
        lines.Add(
            ("Snapshot: " + generatedAtUtc.ToUniversalTime()
                .ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture), 6.5, false));
        lines.Add(("Check the current record before use.", 6.5, false));
        return new(record.HumanGageId, lines, payload);
    }

    public void Compose(ReportDocumentBuilder document)
    {
        document.AddBlankLabelPages(Pages);
    }

    internal static string OrNotRecorded(string? value)
        => string.IsNullOrWhiteSpace(value) ? "Not recorded" : value;

    internal sealed record Label(
        string HumanGageId,
        IReadOnlyList<(string Text, double Size, bool Bold)> Lines,
        string? IdentityPayload);
}
