using QRCoder;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;

namespace AllaVia.Reports;

/// <summary>Converts a typed immutable report model into bytes.</summary>
public sealed class ReportRenderer
{
    private static readonly object FontResolverLock = new();
    private static readonly object RenderLock = new();
    private static readonly DateTime FrozenPdfTimestamp = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly char[] FrozenDocumentId = "0123456789ABCDEF".ToCharArray();

    private static void DrawGageLabels(PdfDocument pdf, GageLabelReport report, string licensedTo)
    {
        var options = report.Options;
        var geometry = options.Geometry;
        // One QR matrix per record, shared by its copies. All of them are disposed in the finally
        // block.
        var qrDataList = report.Labels.Select(label => label.IdentityPayload is null
            ? null
            : QRCodeGenerator.GenerateQrCode(
                Encoding.ASCII.GetBytes(label.IdentityPayload), QRCodeGenerator.ECCLevel.M))
            .ToArray();
        try
        {
            // The slot arithmetic assumes MigraDoc produced exactly one blank page per computed
            // page.
            if (pdf.PageCount != report.Pages) throw new ReportRenderException(
                ReportErrorCode.InvalidReportData, "Could not lay out the label pages.");
            for (var page = 0; page < pdf.PageCount; page++)
            {
                using var g = XGraphics.FromPdfPage(pdf.Pages[page]);
                for (var slot = 0; slot < options.Slots; slot++)
                {
                    // Slot index within the whole run, shifted by the skipped start positions.
                    // With 6 slots and StartPosition 3, page 0 slots 0-1 give cells -2 and -1 and
                    // stay empty. Copies of one record take consecutive cells: with Copies 2,
                    // cells 0 and 1 both map to item 0.
                    var cell = page * options.Slots + slot - (options.StartPosition - 1);
                    if (cell < 0 || cell >= report.TotalLabels) continue;
                    var itemIndex = cell / options.Copies;
                    var label = report.Labels[itemIndex];
                    var qr = qrDataList[itemIndex];
                    var x = geometry.ColumnOrigins[slot % geometry.ColumnOrigins.Count];
                    // Slots fill rows left to right. With two columns, slot 5 sits in row 2.
                    var y = geometry.Top + slot / geometry.ColumnOrigins.Count * geometry.RowPitch;
                    var textWidth = options.Width - 16;
                    var wrapped = new List<(string Text, XFont Font, double Height,
                        double Y, double Width)>();
                    var cursor = 0.0;
                    var qrEnd = 0.0;
                    for (var lineIndex = 0; lineIndex < label.Lines.Count; lineIndex++)
                    {
                        var line = label.Lines[lineIndex];
                        // The QR code starts 4 pt below the ID line. Lines that begin within its
                        // 72 pt height lose 72 pt plus an 8 pt gap of width.
                        if (qr is not null && lineIndex == 2)
                        {
                            cursor += 4;
                            qrEnd = cursor;
                        }
                        // Width is chosen once per source line, so all wrapped pieces of a line
                        // keep the width it started with.
                        var lineWidth = qr is not null && lineIndex >= 2 && cursor < qrEnd + 72
                            ? textWidth - 72 - 8 : textWidth;
                        var font = new XFont("Noto Sans AllaVia", line.Size,
                            line.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                        foreach (var text in WrapLabel(g, line.Text, font, lineWidth))
                        {
                            var height = line.Size * 1.25;
                            wrapped.Add((text, font, height, cursor, lineWidth));
                            cursor += height;
                        }
                    }
                    var footerFont = new XFont("Noto Sans AllaVia", 6.5, XFontStyleEx.Regular);
                    var footer = WrapLabel(g, "Licensed to " + licensedTo, footerFont, textWidth).ToArray();
                    var footerHeight = footer.Length * 6.5 * 1.25;
                    // Text and QR code, plus the footer and a 4 pt gap, must fit inside the 8 pt
                    // padding at top and bottom. Overflow throws instead of shrinking or cutting
                    // text.
                    if (Math.Max(cursor, qr is null ? 0 : qrEnd + 72) + footerHeight + 4 >
                        options.Height - 16)
                        throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                            $"Gage {label.HumanGageId}: the saved text does not fit this label at " +
                            "readable size. Choose the larger 4 x 3 inch label, turn off Description, " +
                            (qr is null ? "" : "turn off QR code, ") +
                            "or use Gage record / PDF. No text was cut off and no record was changed.");
                    if (geometry.Outline)
                        g.DrawRectangle(new XPen(XColors.LightGray, .3), x, y,
                            options.Width, options.Height);
                    foreach (var line in wrapped)
                        g.DrawString(line.Text, line.Font, XBrushes.Black,
                            new XRect(x + 8, y + 8 + line.Y, line.Width, line.Height), XStringFormats.TopLeft);
                    if (qr is not null) DrawLabelQr(g, qr, x + options.Width - 8 - 72, y + 8 + qrEnd, 72);
                    // The footer is anchored to the label's bottom edge. 8.125 is 6.5 pt × 1.25
                    // line height.
                    var footerY = y + options.Height - 8 - footerHeight;
                    foreach (var line in footer)
                    {
                        g.DrawString(line, footerFont, XBrushes.Black,
                            new XRect(x + 8, footerY, textWidth, 8.125), XStringFormats.TopLeft);
                        footerY += 8.125;
                    }
                }
            }
        }
        finally { foreach (var qrData in qrDataList) qrData?.Dispose(); }
    }

    private static void DrawLabelQr(XGraphics graphics, QRCodeData qr, double x, double y, double size)
    {
        // A white square under the modules keeps the code readable over an outline.
        graphics.DrawRectangle(XBrushes.White, x, y, size, size);
        var matrix = qr.ModuleMatrix;
        var module = size / matrix.Count;
        for (var row = 0; row < matrix.Count; row++)
        for (var col = 0; col < matrix.Count; col++)
        {
            if (!matrix[row][col]) continue;
            var start = col;
            while (col + 1 < matrix.Count && matrix[row][col + 1]) col++;
            graphics.DrawRectangle(XBrushes.Black,
                x + start * module, y + row * module,
                (col - start + 1) * module, module);
        }
    }

    private static IEnumerable<string> WrapLabel(
        XGraphics graphics, string text, XFont font, double width)
    {
        // Line breaks and tabs become spaces, because every output line is drawn as a single line.
        var cleaned = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
        // Space runs are kept as pieces, so measured widths include the spacing between words.
        var pieces = Regex.Matches(cleaned, @"\S+| +").Select(m => m.Value);
        var line = "";
        foreach (var word in pieces)
        {
            var next = line + word;
            if (graphics.MeasureString(next, font).Width <= width)
            {
                line = next;
                continue;
            }
            if (line.Length > 0)
            {
                yield return line.TrimEnd();
                line = "";
            }
            // A space run that overflows is dropped, so no wrapped line begins with spaces.
            if (string.IsNullOrWhiteSpace(word)) continue;
            // An over-long word is broken between runes, never inside a surrogate pair. Each line
            // takes at least one rune, even if that rune alone is too wide, so the loop always
            // advances.
            foreach (var rune in word.EnumerateRunes())
            {
                var candidate = line + rune;
                if (graphics.MeasureString(candidate, font).Width > width && line.Length > 0)
                {
                    yield return line;
                    line = "";
                }
                line += rune;
            }
        }
        if (line.Length > 0) yield return line;
    }

    /// <summary>Renders one locked PDF. The same inputs and cached fonts are byte-stable.</summary>
    public byte[] Render(IPrintableReport report, string licensedToDisplayName,
        ReportLogo? companyLogo = null)
    {
        // PDFsharp's font resolver is process-global, so renders run one at a time.
        lock (RenderLock) return RenderCore(report, licensedToDisplayName, companyLogo);
    }

    private static byte[] RenderCore(IPrintableReport report, string licensedToDisplayName,
        ReportLogo? companyLogo)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (string.IsNullOrWhiteSpace(licensedToDisplayName))
            throw new ReportRenderException(ReportErrorCode.MissingLicensedTo,
                "A licensed-to display name is required to render a report.");

        EnsureBundledFonts();
        var document = CreateDocument(report.Title);
        var section = document.AddSection();
        // Labels get a page sized to the sheet or label and no MigraDoc footer. The licensee line
        // is drawn into each label instead.
        if (report is GageLabelReport labels) ConfigureLabelPage(section, labels.Options);
        else
        {
            ConfigurePage(section);
            AddLicensedFooter(section, licensedToDisplayName);
        }
        if (companyLogo is not null && report is not (GageLabelReport or RecoveryKitReport))
        {
            var paragraph = section.AddParagraph();
            paragraph.Format.SpaceAfter = Unit.FromPoint(8);
            var image = paragraph.AddImage("base64:" +
                Convert.ToBase64String(companyLogo.Png));
            // Fits the logo in 144 × 48 pt and keeps its aspect ratio. 600 × 100 scales by 0.24 to
            // 144 × 24, and a smaller logo is enlarged, so 72 × 24 scales by 2.
            var shrink = Math.Min(144 / companyLogo.Width, 48 / companyLogo.Height);
            image.Width = Unit.FromPoint(companyLogo.Width * shrink);
            image.Height = Unit.FromPoint(companyLogo.Height * shrink);
        }
        report.Compose(new(section));

        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        // Labels are drawn onto the blank pages after MigraDoc lays them out.
        if (report is GageLabelReport labelReport)
            DrawGageLabels(renderer.PdfDocument, labelReport,
                licensedToDisplayName);
        renderer.PdfDocument.Info.CreationDate = FrozenPdfTimestamp;
        renderer.PdfDocument.Info.ModificationDate = FrozenPdfTimestamp;
        renderer.PdfDocument.Info.Creator = "AllaVia";
        // Streams stay uncompressed so the byte searches below see their text.
        renderer.PdfDocument.Options.CompressContentStreams = false;
        using var stream = new MemoryStream();
        renderer.PdfDocument.Save(stream, false);
        var bytes = stream.ToArray();
        // Each patch overwrites bytes in place with the same length, so the offsets already
        // written into the file stay valid.
        FreezeFontSubsetNames(bytes);
        FreezeXmpIds(bytes);
        FreezeDocumentIds(bytes);
        return bytes;
    }

    private static Document CreateDocument(string title)
    {
        var document = new Document { Info = { Title = title, Author = "AllaVia", Subject = title } };
        var style = document.Styles[StyleNames.Normal] ?? throw new InvalidOperationException(
            "MigraDoc did not create its normal document style.");
        style.Font.Name = "Noto Sans AllaVia";
        style.Font.Size = 9;
        return document;
    }

    private static void ConfigurePage(Section section)
    {
        section.PageSetup.PageFormat = PageFormat.Letter;
        section.PageSetup.Orientation = Orientation.Portrait;
        section.PageSetup.TopMargin = Unit.FromInch(.55);
        section.PageSetup.BottomMargin = Unit.FromInch(.65);
        section.PageSetup.LeftMargin = Unit.FromInch(.55);
        section.PageSetup.RightMargin = Unit.FromInch(.55);
        section.PageSetup.HeaderDistance = Unit.FromInch(.25);
        section.PageSetup.FooterDistance = Unit.FromInch(.25);
        section.PageSetup.OddAndEvenPagesHeaderFooter = false;
        section.PageSetup.DifferentFirstPageHeaderFooter = false;
    }

    private static void ConfigureLabelPage(Section section, GageLabelOptions options)
    {
        section.PageSetup.PageWidth = Unit.FromPoint(options.Sheet ? 612 : options.Width);
        section.PageSetup.PageHeight = Unit.FromPoint(options.Sheet ? 792 : options.Height);
        section.PageSetup.TopMargin = section.PageSetup.BottomMargin = Unit.FromPoint(1);
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromPoint(1);
    }

    private static void AddLicensedFooter(Section section, string licensedToDisplayName)
    {
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Center;
        footer.Format.Font.Name = "Noto Sans AllaVia";
        footer.Format.Font.Size = 8;
        footer.AddText("Licensed to " + licensedToDisplayName + "   ·   Page ");
        footer.AddPageField();
    }

    private static void EnsureBundledFonts()
    {
        lock (FontResolverLock)
        {
            // The bundled resolver is installed only once. Another resolver would break the "Noto
            // Sans AllaVia" lookups, so it is refused.
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = BundledFontResolver.Instance;
            else if (GlobalFontSettings.FontResolver is not BundledFontResolver)
                throw new InvalidOperationException(
                    "PDFsharp already has a different global font resolver.");
        }
    }

    private static void FreezeFontSubsetNames(byte[] pdf)
    {
        var replacement = Encoding.ASCII.GetBytes("GKFONT");
        foreach (var keyText in new[] { "/BaseFont/", "/FontName/" })
        {
            var key = Encoding.ASCII.GetBytes(keyText);
            // The bound keeps the six-letter name and the '+' after it inside the array.
            for (var offset = 0; offset <= pdf.Length - key.Length - 7;)
            {
                var found = pdf.AsSpan(offset).IndexOf(key);
                if (found < 0) break;
                var name = offset + found + key.Length;
                var span = pdf.AsSpan(name, 6);
                // A subset prefix is exactly six uppercase letters followed by '+'. Only that form
                // is replaced with GKFONT.
                if (span.IndexOfAnyExceptInRange((byte)'A', (byte)'Z') < 0 &&
                    pdf[name + 6] == '+') replacement.AsSpan().CopyTo(span);
                offset = name + 7;
            }
        }
    }

    private static void FreezeXmpIds(byte[] pdf)
    {
        var replacement = Encoding.ASCII.GetBytes("00000000-0000-0000-0000-000000000000");
        foreach (var keyText in new[]
        {
            "<xmpMM:DocumentID>uuid:",
            "<xmpMM:InstanceID>uuid:",
        })
        {
            var key = Encoding.ASCII.GetBytes(keyText);
            var found = pdf.AsSpan().IndexOf(key);
            // Throwing makes a change in PDFsharp's output fail loudly instead of producing
            // unstable bytes.
            if (found < 0) throw new InvalidOperationException(
                "PDFsharp did not emit the expected XMP document identifiers.");
            var start = found + key.Length;
            replacement.AsSpan().CopyTo(pdf.AsSpan(start, replacement.Length));
        }
    }

    private static void FreezeDocumentIds(byte[] pdf)
    {
        var trailerKey = Encoding.ASCII.GetBytes("/ID");
        // The trailer is last in the file, so the last "/ID" is the trailer's.
        var trailerStart = pdf.AsSpan().LastIndexOf(trailerKey);
        if (trailerStart < 0)
            throw new InvalidOperationException("PDFsharp did not emit a trailer document ID.");
        var cursor = trailerStart + trailerKey.Length;
        // The trailer ID is two hex strings. Each is overwritten, to its own length, with the
        // repeating FrozenDocumentId pattern.
        for (var copy = 0; copy < 2; copy++)
        {
            while (cursor < pdf.Length && pdf[cursor] != '<') cursor++;
            if (cursor >= pdf.Length) throw new InvalidOperationException(
                "PDFsharp emitted a malformed trailer document ID.");
            cursor++;
            for (var index = 0; cursor < pdf.Length && pdf[cursor] != '>'; cursor++, index++)
                pdf[cursor] = (byte)FrozenDocumentId[index % FrozenDocumentId.Length];
            if (cursor >= pdf.Length) throw new InvalidOperationException(
                "PDFsharp emitted a malformed trailer document ID.");
            cursor++;
        }
    }
}
