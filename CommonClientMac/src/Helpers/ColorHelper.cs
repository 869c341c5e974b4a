/*
 * Converts colors between ArgbColor and NSColor, and picks black or white text for a given
 * background.
 */
using AppKit;
using Common.Client.Models;

namespace Common.Client.Mac.Helpers
{
	public static class ColorHelper
	{
		public static NSColor ConvertToNSColor(ArgbColor argbColor)
		{
			return NSColor.FromCalibratedRgba (argbColor.Red, argbColor.Green, argbColor.Blue, argbColor.Alpha);
		}

		public static ArgbColor ConvertToArgbColor(NSColor nsColor)
		{
			// NSColor components run from 0 to 1. They are scaled to 0–255 and truncated, so 0.5
			// becomes 127.
			return new ArgbColor(
				(byte)(255 * nsColor.AlphaComponent),
				(byte)(255 * nsColor.RedComponent),
				(byte)(255 * nsColor.GreenComponent),
				(byte)(255 * nsColor.BlueComponent)
			);
		}

		public static NSColor GetReadableFontColor(ArgbColor backgroundColor)
		{
			// Weighted luminance. Pure yellow (255, 255, 0) gives about 225.9, which is above 128,
			// so black text is chosen.
			var brightColorLuminance = (float)(0.299 * backgroundColor.Red + 0.587 * backgroundColor.Green + 0.114 * backgroundColor.Blue);

			if (brightColorLuminance > 128) {
				return NSColor.Black;
			}

			return NSColor.White;
		}
	}
}
