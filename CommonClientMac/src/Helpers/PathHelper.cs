/*
 * Turns a file URL into a plain, unescaped path, and returns any other URL as its string.
 */
using System;
using Foundation;

namespace Common.Client.Mac.Helpers
{
	public static class PathHelper
	{
		public static string GetFilePathWithoutPrefix(NSUrl filepath)
		{
			if (!filepath.ToString().StartsWith("file://")) {
				return filepath.ToString();
			}
			return Uri.UnescapeDataString(filepath.ToString().Replace("file://", ""));
		}
	}
}
