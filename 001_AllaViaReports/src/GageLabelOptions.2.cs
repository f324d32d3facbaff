using AllaVia.Due;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using PdfSharp.Pdf;
using QRCoder;
using Unit = MigraDoc.DocumentObjectModel.Unit;

namespace AllaVia.Reports;

/// <summary>Selected gage identification or current-status data.</summary>
public sealed record GageLabelOptions(string Layout = "letter-small", string Content = "identity", int Copies = 1, int StartPosition = 1, bool IncludeDescription = true, bool IncludeQr = false)
{
    /// <summary>
    /// Field order follows LabelLayout: width, height, slots, column origins, top, row pitch,
    /// sheet, outline. In "letter-small", two columns at 36 and 324 and rows every 180 from 36 give
    /// 8 slots.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, LabelLayout> Layouts = new Dictionary<string, LabelLayout>
    {
        ["letter-small"] = new(252, 144, 8, [36, 324], 36, 180, true, true), ["letter-large"] = new(288, 216, 3, [36], 36, 252, true, true), ["label-small"] = new(252, 144, 1, [0], 0, 144, false, false), ["label-large"] = new(288, 216, 1, [0], 0, 216, false, false), ["letter-avery-5163"] = new(288, 144, 10, [11.2001, 312.7504], 36, 144, true, false)
    };
    internal sealed record LabelLayout(double Width, double Height, int Slots, IReadOnlyList<double> ColumnOrigins, double Top, double RowPitch, bool Sheet, bool Outline);
    /// <summary>
    /// Unknown layouts throw here, so Slots, Width and Height are unusable until the layout is
    /// checked.
    /// </summary>
    internal LabelLayout Geometry => Layouts.TryGetValue(Layout, out var layout) ? layout : throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose a supported paper layout.");
    internal bool Sheet => Geometry.Sheet; internal double Width => Geometry.Width; internal double Height => Geometry.Height; internal int Slots => Geometry.Slots;
    internal void Validate()
    {
        // This runs before the next check because the next check reads Slots, which would throw a
        // less specific message for a bad layout.
        if (!Layouts.ContainsKey(Layout) || Content is not ("identity" or "schedule")) throw new ReportRenderException(ReportErrorCode.InvalidReportData, "Choose an identification or calibration-status label and a supported paper layout.");
        // The start position is bounded by one sheet's slots. Single-label layouts have one slot,
        // so they accept only position 1.
        if (Copies is < 1 or > 32 || StartPosition < 1 || StartPosition > Slots) throw new ReportRenderException(ReportErrorCode.InvalidReportData, $"Choose 1-32 copies and a starting position from 1 to {Slots}.");
    }
}
