/*
 * Prints a dated register of overdue gages under the shop letterhead. The constructor keeps only
 * rows in the Overdue bucket, sorted by due date and then by ordinal gage ID, so the same input
 * always prints in the same order. Compose writes the heading and as-of date, then either a "none"
 * sentence or one table row per gage, with each due date followed by its overdue or grace wording.
 */
using AllaVia.Due;
using System.Globalization;

namespace AllaVia.Reports;

/// <summary>A printed register of every overdue gage.</summary>
public sealed class OverdueGagesReport : IPrintableReport
{
    /// <summary>
    /// Headers and ColumnWidths match by index, so a column added to one needs a matching entry in
    /// the other.
    /// </summary>
    private static readonly string[] Headers =
        ["Gage ID", "Description", "Due date", "Assignment", "Status"];
    private static readonly double[] ColumnWidths = [1.0, 2.35, 1.35, 1.45, 1.05];
    private readonly IReadOnlyList<DueClassificationRow> rows;
    private readonly string shopDisplayName;
    private readonly DateOnly asOf;
    private readonly Store.ShopRevision? company;

    /// <summary>
    /// Rows are filtered and sorted once here. Sorting by a nullable due date puts rows without a
    /// date first.
    /// </summary>
    public OverdueGagesReport(IEnumerable<DueClassificationRow> rows, string shopDisplayName,
        DateOnly asOf, Store.ShopRevision? company = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentException.ThrowIfNullOrWhiteSpace(shopDisplayName);
        // Dates come from parameters, never an ambient clock, so the same query can
        // always be printed again.
        this.rows = rows.Where(row => row.Bucket is DueBucket.Overdue or DueBucket.OverdueBeyondGrace)
            .OrderBy(row => row.DueDate).ThenBy(row => row.HumanGageId, StringComparer.Ordinal)
            .ToArray();
        this.shopDisplayName = shopDisplayName;
        this.asOf = asOf;
        this.company = company;
    }

    public string Title => "Overdue gages";

    public void Compose(ReportDocumentBuilder document)
    {
        document.AddShopLetterhead(shopDisplayName, company);
        document.SetRunningHeader($"{shopDisplayName} · {Title}");
        document.AddTitle(Title);
        document.AddParagraph("As of " + asOf.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), false);
        if (rows.Count == 0)
        {
            document.AddParagraph("No overdue gages.", false);
            return;
        }
        // The day count is asOf minus the due date. For example, a gage due ten days before asOf
        // passes 10, together with its grace days, to the timing text.
        document.AddTable(Headers, rows.Select(IReadOnlyList<string> (row) =>
            [row.HumanGageId, row.Description,
             row.DueDate is { } due ? FormattableString.Invariant($"{due:yyyy-MM-dd}\n{DueTimingText.OverdueOrGrace(
                 asOf.DayNumber - due.DayNumber, row.GracePeriodDays)}") : null!,
             row.AssignmentDisplay, row.StatusName]), ColumnWidths);
    }
}
