/*
 * Maps cursor kinds to native cursor handles and paints a cursor onto a captured frame. Load must
 * run before ArrowCursor is used, because ArrowCursor stays null until then. DrawCursor turns a
 * fractional pointer position into a point on the frame and shifts it by the cursor's hot spot. It
 * then draws the frame and the cursor into a new bitmap context. Any failure is logged and yields
 * null.
 */
using System;
using System.Collections.Generic;
using AppKit;
using Common.Client.Mac.Models;
using CoreGraphics;
using Serilog;

namespace Common.Client.Mac.Helpers
{
	public static class CursorHelper
	{
		/// <summary>
		/// Null until Load runs. RecordedImage.ApplyCursor passes it to DrawCursor.
		/// </summary>
		public static MacCursor ArrowCursor;

		public static bool IsLoaded { get; private set; }

		/// <summary>
		/// Repeated calls keep the first ArrowCursor, so calling this more than once is harmless.
		/// </summary>
		public static void Load ()
		{
			if (!IsLoaded) {
				ArrowCursor = new MacCursor (NSCursor.ArrowCursor);
			}

			IsLoaded = true;
		}

		/// <summary>
		/// Native handles are read once, when the type is initialized. Most kinds fall back to the
		/// arrow cursor.
		/// </summary>
		private static Dictionary<CursorType, IntPtr> windowsToMacCursorDict = new Dictionary<CursorType, IntPtr> {
			{ CursorType.Default, NSCursor.ArrowCursor.Handle },
			{ CursorType.AppStarting, NSCursor.ArrowCursor.Handle },
			{ CursorType.Cross, NSCursor.CrosshairCursor.Handle },
			{ CursorType.IBeam, NSCursor.IBeamCursor.Handle },
			{ CursorType.NoMoveHoriz, NSCursor.ArrowCursor.Handle },
			{ CursorType.NoMoveVert, NSCursor.ArrowCursor.Handle },
			{ CursorType.No, NSCursor.ArrowCursor.Handle },
			{ CursorType.Pan, NSCursor.ResizeUpDownCursor.Handle },
			{ CursorType.PenWindowsInk, NSCursor.ArrowCursor.Handle },
			{ CursorType.SizeAll, NSCursor.ResizeLeftRightCursor.Handle },
			{ CursorType.SizeNESW, NSCursor.ArrowCursor.Handle },
			{ CursorType.SizeNS, NSCursor.ArrowCursor.Handle },
			{ CursorType.SizeNWSE, NSCursor.ArrowCursor.Handle },
			{ CursorType.SizeWE, NSCursor.ArrowCursor.Handle },
			{ CursorType.UpArrow, NSCursor.ArrowCursor.Handle },
			{ CursorType.WaitCursor, NSCursor.ArrowCursor.Handle },
			{ CursorType.Zoom, NSCursor.ArrowCursor.Handle },
			{ CursorType.PenWindowsPencil, NSCursor.ArrowCursor.Handle },
			{ CursorType.PenWindowsArrow, NSCursor.ArrowCursor.Handle },
			{ CursorType.PanEast, NSCursor.ArrowCursor.Handle },
			{ CursorType.MiddlePanEastWest, NSCursor.ArrowCursor.Handle },
			{ CursorType.PanNE, NSCursor.ArrowCursor.Handle },
			{ CursorType.MiddlePanNorthEastSouthWest, NSCursor.ArrowCursor.Handle },
			{ CursorType.PanNorth, NSCursor.ArrowCursor.Handle },
			{ CursorType.MiddlePanNorthSouth, NSCursor.ArrowCursor.Handle },
			{ CursorType.PanNW, NSCursor.ArrowCursor.Handle },
			{ CursorType.Hand, NSCursor.PointingHandCursor.Handle }, 
		};


		/// <summary>
		/// A kind that is absent from the table throws KeyNotFoundException instead of falling back
		/// to a default.
		/// </summary>
		public static IntPtr GetNSCursor (CursorType windowsCursor)
		{
			return windowsToMacCursorDict [windowsCursor];
		}

		public static NSImage DrawCursor (NSImage image, MacCursor cursor, float mousePercentageX, float mousePercentageY)
		{
			if (image == null || image.CGImage == null) {
				return null;
			}

			NSImage finalImage = null;

			try {
				var nsImageCursor = cursor.Image;

				// The fractions scale the frame size, so 0.5 and 0.25 on a 1920 by 1080 frame give
				// (960, 270).
				var mouseLocation = new CGPoint (mousePercentageX * image.Size.Width, mousePercentageY * image.Size.Height);
				mouseLocation.X -= cursor.HotSpot.X;
				// The hot spot's Y counts from the top of the cursor image, but the drawing origin
				// is at the bottom. For a cursor 24 high with hot spot Y of 4, the frame moves
				// down by 20, which puts the hot spot on the pointer.
				mouseLocation.Y -= nsImageCursor.Size.Height - cursor.HotSpot.Y;

				var cursorFrame = new CGRect (mouseLocation, new CGSize (nsImageCursor.Size.Width, nsImageCursor.Size.Height));

				var width = image.CGImage.Width;
				var height = image.CGImage.Height;
				var bitsPerComponent = image.CGImage.BitsPerComponent;
				// For 32 bits per pixel and 8 bits per component this gives 4, so a row 1920
				// pixels wide is 7680 bytes.
				var bytesPerPixel = image.CGImage.BitsPerPixel / bitsPerComponent;
				var bytesPerRow = width * bytesPerPixel;

				var cursorCGImage = nsImageCursor.AsCGImage (ref cursorFrame, null, (NSDictionary)null);

				if (cursorCGImage == null) {
					return null;
				}

				var rect = new CGRect (0, 0, image.CGImage.Width, image.CGImage.Height);

				// Passing IntPtr.Zero lets Core Graphics allocate the pixel buffer. Reusing the
				// frame's color space and bitmap info keeps the output in the frame's pixel
				// format.
				using (var bitmap = new CGBitmapContext (IntPtr.Zero, width, height, bitsPerComponent, bytesPerRow, image.CGImage.ColorSpace, image.CGImage.BitmapInfo)) {
					try {
						// The frame is drawn first so that the cursor lands on top of it. Swapping
						// these two calls would hide the cursor.
						bitmap.DrawImage (rect, image.CGImage);
						bitmap.DrawImage (cursorFrame, cursorCGImage);
						finalImage = new NSImage (bitmap.ToImage (), new CGSize (width, height));
					} catch (Exception ex) {
						Log.Error (ex, "An error occurred while drawing cursor to image");
					}
				}
			} catch (Exception ex) {
				Log.Error (ex, "An error occurred while drawing cursor");
			}

			return finalImage;
		}
	}
}
