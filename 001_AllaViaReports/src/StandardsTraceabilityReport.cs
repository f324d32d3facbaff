/*
 * Turns a standards traceability snapshot into report content for a document builder. It writes a
 * letterhead, the filter summary and totals first, then one section per calibration or check
 * revision listing each recorded standard use. Every printed value goes through Text, which turns
 * null or blank into "Not recorded" and formats dates and numbers invariantly. Labelled lines also
 * go through Wrap. The snapshot and timestamp are fixed at construction, and Compose only reads
 * them.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AllaVia.Store;

namespace AllaVia.Reports;

public sealed class StandardsTraceabilityReport : IPrintableReport
{
    /// <summary>
    /// Holds every count, option and entry that Compose prints.
    /// </summary>
    private readonly StandardsTraceabilitySnapshot report;
    /// <summary>
    /// Printed as the preparation time; it comes from the caller, so Compose reads no clock.
    /// </summary>
    private readonly DateTimeOffset generatedAtUtc;

    public StandardsTraceabilityReport(StandardsTraceabilitySnapshot evidence, DateTimeOffset generatedAtUtc)
    {
        report = evidence;
        this.generatedAtUtc = generatedAtUtc;
    }

    public string Title => "Standards traceability";

    /// <summary>
    /// DateOnly and DateTimeOffset are also IFormattable, so their arms must come before the
    /// generic one. For example, 10:00 at +02:00 prints as 08:00:00 UTC.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => "Not recorded",
        string s when string.IsNullOrWhiteSpace(s) => "Not recorded",
        DateOnly d => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty
    };

    // Wrap very long unbroken tokens explicitly.
    private static string Wrap(string text) =>
        Regex.Replace(text, @"\S{49,}", match => string.Join("\n", match.Value
            .EnumerateRunes()
            .Chunk(48)
            .Select(chunk => string.Concat(chunk.Select(r => r.ToString())))));

    /// <summary>
    /// The local Line helper at the end captures document, so each labelled value lands in call
    /// order after the letterhead, title and running header.
    /// </summary>
    public void Compose(ReportDocumentBuilder document)
    {
        document.AddShopLetterhead(report.Shop);
        document.AddTitle(Title);
        document.SetRunningHeader("Reference standards used");
        Line("Report prepared at", generatedAtUtc);
        document.AddParagraph("Standard details are those recorded when the standard was used.", false);
        document.AddHeading("Report filters");
        document.AddParagraph(report.Options.IncludeEarlier
            ? "Current and earlier versions. The same use may appear in more than one version."
            : "Current version of each calibration or check only. Earlier versions may contain changed or removed evidence; include history to search those too.", false);
        // Missing bounds print explicit wording rather than Text's "Not recorded".
        Line("Work dates (inclusive)", $"{(report.Options.FromDate is null ? "No lower bound" : Text(report.Options.FromDate))} through {(report.Options.ThroughDate is null ? "No upper bound" : Text(report.Options.ThroughDate))}");
        // Wrap breaks any run of 49 or more non-space characters into 48-rune pieces joined by
        // newlines. A 100-character query token prints as 48, 48 and 4. A whitespace-only query is
        // not empty, so it takes the second branch.
        document.AddParagraph(Wrap(string.IsNullOrEmpty(report.Options.Query)
            ? "All recorded standard-use entries in the selected scope."
            : "Recorded entries containing: " + report.Options.Query), false);
        document.AddParagraph("Matches standard ID, traceability number, or certificate. A record number finds the standard even if its ID changed.", false);
        Line("Calibrations and checks in this date range", report.SelectedRevisions);
        Line("Of those, records with no recorded standard-use evidence", report.RevisionsWithoutEvidence);
        Line("Matching recorded entries", report.Entries.Count);
        // Counts distinct revisions among matching entries, so 5 entries spread over 2 revisions
        // prints 5 here and 2 for this line.
        Line("Matching calibrations and checks", report.Entries.Select(e => e.Calibration.RevisionId).Distinct().Count());
        document.AddParagraph("Includes recorded use of standards. Planned standards are excluded; missing records may leave affected equipment unidentified.", false);
        // With no entries the grouping loop below writes nothing, so this message is the whole
        // body.
        if (report.Entries.Count == 0)
            document.AddParagraph("No matching standard-use records.", emphasized: true);
        // GroupBy keeps keys in first-appearance order and entries in their original order within
        // each group. The revision header fields are read from the group's first entry.
        foreach (var byRevision in report.Entries.GroupBy(e => e.Calibration.RevisionId))
        {
            var first = byRevision.First();
            var cal = first.Calibration;
            // When the frozen ID is blank, the heading falls back to the linked historical ID. If
            // that is also missing, Text prints "Not recorded".
            var heading = string.IsNullOrWhiteSpace(cal.FrozenHumanGageId)
                ? "Linked record: " + Text(first.LinkedHistoricalGageId)
                : cal.FrozenHumanGageId;
            document.AddHeading(Wrap($"{heading} | {Text(cal.PerformedOn)}"));
            Line("Gage ID at calibration", cal.FrozenHumanGageId);
            Line("Linked gage record number", first.GageUuid);
            // This line appears only when the fallback heading was used.
            if (string.IsNullOrWhiteSpace(cal.FrozenHumanGageId))
                Line("ID from linked gage version", first.LinkedHistoricalGageId);
            Line("Calibration or check record", cal.RevisionId);
            document.AddParagraph(first.IsCurrent ? "CURRENT SAVED REVISION" : "EARLIER VERSION", emphasized: true);
            // The default arm covers any state value outside the four named ones.
            string state = cal.State switch
            {
                CalibrationState.InProgress => "IN PROGRESS - NOT COMPLETED",
                CalibrationState.Completed => "Completed",
                CalibrationState.Voided => "VOIDED",
                CalibrationState.Superseded => "SUPERSEDED",
                _ => "Unknown recorded state"
            };
            Line("Saved state", state);
            Line("Work type / recorded result", $"{Text(cal.WorkType)} / {Text(cal.Outcome)}");
            Line("Revision recorded at", cal.RecordedAtUtc);
            foreach (var item in byRevision)
            {
                var standard = item.Standard;
                // A null reading revision marks a calibration-level use; otherwise the use belongs
                // to a specific reading point.
                document.AddParagraph(Wrap(item.ReadingRevisionId is null
                    ? "Reference standard used for this calibration"
                    : $"Point: {Text(item.PointName)} | Reading {item.ReadingSequence}"), emphasized: true);
                Line("Standard ID at use", standard.HumanGageIdAtUse);
                Line("Recorded standard record number", standard.StandardGageUuid);
                Line("Traceability ID at use", standard.TraceabilityIdentifierAtUse);
                Line("Certificate at use", standard.CertificateNumberAtUse);
                Line("Due state / date at use", $"{Text(standard.DueStateAtUse)} / {Text(standard.DueDateAtUse)}");
                Line("Standard-use record", item.SourceRevisionId);
                if (item.ReadingRevisionId is not null)
                    Line("Reading record", item.ReadingRevisionId);
            }
        }

        // The label and value are wrapped together. The space after the colon keeps the label
        // apart from any long token in the value.
        void Line(string label, object? value) => document.AddParagraph(Wrap(label + ": " + Text(value)), emphasized: false);
    }
}
