using System.IO;
using AllaVia.Store;
using PdfSharp.Drawing;

namespace AllaVia.Reports;

/// <summary>Validated copy of a company logo PNG with its pixel dimensions.</summary>
public sealed class ReportLogo
{
    internal byte[] Png { get; }
    internal int Width { get; }
    internal int Height { get; }

    private ReportLogo(byte[] png, int width, int height)
    {
        Png = png;
        Width = width;
        Height = height;
    }

    public static ReportLogo Decode(byte[] png)
    {
        (int width, int height) = CompanyLogos.ValidatePng(png);
        using MemoryStream stream = new(png, writable: false);
        using XImage image = XImage.FromStream(stream);
        // The size read from the PNG header must match what PdfSharp decodes, or the logo is
        // rejected.
        if (image.PixelWidth != width || image.PixelHeight != height)
            throw new InvalidDataException("The company logo dimensions do not match its decoded image.");
        // Keeps a copy, so later writes to the caller's array cannot change the validated bytes.
        return new ReportLogo([.. png], width, height);
    }
}
