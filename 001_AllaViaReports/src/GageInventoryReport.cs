/*
 * Builds the filtered gage inventory from one snapshot in two forms. Compose lays out a six-column
 * table through the document builder. Csv returns a UTF-8 export with more columns plus due
 * timing. Both iterate the same rows, so the table and the export list the same gages in the same
 * order.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using AllaVia.Due;
using AllaVia.Store;

namespace AllaVia.Reports;

/// <summary>Applied-filter gage inventory.</summary>
public sealed class GageInventoryReport : IPrintableReport
{
    private GageInventorySnapshot Snapshot;
    public GageInventoryReport(GageInventorySnapshot snapshot) => Snapshot = snapshot;
    public string Title => "Gage inventory";

    private static string Date(DateOnly? value) => value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Width 48 builds the pattern \S{49,}, so only words longer than the width are split into
    /// width-rune lines.
    /// </summary>
    private static string Wrap(string? value, int width) => Regex.Replace(value ?? "",
        @"\S{" + (width + 1) + @",}", match => string.Join("\n",
            match.Value.EnumerateRunes().Chunk(width).Select(part
                => string.Concat(part.Select(rune => rune.ToString())))));

    public void Compose(ReportDocumentBuilder document)
    {
        document.AddShopLetterhead(Snapshot.Shop);
        document.AddTitle(Title);
        document.SetRunningHeader(Snapshot.Shop.DisplayName + " · " + Title);
        document.AddParagraph($"As of {Date(Snapshot.AsOf)} · {Snapshot.Rows.Count} gages");
        document.AddParagraph(Wrap(Snapshot.FilterDescription, 48));
        // With no rows the report stops after the filter text, and no empty table is drawn.
        if (Snapshot.Rows.Count == 0) { document.AddParagraph("No gages match these filters."); return; }
        // The same widths go to SplitTableCell and to AddTable, so the pre-split text fits the
        // drawn columns. Next due is a fixed-length date and is not split.
        double[] widths = { 1.05, 2.10, 1.00, 1.10, 1.15, 0.80 };
        string Cell(string value, int column) => string.Join("\n",
            document.SplitTableCell(value ?? "", widths[column]));
        document.AddTable(new[] { "Gage ID", "Description", "Status", "Current assignment", "Storage", "Next due" },
            Snapshot.Rows.Select(r => (IReadOnlyList<string>)new[]
        { Cell(r.HumanGageId, 0), Cell(r.Description, 1), Cell(r.Status, 2), Cell(r.Assignment, 3),
          Cell(r.StorageLocation, 4), Date(r.NextDueDate) }), widths);
    }

    public byte[] Csv()
    {
        var text = new StringBuilder();
        void Row(IEnumerable<string> values) => text.AppendLine(string.Join(",", values.Select(Cell)));
        Row(new[] { "Shop", "As of", "Filters", "Gage ID", "Description", "Serial number",
            "Manufacturer", "Model", "Status", "Current assignment", "Storage location",
            "Checked out to", "Checkout destination", "Last calibration", "Next due", "Interval",
            "Interval unit", "Owner", "Retired", "Record number", "Version", "Purchase cost", "Due timing" });
        // Shop, as-of date and filters repeat on every row, so each exported line stands on its
        // own.
        foreach (GageRegisterRow r in Snapshot.Rows)
            Row(new[] { Snapshot.Shop.DisplayName, Date(Snapshot.AsOf), Snapshot.FilterDescription,
                r.HumanGageId, r.Description, r.SerialNumber, r.Manufacturer, r.Model, r.Status,
                r.Assignment, r.StorageLocation, r.CustodyHolder, r.CustodyDestination,
                Date(r.LastCalibrationDate), Date(r.NextDueDate),
                r.IntervalValue?.ToString(CultureInfo.InvariantCulture), r.IntervalUnit, r.Owner,
                r.IsArchived ? "Yes" : "No", r.GageUuid.ToString("D"), r.RevisionId,
                ShopCurrency.Format(r.PurchaseCost, Snapshot.Shop.CurrencyCode),
                Snapshot.DaysOverdue.TryGetValue(r.GageUuid, out int days)
                    ? DueTimingText.OverdueOrGrace(days, r.GracePeriodDays) : "" });
        // A UTF-8 byte-order mark is placed before the text so spreadsheet programs read non-ASCII
        // characters correctly.
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text.ToString())).ToArray();
    }

    /// <summary>RFC 4180 encoding with neutralization for spreadsheet formulas.</summary>
    private static string Cell(string? value)
    {
        value ??= "";
        // A tab or CR at the very start is checked separately because TrimStart would skip past
        // it. Any prefixed value becomes literal text, so -5 is written as "'-5".
        char first = value.TrimStart().FirstOrDefault();
        if (first is '=' or '+' or '-' or '@' || value.StartsWith('\t') || value.StartsWith('\r'))
            value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
