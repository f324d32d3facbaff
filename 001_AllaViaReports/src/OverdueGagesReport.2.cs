using System.Globalization;
using AllaVia.Due;

namespace AllaVia.Reports;

/// <summary>Lists overdue gages ordered by due date, then by human id.</summary>
public sealed class OverdueGagesReport : IPrintableReport
{
    private static readonly string[] Headers = ["Human id", "Description", "Due date", "Assignment", "Status"];
    /// <summary>
    /// Widths are in inches, one per header; they total 7.2 inches across the five columns.
    /// </summary>
    private static readonly double[] ColumnWidths = [1.0, 2.7, 0.9, 1.55, 1.05];
    private readonly IReadOnlyList<DueClassificationRow> rows;
    private readonly string shopDisplayName;
    private readonly DateOnly asOf;

    public OverdueGagesReport(IEnumerable<DueClassificationRow> rows, string shopDisplayName, DateOnly asOf)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentException.ThrowIfNullOrWhiteSpace(shopDisplayName);
        // Only overdue rows are kept, sorted once here. Rows with a null due date sort first; the
        // ordinal tie-break keeps the order the same on every machine culture.
        this.rows = [.. rows.Where(row => row.Bucket == DueBucket.Overdue)
            .OrderBy(row => row.DueDate)
            .ThenBy(row => row.HumanGageId, StringComparer.Ordinal)];
        this.shopDisplayName = shopDisplayName;
        this.asOf = asOf;
    }

    public string Title => "Overdue gages";

    public void Compose(ReportDocumentBuilder document)
    {
        document.AddTitle(Title);
        document.AddParagraph(shopDisplayName, bold: true);
        document.AddParagraph($"As of {asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}");
        // An empty list prints a sentence instead of a table with only a header row.
        if (rows.Count == 0)
        {
            document.AddParagraph("No overdue gages.");
            return;
        }
        // A null due date becomes a null cell, which AddTable prints as an empty cell.
        document.AddTable(Headers, rows.Select(row => (IReadOnlyList<string>)[
            row.HumanGageId, row.Description, row.DueDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            row.AssignmentDisplay, row.StatusName]), ColumnWidths);
    }
}
