/*
 * PDFsharp font resolver that serves only the fonts embedded in this assembly (DejaVu Sans
 * regular and bold, from fonts/, with their licence in fonts/DejaVu-LICENSE.txt) under the
 * family name the reports use, "Noto Sans AllaVia". It never looks up system fonts: every
 * family request gets a bundled face, and italic is simulated by PDFsharp.
 */
using PdfSharp.Fonts;

namespace AllaVia.Reports;

internal sealed class BundledFontResolver : IFontResolver
{
    private const string RegularFace = "AllaVia.Reports.Fonts.DejaVuSans.ttf";
    private const string BoldFace = "AllaVia.Reports.Fonts.DejaVuSans-Bold.ttf";

    internal static BundledFontResolver Instance { get; } = new();

    private BundledFontResolver() { }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(bold ? BoldFace : RegularFace, false, italic);

    public byte[]? GetFont(string faceName)
    {
        if (faceName != RegularFace && faceName != BoldFace) return null;
        using var stream = typeof(BundledFontResolver).Assembly.GetManifestResourceStream(faceName)
            ?? throw new InvalidOperationException($"The bundled font '{faceName}' is missing from the report assembly.");
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
