/*
 * Recolors an image and rescales an image. To recolor, the image's own alpha is used as a mask
 * over a solid color, so shapes keep their outline but take the new color. To rescale, the image
 * is fit inside a target box without changing its aspect ratio. The ArgbColor overload only
 * converts to a calibrated NSColor and delegates to the NSColor overload.
 */
using System;
using Common.Client.Models;
using System.Drawing;
using AppKit;
using CoreGraphics;
using CoreImage;
using Foundation;

namespace Common.Client.Mac.Extensions 
{
    public static class NSImageExtension
    {
        public static NSImage ApplyColor(this NSImage image, ArgbColor color, CIImage backgroundImage = null)
        {
            var nsColor = NSColor.FromCalibratedRgba(color.Red, color.Green, color.Blue, color.Alpha);

            return ApplyColor(image, nsColor, backgroundImage);
        }

        public static NSImage ApplyColor(this NSImage image, NSColor color, CIImage backgroundImage = null)
        {
            // With no background given, pixels outside the mask blend with an empty image and so
            // come out transparent.
            if (backgroundImage == null)
            {
                backgroundImage = CIImage.EmptyImage;
            }

            NSImage img;
            using (new NSAutoreleasePool())
            {
                using (var inputImage = color.ToCIImage())
                {
                    var imageSize = image.Size;

                    // The mask is built from the source image's TIFF data, so its alpha decides
                    // where the solid color shows.
                    var maskImage = new CIImage(image.AsTiff());
                    var blendWithAlphaMaskFilter = new CIBlendWithAlphaMask
                    {
                        MaskImage = maskImage,
                        BackgroundImage = backgroundImage,
                        InputImage = inputImage
                    };

                    var outputImage = blendWithAlphaMaskFilter.OutputImage;
                    // Renders through a fresh CIContext, cropped to the source's alignment
                    // rectangle, and wraps the result at the source's point size.
                    img = new NSImage(new CIContext(new CIContextOptions()).CreateCGImage(outputImage, image.AlignmentRect), imageSize);
                }
            }

            return img;
        }

        /// <summary>
        /// Replaces the referenced image with a copy scaled to fit within wantedWidth by
        /// wantedHeight. For example, 400x200 into 100x100 gives ratio 2, so the result is 100x50;
        /// 200x400 into 100x50 gives ratio 0.5, so the result is 25x50.
        /// </summary>
        public static void ResizeImageWithRatio(ref NSImage image, nfloat wantedWidth, nfloat wantedHeight)
        {
            var ratio = image.Size.Width / image.Size.Height;

            nfloat newWidth;
            nfloat newHeight;

            if (ratio > 1)
            {
                newWidth = wantedWidth;
                newHeight = wantedWidth / ratio;
            }
            else
            {
                newWidth = wantedHeight * ratio;
                newHeight = wantedHeight;
            }

            // The two clamps cover boxes whose shape differs from the image. For example, 400x200
            // into 100x40 first gives 100x50; the height then exceeds 40, so the result becomes
            // 80x40.
            if (newWidth > wantedWidth)
            {
                newHeight *= wantedWidth / newWidth;
                newWidth = wantedWidth;
            }

            if (newHeight > wantedHeight)
            {
                newWidth = newWidth * wantedHeight / newHeight;
                newHeight = wantedHeight;
            }

            NSImage newImage = new NSImage(new CGSize(newWidth, newHeight));
            newImage.LockFocus();

            // Draws the whole source rectangle into the new size at full opacity; the ref
            // parameter then points to the new image.
            image.Draw(new CGRect(0, 0, newWidth, newHeight),
                       new CGRect(0, 0, image.Size.Width, image.Size.Height),
                       NSCompositingOperation.SourceOver,
                       1.0f);

            newImage.UnlockFocus();
            image = newImage;
        }
    }
}
