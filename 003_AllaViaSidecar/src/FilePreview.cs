/*
 * Renders one page of a stored or drafted file as a PNG for the preview pane: a PDF page through
 * PDFium, an image re-encoded from its decoded pixels. Pages are zero-based.
 */
using PDFtoImage;
using SkiaSharp;

namespace AllaVia.Sidecar;

/// <summary>One rendered page; Bytes travel as base64 in JSON.</summary>
internal sealed record FilePreview(string MimeType, byte[] Bytes, int Page, int Pages, int Width, int Height);

/// <summary>
/// Turns file bytes into one PNG page for display. Render chooses the PDF or image path from the
/// MIME type, and both paths finish in Encode, so every preview comes back as PNG whatever the
/// source format was.
/// </summary>
internal static class AttachmentPreview
{
    /// <summary>Longest side of a rendered PDF page, in pixels.</summary>
    private const int MaximumSide = 2000;

    internal static FilePreview Render(byte[] bytes, string mimeType, int page)
    {
        // Parameters and case are dropped before matching, so "Application/PDF; name=x" is treated
        // as "application/pdf".
        var type = mimeType.Split(';')[0].Trim().ToLowerInvariant();
        if (bytes.Length == 0)
            throw new SidecarRequestException("Files.PreviewUnavailable", "This file is empty and cannot be previewed.");
        if (type == "application/pdf")
        {
            int pages;
            SKBitmap bitmap;
            try
            {
                pages = Conversion.GetPageCount(bytes);
                // The page is zero-based, but the message shows one-based numbers: a 3-page PDF
                // accepts page values 0 to 2 and says "between 1 and 3".
                if (page < 0 || page >= pages)
                    throw new SidecarRequestException("Files.PreviewUnavailable", $"Choose a page between 1 and {pages}.");
                // The page is drawn at 144 DPI on white, with annotations and form fields, keeping
                // its aspect ratio; Encode then caps the longest side.
                bitmap = Conversion.ToImage(bytes, page, options: new RenderOptions(Dpi: 144, Width: null, Height: null,
                    WithAnnotations: true, WithFormFill: true, WithAspectRatio: true, BackgroundColor: SKColors.White,
                    Bounds: null, UseTiling: false, DpiRelativeToBounds: false, Grayscale: false));
            }
            catch (Exception exception) when (exception is not SidecarRequestException)
            {
                // Any renderer failure becomes this message, while the page-range error thrown
                // above passes through unchanged because of the exception filter.
                throw new SidecarRequestException("Files.PreviewUnavailable", "This PDF could not be previewed. Save a copy to open it in another application; the original is unchanged.");
            }
            // The rendered bitmap belongs to Render and is disposed once Encode has made its own
            // copy.
            using (bitmap)
                return Encode(bitmap, page, pages);
        }
        if (type is "image/png" or "image/jpeg" or "image/gif" or "image/bmp" or "image/webp" or "image/tiff")
        {
            // An image is a single page, so only page 0 is accepted.
            if (page != 0)
                throw new SidecarRequestException("Files.PreviewUnavailable", "Images have one page.");
            // Decode returns null for bytes Skia cannot read, and that null is turned into a
            // preview error.
            using var bitmap = SKBitmap.Decode(bytes)
                ?? throw new SidecarRequestException("Files.PreviewUnavailable", "This image could not be previewed. Save a copy to open it in another application; the original is unchanged.");
            return Encode(bitmap, 0, 1);
        }
        throw new SidecarRequestException("Files.PreviewUnavailable", "This file format cannot be previewed here. Save a copy to use an appropriate application; the original is unchanged.");
    }

    private static FilePreview Encode(SKBitmap bitmap, int page, int pages)
    {
        // Only shrinks, never enlarges: 4000x3000 gives scale 0.5 and a 2000x1500 result, while
        // 1200x800 gives 1.0 and is copied as it is.
        var scale = Math.Min(1.0, (double)MaximumSide / Math.Max(bitmap.Width, bitmap.Height));
        // Max(1, ...) keeps a very thin page from getting zero width or height; the Copy branch
        // gives the other path its own bitmap too, so disposing it never touches the caller's
        // bitmap.
        using var sized = scale < 1.0
            ? bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(bitmap.Width * scale)), Math.Max(1, (int)(bitmap.Height * scale))),
                new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear))
            : bitmap.Copy();
        using var image = SKImage.FromBitmap(sized);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        // Width and Height are the encoded size, not the source size.
        return new FilePreview("image/png", png.ToArray(), page, pages, sized.Width, sized.Height);
    }
}
