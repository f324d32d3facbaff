using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;

namespace AllaVia.Reports;

/// <summary>Lays out report content in a single document section.</summary>
public sealed class ReportDocumentBuilder
{
    private readonly Section section;

    /// <summary>
    /// Reports only receive a builder and cannot create one, and all content goes into this single
    /// section.
    /// </summary>
    internal ReportDocumentBuilder(Section section)
    {
        this.section = section;
    }

    /// <summary>
    /// At least one page is always emitted, because the first placeholder is added before the loop.
    /// Each further page gets a break before its placeholder, so a count of 3 gives one page plus
    /// two breaks.
    /// </summary>
    internal void AddBlankLabelPages(int count)
    {
        section.AddParagraph(" ");
        for (int i = 1; i < count; i++)
        {
            section.AddPageBreak();
            section.AddParagraph(" ");
        }
    }

    public void AddTitle(string text)
    {
        Paragraph paragraph = section.AddParagraph();
        paragraph.Format.SpaceAfter = Unit.FromPoint(8);
        paragraph.Format.Font.Name = "Noto Sans AllaVia";
        paragraph.Format.Font.Size = Unit.FromPoint(18);
        paragraph.Format.Font.Bold = true;
        paragraph.AddText(text);
    }

    public void AddParagraph(string text, bool bold = false)
    {
        Paragraph paragraph = section.AddParagraph();
        paragraph.Format.SpaceAfter = Unit.FromPoint(5);
        paragraph.Format.Font.Name = "Noto Sans AllaVia";
        paragraph.Format.Font.Size = Unit.FromPoint(9);
        paragraph.Format.Font.Bold = bold;
        paragraph.AddText(text);
    }

    /// <summary>Section heading kept with the content that follows it.</summary>
    public void AddHeading(string text)
    {
        Paragraph paragraph = section.AddParagraph(text);
        paragraph.Format.SpaceBefore = Unit.FromPoint(12);
        paragraph.Format.SpaceAfter = Unit.FromPoint(5);
        // Keeps the heading on the same page as the paragraph that follows it.
        paragraph.Format.KeepWithNext = true;
        paragraph.Format.Font.Bold = true;
        paragraph.Format.Font.Size = Unit.FromPoint(11);
        paragraph.Format.Font.Color = Color.FromRgb(0x33, 0x5c, 0x3c);
    }

    /// <summary>Small running header in the section's primary page header.</summary>
    public void SetRunningHeader(string text)
    {
        Paragraph paragraph = section.Headers.Primary.AddParagraph(text);
        paragraph.Format.Font.Size = Unit.FromPoint(7);
        paragraph.Format.Font.Color = Colors.Gray;
    }

    public void AddTable(
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<string>> rows,
        IReadOnlyList<double> columnWidthsInches)
    {
        ArgumentNullException.ThrowIfNull(headers);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columnWidthsInches);
        // The widths decide how many columns exist, so the header count must match them. This
        // check runs before the table is added to the section.
        if (headers.Count == 0 || headers.Count != columnWidthsInches.Count)
        {
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Report table headers and column widths must have the same non-zero count.");
        }

        Table table = section.AddTable();
        table.Format.Font.Name = "Noto Sans AllaVia";
        table.Format.Font.Size = Unit.FromPoint(8);
        table.Borders.Color = Colors.Gray;
        table.Borders.Width = Unit.FromPoint(0.5);
        foreach (double width in columnWidthsInches)
        {
            table.AddColumn(Unit.FromInch(width));
        }

        Row heading = table.AddRow();
        // Repeats this row at the top of every page when the table runs over several pages.
        heading.HeadingFormat = true;
        heading.Format.Font.Bold = true;
        heading.Shading.Color = Color.FromRgb(230, 234, 238);
        for (int index = 0; index < headers.Count; index++)
        {
            heading.Cells[index].AddParagraph(headers[index]);
        }

        foreach (IReadOnlyList<string> values in rows)
        {
            // Rows are checked as they are enumerated. A mismatch part way through throws after
            // the earlier rows are already in the table.
            if (values.Count != headers.Count)
            {
                throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Every report table row must match the header count.");
            }
            Row row = table.AddRow();
            row.TopPadding = Unit.FromPoint(2);
            row.BottomPadding = Unit.FromPoint(2);
            for (int index = 0; index < values.Count; index++)
            {
                // A null value prints as an empty cell.
                row.Cells[index].AddParagraph(values[index] ?? string.Empty);
            }
        }
    }
}
