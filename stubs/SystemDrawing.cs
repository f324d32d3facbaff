// Stand-in for GDI+ (System.Drawing.Common: Bitmap, Graphics, brushes, pens, fonts, ImageFormat), which
// Linux lacks. Only the members AllaVia calls (SampleShopData's sample emblem and tool illustration);
// drawing and PNG encoding are done through SkiaSharp. Color and the other primitives are the
// framework's own.
using SkiaSharp;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace System.Drawing
{
    public abstract class Image : IDisposable
    {
        internal SKBitmap Pixels { get; }

        private protected Image(SKBitmap pixels) => Pixels = pixels;

        public void Save(Stream stream, ImageFormat format)
        {
            ArgumentNullException.ThrowIfNull(stream);
            ArgumentNullException.ThrowIfNull(format);
            using var data = Pixels.Encode(format.Encoded, 100)
                ?? throw new InvalidOperationException("The image could not be encoded.");
            data.SaveTo(stream);
        }

        public void Dispose()
        {
            Pixels.Dispose();
            GC.SuppressFinalize(this);
        }
    }

    public sealed class Bitmap : Image
    {
        public Bitmap(int width, int height) : this(width, height, PixelFormat.Format32bppArgb) { }

        public Bitmap(int width, int height, PixelFormat format) : base(Create(width, height, format)) { }

        private static SKBitmap Create(int width, int height, PixelFormat format)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Parameter is not valid.");
            // Only Format32bppArgb is mapped, and any other format throws ArgumentException here,
            // while GDI+ also creates bitmaps in formats such as Format24bppRgb.
            var type = format switch
            {
                PixelFormat.Format32bppArgb => SKColorType.Bgra8888,
                _ => throw new ArgumentException("Parameter is not valid.", nameof(format))
            };
            // New GDI+ bitmaps start fully transparent.
            var bitmap = new SKBitmap(new SKImageInfo(width, height, type, SKAlphaType.Premul));
            bitmap.Erase(SKColors.Transparent);
            return bitmap;
        }
    }

    public abstract class Brush : IDisposable
    {
        internal abstract Color PaintColor { get; }
        /// <summary>
        /// Dispose only suppresses finalization, as there is no native GDI+ brush to free; Pen and
        /// Font do the same.
        /// </summary>
        public void Dispose() => GC.SuppressFinalize(this);
    }

    public sealed class SolidBrush : Brush
    {
        public SolidBrush(Color color) => Color = color;
        public Color Color { get; }
        internal override Color PaintColor => Color;
    }

    public sealed class Pen : IDisposable
    {
        public Pen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        public float Width { get; }
        public void Dispose() => GC.SuppressFinalize(this);
    }

    public sealed class Font : IDisposable
    {
        /// <summary>Size in points, as GDI+ takes it by default.</summary>
        public Font(string familyName, float emSize)
        {
            if (emSize <= 0 || float.IsInfinity(emSize) || float.IsNaN(emSize))
                throw new ArgumentException("Value of 'emSize' is not valid.", nameof(emSize));
            Name = familyName;
            Size = emSize;
            Typeface = FontLookup.Find(familyName);
        }

        public string Name { get; }
        public float Size { get; }
        internal SKTypeface Typeface { get; }

        public void Dispose() => GC.SuppressFinalize(this);
    }

    /// <summary>Finds the named family, else the nearest installed sans face, as GDI+ falls back.</summary>
    internal static class FontLookup
    {
        private static readonly Lazy<SKTypeface> Fallback = new(FindFallback);

        internal static SKTypeface Find(string familyName)
        {
            var typeface = SKFontManager.Default.MatchFamily(familyName);
            return typeface is { GlyphCount: > 0 } ? typeface : Fallback.Value;
        }

        private static SKTypeface FindFallback()
        {
            foreach (var family in new[] { "DejaVu Sans", "Liberation Sans", "Arial", "sans-serif" })
                if (SKFontManager.Default.MatchFamily(family) is { GlyphCount: > 0 } found) return found;
            if (SKTypeface.Default is { GlyphCount: > 0 } standard) return standard;
            // Without a font configuration, Skia may know no faces: load an installed file directly.
            foreach (var folder in new[] { "/usr/share/fonts", "/usr/local/share/fonts",
                         Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".fonts") })
            {
                if (!Directory.Exists(folder)) continue;
                var files = Directory.EnumerateFiles(folder, "*.ttf", SearchOption.AllDirectories)
                    .OrderBy(f => Path.GetFileName(f) == "DejaVuSans.ttf" ? 0 : 1).ThenBy(f => f, StringComparer.Ordinal);
                foreach (var file in files)
                    if (SKTypeface.FromFile(file) is { GlyphCount: > 0 } loaded) return loaded;
            }
            return SKTypeface.Default;
        }
    }

    public sealed class Graphics : IDisposable
    {
        private readonly SKCanvas canvas;

        private Graphics(SKBitmap target) => canvas = new SKCanvas(target);

        public static Graphics FromImage(Image image)
        {
            ArgumentNullException.ThrowIfNull(image);
            return new Graphics(image.Pixels);
        }

        public SmoothingMode SmoothingMode { get; set; } = SmoothingMode.None;

        public void Clear(Color color) => canvas.Clear(ToSkia(color));

        public void FillRectangle(Brush brush, int x, int y, int width, int height)
        {
            using var paint = Paint(brush.PaintColor, SKPaintStyle.Fill);
            canvas.DrawRect(SKRect.Create(x, y, width, height), paint);
        }

        /// <summary>Angles in degrees, measured clockwise from the x axis, as GDI+ takes them.</summary>
        public void DrawArc(Pen pen, int x, int y, int width, int height, int startAngle, int sweepAngle)
        {
            using var paint = Paint(pen.Color, SKPaintStyle.Stroke);
            paint.StrokeWidth = pen.Width;
            canvas.DrawArc(SKRect.Create(x, y, width, height), startAngle, sweepAngle, false, paint);
        }

        public void DrawLine(Pen pen, int x1, int y1, int x2, int y2)
        {
            using var paint = Paint(pen.Color, SKPaintStyle.Stroke);
            paint.StrokeWidth = pen.Width;
            canvas.DrawLine(x1, y1, x2, y2, paint);
        }

        /// <summary>Draws one line of text whose layout box starts at (x, y): the top, not the baseline.</summary>
        public void DrawString(string s, Font font, Brush brush, float x, float y)
        {
            using var paint = Paint(brush.PaintColor, SKPaintStyle.Fill);
            // Points to pixels at the 96 DPI GDI+ assumes for a new bitmap.
            using var skFont = new SKFont(font.Typeface, font.Size * 96f / 72f)
            {
                Edging = SmoothingMode == SmoothingMode.AntiAlias ? SKFontEdging.Antialias : SKFontEdging.Alias
            };
            canvas.DrawText(s, x, y - skFont.Metrics.Ascent, SKTextAlign.Left, skFont, paint);
        }

        private SKPaint Paint(Color color, SKPaintStyle style) => new()
        {
            Color = ToSkia(color),
            Style = style,
            IsAntialias = SmoothingMode == SmoothingMode.AntiAlias
        };

        private static SKColor ToSkia(Color color) => new(color.R, color.G, color.B, color.A);

        public void Dispose()
        {
            canvas.Flush();
            canvas.Dispose();
        }
    }
}

namespace System.Drawing.Drawing2D
{
    /// <summary>
    /// Only None and AntiAlias exist here, numbered 0 and 1, while the library's enum also has
    /// Invalid, Default, HighSpeed and HighQuality and gives None and AntiAlias other values.
    /// </summary>
    public enum SmoothingMode
    {
        None,
        AntiAlias
    }
}

namespace System.Drawing.Imaging
{
    /// <summary>
    /// Only Format32bppArgb exists here, with the value 0, unlike the library's enum, which lists
    /// many formats with other values.
    /// </summary>
    public enum PixelFormat
    {
        Format32bppArgb
    }

    public sealed class ImageFormat
    {
        private ImageFormat(SkiaSharp.SKEncodedImageFormat encoded) => Encoded = encoded;
        internal SkiaSharp.SKEncodedImageFormat Encoded { get; }
        /// <summary>
        /// Png is the only format here; the library's ImageFormat also offers Bmp, Jpeg, Gif, Tiff
        /// and others.
        /// </summary>
        public static ImageFormat Png { get; } = new(SkiaSharp.SKEncodedImageFormat.Png);
    }
}
