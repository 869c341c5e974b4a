using Common.Client.Helpers;
using Common.Client.Messages;
using Common.Client.Models;
using Common.Client.Settings;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using System;
using Xunit;

namespace CommonClient.Tests
{
    // Against the time stand-in that test.sh starts 5000 ms ahead of this clock (REMOTESUPPORT_TIME_SERVER)
    [Collection("Process state")]
    public class NetworkTimeTests
    {
        const double Lead = 5000;

        [Fact]
        public void GetTimeOffsetInMs_SeesTheTimeServersLead()
        {
            Assert.InRange(NetworkTimeHelper.GetTimeOffsetInMs(), Lead - 500, Lead + 500);
        }

        [Fact]
        public void Latency_CorrectedByTheOffset_KeepsItWhenTheTimeServerIsGone()
        {
            var appender = new MemoryAppender();
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Latency).Assembly), appender);
            GlobalSettings.VideoQuality = VideoQualityMessage.VideoQuality.Automatic;
            var latency = new Latency();
            latency.StartUpdatingOffset();

            // Frames stamped by the reference clock a second ago: too slow, one step down
            for (int i = 0; i < 100; i++)
            {
                latency.Update(DateTime.UtcNow.AddMilliseconds(Lead - 1000));
            }
            Assert.InRange(latency.GetAverageLatency(), 800, 1500);
            Assert.True(latency.TryUpdateVideoQuality(out var quality));
            Assert.Equal(VideoQualityMessage.VideoQuality.High, quality);

            var timeServer = Environment.GetEnvironmentVariable("REMOTESUPPORT_TIME_SERVER");
            Environment.SetEnvironmentVariable("REMOTESUPPORT_TIME_SERVER", "127.0.0.1:9");
            try
            {
                latency.StartUpdatingOffset();
            }
            finally
            {
                Environment.SetEnvironmentVariable("REMOTESUPPORT_TIME_SERVER", timeServer);
            }
            Assert.Contains(appender.GetEvents(), e => e.Level == Level.Error && e.LoggerName == "Latency");
            for (int i = 0; i < 100; i++)
            {
                latency.Update(DateTime.UtcNow.AddMilliseconds(Lead - 200));
            }
            Assert.InRange(latency.GetAverageLatency(), 100, 700);
        }
    }
}
