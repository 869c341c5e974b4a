/*
 * Holds one captured frame: the image, its pixel data and size, a time stamp, and the pointer
 * position as fractions of the frame.
 */
using System;
using AppKit;
using Common.Client.Interfaces;
using IntPtr = System.IntPtr;
using Common.Client.Mac.Helpers;

namespace Common.Client.Mac.Models
{
    public class RecordedImage : IRecordedImage<NSImage>
    {
        public NSImage Image { get; set; }

        public byte[] RGBArray { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public DateTime Timestamp { get; set; }

		public IntPtr Cursor { get; set; }

		public float MousePercentageX { get; set; }

		public float MousePercentageY { get; set; }

		/// <summary>
		/// Y is flipped because the drawing origin is at the bottom, so 0.2 from the top becomes
		/// 0.8. It always draws the arrow cursor rather than Cursor, needs CursorHelper.Load to
		/// have run first, and sets Image to null if drawing fails.
		/// </summary>
		public void ApplyCursor () {
			Image = CursorHelper.DrawCursor (Image, CursorHelper.ArrowCursor, MousePercentageX, 1 - MousePercentageY);
		}
	}
}
