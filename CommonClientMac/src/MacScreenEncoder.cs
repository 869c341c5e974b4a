/*
 * Wraps a native encoder whose output packets arrive through the callback given at construction.
 * Static helpers copy raw pixel bytes out of an NSImage and swap channel order in place;
 * MacRecorder uses these for recording. The parameterless constructor leaves the handle zero.
 */
using System;
using System.Runtime.InteropServices;
using AppKit;
using Foundation;
using CoreGraphics;
using Serilog;
using Common.Client.Interfaces;

namespace Common.Client.Mac
{
    public class MacScreenEncoder : IScreenEncoder<NSImage>
    {
        private readonly IntPtr encoder;

        private readonly VpxCppMethods.OnEncodeCallback onEncodeDelegate;

        public MacScreenEncoder()
        { }

        public MacScreenEncoder(int targetWidth, int targetHeight, int bitrate, int framerate, VpxCppMethods.OnEncodeCallback onEncode)
        {
            // Keep the reference to the method (to not be garbage collected)
            onEncodeDelegate = onEncode;

            encoder = VpxCppMethods.EncoderCreate(targetWidth, targetHeight, bitrate, framerate, onEncodeDelegate);
        }

        /// <summary>
        /// Copies the bytes of the image's data provider; the array length is whatever the provider
        /// holds, not computed from width and height. On failure the error is logged, false is
        /// returned, and the outputs stay an empty array and zero sizes.
        /// </summary>
        public static bool TryRetrieveNSImageRawRGBData(NSImage image, out byte[] argb, out int width, out int height)
        {
            var success = true;
            argb = new byte[0];
            width = 0;
            height = 0;
            try
            {
                using (NSAutoreleasePool pool = new NSAutoreleasePool())
                {
                    using (CGImage cgImage = image.CGImage)
                    {
                        using (NSData rgbValues = cgImage.DataProvider.CopyData())
                        {
                            argb = new byte[rgbValues.Length];
                            width = (int)cgImage.Width;
                            height = (int)cgImage.Height;
                            Marshal.Copy(rgbValues.Bytes, argb, 0, (int)rgbValues.Length);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while converting NSImage to RGB array");

                success = false;
            }

            return success;
        }

        /// <summary>
        /// Swaps bytes 0 and 2 of every 4-byte pixel in place; for example 1,2,3,4 becomes 3,2,1,4.
        /// Exceptions are logged and swallowed, which can leave the array partly reordered.
        /// </summary>
        public unsafe static void ReorderNSImageRawRGBData(byte[] unorderedRGBData, int width, int height)
        {
            try
            {
                fixed (byte* pRgbData = unorderedRGBData)
                {
                    for (int c = 0; c < height * width * 4; c += 4)
                    {
                        byte tempB = pRgbData[c + 2];
                        byte tempG = pRgbData[c + 1];
                        byte tempR = pRgbData[c];
                        pRgbData[c] = tempB;
                        pRgbData[c + 1] = tempG;
                        pRgbData[c + 2] = tempR;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while converting NSImage to RGB array");
            }
        }

        /// <summary>
        /// Same copy as TryRetrieveNSImageRawRGBData; the result is assigned only after the copy
        /// completes.
        /// </summary>
        public static bool TryConvertNSImageToRGB(NSImage image, out byte[] result, out int width, out int height)
        {
            var success = true;
            result = new byte[0];
            width = 0;
            height = 0;

            try
            {
                using (NSAutoreleasePool pool = new NSAutoreleasePool())
                {
                    using (CGImage cgImage = image.CGImage)
                    {
                        using (NSData rgbValues = cgImage.DataProvider.CopyData())
                        {
                            var rgbValuesArray = new byte[rgbValues.Length];
                            width = (int)cgImage.Width;
                            height = (int)cgImage.Height;
                            Marshal.Copy(rgbValues.Bytes, rgbValuesArray, 0, (int)rgbValues.Length);

                            result = rgbValuesArray;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error(e, "An error occurred while converting NSImage to RGB array");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Returns the native encoder's result, or -1 when the pixels cannot be read.
        /// </summary>
        public int Encode(NSImage screenshot, long timestamp, bool forceNextKeyFrame)
        {
            if (TryConvertNSImageToRGB(screenshot, out byte[] rgbValues, out int width, out int height))
            {
                return VpxCppMethods.EncoderEncode(encoder, rgbValues, width, height, timestamp, forceNextKeyFrame);
            }
            return -1;
        }

        public int Encode(byte[] argb, int width, int height, long timestamp, bool forceNextKeyFrame)
        {
            return VpxCppMethods.EncoderEncode(encoder, argb, width, height, timestamp, forceNextKeyFrame);
        }

        /// <summary>
        /// After the one-second sleep the native encoder is destroyed; the handle is not cleared.
        /// </summary>
        public void Dispose()
        {
            // Wait a sec for encoder to finish
            System.Threading.Thread.Sleep(1000);

            VpxCppMethods.EncoderDestroy(encoder);
        }
    }
}
