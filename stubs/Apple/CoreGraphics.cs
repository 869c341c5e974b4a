/*
 * Stands in for Apple's Core Graphics framework (the CoreGraphics namespace of the macOS
 * bindings): points, sizes and rects, images that hold real pixel buffers, and a bitmap context
 * that really draws one image onto another, with alpha. Pixels are 8 bits per component, 32 bits
 * per pixel, alpha byte last (premultiplied, or skipped), rows from the top; drawing coordinates
 * have their origin at the bottom left, as on macOS.
 */
using System;
using Foundation;

namespace CoreGraphics
{
    public struct CGPoint
    {
        public nfloat X;
        public nfloat Y;

        public CGPoint(nfloat x, nfloat y)
        {
            X = x;
            Y = y;
        }
    }

    public struct CGSize
    {
        public nfloat Width;
        public nfloat Height;

        public CGSize(nfloat width, nfloat height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct CGRect
    {
        public nfloat X;
        public nfloat Y;
        public nfloat Width;
        public nfloat Height;

        public CGRect(nfloat x, nfloat y, nfloat width, nfloat height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public CGRect(CGPoint location, CGSize size)
            : this(location.X, location.Y, size.Width, size.Height)
        {
        }
    }

    public enum CGImageAlphaInfo
    {
        PremultipliedLast = 1,
        NoneSkipLast = 5
    }

    public enum CGBitmapFlags
    {
        PremultipliedLast = 1,
        NoneSkipLast = 5
    }

    public enum CGColorRenderingIntent
    {
        Default = 0
    }

    public class CGColorSpace
    {
        private static readonly CGColorSpace srgb = new CGColorSpace();

        public static CGColorSpace CreateSrgb()
        {
            return srgb;
        }
    }

    public class CGDataProvider : IDisposable
    {
        internal byte[] Bytes { get; }

        public CGDataProvider(byte[] buffer)
        {
            Bytes = buffer;
        }

        public NSData CopyData()
        {
            return NSData.FromArray(Bytes);
        }

        public void Dispose()
        {
        }
    }

    public class CGImage : IDisposable
    {
        /// <summary>
        /// The decode array, the interpolation flag and the rendering intent are ignored and not
        /// stored, whereas Core Graphics maps each sample through a given decode array.
        /// </summary>
        public CGImage(int width, int height, int bitsPerComponent, int bitsPerPixel, int bytesPerRow, CGColorSpace colorSpace, CGImageAlphaInfo alphaInfo, CGDataProvider provider, nfloat[] decode, bool shouldInterpolate, CGColorRenderingIntent intent)
        {
            Width = width;
            Height = height;
            BitsPerComponent = bitsPerComponent;
            BitsPerPixel = bitsPerPixel;
            BytesPerRow = bytesPerRow;
            ColorSpace = colorSpace;
            BitmapInfo = (CGBitmapFlags)alphaInfo;
            DataProvider = provider;
        }

        public nint Width { get; }

        public nint Height { get; }

        public nint BitsPerComponent { get; }

        public nint BitsPerPixel { get; }

        public nint BytesPerRow { get; }

        public CGColorSpace ColorSpace { get; }

        public CGBitmapFlags BitmapInfo { get; }

        public CGDataProvider DataProvider { get; }

        /// <summary>
        /// Releases nothing, unlike the bindings, which release the native image here; the pixels
        /// stay with the data provider.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class CGBitmapContext : IDisposable
    {
        private readonly int width;
        private readonly int height;
        private readonly int bitsPerComponent;
        private readonly int bytesPerRow;
        private readonly CGColorSpace colorSpace;
        private readonly CGBitmapFlags bitmapInfo;
        private readonly byte[] pixels;

        /// <summary>
        /// The callers pass IntPtr.Zero for data, so the context always allocates its own buffer,
        /// cleared to zero.
        /// </summary>
        public CGBitmapContext(IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace colorSpace, CGBitmapFlags bitmapInfo)
        {
            this.width = (int)width;
            this.height = (int)height;
            this.bitsPerComponent = (int)bitsPerComponent;
            this.bytesPerRow = (int)bytesPerRow;
            this.colorSpace = colorSpace;
            this.bitmapInfo = bitmapInfo;
            // A data pointer other than IntPtr.Zero is ignored as well, whereas Core Graphics
            // draws straight into that caller's memory.
            pixels = new byte[this.bytesPerRow * this.height];
        }

        public void DrawImage(CGRect rect, CGImage image)
        {
            Draw(rect, image, new CGRect(0, 0, image.Width, image.Height), 1);
        }

        /// <summary>
        /// Scales the source rect of the image (in pixels, origin bottom left) onto rect, taking
        /// the nearest source pixel, and lays it over what is there (source over), with its
        /// alpha scaled by fraction.
        /// </summary>
        internal void Draw(CGRect rect, CGImage image, CGRect source, double fraction)
        {
            var sourcePixels = image.DataProvider.Bytes;
            var sourceHasAlpha = image.BitmapInfo == CGBitmapFlags.PremultipliedLast;
            for (int row = 0; row < height; row++)
            {
                var y = height - row - 0.5;
                var sourceRow = (int)image.Height - 1 - (int)Math.Floor((double)(source.Y + (y - rect.Y) / rect.Height * source.Height));
                if (y < rect.Y || y >= rect.Y + rect.Height || sourceRow < 0 || sourceRow >= image.Height)
                {
                    continue;
                }
                for (int column = 0; column < width; column++)
                {
                    var x = column + 0.5;
                    // Sampling is nearest-neighbour with no colour conversion, whereas Core
                    // Graphics by default interpolates when scaling and matches colour spaces, so
                    // results differ wherever the scale is not one.
                    var sourceColumn = (int)Math.Floor((double)(source.X + (x - rect.X) / rect.Width * source.Width));
                    if (x < rect.X || x >= rect.X + rect.Width || sourceColumn < 0 || sourceColumn >= image.Width)
                    {
                        continue;
                    }
                    var s = sourceRow * (int)image.BytesPerRow + sourceColumn * 4;
                    var d = row * bytesPerRow + column * 4;
                    var alpha = (sourceHasAlpha ? sourcePixels[s + 3] : 255) * fraction;
                    for (int c = 0; c < 3; c++)
                    {
                        pixels[d + c] = ToByte(sourcePixels[s + c] * fraction + pixels[d + c] * (1 - alpha / 255));
                    }
                    pixels[d + 3] = bitmapInfo == CGBitmapFlags.PremultipliedLast ? ToByte(alpha + pixels[d + 3] * (1 - alpha / 255)) : (byte)255;
                }
            }
        }

        private static byte ToByte(double value)
        {
            return (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
        }

        public CGImage ToImage()
        {
            return new CGImage(width, height, bitsPerComponent, 32, bytesPerRow, colorSpace, (CGImageAlphaInfo)bitmapInfo, new CGDataProvider((byte[])pixels.Clone()), null, false, CGColorRenderingIntent.Default);
        }

        public void Dispose()
        {
        }
    }
}
