using System;
using Common.Client.Messages;

namespace Common.Client.Helpers
{
    public static class VideoQualityHelper
    {
        private static readonly VideoQualityMessage.VideoQuality[] levels =
        {
            VideoQualityMessage.VideoQuality.VeryLow,
            VideoQualityMessage.VideoQuality.Low,
            VideoQualityMessage.VideoQuality.Medium,
            VideoQualityMessage.VideoQuality.High,
            VideoQualityMessage.VideoQuality.VeryHigh
        };

        /// <summary>
        /// Returns the quality one step lower, VeryLow staying VeryLow (Automatic and Uninitialized are left as they are)
        /// </summary>
        public static VideoQualityMessage.VideoQuality GetLowerVideoQuality(VideoQualityMessage.VideoQuality videoQuality)
        {
            return Step(videoQuality, -1);
        }

        /// <summary>
        /// Returns the quality one step higher, VeryHigh staying VeryHigh (Automatic and Uninitialized are left as they are)
        /// </summary>
        public static VideoQualityMessage.VideoQuality GetHigherVideoQuality(VideoQualityMessage.VideoQuality videoQuality)
        {
            return Step(videoQuality, 1);
        }

        private static VideoQualityMessage.VideoQuality Step(VideoQualityMessage.VideoQuality videoQuality, int step)
        {
            var index = Array.IndexOf(levels, videoQuality);
            return index < 0 ? videoQuality : levels[Math.Clamp(index + step, 0, levels.Length - 1)];
        }
    }
}
