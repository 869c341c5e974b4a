/*
 * Takes a snapshot of a native cursor: its hash code, its hot spot and its image. The image is
 * copied into a new bitmap so that the snapshot does not depend on the native image.
 */
using System;
using AppKit;
using CoreGraphics;
using Serilog;
using Foundation;

namespace Common.Client.Mac.Models
{
	public class MacCursor
	{
		public NSImage Image { get; private set; }

		public int HashCode { get; private set; }

		public CGPoint HotSpot { get; private set; }

		public MacCursor ()
		{
		}

		/// <summary>
		/// HashCode and HotSpot are set first, so they survive a failed image copy. Any exception
		/// is logged and leaves Image null.
		/// </summary>
		public MacCursor (NSCursor cursor)
		{
			try {
				HashCode = cursor.GetHashCode ();
				HotSpot = new CGPoint (cursor.HotSpot.X, cursor.HotSpot.Y);
				var cursorImage = cursor.Image;

				// Width and height come from the image size in points and are truncated to whole
				// pixels.
				var width = (nint)cursorImage.Size.Width;
				var height = (nint)cursorImage.Size.Height;
				var bitsPerComponent = cursorImage.CGImage.BitsPerComponent;
				var bytesPerPixel = cursorImage.CGImage.BitsPerPixel / 8;
				var bytesPerRow = width * bytesPerPixel;

				var rect = new CGRect (new CGPoint (0, 0), new CGSize (cursorImage.Size.Width, cursorImage.Size.Height));
				var cursorCGImage = cursorImage.AsCGImage (ref rect, null, (NSDictionary)null);

				// If the conversion fails, Image stays null. DrawCursor would then throw on it and
				// log the error.
				if (cursorCGImage == null) {
					return;
				}

				// The context allocates its own buffer and copies the cursor's color space and
				// bitmap info.
				using (var bitmap = new CGBitmapContext (IntPtr.Zero, width, height, bitsPerComponent, bytesPerRow, cursorCGImage.ColorSpace, cursorCGImage.BitmapInfo)) {
					try {
						bitmap.DrawImage (rect, cursorCGImage);
						Image = new NSImage (bitmap.ToImage (), new CGSize (width, height));
					} catch (Exception ex) {
						Log.Error (ex, "An error occurred copying image cursor");
					}
				}

			} catch (Exception ex) {
				Log.Error (ex, "An error occurred while drawing cursor");
			}
		}
	}
}
