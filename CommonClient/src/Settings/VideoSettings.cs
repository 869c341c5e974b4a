/*
 * Derives the video encoder's target size, frame and mouse rates, bitrate and key-frame interval
 * from the screen size and a quality level. Init stores the screen size, capped so neither side
 * exceeds 1920 while keeping the aspect ratio, then sets both quality inputs; each quality setter
 * calls Reload, which recomputes the derived values. Target size, bitrate and key-frame interval
 * stay zero until Init has run.
 */
using System;
using System.Text;
using Common.Client.Messages;

namespace Common.Client.Settings
{
	public static class VideoSettings
	{
		public static int MouseSmoothRate { get; private set; } = DefaultMouseSmoothRate;
		/// <summary>
		/// DefaultTargetWidth is a plain static field with no initializer, so this starts at 0, not
		/// at the screen size.
		/// </summary>
		public static int TargetWidth { get; private set; } = DefaultTargetWidth;
		public static int TargetHeight { get; private set; } = DefaultTargetHeight;
		public static int Framerate { get; set; } = DefaultFrameRate;
		public static int ViewerMousePositionCaptureRate { get; set; } = DefaultViewerMousePositionCaptureRate;
		public static int SharerMousePositionSendRate { get; set; } = DefaultSharerMousePositionSendRate;
		internal const bool DefaultHighQuality = true;
		internal const int DefaultFrameRate = 24;
		private const int DefaultMouseSmoothRate = 5;
		internal const int DefaultViewerMousePositionCaptureRate = 24;
		internal const int DefaultSharerMousePositionSendRate = 24;
		private const int MaxSupportedVP8WidthHeight = 1920; // https://en.wikipedia.org/wiki/VP8

		public static int DefaultTargetWidth;
		public static int DefaultTargetHeight;

		internal const VideoQualityMessage.VideoQuality DefaultQuality = VideoQualityMessage.VideoQuality.VeryHigh;
		private static VideoQualityMessage.VideoQuality _encodingVideoQuality;
		public static VideoQualityMessage.VideoQuality EncodingVideoQuality
		{
			get
			{
				return _encodingVideoQuality;
			}
			set
			{
				_encodingVideoQuality = value;
				// Any assignment recomputes the derived values at once.
				Reload();
			}
		}

		private static bool _highQuality;
		public static bool HighQuality
		{
			get
			{
				return _highQuality;
			}
			set
			{
				_highQuality = value;
				Reload();
			}
		}

		public static float KeyFrameInterval { get; private set; }
		public static int Bitrate { get; private set; }
		public static string DisplayName { get; set; }

		public static void Init(int defaultTargetWidth, int defaultTargetHeight)
		{
			DefaultTargetWidth = defaultTargetWidth;
			DefaultTargetHeight = defaultTargetHeight;

			if (DefaultTargetWidth > MaxSupportedVP8WidthHeight || DefaultTargetHeight > MaxSupportedVP8WidthHeight)
			{
				// Rescale main screen width to reach MaxSupportedVP8WidthHeight (while keeping same aspect ratio).
				// This prevent crash with VP8 encoder (max supported width and height is 1920).
				// On Mac, display is very big and the issue arise easily.
				if (DefaultTargetWidth > DefaultTargetHeight)
				{
					// Example: 3840x2160 becomes 1920x1080 (2160 * 1920 / 3840 = 1080); a portrait
					// 1440x2560 becomes 1080x1920. Ceiling rounds any fraction up.
					DefaultTargetHeight = (int) Math.Ceiling(DefaultTargetHeight * (float)MaxSupportedVP8WidthHeight / DefaultTargetWidth);
					DefaultTargetWidth = MaxSupportedVP8WidthHeight;
				}
				else
				{
					DefaultTargetWidth = (int)Math.Ceiling(DefaultTargetWidth * (float)MaxSupportedVP8WidthHeight / DefaultTargetHeight);
					DefaultTargetHeight = MaxSupportedVP8WidthHeight;
				}
			}

			// Each setter triggers its own Reload, and the explicit Reload after them repeats the
			// final computation, so the result depends only on the last values.
			HighQuality = DefaultHighQuality;
			EncodingVideoQuality = DefaultQuality;

			Reload();
		}

		public static void Reload()
		{
			// Scales by the square root of the enum's numeric value divided by 10; a value of 25,
			// for instance, would give a factor of 0.5, so 1920 becomes 960.
			TargetWidth = (int)Math.Ceiling(DefaultTargetWidth * Math.Sqrt((short)EncodingVideoQuality) / 10);
			TargetHeight = (int)Math.Ceiling(DefaultTargetHeight * Math.Sqrt((short)EncodingVideoQuality) / 10);

			// Qualities without a case here keep the rates from the previous Reload, or their
			// initial defaults on the first call.
			switch(EncodingVideoQuality)
			{
				case VideoQualityMessage.VideoQuality.VeryHigh:
					ViewerMousePositionCaptureRate = 24;
					SharerMousePositionSendRate = 24;
					MouseSmoothRate = 5;
					Framerate = 24;
					break;
				case VideoQualityMessage.VideoQuality.High:
					ViewerMousePositionCaptureRate = 20;
					SharerMousePositionSendRate = 20;
					MouseSmoothRate = 4;
					Framerate = 20;
					break;
				case VideoQualityMessage.VideoQuality.Medium:
					ViewerMousePositionCaptureRate = 16;
					SharerMousePositionSendRate = 16;
					MouseSmoothRate = 3;
					Framerate = 16;
					break;
				case VideoQualityMessage.VideoQuality.Low:
					ViewerMousePositionCaptureRate = 12;
					SharerMousePositionSendRate = 12;
					MouseSmoothRate = 2;
					Framerate = 12;
					break;
				case VideoQualityMessage.VideoQuality.VeryLow:
					ViewerMousePositionCaptureRate = 8;
					SharerMousePositionSendRate = 8;
					MouseSmoothRate = 1;
					Framerate = 8;
					break;
			}

			// Tiers are chosen from the scaled width only; e.g. 1280 wide with HighQuality gives
			// 4,000,000, and anything under 640 gets 400,000 regardless of HighQuality.
			if (TargetWidth >= MaxSupportedVP8WidthHeight)
			{
				Bitrate = (HighQuality ? 8000 : 4000) * 1000;
			}
			else if (TargetWidth >= 1280)
			{
				Bitrate = (HighQuality ? 4000 : 1500) * 1000;
			}
			else if (TargetWidth >= 960)
			{
				Bitrate = (HighQuality ? 1500 : 1200) * 1000;
			}
			else if (TargetWidth >= 854)
			{
				Bitrate = (HighQuality ? 1500 : 1200) * 1000;
			}
			else if (TargetWidth >= 640)
			{
				Bitrate = (HighQuality ? 1200 : 800) * 1000;
			}
			else
			{
				Bitrate = 400 * 1000;
			}

			// Besides the bitrate, HighQuality only affects this interval: 1 when set, 2
			// otherwise.
			KeyFrameInterval = HighQuality ? 1f : 2f;
		}

		internal static string GetCurrentDescription()
		{
			// Produces a multi-line log text; KeyFrameInterval and HighQuality are not included.
			return
				"Video settings: " + Environment.NewLine +
				"Encoder Target "+ TargetWidth + "x" + TargetHeight + Environment.NewLine +
				"ViewerMousePositionCaptureRate: " + ViewerMousePositionCaptureRate + Environment.NewLine +
				"SharerMousePositionSendRate: " + SharerMousePositionSendRate + Environment.NewLine +
				"MouseSmoothRate: " + MouseSmoothRate + Environment.NewLine +
				"Framerate: " + Framerate + Environment.NewLine +
				"Bitrate: " + Bitrate;
		}
	}
}
