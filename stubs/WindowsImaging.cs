// Stand-in for the WinRT Windows.Graphics.Imaging and Windows.Storage.Streams APIs (with the
// Windows.Foundation async results they return), which Linux lacks. Only the members AllaVia calls
// (AppService PrepareCompanyLogoAsync); PNG/JPEG/... decoding, scaling, EXIF orientation and PNG
// encoding are done through SkiaSharp.
using System.Runtime.InteropServices;
using SkiaSharp;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    /// <summary>An asynchronous operation with a result, awaited through AsTask.</summary>
    public interface IAsyncOperation<TResult>
    {
        /// <summary>
        /// AsTask is the only member here; in WinRT it is an extension method, and the interface
        /// itself carries Status, Completed and GetResults.
        /// </summary>
        Task<TResult> AsTask(CancellationToken cancellationToken = default);
    }

    /// <summary>An asynchronous operation without a result, awaited through AsTask.</summary>
    public interface IAsyncAction
    {
        Task AsTask(CancellationToken cancellationToken = default);
    }

    internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
    {
        /// <summary>
        /// The token only ends the wait and the task keeps running, whereas WinRT's AsTask with a
        /// token asks the operation itself to cancel.
        /// </summary>
        public Task<TResult> AsTask(CancellationToken cancellationToken = default) => task.WaitAsync(cancellationToken);
    }

    internal sealed class AsyncAction(Task task) : IAsyncAction
    {
        public Task AsTask(CancellationToken cancellationToken = default) => task.WaitAsync(cancellationToken);
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A seekable stream held in memory.</summary>
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data { get; } = new();

        public ulong Size => (ulong)Data.Length;

        public void Seek(ulong position) => Data.Position = checked((long)position);

        public void Dispose() => Data.Dispose();
    }

    /// <summary>Buffers written bytes and stores them into the stream at its position on StoreAsync.</summary>
    public sealed class DataWriter(InMemoryRandomAccessStream stream) : IDisposable
    {
        private InMemoryRandomAccessStream? target = stream ?? throw new ArgumentNullException(nameof(stream));
        private readonly MemoryStream pending = new();

        /// <summary>
        /// WriteBytes is the only write method here; WinRT's DataWriter also writes strings,
        /// numbers and buffers.
        /// </summary>
        public void WriteBytes(byte[] value) => pending.Write(value);

        public IAsyncOperation<uint> StoreAsync()
        {
            var to = target ?? throw new ObjectDisposedException(nameof(DataWriter));
            var count = (uint)pending.Length;
            pending.Position = 0;
            pending.CopyTo(to.Data);
            pending.SetLength(0);
            return new AsyncOperation<uint>(Task.FromResult(count));
        }

        /// <summary>Lets go of the stream, so disposing the writer leaves it open.</summary>
        public InMemoryRandomAccessStream DetachStream()
        {
            var detached = target ?? throw new ObjectDisposedException(nameof(DataWriter));
            target = null;
            return detached;
        }

        public void Dispose()
        {
            target?.Dispose();
            target = null;
            pending.Dispose();
        }
    }

    /// <summary>Loads bytes from the stream at its position, then hands them out with ReadBytes.</summary>
    public sealed class DataReader(InMemoryRandomAccessStream stream) : IDisposable
    {
        private InMemoryRandomAccessStream? source = stream ?? throw new ArgumentNullException(nameof(stream));
        private readonly Queue<byte> loaded = new();

        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            var from = source ?? throw new ObjectDisposedException(nameof(DataReader));
            var buffer = new byte[count];
            int read = 0, n;
            while (read < buffer.Length && (n = from.Data.Read(buffer, read, buffer.Length - read)) > 0) read += n;
            for (int i = 0; i < read; i++) loaded.Enqueue(buffer[i]);
            return new AsyncOperation<uint>(Task.FromResult((uint)read));
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > loaded.Count)
                throw new InvalidOperationException("Fewer bytes are loaded than requested.");
            for (int i = 0; i < value.Length; i++) value[i] = loaded.Dequeue();
        }

        public void Dispose()
        {
            source?.Dispose();
            source = null;
        }
    }
}

namespace Windows.Graphics.Imaging
{
    /// <summary>
    /// Each of these four enums keeps only the one member the callers use, numbered 0, while WinRT
    /// numbers them otherwise (Bgra8 is 87, Straight 1, RespectExifOrientation 1, ColorManageToSRgb
    /// 1).
    /// </summary>
    public enum BitmapPixelFormat { Bgra8 }

    public enum BitmapAlphaMode { Straight }

    public enum ExifOrientationMode { RespectExifOrientation }

    public enum ColorManagementMode { ColorManageToSRgb }

    /// <summary>
    /// Only scaling is offered, always with Mitchell cubic resampling; WinRT's transform also has
    /// Bounds, Flip, Rotation and InterpolationMode.
    /// </summary>
    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
    }

    public sealed class PixelDataProvider
    {
        private byte[]? pixels;
        internal PixelDataProvider(byte[] pixels) => this.pixels = pixels;

        public byte[] DetachPixelData()
        {
            var result = pixels ?? throw new InvalidOperationException("The pixel data was already detached.");
            pixels = null;
            return result;
        }
    }

    internal static class Formats
    {
        internal static SKImageInfo Info(BitmapPixelFormat format, BitmapAlphaMode alpha, int width, int height) =>
            new(width, height,
                format switch { BitmapPixelFormat.Bgra8 => SKColorType.Bgra8888, _ => throw new ArgumentOutOfRangeException(nameof(format)) },
                alpha switch { BitmapAlphaMode.Straight => SKAlphaType.Unpremul, _ => throw new ArgumentOutOfRangeException(nameof(alpha)) },
                SKColorSpace.CreateSrgb());
    }

    public sealed class BitmapDecoder
    {
        private readonly byte[] encoded;
        private readonly SKEncodedOrigin origin;

        private BitmapDecoder(byte[] encoded)
        {
            this.encoded = encoded;
            using var codec = SKCodec.Create(new SKMemoryStream(encoded)) ?? throw NotAnImage();
            PixelWidth = (uint)codec.Info.Width;
            PixelHeight = (uint)codec.Info.Height;
            origin = codec.EncodedOrigin;
        }

        /// <summary>Width and height as stored, before the EXIF orientation is applied.</summary>
        public uint PixelWidth { get; }
        public uint PixelHeight { get; }

        private bool SwapsAxes => origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
            or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

        public uint OrientedPixelWidth => SwapsAxes ? PixelHeight : PixelWidth;

        /// <summary>Reads the stream from its position to its end and recognises the image format.</summary>
        public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            return new AsyncOperation<BitmapDecoder>(Task.Run(() =>
            {
                using var copy = new MemoryStream();
                stream.Data.CopyTo(copy);
                return new BitmapDecoder(copy.ToArray());
            }));
        }

        /// <summary>
        /// Decodes to sRGB, scales to the transform's size (given in the stored axes; 0 keeps the
        /// stored size), then turns the result upright when EXIF orientation is respected. Rows are
        /// tightly packed, four bytes a pixel.
        /// </summary>
        public IAsyncOperation<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
            BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            ArgumentNullException.ThrowIfNull(transform);
            if (colorManagementMode != ColorManagementMode.ColorManageToSRgb) throw new ArgumentOutOfRangeException(nameof(colorManagementMode));
            bool upright = exifOrientationMode == ExifOrientationMode.RespectExifOrientation;
            return new AsyncOperation<PixelDataProvider>(Task.Run(() =>
            {
                int width = transform.ScaledWidth == 0 ? (int)PixelWidth : checked((int)transform.ScaledWidth);
                int height = transform.ScaledHeight == 0 ? (int)PixelHeight : checked((int)transform.ScaledHeight);
                using var codec = SKCodec.Create(new SKMemoryStream(encoded)) ?? throw NotAnImage();
                var decodedInfo = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888,
                    SKAlphaType.Premul, SKColorSpace.CreateSrgb());
                using var decoded = new SKBitmap(decodedInfo);
                var result = codec.GetPixels(decodedInfo, decoded.GetPixels());
                if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) throw NotAnImage();

                using var scaled = width == decoded.Width && height == decoded.Height
                    ? decoded.Copy()
                    : decoded.Resize(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb()),
                        new SKSamplingOptions(SKCubicResampler.Mitchell))
                    ?? throw new InvalidOperationException("The image could not be scaled.");
                using var oriented = upright ? Orient(scaled, origin) : scaled.Copy();

                var outputInfo = Formats.Info(pixelFormat, alphaMode, oriented.Width, oriented.Height);
                var pixels = new byte[outputInfo.BytesSize];
                var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    if (!oriented.PeekPixels().ReadPixels(outputInfo, handle.AddrOfPinnedObject(), outputInfo.RowBytes))
                        throw new InvalidOperationException("The pixels could not be converted.");
                }
                finally { handle.Free(); }
                return new PixelDataProvider(pixels);
            }));
        }

        /// <summary>Redraws the bitmap so it shows upright for the given EXIF origin.</summary>
        private static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
        {
            float w = source.Width, h = source.Height;
            // Each matrix maps a stored pixel position (x, y) to its upright position.
            SKMatrix matrix = origin switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
                SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
                SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
                _ => SKMatrix.Identity
            };
            bool swap = origin is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop
                or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;
            var target = new SKBitmap(swap ? source.Info.WithSize(source.Height, source.Width) : source.Info);
            using var canvas = new SKCanvas(target);
            canvas.Clear(SKColors.Transparent);
            canvas.SetMatrix(matrix);
            using var paint = new SKPaint { BlendMode = SKBlendMode.Src };
            canvas.DrawBitmap(source, 0, 0, paint);
            canvas.Flush();
            return target;
        }

        /// <summary>
        /// Unreadable data fails with InvalidDataException here, while WinRT's decoder reports a
        /// COM error as an Exception carrying its HRESULT.
        /// </summary>
        private static InvalidDataException NotAnImage() =>
            new("The data is not an image format this computer can read.");
    }

    public sealed class BitmapEncoder
    {
        private readonly InMemoryRandomAccessStream stream;
        private readonly SKEncodedImageFormat format;
        private (SKImageInfo Info, byte[] Pixels)? frame;

        private BitmapEncoder(SKEncodedImageFormat format, InMemoryRandomAccessStream stream)
        {
            this.format = format;
            this.stream = stream;
        }

        // The stand-in's own id for its PNG encoder; callers only hand it back to CreateAsync.
        public static Guid PngEncoderId { get; } = Guid.NewGuid();

        /// <summary>
        /// Only PngEncoderId is accepted and any other id throws ArgumentException; WinRT also has
        /// JPEG, BMP, GIF, TIFF and other encoders, and its PNG id is a fixed GUID, while
        /// PngEncoderId here is new in each process.
        /// </summary>
        public static IAsyncOperation<BitmapEncoder> CreateAsync(Guid encoderId, InMemoryRandomAccessStream stream)
        {
            ArgumentNullException.ThrowIfNull(stream);
            var format = encoderId == PngEncoderId ? SKEncodedImageFormat.Png
                : throw new ArgumentException("No encoder is known for this id.", nameof(encoderId));
            return new AsyncOperation<BitmapEncoder>(Task.FromResult(new BitmapEncoder(format, stream)));
        }

        /// <summary>Takes one frame of tightly packed rows; the resolution is accepted as given.</summary>
        public void SetPixelData(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, uint width, uint height,
            double dpiX, double dpiY, byte[] pixels)
        {
            ArgumentNullException.ThrowIfNull(pixels);
            if (width == 0 || height == 0 || dpiX <= 0 || dpiY <= 0) throw new ArgumentException("The frame size is not valid.");
            var info = Formats.Info(pixelFormat, alphaMode, checked((int)width), checked((int)height));
            if (pixels.Length < info.BytesSize) throw new ArgumentException("The pixel buffer is smaller than the frame.", nameof(pixels));
            // dpiX and dpiY are checked but not stored, so the encoded PNG carries no resolution
            // from them, unlike WinRT's encoder, which records it in the file.
            frame = (info, pixels);
        }

        /// <summary>Encodes the frame into the stream at its position.</summary>
        public IAsyncAction FlushAsync()
        {
            var (info, pixels) = frame ?? throw new InvalidOperationException("No pixel data was set.");
            return new AsyncAction(Task.Run(() =>
            {
                var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                try
                {
                    using var pixmap = new SKPixmap(info, handle.AddrOfPinnedObject(), info.RowBytes);
                    using var data = pixmap.Encode(format, 100) ?? throw new InvalidOperationException("The image could not be encoded.");
                    data.SaveTo(stream.Data);
                }
                finally { handle.Free(); }
            }));
        }
    }
}
