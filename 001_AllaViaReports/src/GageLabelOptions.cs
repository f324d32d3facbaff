/*
 * Label printing choices live in one record that checks itself and turns a named preset or a
 * custom size into geometry measured in points. Validate should run before Geometry, Slots or the
 * font helpers are read for a custom layout, because CustomGeometry dereferences the custom width,
 * height and unit without checking them. Font sizes come from SizeBasis, then FontScale scales
 * them, and the result is never below 5 points.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using AllaVia.Due;
using AllaVia.Store;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using QRCoder;
using ZXing;
using ZXing.Common;

namespace AllaVia.Reports;

/// <summary>Caller-selected label choices.</summary>
public sealed record GageLabelOptions(
    string Layout = "letter-small",
    string Content = "identity",
    int Copies = 1,
    int StartPosition = 1,
    bool IncludeDescription = true,
    bool IncludeQr = false,
    string? Barcode = null,
    IReadOnlyList<string>? Fields = null,
    double? CustomWidth = null,
    double? CustomHeight = null,
    string? CustomUnit = null,
    string FontScale = "normal",
    string QrPosition = "right",
    bool ShowFieldPrefixes = true) {
    /// <summary>
    /// Each entry fills LabelLayout in parameter order: width, height, slots, column x origins,
    /// top, row pitch, sheet and outline. Sizes are in points, so letter-small's 252 by 144 is 3.5
    /// by 2 inches, with eight slots split over two column origins.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LabelLayout> Layouts = new Dictionary<string, LabelLayout> {
        ["letter-small"] = new(252, 144, 8, [36, 324], 36, 180, true, true),
        ["letter-large"] = new(288, 216, 3, [36], 36, 252, true, true),
        ["label-2x1"] = new(144, 72, 1, [0], 0, 72, false, false),
        ["label-1_5x0_75"] = new(108, 54, 1, [0], 0, 54, false, false),
        ["label-1x0_5"] = new(72, 36, 1, [0], 0, 36, false, false),
        ["label-small"] = new(252, 144, 1, [0], 0, 144, false, false),
        ["label-large"] = new(288, 216, 1, [0], 0, 216, false, false),
        ["letter-avery-5163"] = new(288, 144, 10, [11.2001, 312.7504], 36, 144, true, false)
    };

    internal static readonly string[] FieldNames = [
        "id",
        "description",
        "serial",
        "status",
        "lastCalibrationDate",
        "nextDueDate",
        "location",
        "owner"
    ];

    /// <summary>
    /// An explicit Barcode always wins, so IncludeQr only matters when Barcode is null.
    /// </summary>
    internal string BarcodeKind => Barcode ?? (IncludeQr ? "qr" : "none");

    /// <summary>
    /// Custom layouts, an explicit field list, labels 72 points tall or less, and Code 128 labels
    /// all count as compact.
    /// </summary>
    internal bool Compact => Layout == "custom" || Fields is not null || Height <= 72 || BarcodeKind == "code128";

    /// <summary>
    /// An unknown layout name throws here rather than falling back to a default. A custom geometry
    /// is rebuilt on every read.
    /// </summary>
    internal LabelLayout Geometry {
        get {
            if (Layout == "custom")
                return CustomGeometry();
            if (!Layouts.TryGetValue(Layout, out var layout))
                throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose a supported paper layout.");
            return layout;
        }
    }

    internal bool Sheet => Geometry.Sheet;
    internal double Width => Geometry.Width;
    internal double Height => Geometry.Height;
    internal int Slots => Geometry.Slots;

    internal double FontMultiplier => FontScale switch {
        "compact" => 0.85,
        "large" => 1.2,
        _ => 1
    };

    /// <summary>
    /// Presets size their type by height, while custom labels use the shorter side, so a wide,
    /// short custom label keeps small type.
    /// </summary>
    internal double SizeBasis => Layout == "custom" ? Math.Min(Width, Height) : Height;

    /// <summary>
    /// Only custom labels whose shorter side is over 144 points grow, and growth is capped at three
    /// times. A 4 by 6 inch custom label has a basis of 288, so its full-size fonts double.
    /// </summary>
    internal double LayoutGrow => Layout == "custom" && SizeBasis > 144 ? Math.Min(SizeBasis / 144, 3) : 1;

    internal double ScaledFont(double tiny, double small, double full) {
        double basis = SizeBasis;
        // For label-1x0_5, the basis is 36, so the tiny size is chosen. With compact type, a tiny
        // size of 6 becomes 5.1.
        double size = basis <= 36 ? tiny : basis <= 72 ? small : full * LayoutGrow;
        return Math.Max(5, size * FontMultiplier);
    }

    internal void Validate() {
        if (Content is not ("identity" or "schedule") || Layout != "custom" && !Layouts.ContainsKey(Layout))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose an identification or calibration-status label and a supported paper layout.");
        if (Layout == "custom")
            ValidateCustom();
        if (BarcodeKind is not ("none" or "qr" or "code128"))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose no barcode, QR or Code 128.");
        if (FontScale is not ("compact" or "normal" or "large"))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose Compact, Normal or Large type.");
        if (QrPosition is not ("left" or "right"))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose left or right for the QR code.");
        // A null field list passes, and so does an empty one. Unknown names or repeated names are
        // rejected.
        if (Fields is not null && (Fields.Any(f => !FieldNames.Contains(f)) || Fields.Distinct().Count() != Fields.Count))
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose supported label fields once each.");
        // Slots reads Geometry, which is safe here because the layout and custom size were already
        // checked above.
        if (Copies is < 1 or > 32 || StartPosition < 1 || StartPosition > Slots)
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, $"Choose 1-32 copies and a starting position from 1 to {Slots}.");
    }

    private void ValidateCustom() {
        string? unit = CustomUnit?.Trim().ToLowerInvariant();
        // The millimetre limits roughly match the inch limits: 9 mm is about 0.35 in, and 5080 mm
        // is exactly 200 in.
        double minimum = unit == "mm" ? 9 : 0.35;
        double maximum = unit == "mm" ? 5080 : 200;
        // A missing or unrecognised unit fails here, as do NaN and infinite sizes.
        if (CustomWidth is not double width || CustomHeight is not double height || unit is not ("in" or "mm")
            || !double.IsFinite(width) || !double.IsFinite(height)
            || width < minimum || height < minimum || width > maximum || height > maximum)
            throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Enter a custom label size from 0.35 in to 200 in, or from 9 mm to 5080 mm.");
    }

    private LabelLayout CustomGeometry() {
        string unit = CustomUnit!.Trim().ToLowerInvariant();
        // For example, 50.8 mm becomes 50.8 / 25.4 * 72 = 144 points.
        double Points(double value) => unit == "mm" ? value / 25.4 * 72 : value * 72;
        double width = Points(CustomWidth!.Value), height = Points(CustomHeight!.Value);
        // A custom label is always a single unoutlined slot at the origin, with a row pitch equal
        // to its height.
        return new(width, height, 1, [0], 0, height, false, false);
    }

    internal sealed record LabelLayout(double Width, double Height, int Slots, IReadOnlyList<double> ColumnOrigins, double Top, double RowPitch, bool Sheet, bool Outline);
}
