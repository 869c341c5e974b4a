/*
 * Stands in for Apple's AppKit framework (the AppKit namespace of the macOS bindings): images that
 * wrap a CGImage with a size in points (one pixel a point), drawing into an image between
 * LockFocus and UnlockFocus, TIFF data of an image, calibrated RGB colours, the standard cursors
 * as small black images with hot spots, and one plain 1920 by 1080 screen.
 */
using System;
using System.IO;
using CoreGraphics;
using Foundation;

namespace AppKit
{
    public enum NSCompositingOperation
    {
        SourceOver = 2
    }

    public class NSImage : NSObject
    {
        [ThreadStatic]
        private static CGBitmapContext focusedContext;

        public NSImage(CGImage cgImage, CGSize size)
        {
            CGImage = cgImage;
            Size = size;
        }

        public NSImage(CGSize size)
        {
            Size = size;
        }

        public CGImage CGImage { get; private set; }

        public CGSize Size { get; }

        public CGRect AlignmentRect => new CGRect(0, 0, Size.Width, Size.Height);

        public NSObject Copy()
        {
            return new NSImage(CGImage, Size);
        }

        /// <summary>
        /// Renders the image at the size of the proposed rect.
        /// </summary>
        public CGImage AsCGImage(ref CGRect proposedDestRect, object referenceContext, NSDictionary hints)
        {
            var width = (int)Math.Round((double)proposedDestRect.Width);
            var height = (int)Math.Round((double)proposedDestRect.Height);
            if (CGImage == null || width <= 0 || height <= 0)
            {
                return null;
            }
            var context = new CGBitmapContext(IntPtr.Zero, width, height, 8, width * 4, CGImage.ColorSpace, CGImage.BitmapInfo);
            context.DrawImage(new CGRect(0, 0, width, height), CGImage);
            return context.ToImage();
        }

        /// <summary>
        /// A baseline little-endian TIFF: one uncompressed strip of 8-bit RGBA, alpha associated.
        /// </summary>
        public NSData AsTiff()
        {
            if (CGImage == null)
            {
                return null;
            }
            uint width = (uint)CGImage.Width, height = (uint)CGImage.Height;
            var pixels = CGImage.DataProvider.Bytes;
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(new byte[] { 0x49, 0x49, 42, 0 });
            writer.Write(8u);
            var entries = new (ushort Tag, ushort Type, uint Count, uint Value)[]
            {
                (256, 4, 1, width), (257, 4, 1, height), (258, 3, 4, 134), (259, 3, 1, 1), (262, 3, 1, 2),
                (273, 4, 1, 142), (277, 3, 1, 4), (278, 4, 1, height), (279, 4, 1, width * height * 4), (338, 3, 1, 1)
            };
            writer.Write((ushort)entries.Length);
            foreach (var entry in entries)
            {
                writer.Write(entry.Tag);
                writer.Write(entry.Type);
                writer.Write(entry.Count);
                writer.Write(entry.Value);
            }
            writer.Write(0u);
            writer.Write(new byte[] { 8, 0, 8, 0, 8, 0, 8, 0 });
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    var p = row * (int)CGImage.BytesPerRow + column * 4;
                    writer.Write(pixels, p, 3);
                    writer.Write(CGImage.BitmapInfo == CGBitmapFlags.PremultipliedLast ? pixels[p + 3] : (byte)255);
                }
            }
            writer.Flush();
            return NSData.FromArray(stream.ToArray());
        }

        /// <summary>
        /// Later Draw calls on this thread draw into this image, until UnlockFocus.
        /// </summary>
        public void LockFocus()
        {
            var width = (int)Math.Round((double)Size.Width);
            var height = (int)Math.Round((double)Size.Height);
            focusedContext = new CGBitmapContext(IntPtr.Zero, width, height, 8, width * 4, CGColorSpace.CreateSrgb(), CGBitmapFlags.PremultipliedLast);
            if (CGImage != null)
            {
                focusedContext.DrawImage(new CGRect(0, 0, width, height), CGImage);
            }
        }

        public void UnlockFocus()
        {
            CGImage = focusedContext.ToImage();
            focusedContext = null;
        }

        /// <summary>
        /// Draws the source rect of this image (in points) into the rect of the focused image. Only
        /// SourceOver is drawn; delta scales the alpha.
        /// </summary>
        public void Draw(CGRect dstSpacePortionRect, CGRect srcSpacePortionRect, NSCompositingOperation op, nfloat delta)
        {
            var scaleX = CGImage.Width / Size.Width;
            var scaleY = CGImage.Height / Size.Height;
            var source = new CGRect(srcSpacePortionRect.X * scaleX, srcSpacePortionRect.Y * scaleY, srcSpacePortionRect.Width * scaleX, srcSpacePortionRect.Height * scaleY);
            focusedContext.Draw(dstSpacePortionRect, CGImage, source, delta);
        }
    }

    /// <summary>
    /// Components run from 0 to 1.
    /// </summary>
    public class NSColor : NSObject
    {
        private NSColor(double red, double green, double blue, double alpha)
        {
            RedComponent = (nfloat)red;
            GreenComponent = (nfloat)green;
            BlueComponent = (nfloat)blue;
            AlphaComponent = (nfloat)alpha;
        }

        public static NSColor Black { get; } = new NSColor(0, 0, 0, 1);

        public static NSColor White { get; } = new NSColor(1, 1, 1, 1);

        /// <summary>
        /// Takes components from 0 to 255.
        /// </summary>
        public static NSColor FromCalibratedRgba(int red, int green, int blue, int alpha)
        {
            return new NSColor(red / 255.0, green / 255.0, blue / 255.0, alpha / 255.0);
        }

        public nfloat RedComponent { get; }

        public nfloat GreenComponent { get; }

        public nfloat BlueComponent { get; }

        public nfloat AlphaComponent { get; }
    }

    /// <summary>
    /// Each standard cursor is one object (one handle), opaque black where its shape is inked and
    /// clear elsewhere; the hot spot counts from the top left.
    /// </summary>
    public class NSCursor : NSObject
    {
        private NSCursor(int width, int height, double hotSpotX, double hotSpotY, Func<int, int, bool> inked)
        {
            var pixels = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    pixels[(y * width + x) * 4 + 3] = inked(x, y) ? (byte)255 : (byte)0;
                }
            }
            var cgImage = new CGImage(width, height, 8, 32, width * 4, CGColorSpace.CreateSrgb(), CGImageAlphaInfo.PremultipliedLast, new CGDataProvider(pixels), null, false, CGColorRenderingIntent.Default);
            Image = new NSImage(cgImage, new CGSize(width, height));
            HotSpot = new CGPoint((nfloat)hotSpotX, (nfloat)hotSpotY);
        }

        public static NSCursor ArrowCursor { get; } = new NSCursor(16, 24, 4, 4, (x, y) => y >= 4 && y < 20 && x >= 4 && x - 4 <= (y - 4) / 2);

        public static NSCursor CrosshairCursor { get; } = new NSCursor(17, 17, 8, 8, (x, y) => x == 8 || y == 8);

        public static NSCursor IBeamCursor { get; } = new NSCursor(9, 18, 4, 9, (x, y) => x == 4 || y == 0 || y == 17);

        public static NSCursor ResizeUpDownCursor { get; } = new NSCursor(9, 18, 4, 9, (x, y) => x == 4 || Math.Abs(x - 4) < Math.Min(y, 17 - y) && Math.Min(y, 17 - y) < 4);

        public static NSCursor ResizeLeftRightCursor { get; } = new NSCursor(18, 9, 9, 4, (x, y) => y == 4 || Math.Abs(y - 4) < Math.Min(x, 17 - x) && Math.Min(x, 17 - x) < 4);

        public static NSCursor PointingHandCursor { get; } = new NSCursor(16, 16, 5, 0, (x, y) => x >= 4 && x <= 6 && y < 8 || x >= 2 && x <= 13 && y >= 8);

        public NSImage Image { get; }

        public CGPoint HotSpot { get; }
    }

    public class NSScreen : NSObject
    {
        public static NSScreen MainScreen { get; } = new NSScreen();

        public static NSScreen[] Screens => new[] { MainScreen };

        public CGRect Frame { get; } = new CGRect(0, 0, 1920, 1080);
    }
}
