/*
 * Turns a printable report into a finished PDF byte array, serialising every render behind one
 * lock. The report is composed into a MigraDoc section, which is either a Letter page with a
 * page-count footer and optional logo or an exact label page. The section is then rendered to a
 * PdfDocument. For label reports, each gage label is afterwards drawn straight onto those rendered
 * pages with XGraphics, using either the compact or the full layout path. The saved bytes are
 * finally patched in place so font subset tags, XMP IDs and the trailer ID are the same on every
 * run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AllaVia.Due;
using AllaVia.Store;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QRCoder;
using ZXing.OneD;

namespace AllaVia.Reports;

/// <summary>
/// Holds no instance state; the locks, fixed timestamp and fixed ID pattern are static, so every
/// instance shares them.
/// </summary>
public sealed class ReportRenderer
{
    /// <summary>
    /// Drawn on label footers in sample mode; AddPageFooter writes the same text as its own
    /// literal, so a change must be made in both places.
    /// </summary>
    private const string SamplePageMark = "SAMPLE — NOT LICENSED";

    /// <summary>
    /// Returns no lines unless watermarking. Labels taller than 36 pt get the full mark wrapped to
    /// the width. Shorter labels keep the footer to exactly one line: the full mark if it fits,
    /// otherwise "SAMPLE".
    /// </summary>
    static string[] CompactFooter(XGraphics graphics, GageLabelOptions options, XFont footerFont,
        double textWidth, bool sampleWatermark)
    {
        if (!sampleWatermark) return Array.Empty<string>();
        if (options.Height > 36) return WrapLabel(graphics, SamplePageMark, footerFont, textWidth).ToArray();
        var full = graphics.MeasureString(SamplePageMark, footerFont).Width <= textWidth
            ? SamplePageMark : "SAMPLE";
        return new[] { full };
    }

    /// <summary>
    /// Each slot is filled in page order. With 30 slots and StartPosition 5, page 0 leaves
    /// positions 0–3 empty and position 4 gets label index 0, while page 1 position 0 gets index
    /// 26. Dividing by Copies repeats each label, so with Copies 3 indexes 0–2 all print Labels[0].
    /// </summary>
    static void DrawCompactGageLabels(PdfDocument pdf, GageLabelReport report, bool sampleWatermark)
    {
        var options = report.Options;
        var geometry = options.Geometry;
        // The composed section must produce exactly report.Pages pages, so that every slot index
        // lands on an existing page.
        if (pdf.PageCount != report.Pages)
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "Could not lay out the label pages.");
        for (int page = 0; page < pdf.PageCount; page++)
        using (var graphics = XGraphics.FromPdfPage(pdf.Pages[page]))
        {
            for (int position = 0; position < options.Slots; position++)
            {
                int labelIndex = page * options.Slots + position - (options.StartPosition - 1);
                if (labelIndex < 0 || labelIndex >= report.TotalLabels) continue;
                var label = report.Labels[labelIndex / options.Copies];
                // The column is position modulo the column count and the row is position divided
                // by it; with 3 columns, position 7 is column 1, row 2.
                double x = geometry.ColumnOrigins[position % geometry.ColumnOrigins.Count];
                double y = geometry.Top + position / geometry.ColumnOrigins.Count * geometry.RowPitch;
                // The inset is 2 pt up to a SizeBasis of 36, 4 pt up to 72, and 8 pt scaled by
                // LayoutGrow above that.
                double inset = options.SizeBasis > 36 ? options.SizeBasis > 72 ? 8 * options.LayoutGrow : 4 : 2;
                double textWidth = options.Width - 2 * inset;
                double availableHeight = options.Height - 2 * inset;
                // This applies only to custom QR layouts: it is the width left for the QR after
                // keeping max(12, 45% of the text width) for text plus a 3 pt gap. A text width of
                // 100 leaves 52, and a width of 20 leaves 5.
                double qrReserve = options.BarcodeKind != "qr" ? double.PositiveInfinity :
                    options.Layout == "custom"
                        ? textWidth - Math.Max(12, textWidth * .45) - 3
                        : double.PositiveInfinity;
                // The QR goes below the text, not beside it, when the label is under 72 pt wide
                // and is either taller than wide, or is a near-square custom label whose side
                // reserve is under 16 pt.
                bool stackedQr = options.BarcodeKind == "qr" && options.Width < 72 &&
                                 (options.Width < options.Height || options.Layout == "custom" &&
                                  options.Height >= options.Width * .9 && qrReserve < 16);
                double qrSize = 0;
                // A stacked QR is capped by the text width, 45% of the usable height and
                // 72×LayoutGrow. A side QR is capped by the full usable height and 72 pt
                // (72×LayoutGrow for custom).
                if (options.BarcodeKind == "qr")
                    qrSize = stackedQr
                        ? Math.Min(textWidth, Math.Min(availableHeight * .45,
                            72 * options.LayoutGrow))
                        : Math.Min(availableHeight, 72 *
                            (options.Layout == "custom" ? options.LayoutGrow : 1));
                if (options.Layout == "custom" && !stackedQr && qrReserve >= 16)
                    qrSize = Math.Min(qrSize, qrReserve);
                // Only a side-by-side QR narrows the text column, by its size plus the 3 pt gap.
                double detailsWidth = qrSize > 0 && !stackedQr ? textWidth - qrSize - 3 : textWidth;
                // The base size is 5 pt for small labels and 6.5 pt above a SizeBasis of 72, with
                // a 5 pt floor; 6.5 × 1 × 0.5 = 3.25 becomes 5.
                double fontSize = Math.Max(5, (options.SizeBasis <= 72 ? 5 : 6.5) *
                                  options.LayoutGrow * options.FontMultiplier);
                var codeFont = LabelFont(fontSize);
                string[] footerLines = CompactFooter(graphics, options, codeFont, detailsWidth,
                    sampleWatermark);
                double footerHeight = footerLines.Length * fontSize * 1.2;
                // The barcode is a fixed 11 pt on labels up to 36 pt tall, otherwise 32% of the
                // usable height, and never above 26 pt.
                double code128Height = options.BarcodeKind == "code128"
                    ? Math.Min(26, options.Height <= 36 ? 11 : availableHeight * .32) : 0;
                double qrTextSpace = stackedQr ? qrSize + 2 : 0;
                // The text gets whatever height remains after the footer, a 2 pt gap, the barcode
                // plus its gap, and a stacked QR plus its gap.
                double textCapacity = availableHeight - footerHeight - 2 -
                    (code128Height > 0 ? code128Height + 2 : 0) - qrTextSpace;
                var lines = new List<(string Text, XFont Font, double Height, double Top)>();
                double usedHeight = 0;
                // Labels under 10 pt of usable width or height are rejected before any text is
                // measured.
                if (textWidth < 10 || availableHeight < 10 || detailsWidth < 10)
                    throw LabelFitError(label.HumanGageId);
                // Each field wraps to the details width; the recorded Top is the running offset,
                // and each line is 1.2× its point size tall.
                foreach (var (value, points, bold) in label.Lines)
                {
                    var font = LabelFont(points, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                    foreach (string line in WrapLabel(graphics, value, font, detailsWidth))
                    {
                        double lineHeight = points * 1.2;
                        lines.Add((line, font, lineHeight, usedHeight));
                        usedHeight += lineHeight;
                    }
                }
                // On short sampled labels the barcode may shrink into the space still free, but
                // never below 7 pt. With 32 pt usable, a 6 pt footer and 12 pt of text, 32−6−4−12
                // = 10, so an 11 pt barcode becomes 10 pt and the capacity check is met exactly.
                if (sampleWatermark && options.Height <= 36 && code128Height > 0)
                {
                    double shortHeight = availableHeight - footerHeight - 4 - usedHeight;
                    if (code128Height > shortHeight && shortHeight >= 7)
                    {
                        code128Height = shortHeight;
                        textCapacity = usedHeight;
                    }
                }
                // Overflow is reported as an error instead of clipping text or overlapping the
                // footer.
                if (usedHeight > textCapacity || footerHeight > availableHeight)
                    throw LabelFitError(label.HumanGageId);
                bool qrLeft = qrSize > 0 && !stackedQr && options.QrPosition == "left";
                // A left-hand side QR pushes the text right by its size plus the 3 pt gap.
                double detailsX = x + inset + (qrLeft ? qrSize + 3 : 0);
                if (geometry.Outline)
                    graphics.DrawRectangle(new XPen(XColors.LightGray, .3), x, y, options.Width, options.Height);
                foreach (var (text, font, height, top) in lines)
                    graphics.DrawString(text, font, XBrushes.Black,
                        new XRect(detailsX, y + inset + top, detailsWidth, height), XStringFormats.TopLeft);
                // The footer is anchored to the bottom inset, so the text above it never moves it.
                double footerY = y + options.Height - inset - footerHeight;
                foreach (string line in footerLines)
                {
                    graphics.DrawString(line, codeFont, XBrushes.Black,
                        new XRect(detailsX, footerY, detailsWidth, fontSize * 1.2), XStringFormats.TopLeft);
                    footerY += fontSize * 1.2;
                }
                // A QR is drawn only when the label has a payload and a QR size was reserved. It
                // is generated per slot at ECC level L and disposed after drawing.
                string? payload = label.IdentityPayload;
                if (payload is not null && qrSize > 0)
                {
                    using var qr = QRCodeGenerator.GenerateQrCode(payload,
                        QRCodeGenerator.ECCLevel.L, false, false);
                    double qrX = qrLeft ? x + inset : x + options.Width - inset - qrSize;
                    // A stacked QR sits 2 pt above the footer; a side QR is aligned to the top
                    // inset.
                    double qrY = stackedQr
                        ? y + options.Height - inset - footerHeight - 2 - qrSize : y + inset;
                    DrawLabelQr(graphics, qr, qrX, qrY, qrSize);
                }
                // The barcode spans the full text width and sits 2 pt above the footer, in the
                // height the fit check reserved.
                if (code128Height > 0)
                    DrawLabelCode128(graphics, label.HumanGageId, x + inset,
                        y + options.Height - inset - footerHeight - 2 - code128Height,
                        textWidth, code128Height);
            }
        }
    }

    private static ReportRenderException LabelFitError(string id) =>
        new(ReportErrorCode.InvalidReportData,
            "Gage " + id + ": these fields do not fit this label. Choose fewer fields or a larger label.");

    /// <summary>
    /// Only non-empty IDs made of printable ASCII (32–126) are accepted. An ArgumentException from
    /// the encoder is reported as an over-long ID.
    /// </summary>
    private static void DrawLabelCode128(XGraphics graphics, string id,
        double x, double y, double width, double height)
    {
        if (string.IsNullOrEmpty(id) || id.Any(c => c < 32 || c > 126))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "Gage " + id + ": Code 128 can't print accented letters or symbols. Choose QR for this ID.");
        bool[] code;
        try { code = new Code128Writer().encode(id); }
        catch (ArgumentException)
        {
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "Gage " + id + ": this ID is too long for Code 128. Choose QR.");
        }
        // The width is split into the encoded bars plus 10 quiet modules on each side. For
        // example, 140 pt over 180+20 modules gives 0.7 pt, which is below the 0.71 pt minimum and
        // so throws.
        double module = width / (code.Length + 20);
        if (module < 0.71)
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "Gage " + id + ": the Code 128 bars are too narrow at this label size. Choose a larger label or QR.");
        // The white fill keeps the quiet zones light on any background. Each run of dark bits
        // becomes one rectangle, offset by the 10-module quiet zone.
        graphics.DrawRectangle(XBrushes.White, x, y, width, height);
        for (int i = 0; i < code.Length; i++)
            if (code[i])
            {
                int start = i;
                while (i + 1 < code.Length && code[i + 1]) i++;
                graphics.DrawRectangle(XBrushes.Black, x + (10 + start) * module,
                    y, (i - start + 1) * module, height);
            }
    }

    /// <summary>
    /// Every label font embeds the complete bundled font file with Unicode encoding. The family
    /// name must be one the resolver installed by EnsureBundledFonts can supply.
    /// </summary>
    private static XFont LabelFont(double size, XFontStyleEx style = XFontStyleEx.Regular) =>
        new("Noto Sans AllaVia", size, style,
            new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile));

    /// <summary>
    /// A sheet is a 612 × 792 pt Letter page; otherwise the page is exactly one label. The margins
    /// are 1 pt in both cases.
    /// </summary>
    private static void ConfigureLabelPage(Section section, GageLabelOptions options)
    {
        section.PageSetup.PageWidth = Unit.FromPoint(options.Sheet ? 612 : options.Width);
        section.PageSetup.PageHeight = Unit.FromPoint(options.Sheet ? 792 : options.Height);
        section.PageSetup.TopMargin = section.PageSetup.BottomMargin = Unit.FromPoint(1);
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromPoint(1);
    }

    /// <summary>
    /// The compact path is handled separately. Otherwise this uses a fixed 8 pt inset and a 72 pt
    /// QR. QR data is generated once per distinct label, shared by its copies, and disposed in the
    /// finally block even when a fit error is thrown.
    /// </summary>
    private static void DrawGageLabels(PdfDocument pdf, GageLabelReport report, bool sampleWatermark)
    {
        if (report.Options.Compact)
        {
            DrawCompactGageLabels(pdf, report, sampleWatermark);
            return;
        }
        var options = report.Options;
        var geometry = options.Geometry;
        var qrs = report.Labels.Select(label =>
            label.IdentityPayload is null ? null :
            QRCodeGenerator.GenerateQrCode(label.IdentityPayload,
                QRCodeGenerator.ECCLevel.L, false, false)).ToArray();
        double scale = options.FontMultiplier;
        try
        {
            if (pdf.PageCount != report.Pages)
                throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                    "Could not lay out the label pages.");
            for (int page = 0; page < pdf.PageCount; page++)
            using (var graphics = XGraphics.FromPdfPage(pdf.Pages[page]))
            {
                for (int position = 0; position < options.Slots; position++)
                {
                    int labelIndex = page * options.Slots + position - (options.StartPosition - 1);
                    if (labelIndex < 0 || labelIndex >= report.TotalLabels) continue;
                    int slot = labelIndex / options.Copies;
                    var label = report.Labels[slot];
                    var qr = qrs[slot];
                    double x = geometry.ColumnOrigins[position % geometry.ColumnOrigins.Count];
                    double y = geometry.Top + position / geometry.ColumnOrigins.Count
                        * geometry.RowPitch;
                    double innerWidth = options.Width - 16;
                    var lines = new List<(string Text, XFont Font, double Height, double Top,
                        double Width, double LeftOffset)>();
                    double top = 0;
                    double beside = 0;
                    for (int i = 0; i < label.Lines.Count; i++)
                    {
                        var line = label.Lines[i];
                        // From the third field on, a 4 pt gap is added and the QR panel's top is
                        // set there, so the first two fields always span the full width.
                        if (qr is not null && i == 2) { top += 4; beside = top; }
                        // The choice is made per field, not per wrapped line: a field that starts
                        // beside the 72 pt panel wraps entirely at the narrow width, and later
                        // fields use the full width.
                        bool withQr = qr is not null && i >= 2 && top < beside + 72;
                        double textWidth = withQr ? innerWidth - 72 - 8 : innerWidth;
                        // The 80 pt offset is the 72 pt QR plus its 8 pt gap, applied only while
                        // text runs beside a left-hand QR.
                        double leftOffset = withQr && options.QrPosition == "left" ? 80 : 0;
                        var font = LabelFont(line.Size,
                            line.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                        foreach (string wrapped in WrapLabel(graphics, line.Text, font, textWidth))
                        {
                            // Full-size labels use a looser 1.25× line height than the compact
                            // path.
                            double lineHeight = line.Size * 1.25;
                            lines.Add((wrapped, font, lineHeight, top, textWidth, leftOffset));
                            top += lineHeight;
                        }
                    }
                    // With fewer than three fields, the QR panel starts 4 pt below the text.
                    if (qr is not null && label.Lines.Count < 3) { top += 4; beside = top; }
                    var sampleFont = LabelFont(6.5 * scale);
                    string[] sampleLines = sampleWatermark
                        ? WrapLabel(graphics, SamplePageMark, sampleFont, innerWidth).ToArray()
                        : Array.Empty<string>();
                    // The fit check compares the lower of the text bottom and the QR bottom, plus
                    // the watermark and a 4 pt gap, with the height inside the insets. For a 144
                    // pt label, text ending at 90 with the QR starting at 30 gives max(90, 102) +
                    // 8.125 + 4 ≈ 114 ≤ 128.
                    double sampleHeight = sampleLines.Length * 6.5 * 1.25 * scale;
                    // The text, QR panel and watermark must fit the label;
                    // fail clearly instead of letting them collide.
                    if (Math.Max(top, qr is null ? 0 : beside + 72)
                        + sampleHeight + 4 > options.Height - 16)
                        throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                            "Gage " + label.HumanGageId + ": the saved text does not fit this label at readable size. " +
                            "Choose the larger 4 x 3 inch label, turn off Description, " +
                            (qr is null ? "" : "turn off QR code, ") +
                            "or use Gage record / PDF. No text was cut off and no record was changed.");
                    if (geometry.Outline)
                        graphics.DrawRectangle(new XPen(XColors.LightGray, .3), x, y, options.Width, options.Height);
                    foreach (var (text, font, height, lineTop, width, leftOffset) in lines)
                        graphics.DrawString(text, font, XBrushes.Black,
                            new XRect(x + 8 + leftOffset, y + 8 + lineTop, width, height), XStringFormats.TopLeft);
                    // The QR is placed against the left or right inner edge, starting at the top
                    // recorded for the panel.
                    if (qr is not null)
                        DrawLabelQr(graphics, qr,
                            options.QrPosition == "left" ? x + 8 : x + options.Width - 8 - 72,
                            y + 8 + beside, 72);
                    // barcodeY starts the watermark block so that its last line ends at the bottom
                    // inset.
                    double barcodeY = y + options.Height - 8 - sampleHeight;
                    foreach (string line in sampleLines)
                    {
                        graphics.DrawString(line, sampleFont, XBrushes.Black,
                            new XRect(x + 8, barcodeY, innerWidth, 6.5 * 1.25 * scale),
                            XStringFormats.TopLeft);
                        barcodeY += 6.5 * 1.25 * scale;
                    }
                }
            }
        }
        finally
        {
            // Every generated QR is disposed here, including when a fit error was thrown.
            foreach (var qr in qrs) qr?.Dispose();
        }
    }

    /// <summary>
    /// The code must be square, at least 29 modules per side, and have a fully light four-module
    /// border, or it is rejected. Each module is size / count, so 72 pt over 29 modules is about
    /// 2.48 pt.
    /// </summary>
    private static void DrawLabelQr(XGraphics graphics, QRCodeData qr,
        double x, double y, double size)
    {
        graphics.DrawRectangle(XBrushes.White, x, y, size, size);
        var matrix = qr.ModuleMatrix;
        double module = size / matrix.Count;
        if (matrix.Count < 29 ||
            matrix.Any(row => row.Count != matrix.Count) ||
            Enumerable.Range(0, matrix.Count).Any(row =>
                Enumerable.Range(0, matrix.Count).Any(column =>
                    (row < 4 || column < 4 || row >= matrix.Count - 4 || column >= matrix.Count - 4) &&
                    matrix[row][column])))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData,
                "The QR code needs four clear modules on every side. No label was produced.");
        // One rectangle per horizontal run instead of one per dark module.
        for (int row = 0; row < matrix.Count; row++)
            for (int column = 0; column < matrix.Count; column++)
            {
                // The inner loop advances the column to the end of each dark run, so the outer
                // loop resumes after that run.
                if (!matrix[row][column]) continue;
                int start = column;
                while (column + 1 < matrix.Count && matrix[row][column + 1]) column++;
                graphics.DrawRectangle(XBrushes.Black, x + start * module, y + row * module,
                    (column - start + 1) * module, module);
            }
    }

    /// <summary>
    /// Line breaks and tabs become spaces, and the text is split into alternating word and space
    /// tokens. Words are packed greedily. A space token that would overflow is dropped at the
    /// break. A word too wide for an empty line is split rune by rune, so surrogate pairs stay
    /// whole. A single rune wider than the width is still placed, so no yielded line is ever empty.
    /// Empty text yields no lines.
    /// </summary>
    private static IEnumerable<string> WrapLabel(XGraphics graphics, string text, XFont font, double width)
    {
        // Whole words, falling back to characters.
        var words = Regex.Matches(text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' '), @"\S+| +")
            .Select(m => m.Value);
        var line = "";
        foreach (var word in words)
        {
            var candidate = line + word;
            if (graphics.MeasureString(candidate, font).Width <= width) { line = candidate; continue; }
            if (line.Length > 0) { yield return line.TrimEnd(); line = ""; }
            if (string.IsNullOrWhiteSpace(word)) continue;
            foreach (var rune in word.EnumerateRunes())
            {
                var next = line + rune.ToString();
                if (graphics.MeasureString(next, font).Width > width && line.Length > 0)
                {
                    yield return line;
                    line = "";
                }
                line += rune.ToString();
            }
        }
        if (line.Length > 0) yield return line;
    }


    /// <summary>
    /// Guards the one-time installation of PDFsharp's global font resolver.
    /// </summary>
    private static readonly object FontResolverLock = new();
    /// <summary>
    /// Serialises whole renders through Render.
    /// </summary>
    private static readonly object RenderLock = new();
    /// <summary>
    /// Written as both the creation and modification date so the metadata never varies.
    /// </summary>
    private static readonly DateTime FrozenPdfTimestamp = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Its characters are repeated, in order, over the trailer ID hex digits.
    /// </summary>
    private static readonly char[] FrozenDocumentId =
        "0123456789ABCDEF".ToCharArray();

    /// <summary>
    /// Concurrent callers wait here, so only one document is built at a time.
    /// </summary>
    public byte[] Render(IPrintableReport report, string licensedToDisplayName,
        ReportLogo? companyLogo = null, bool sampleWatermark = false)
    {
        // MigraDoc documents and PDFsharp's mutable font-resolver state are not
        // thread-safe. Serialise the whole document lifetime.
        lock (RenderLock)
            return RenderCore(report, licensedToDisplayName, companyLogo, sampleWatermark);
    }

    /// <summary>
    /// The steps must run in this order. Fonts must resolve before the document is styled. Labels
    /// are drawn only after MigraDoc has produced the pages. The byte patches run after Save, and
    /// each replaces bytes with the same number of bytes, so the cross-reference offsets stay
    /// valid.
    /// </summary>
    private static byte[] RenderCore(IPrintableReport report,
        string licensedToDisplayName,
        ReportLogo? companyLogo,
        bool sampleWatermark)
    {
        ArgumentNullException.ThrowIfNull(report);
        // The sample preview is the one document that needs no license.
        if (!sampleWatermark && string.IsNullOrWhiteSpace(licensedToDisplayName))
            throw new ReportRenderException(ReportErrorCode.MissingLicensedTo,
                "A licensed-to display name is required to render a report.");

        EnsureBundledFonts();
        var document = CreateDocument(report.Title);
        var section = document.AddSection();
        // Label sheets and cards are exact pages, not Letter reports.
        if (report is GageLabelReport labelReport)
            ConfigureLabelPage(section, labelReport.Options);
        else
        {
            ConfigurePage(section);
            AddPageFooter(section, sampleWatermark);
        }
        // Labels and recovery kits own their fixed pages, so the logo block is not added there.
        var reportLogo = report is GageLabelReport || report is RecoveryKitReport
            ? null : companyLogo;
        Paragraph? logoParagraph = null;
        if (reportLogo is not null)
        {
            logoParagraph = section.AddParagraph();
            logoParagraph.Format.SpaceAfter = Unit.FromPoint(8);
            // The PNG is handed to MigraDoc as an inline base64 image, so no file is written.
            var logoImage = logoParagraph.AddImage("base64:" + Convert.ToBase64String(reportLogo.Png));
            // The logo is scaled to fit 144 × 48 pt with its aspect kept, and small logos are
            // scaled up. 600×200 becomes 144×48, 300×300 becomes 48×48, and 50×20 becomes 120×48.
            double logoScale = Math.Min(144d / reportLogo.Width, 48d / reportLogo.Height);
            logoImage.Width = Unit.FromPoint(reportLogo.Width * logoScale);
            logoImage.Height = Unit.FromPoint(reportLogo.Height * logoScale);
        }
        // A report may place the logo itself; when the builder reports it did, the default
        // paragraph is removed so the logo appears only once.
        var builder = new ReportDocumentBuilder(section, reportLogo);
        report.Compose(builder);
        if (logoParagraph is not null && builder.LogoRendered)
        {
            var elements = section.Elements;
            int logoIndex = elements.IndexOf(logoParagraph);
            if (logoIndex >= 0) elements.RemoveObjectAt(logoIndex);
        }

        var renderer = new PdfDocumentRenderer { Document = document };
        renderer.RenderDocument();
        if (report is GageLabelReport labels)
            DrawGageLabels(renderer.PdfDocument, labels, sampleWatermark);
        // The fixed metadata removes the values that would otherwise change from run to run.
        renderer.PdfDocument.Info.CreationDate = FrozenPdfTimestamp;
        renderer.PdfDocument.Info.ModificationDate = FrozenPdfTimestamp;
        renderer.PdfDocument.Info.Creator = "AllaVia";
        // Uncompressed content streams keep the output deterministic.
        renderer.PdfDocument.Options.CompressContentStreams = false;
        using var output = new MemoryStream();
        renderer.PdfDocument.Save(output, false);
        byte[] result = output.ToArray();
        // Each of these patches the saved bytes in place and leaves the length unchanged.
        FreezeFontSubsetNames(result);
        FreezeXmpIds(result);
        FreezeDocumentIds(result);
        return result;
    }
    /// <summary>
    /// The Normal style is set to the bundled family at 9 pt, so unstyled text matches the label
    /// fonts; the method throws if MigraDoc provides no Normal style.
    /// </summary>
    private static Document CreateDocument(string title)
    {
        var document = new Document();
        document.Info.Title = title;
        document.Info.Author = "AllaVia";
        document.Info.Subject = title;

        var style = document.Styles["Normal"]
            ?? throw new InvalidOperationException("MigraDoc did not create its normal document style.");
        style.Font.Name = "Noto Sans AllaVia";
        style.Font.Size = Unit.FromPoint(9);
        return document;
    }

    /// <summary>
    /// Letter portrait with fixed margins. Odd, even and first pages share the one primary footer
    /// added by AddPageFooter.
    /// </summary>
    private static void ConfigurePage(Section section)
    {
        section.PageSetup.PageFormat = PageFormat.Letter;
        section.PageSetup.Orientation = Orientation.Portrait;
        section.PageSetup.TopMargin = Unit.FromInch(0.55);
        section.PageSetup.BottomMargin = Unit.FromInch(0.65);
        section.PageSetup.LeftMargin = Unit.FromInch(0.55);
        section.PageSetup.RightMargin = Unit.FromInch(0.55);
        section.PageSetup.HeaderDistance = Unit.FromInch(0.25);
        section.PageSetup.FooterDistance = Unit.FromInch(0.25);
        section.PageSetup.OddAndEvenPagesHeaderFooter = false;
        section.PageSetup.DifferentFirstPageHeaderFooter = false;
    }

    /// <summary>
    /// The current page and total page fields are resolved by MigraDoc while rendering; in sample
    /// mode the watermark text comes before them.
    /// </summary>
    private static void AddPageFooter(Section section, bool sampleWatermark)
    {
        var footer = section.Footers.Primary.AddParagraph();
        footer.Format.Alignment = ParagraphAlignment.Center;
        footer.Format.Font.Name = "Noto Sans AllaVia";
        footer.Format.Font.Size = Unit.FromPoint(8);
        footer.AddText(sampleWatermark ? "SAMPLE — NOT LICENSED   ·   Page " : "Page ");
        footer.AddPageField();
        footer.AddText(" of ");
        footer.AddNumPagesField();
    }

    /// <summary>
    /// The first call installs the bundled resolver and builds the regular and bold faces at once,
    /// so a broken font asset fails before any output exists. Later calls only confirm that the
    /// installed resolver is the bundled one, and throw if another one is present.
    /// </summary>
    private static void EnsureBundledFonts()
    {
        lock (FontResolverLock)
        {
            if (GlobalFontSettings.FontResolver is null)
            {
                GlobalFontSettings.FontResolver = BundledFontResolver.Instance;
                // Create the registered typeface during initialization too, so a
                // missing or unreadable asset fails before any report stream exists.
                var options = new XPdfFontOptions(PdfFontEncoding.Unicode, PdfFontEmbedding.EmbedCompleteFontFile);
                _ = new XFont("Noto Sans AllaVia", 9, XFontStyleEx.Regular, options);
                _ = new XFont("Noto Sans AllaVia", 9, XFontStyleEx.Bold, options);
                return;
            }
            // PDFsharp supports only one global font resolver.
            if (GlobalFontSettings.FontResolver is not BundledFontResolver)
                throw new InvalidOperationException(
                    "PDFsharp already has a different global font resolver.");
        }
    }

    /// <summary>
    /// PDF subset font names carry six uppercase letters and a '+' before the base name; those
    /// letters are replaced, so "/BaseFont/ABCDEF+Name" becomes "/BaseFont/GKFONT+Name". Names
    /// without that prefix are left unchanged.
    /// </summary>
    private static void FreezeFontSubsetNames(byte[] pdf)
    {
        byte[] stable = Encoding.ASCII.GetBytes("GKFONT");
        foreach (string marker in new[] { "/BaseFont/", "/FontName/" })
        {
            byte[] needle = Encoding.ASCII.GetBytes(marker);
            int start = 0;
            while (start <= pdf.Length - needle.Length - 7)
            {
                int found = pdf.AsSpan(start).IndexOf(needle);
                if (found < 0) break;
                int name = start + found + needle.Length;
                var letters = pdf.AsSpan(name, 6);
                if (letters.IndexOfAnyExceptInRange((byte)'A', (byte)'Z') < 0 &&
                    pdf[name + 6] == '+')
                    stable.CopyTo(letters);
                // Scanning resumes past the name's prefix whether or not it was replaced.
                start = name + 7;
            }
        }
    }

    /// <summary>
    /// Only the first DocumentID and the first InstanceID are overwritten, each with the same fixed
    /// UUID. If either marker is missing, the method throws instead of returning bytes that would
    /// differ between runs.
    /// </summary>
    private static void FreezeXmpIds(byte[] pdf)
    {
        byte[] fixedUuid = Encoding.ASCII.GetBytes("00000000-0000-0000-0000-000000000000");
        foreach (string marker in new[] { "<xmpMM:DocumentID>uuid:", "<xmpMM:InstanceID>uuid:" })
        {
            byte[] needle = Encoding.ASCII.GetBytes(marker);
            int found = pdf.AsSpan().IndexOf(needle);
            if (found < 0) throw new InvalidOperationException(
                "PDFsharp did not emit the expected XMP document identifiers.");
            int value = found + needle.Length;
            fixedUuid.CopyTo(pdf.AsSpan(value, fixedUuid.Length));
        }
    }

    /// <summary>
    /// The last "/ID" is taken as the trailer entry. Both of its hex-string operands are
    /// overwritten digit by digit, and the method throws if either has no opening '&lt;' or no
    /// closing '&gt;'.
    /// </summary>
    private static void FreezeDocumentIds(byte[] pdf)
    {
        byte[] needle = Encoding.ASCII.GetBytes("/ID");
        int trailer = pdf.AsSpan().LastIndexOf(needle);
        if (trailer < 0) throw new InvalidOperationException(
            "PDFsharp did not emit a trailer document ID.");

        int position = trailer + needle.Length;
        for (int operand = 0; operand < 2; operand++)
        {
            while (position < pdf.Length && pdf[position] != '<') position++;
            if (position >= pdf.Length) throw new InvalidOperationException(
                "PDFsharp emitted a malformed trailer document ID.");

            position++;
            // The pattern repeats over the digits, so a 32-digit ID receives the 16 characters
            // twice. The string's length and its delimiters are unchanged.
            for (int digit = 0; position < pdf.Length && pdf[position] != '>'; digit++)
            {
                pdf[position] = (byte)FrozenDocumentId[digit % FrozenDocumentId.Length];
                position++;
            }
            if (position >= pdf.Length) throw new InvalidOperationException(
                "PDFsharp emitted a malformed trailer document ID.");
            position++;
        }
    }
}
