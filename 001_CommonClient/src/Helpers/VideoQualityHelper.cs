using Common.Client.Messages;

namespace Common.Client.Helpers
{
    public static class VideoQualityHelper
    {
        /// <summary>
        /// Returns the quality one step lower, VeryLow staying VeryLow (Automatic and Uninitialized are left as they are)
        /// </summary>
        public static VideoQualityMessage.VideoQuality GetLowerVideoQuality(VideoQualityMessage.VideoQuality videoQuality)
        {
            switch (videoQuality)
            {
                case VideoQualityMessage.VideoQuality.VeryHigh:
                    return VideoQualityMessage.VideoQuality.High;
                case VideoQualityMessage.VideoQuality.High:
                    return VideoQualityMessage.VideoQuality.Medium;
                case VideoQualityMessage.VideoQuality.Medium:
                    return VideoQualityMessage.VideoQuality.Low;
                case VideoQualityMessage.VideoQuality.Low:
                    return VideoQualityMessage.VideoQuality.VeryLow;
                default:
                    return videoQuality;
            }
        }

        /// <summary>
        /// Returns the quality one step higher, VeryHigh staying VeryHigh (Automatic and Uninitialized are left as they are)
        /// </summary>
        public static VideoQualityMessage.VideoQuality GetHigherVideoQuality(VideoQualityMessage.VideoQuality videoQuality)
        {
            switch (videoQuality)
            {
                case VideoQualityMessage.VideoQuality.VeryLow:
                    return VideoQualityMessage.VideoQuality.Low;
                case VideoQualityMessage.VideoQuality.Low:
                    return VideoQualityMessage.VideoQuality.Medium;
                case VideoQualityMessage.VideoQuality.Medium:
                    return VideoQualityMessage.VideoQuality.High;
                case VideoQualityMessage.VideoQuality.High:
                    return VideoQualityMessage.VideoQuality.VeryHigh;
                default:
                    return videoQuality;
            }
        }
    }
}
