using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using AllaVia.Store;

namespace AllaVia.Reports;

/// <summary>Export of a caller-supplied recorded-evidence snapshot.</summary>
public sealed class StandardsTraceabilityReport : IPrintableReport
{
    private StandardsTraceabilitySnapshot evidence;
    private DateTimeOffset generatedAtUtc;

    public StandardsTraceabilityReport(StandardsTraceabilitySnapshot evidence, DateTimeOffset generatedAtUtc)
    {
        this.evidence = evidence;
        this.generatedAtUtc = generatedAtUtc;
    }

    public string Title => "Standards traceability";

    /// <summary>
    /// Null, empty and whitespace values print as "Not recorded". DateTimeOffset values are
    /// converted to UTC before formatting. Other formattable values use invariant culture, so
    /// decimals never depend on the machine's culture. The string cases must stay ahead of the
    /// general cases.
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null or "" => "Not recorded",
        string text when string.IsNullOrWhiteSpace(text) => "Not recorded",
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        DateTimeOffset utc => utc.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()!
    };

    /// <summary>Breaks any run of more than 48 non-space characters into 48-character lines
    /// for display; the source text itself is not changed.</summary>
    private static string Wrap(string text) => Regex.Replace(text, @"\S{49,}", match =>
        string.Join("\n", match.Value.EnumerateRunes().Chunk(48).Select(chunk =>
            string.Concat(chunk.Select(r => r.ToString())))));

    public void Compose(ReportDocumentBuilder document)
    {
        document.AddTitle(Title);
        document.SetRunningHeader("Recorded standard use | Saved evidence");

        // Wrap splits a run of 49 or more non-space characters into lines of 48 runes, so a
        // 100-character token prints as lines of 48, 48 and 4. Splitting by runes never cuts a
        // surrogate pair.
        document.AddParagraph(Wrap(evidence.Shop.DisplayName), bold: true);
        if (!string.IsNullOrWhiteSpace(evidence.Shop.LegalName))
            Row("Legal name", evidence.Shop.LegalName);
        // Passed as a DateTimeOffset so Text prints it in UTC.
        Row("Report prepared at", generatedAtUtc);
        document.AddParagraph("Shop identity is current at report preparation. Standard facts are recorded at use on the identified saved revisions, not taken from today's register.");

        document.AddHeading("Selected scope");
        document.AddParagraph(evidence.Options.IncludeEarlier
            ? "Current AND earlier saved revisions. Repeated entries across revisions are not separate physical uses."
            : "Current saved revision of each calibration/check only. Earlier revisions may contain changed or removed evidence; include history to search those too.");
        // A missing bound prints as open-ended instead of "Not recorded".
        Row("Work dates (inclusive)", (evidence.Options.FromDate == null ? "No lower bound" : Text(evidence.Options.FromDate)) + " through " + (evidence.Options.ThroughDate == null ? "No upper bound" : Text(evidence.Options.ThroughDate)));
        document.AddParagraph(Wrap(string.IsNullOrEmpty(evidence.Options.Query) ? "All recorded standard-use entries in the selected scope." : "Recorded entries containing: " + evidence.Options.Query));
        document.AddParagraph("Search covers recorded standard ID, traceability ID, certificate and saved standard UUID, ignoring case. Text matches do not prove the same physical standard. A UUID finds linked entries across recorded ID changes.");
        // This count is taken before the text search, while the match counts below are taken after
        // it.
        Row("Calibration/check revisions in date/version scope (before text search)", evidence.SelectedRevisions);
        Row("Of those, revisions with no recorded standard-use evidence", evidence.RevisionsWithoutEvidence);
        Row("Matching recorded entries", evidence.Entries.Count);
        // One revision can hold several entries, so 5 entries on 2 revisions print 5 and 2.
        Row("Matching calibration/check revisions", evidence.Entries.Select(e => e.Calibration.RevisionId).Distinct().Count());
        document.AddParagraph("Planned standards are not proof of actual use and are excluded. No match does not mean no equipment was affected. This is not a certificate, a validity check, an upstream traceability-chain verification or permission to use equipment.");

        if (evidence.Entries.Count == 0)
            document.AddParagraph("No matching recorded evidence in the selected scope.", bold: true);
        // Each revision gets one heading, in order of its first entry. Revision-level fields are
        // read from the group's first entry.
        foreach (var group in evidence.Entries.GroupBy(e => e.Calibration.RevisionId))
        {
            StandardUseEvidence first = group.First();
            CalibrationRevision row = first.Calibration;
            // Without a frozen ID, the heading uses the linked historical ID and labels it as
            // linked rather than frozen at use.
            string heading = string.IsNullOrWhiteSpace(row.FrozenHumanGageId)
                ? "Linked record: " + Text(first.LinkedHistoricalGageId)
                : row.FrozenHumanGageId;
            document.AddHeading(Wrap(heading + " | " + Text(row.PerformedOn)));
            Row("Gage ID frozen with record", row.FrozenHumanGageId);
            Row("Linked gage UUID", first.GageUuid);
            if (string.IsNullOrWhiteSpace(row.FrozenHumanGageId))
                Row("ID on linked historical gage revision (not a frozen-at-use claim)", first.LinkedHistoricalGageId);
            Row("Calibration/check revision", row.RevisionId);
            document.AddParagraph(first.IsCurrent ? "CURRENT SAVED REVISION" : "EARLIER SAVED REVISION", bold: true);
            // An unrecognized state still prints instead of throwing.
            string stateText = row.State switch
            {
                CalibrationState.InProgress => "IN PROGRESS - NOT COMPLETED",
                CalibrationState.Completed => "Completed",
                CalibrationState.Voided => "VOIDED",
                CalibrationState.Superseded => "SUPERSEDED",
                _ => "Unknown recorded state"
            };
            Row("Saved state", stateText);
            Row("Work type / recorded result", Text(row.WorkType) + " / " + Text(row.Outcome));
            Row("Revision recorded at", row.RecordedAtUtc);
            foreach (StandardUseEvidence fact in group)
            {
                CalibrationStandardInput standard = fact.Standard;
                // A null reading revision marks evidence recorded for the whole calibration rather
                // than for a single reading.
                document.AddParagraph(Wrap(fact.ReadingRevisionId == null ? "Whole-calibration standard evidence" : $"Point: {Text(fact.PointName)} | Reading {fact.ReadingSequence}"), bold: true);
                Row("Standard ID at use", standard.HumanGageIdAtUse);
                Row("Recorded standard UUID", standard.StandardGageUuid);
                Row("Traceability ID at use", standard.TraceabilityIdentifierAtUse);
                Row("Certificate at use", standard.CertificateNumberAtUse);
                Row("Due state / date at use", Text(standard.DueStateAtUse) + " / " + Text(standard.DueDateAtUse));
                Row("Standard evidence row", fact.SourceRevisionId);
                if (fact.ReadingRevisionId != null) Row("Reading revision", fact.ReadingRevisionId);
            }
        }

        // Every label/value line goes through Text and Wrap, so empty values and long tokens print
        // the same way everywhere.
        void Row(string label, object? value) =>
            document.AddParagraph(Wrap(label + ": " + Text(value)));
    }
}
