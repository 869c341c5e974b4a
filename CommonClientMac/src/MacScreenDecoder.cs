/*
 * Wraps a native decoder handle that is created in the constructor and destroyed in Dispose after
 * a one-second sleep. Decode feeds one compressed frame. DecodeNext then pulls each decoded
 * picture and converts it to an NSImage. A null result means no more images, either because the
 * native side has none or because conversion failed.
 */
using System;
using AppKit;
using CoreGraphics;
using Serilog;
using Common.Client.Interfaces;

namespace  Common.Client.Mac 
{
    public class MacScreenDecoder : IScreenDecoder<NSImage>
    {
        private readonly IntPtr decoder;

        public MacScreenDecoder()
        {
            decoder = VpxCppMethods.DecoderCreate();
        }

        public bool Decode(byte[] frame, int length)
        {
            return VpxCppMethods.DecoderDecode(decoder, frame, length);
        }

        public NSImage DecodeNext()
        {
            IntPtr ptr = VpxCppMethods.DecoderDecodeNext(decoder, out int width, out int height);

            if (ptr == IntPtr.Zero)
            {
                return null;
            }

            return RGBToNSImage(ptr, width, height);
        }

        public void Dispose()
        {
            System.Threading.Thread.Sleep(1000);
            VpxCppMethods.DecoderDestroy(decoder);
        }

        private readonly static CGColorSpace cgColorSpace = CGColorSpace.CreateSrgb();

        /// <summary>
        /// Copies into a new buffer of 4 bytes per pixel, swapping bytes 0 and 2 and setting the
        /// fourth to 255. For example, source bytes 10,20,30,x become 30,20,10,255. NoneSkipLast
        /// makes the fourth byte ignored, and bytesPerRow is 4 times width, so width 1920 gives
        /// 7680. Any exception is written to the console and null is returned.
        /// </summary>
        private unsafe static NSImage RGBToNSImage(IntPtr screenshotArgb, int width, int height)
        {
            NSImage rgbConvertedImage = null;
            try
            {
                byte[] rgbValues = new byte[width * height * 4];

                // First we need to put B at the end in order to convert from BGR to RGB
                fixed (byte* pRgbValue = rgbValues)
                {
                    byte* s = (byte*)screenshotArgb;
                    for (int i = 0; i < height * width * 4; i += 4)
                    {
                        pRgbValue[i] = s[i + 2];
                        pRgbValue[i + 1] = s[i + 1];
                        pRgbValue[i + 2] = s[i];
                        pRgbValue[i + 3] = 255;
                    }
                }

                int bitsPerComponent = 8;
                int bitsPerPixel = 4 * bitsPerComponent;
                int bytesPerRow = bitsPerPixel * width / 8;
                var bitmapFlags = CGImageAlphaInfo.NoneSkipLast;
                var renderingIntent = CGColorRenderingIntent.Default;

                using (var pool = new Foundation.NSAutoreleasePool())
                {
                    // The data provider reads from the managed array just filled, not from the
                    // native buffer.
                    using (CGDataProvider dataProvider = new CGDataProvider(rgbValues))
                    {
                        using (CGImage cgImage = new CGImage(width, height, bitsPerComponent, bitsPerPixel, bytesPerRow, cgColorSpace, bitmapFlags, dataProvider, (nfloat[])null, true, renderingIntent))
                        {
                            rgbConvertedImage = new NSImage(cgImage, new CGSize(width, height));
                        }
                    }
                }

                return rgbConvertedImage;
            }
            catch (Exception e)
            {
                Console.WriteLine("An exception occurred while generating NSImage from argb array: {0}", e);
                return null;
            }
        }
    }
}
