/*
 * Builds one MigraDoc report section from titles, headings, paragraphs, a shop letterhead, a
 * running header and bordered tables, and keeps a validated PNG logo for the letterhead. PDFsharp
 * measure contexts use the same font family and size as the rendered text, so wrapped and
 * truncated strings fit their columns. The letterhead wraps each right-hand line with
 * WrapMeasured. Callers pre-split long cell text with SplitTableCell before passing rows to
 * AddTable. LogoRendered only becomes true after a letterhead that actually placed the logo.
 */
using System.Text.RegularExpressions;
using QRCoder;
using AllaVia.Due;
using AllaVia.Store;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace AllaVia.Reports;

/// <summary>
/// Builds the MigraDoc content of one report section: titles, headings, paragraphs,
/// the shop letterhead and measured tables.
/// </summary>
public sealed class ReportDocumentBuilder
{
    /// <summary>
    /// Both the MigraDoc paragraphs and every XFont measurement use this family, so measured widths
    /// match the rendered text only while both read this constant.
    /// </summary>
    private const string FontName = "Noto Sans AllaVia";
    /// <summary>
    /// SplitTableCell measures with a literal size of 8, so changing this value alone would let
    /// pre-split cells overflow their columns.
    /// </summary>
    private const double TableBodyFontSize = 8;

    private readonly Section section;
    private readonly ReportLogo? companyLogo;

    internal ReportDocumentBuilder(
        Section section,
        ReportLogo? companyLogo = null)
    {
        this.section = section;
        this.companyLogo = companyLogo;
    }

    /// <summary>
    /// Set only by AddShopLetterhead when a logo is placed, and never reset afterwards.
    /// </summary>
    internal bool LogoRendered { get; private set; }

    /// <summary>
    /// Always adds at least one paragraph, even when count is zero or negative. A count of 3 adds a
    /// space, a break, a space, a break and a space, which makes three pages that each hold a
    /// single-space paragraph.
    /// </summary>
    internal void AddBlankLabelPages(int count)
    {
        section.AddParagraph(" ");
        for (var index = 1; index < count; index++)
        {
            section.AddPageBreak();
            section.AddParagraph(" ");
        }
    }

    public void AddTitle(string text)
    {
        var paragraph = section.AddParagraph();
        paragraph.Format.SpaceBefore = Unit.FromPoint(8);
        paragraph.Format.SpaceAfter = Unit.FromPoint(8);
        paragraph.Format.Font.Name = FontName;
        paragraph.Format.Font.Size = Unit.FromPoint(18);
        paragraph.Format.Font.Bold = true;
        paragraph.AddText(text);
    }

    public void AddParagraph(string text, bool bold = false, bool emphasized = false)
    {
        var paragraph = section.AddParagraph();
        paragraph.Format.SpaceAfter = Unit.FromPoint(5);
        paragraph.Format.Font.Name = FontName;
        paragraph.Format.Font.Size = Unit.FromPoint(9);
        paragraph.Format.Font.Bold = bold || emphasized;
        paragraph.AddText(text);
    }

    public void AddCompanyContact(ShopRevision shop)
    {
        var lines = ContactLines(shop);
        // When the shop has no contact details, nothing is added, not even an empty paragraph.
        if (lines.Length == 0) return;
        // The lines are joined before the regex runs, and \S never matches a newline, so no run
        // crosses a line. A 100-character run is split into runs of 48, 48 and 4 by runes, so
        // surrogate pairs stay whole.
        var text = string.Join('\n', lines);
        // Unspaced runs longer than 48 characters are broken onto separate lines.
        text = System.Text.RegularExpressions.Regex.Replace(
            text, @"\S{49,}",
            match => string.Join("\n", match.Value.EnumerateRunes().Chunk(48)
                .Select(part => string.Concat(part.Select(rune => rune.ToString())))));
        AddParagraph(text);
    }

    public void AddShopLetterhead(ShopRevision shop) => AddShopLetterhead(shop.DisplayName, shop);

    public void AddShopLetterhead(string displayName, ShopRevision? shop = null)
    {
        // The letterhead is a borderless two-column table of 2.2 and 5.2 inches, and the only line
        // it draws is a 0.9-point rule under the row.
        var table = section.AddTable();
        table.Borders.Width = 0;
        table.Rows.LeftIndent = 0;
        table.Format.Font.Name = FontName;
        table.Format.SpaceAfter = Unit.FromPoint(8);
        table.AddColumn(Unit.FromInch(2.2));
        table.AddColumn(Unit.FromInch(5.2));
        var row = table.AddRow();
        row.VerticalAlignment = VerticalAlignment.Top;
        row.BottomPadding = Unit.FromPoint(4);
        var left = row.Cells[0];
        var right = row.Cells[1];

        // Each piece that WrapMeasured returns becomes its own right-aligned paragraph.
        // WrapMeasured assumes the 5.2-inch right column, so that column width and the wrapping
        // width must change together.
        void Line(string text, bool bold, double size)
        {
            foreach (var rendered in WrapMeasured(text, bold, size))
            {
                var paragraph = right.AddParagraph(rendered);
                paragraph.Format.Alignment = ParagraphAlignment.Right;
                paragraph.Format.Font.Name = FontName;
                paragraph.Format.Font.Size = Unit.FromPoint(size);
                paragraph.Format.Font.Bold = bold;
                paragraph.Format.SpaceBefore = 0;
                paragraph.Format.SpaceAfter = Unit.FromPoint(1);
            }
        }

        left.Borders.Width = 0;
        right.Borders.Width = 0;
        left.Borders.Bottom.Width = right.Borders.Bottom.Width = Unit.FromPoint(0.9);
        left.Borders.Bottom.Color = right.Borders.Bottom.Color = Colors.Black;
        if (companyLogo != null)
        {
            var paragraph = left.AddParagraph();
            paragraph.Format.Alignment = ParagraphAlignment.Left;
            paragraph.Format.SpaceAfter = 0;
            // Embeds the PNG bytes inline through MigraDoc's base64 image source, so no file path
            // is involved.
            var image = paragraph.AddImage("base64:" + Convert.ToBase64String(companyLogo.Png));
            // Fits the logo inside 144 by 48 points and keeps its aspect ratio. For example, 600
            // by 100 pixels gives min(0.24, 0.48) = 0.24, which draws the logo at 144 by 24
            // points.
            var scale = Math.Min(144.0 / companyLogo.Width, 48.0 / companyLogo.Height);
            image.Width = Unit.FromPoint(companyLogo.Width * scale);
            image.Height = Unit.FromPoint(companyLogo.Height * scale);
            LogoRendered = true;
        }
        else
        {
            left.AddParagraph();
        }
        Line(displayName, true, 12);
        // The legal name is printed only when it is not blank and differs from the display name
        // after trimming. The comparison is ordinal and case-sensitive, so "Acme" and "ACME" both
        // appear.
        if (shop != null
            && !string.IsNullOrWhiteSpace(shop.LegalName)
            && !string.Equals(shop.LegalName.Trim(), displayName.Trim(), StringComparison.Ordinal))
        {
            Line(shop.LegalName.Trim(), false, 9);
        }
        if (shop != null)
        {
            foreach (var value in ContactLines(shop)) Line(value, false, 9);
        }
    }

    /// <summary>
    /// Produces at most five lines and drops any that are null or whitespace. City, region and
    /// postal code share one space-joined line, and phone and fax share another. A phone of "1234"
    /// with no fax gives "Phone: 1234".
    /// </summary>
    private static string[] ContactLines(ShopRevision shop) => new[]
    {
        shop.AddressLine1, shop.AddressLine2,
        JoinNonBlank(shop.City, shop.Region, shop.PostalCode),
        string.IsNullOrWhiteSpace(shop.ContactName) ? null : "Contact: " + shop.ContactName,
        JoinNonBlank(
            string.IsNullOrWhiteSpace(shop.Phone) ? null : "Phone: " + shop.Phone,
            string.IsNullOrWhiteSpace(shop.Fax) ? null : "Fax: " + shop.Fax)
    }.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!).ToArray();

    /// <summary>
    /// No font name is set here, so headings use the document's default style font. KeepWithNext
    /// stops a heading from being left alone at the bottom of a page.
    /// </summary>
    public void AddHeading(string text)
    {
        var paragraph = section.AddParagraph(text);
        paragraph.Format.SpaceBefore = Unit.FromPoint(12);
        paragraph.Format.SpaceAfter = Unit.FromPoint(5);
        paragraph.Format.KeepWithNext = true;
        paragraph.Format.Font.Bold = true;
        paragraph.Format.Font.Size = Unit.FromPoint(11);
        paragraph.Format.Font.Color = Color.FromRgb(51, 92, 60);
    }

    public void SetRunningHeader(string text)
    {
        // Each call appends another paragraph to the primary header instead of replacing the
        // existing one.
        var paragraph = section.Headers.Primary.AddParagraph(FitRunningHeader(text));
        paragraph.Format.Font.Name = FontName;
        paragraph.Format.Font.Size = Unit.FromPoint(7);
        paragraph.Format.Font.Bold = false;
        paragraph.Format.Font.Color = Colors.Gray;
    }

    /// <summary>Keeps the running header on one line, truncating it with an ellipsis when too wide.</summary>
    private static string FitRunningHeader(string text)
    {
        // Every line-break form is collapsed to a space so the header can only be measured and
        // rendered as one line.
        var compact = text.Replace("\r\n", " ", StringComparison.Ordinal)
            .Replace('\r', ' ').Replace('\n', ' ').Trim();
        using var measure = XGraphics.CreateMeasureContext(
            new XSize(2000, 200), XGraphicsUnit.Point, XPageDirection.Downwards);
        var font = new XFont(FontName, 7, XFontStyleEx.Regular, new XPdfFontOptions(
            PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile));
        // 528.8 points is the width limit, and text that already fits is returned without an
        // ellipsis.
        if (measure.MeasureString(compact, font).Width <= 528.8) return compact;

        // A binary search over rune counts finds the longest prefix that still fits once "..." is
        // appended. For 100 runes it tries 50 first, then moves low up or high down. Rounding
        // middle up means the loop ends even when high is low plus one. The worst case returns
        // just "...".
        var runes = compact.EnumerateRunes().ToArray();
        int low = 0, high = runes.Length;
        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            var candidate = string.Concat(runes.Take(middle)
                .Select(rune => rune.ToString())) + "...";
            if (measure.MeasureString(candidate, font).Width <= 528.8)
                low = middle;
            else
                high = middle - 1;
        }
        return string.Concat(runes.Take(low).Select(rune => rune.ToString())) + "...";
    }

    /// <summary>Wraps text to the column width less ten points of cell padding, grouped into rows.</summary>
    public string[] SplitTableCell(
        string value, double columnWidthInches, int linesPerRow = 8)
    {
        // Rejects NaN, infinite or non-positive widths and a linesPerRow below 1 before any
        // measuring happens.
        if (!double.IsFinite(columnWidthInches) || columnWidthInches <= 0 || linesPerRow < 1)
            throw new ArgumentOutOfRangeException(nameof(columnWidthInches));
        // Converts inches to points and subtracts the padding. 1.5 inches gives 108 - 10 = 98
        // points, while 0.1 inch gives a negative width and throws.
        var available = columnWidthInches * 72 - 10;
        if (available <= 0) throw new ArgumentOutOfRangeException(nameof(columnWidthInches));

        using var measure = XGraphics.CreateMeasureContext(
            new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
        var font = new XFont(FontName, 8, XFontStyleEx.Regular, new XPdfFontOptions(
            PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile));
        var lines = new List<string>();
        // CRLF and lone CR are normalized to LF, and each source line wraps on its own. A blank
        // source line still produces an empty line, because the current text is added
        // unconditionally after each source line.
        var source = value.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (var sourceLine = 0; sourceLine < source.Length; sourceLine++)
        {
            var text = source[sourceLine];
            var current = "";
            // Tokens alternate between runs of whitespace and runs of other characters. Spaces are
            // therefore kept, and a wrapped line can start or end with whitespace.
            foreach (Match token in Regex.Matches(text, @"\S+|\s+"))
            {
                if (measure.MeasureString(current + token.Value, font).Width <= available)
                    current += token.Value;
                else
                {
                    if (current.Length > 0)
                    {
                        lines.Add(current);
                        current = "";
                    }
                    // A token that does not fit is broken rune by rune. The first rune on an empty
                    // line is always accepted, even if it is wider than the column, so the loop
                    // always advances.
                    foreach (var rune in token.Value.EnumerateRunes())
                    {
                        var candidate = current + rune.ToString();
                        if (current.Length > 0
                            && measure.MeasureString(candidate, font).Width > available)
                        {
                            lines.Add(current);
                            current = "";
                        }
                        current += rune.ToString();
                    }
                }
            }
            lines.Add(current);
        }
        // Groups the lines into strings of at most linesPerRow lines each. For example, 19 lines
        // with the default of 8 give three strings holding 8, 8 and 3 lines.
        return lines.Chunk(linesPerRow).Select(chunk => string.Join("\n", chunk)).ToArray();
    }

    /// <summary>
    /// Adds a bordered table with a shaded header row that repeats when MigraDoc continues the table.
    /// </summary>
    public void AddTable(
        IReadOnlyList<string> headers,
        IEnumerable<IReadOnlyList<string>> rows,
        IReadOnlyList<double> columnWidthsInches)
    {
        ArgumentNullException.ThrowIfNull(headers);
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(columnWidthsInches);
        // Header and width mismatches throw before anything is added to the section.
        if (headers.Count == 0 || headers.Count != columnWidthsInches.Count)
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "Report table headers and column widths must have the same non-zero count.");

        var table = section.AddTable();
        table.Format.Font.Name = FontName;
        table.Format.Font.Size = Unit.FromPoint(TableBodyFontSize);
        table.Borders.Color = Colors.Gray;
        table.Borders.Width = Unit.FromPoint(0.5);
        foreach (var width in columnWidthsInches) table.AddColumn(Unit.FromInch(width));

        var header = table.AddRow();
        // MigraDoc repeats rows marked with HeadingFormat at the top of each page the table
        // continues onto.
        header.HeadingFormat = true;
        header.Format.Font.Bold = true;
        header.Shading.Color = Color.FromRgb(230, 234, 238);
        for (var column = 0; column < headers.Count; column++)
            header.Cells[column].AddParagraph(headers[column]);

        foreach (var rowValues in rows)
        {
            // Rows are checked while they are being added. A mismatched row that comes after valid
            // ones throws after the table and its earlier rows are already in the section.
            if (rowValues.Count != headers.Count)
                throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                    "Every report table row must match the header count.");
            var row = table.AddRow();
            row.TopPadding = Unit.FromPoint(2);
            row.BottomPadding = Unit.FromPoint(2);
            for (var column = 0; column < rowValues.Count; column++)
                row.Cells[column].AddParagraph(rowValues[column] ?? string.Empty);
        }
    }

    /// <summary>
    /// When every part is blank the result is an empty string, which ContactLines then filters out.
    /// </summary>
    internal static string JoinNonBlank(params string?[] parts) => string.Join(" ",
        parts.Where(value => !string.IsNullOrWhiteSpace(value)));

    /// <summary>
    /// Works like SplitTableCell's wrapping, but the width is fixed and the font size and weight
    /// come from the caller. It yields lines lazily, skips empty source lines and never yields an
    /// empty final piece.
    /// </summary>
    private static IEnumerable<string> WrapMeasured(string text, bool bold, double size)
    {
        using var measure = XGraphics.CreateMeasureContext(
            new XSize(2000, 200), XGraphicsUnit.Point, XPageDirection.Downwards);
        var font = new XFont(FontName, size,
            bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(
                PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile));
        // 5.2 × 72 - 10 = 364.4 points, which is the letterhead's right column less ten points of
        // padding.
        var available = 5.2 * 72 - 10;
        foreach (var logical in text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n').Split('\n'))
        {
            if (logical.Length == 0) continue;
            var current = "";
            foreach (Match token in Regex.Matches(logical, @"\S+|\s+"))
            {
                var candidate = current + token.Value;
                if (measure.MeasureString(candidate, font).Width <= available)
                {
                    current = candidate;
                    continue;
                }
                if (current.Length > 0) { yield return current; current = ""; }
                foreach (var rune in token.Value.EnumerateRunes())
                {
                    var next = current + rune.ToString();
                    if (current.Length > 0 && measure.MeasureString(next, font).Width > available)
                    {
                        yield return current;
                        current = "";
                    }
                    current += rune.ToString();
                }
            }
            if (current.Length > 0) yield return current;
        }
    }

}

/// <summary>A validated PNG company logo with its pixel dimensions.</summary>
public sealed class ReportLogo
{
    private ReportLogo(byte[] png, int width, int height)
    {
        Png = png;
        Width = width;
        Height = height;
    }

    internal byte[] Png { get; }
    internal int Width { get; }
    internal int Height { get; }

    /// <summary>
    /// The size returned by CompanyLogos.ValidatePng must equal the pixel size that PDFsharp
    /// decodes, or the method throws InvalidDataException. Because ToArray stores a copy, later
    /// changes to the caller's array do not reach the logo.
    /// </summary>
    public static ReportLogo Decode(byte[] png)
    {
        var (width, height) = CompanyLogos.ValidatePng(png);
        // The stream wraps the caller's bytes read-only and is disposed once the dimensions have
        // been compared.
        using var stream = new MemoryStream(png, false);
        using var image = XImage.FromStream(stream);
        if (image.PixelWidth != width || image.PixelHeight != height)
            throw new InvalidDataException("The company logo dimensions do not match its decoded image.");
        return new ReportLogo(png.ToArray(), width, height);
    }
}
