/*
 * Stands in for Apple's Core Image framework (the CoreImage namespace of the macOS bindings):
 * images as functions from a point (origin bottom left) to a premultiplied RGBA colour, made from
 * a colour, from TIFF data or by the blend-with-alpha-mask filter, and a context that renders a
 * rect of one into a CGImage.
 */
using System;
using System.Collections.Generic;
using CoreGraphics;
using Foundation;

namespace CoreImage
{
    public class CIColor : NSObject
    {
        internal double[] Premultiplied { get; }

        public CIColor(nfloat red, nfloat green, nfloat blue, nfloat alpha)
        {
            Premultiplied = new double[] { red * alpha, green * alpha, blue * alpha, alpha };
        }
    }

    public class CIImage : NSObject
    {
        private static readonly double[] Clear = new double[4];

        internal Func<double, double, double[]> Sample { get; }

        internal CIImage(Func<double, double, double[]> sample)
        {
            Sample = sample;
        }

        public static CIImage EmptyImage => new CIImage((x, y) => Clear);

        /// <summary>
        /// The colour everywhere.
        /// </summary>
        public CIImage(CIColor color)
            : this((x, y) => color.Premultiplied)
        {
        }

        /// <summary>
        /// Reads the TIFF that NSImage.AsTiff writes: little-endian, one strip of 8-bit RGBA.
        /// </summary>
        public CIImage(NSData data)
            : this(FromTiff(data.ToArray()))
        {
        }

        private static Func<double, double, double[]> FromTiff(byte[] tiff)
        {
            var ifd = BitConverter.ToInt32(tiff, 4);
            var tags = new Dictionary<int, int>();
            for (int i = 0; i < BitConverter.ToUInt16(tiff, ifd); i++)
            {
                var entry = ifd + 2 + i * 12;
                tags[BitConverter.ToUInt16(tiff, entry)] = BitConverter.ToUInt16(tiff, entry + 2) == 3 ? BitConverter.ToUInt16(tiff, entry + 8) : BitConverter.ToInt32(tiff, entry + 8);
            }
            int width = tags[256], height = tags[257], offset = tags[273];
            return (x, y) =>
            {
                int column = (int)Math.Floor(x), row = height - 1 - (int)Math.Floor(y);
                if (column < 0 || column >= width || row < 0 || row >= height)
                {
                    return Clear;
                }
                var p = offset + (row * width + column) * 4;
                return new double[] { tiff[p] / 255.0, tiff[p + 1] / 255.0, tiff[p + 2] / 255.0, tiff[p + 3] / 255.0 };
            };
        }
    }

    /// <summary>
    /// Input where the mask's alpha is 1, background where it is 0, mixed in between.
    /// </summary>
    public class CIBlendWithAlphaMask : NSObject
    {
        public CIImage InputImage { get; set; }

        public CIImage BackgroundImage { get; set; }

        public CIImage MaskImage { get; set; }

        public CIImage OutputImage
        {
            get
            {
                CIImage input = InputImage, background = BackgroundImage, mask = MaskImage;
                return new CIImage((x, y) =>
                {
                    double[] i = input.Sample(x, y), b = background.Sample(x, y);
                    var m = mask.Sample(x, y)[3];
                    return new double[] { i[0] * m + b[0] * (1 - m), i[1] * m + b[1] * (1 - m), i[2] * m + b[2] * (1 - m), i[3] * m + b[3] * (1 - m) };
                });
            }
        }
    }

    public class CIContextOptions
    {
    }

    public class CIContext : NSObject
    {
        public CIContext(CIContextOptions options)
        {
        }

        /// <summary>
        /// One pixel a unit of the rect, premultiplied RGBA.
        /// </summary>
        public CGImage CreateCGImage(CIImage image, CGRect fromRect)
        {
            var width = (int)Math.Round((double)fromRect.Width);
            var height = (int)Math.Round((double)fromRect.Height);
            var pixels = new byte[width * height * 4];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    var colour = image.Sample(fromRect.X + column + 0.5, fromRect.Y + height - row - 0.5);
                    for (int c = 0; c < 4; c++)
                    {
                        pixels[(row * width + column) * 4 + c] = (byte)Math.Round(Math.Max(0, Math.Min(1, colour[c])) * 255);
                    }
                }
            }
            return new CGImage(width, height, 8, 32, width * 4, CGColorSpace.CreateSrgb(), CGImageAlphaInfo.PremultipliedLast, new CGDataProvider(pixels), null, false, CGColorRenderingIntent.Default);
        }
    }
}
