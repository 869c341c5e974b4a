/*
 * Keeps a rolling window of up to 100 latency samples. Each sample is taken from a message's send
 * timestamp and corrected by a clock offset against network time. The offset is refreshed once at
 * start and then every 10 s by a timer. In Automatic mode, TryUpdateVideoQuality steps the quality
 * down one level when the average exceeds 500 ms, at most every 10 s. It steps the quality up when
 * the average is under 100 ms, at most every 60 s. An explicit choice through SetVideoQuality
 * disables these adjustments.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Common.Client.Helpers;
using Common.Client.Messages;
using Common.Client.Settings;
using log4net;

namespace Common.Client.Models
{
    public class Latency
    {
        private static readonly ILog log = LogManager.GetLogger("Latency");

        /// <summary>
        /// Average latency in milliseconds above which quality steps down.
        /// </summary>
        const int MinLatencyToDowngradeQuality = 500;
        /// <summary>
        /// Average latency in milliseconds below which quality steps up.
        /// </summary>
        const int MaxLatencyToUpgradeQuality = 100;
        const int MaxLatencyValueSaved = 100;
        /// <summary>
        /// Seconds that must pass since the last adjustment before a downgrade. The next constant
        /// is the same for upgrades.
        /// </summary>
        const int MinTimeBeforeDowngrade = 10;
        const int MinTimeBeforeUpgrade = 60;

        readonly ConcurrentQueue<double> latencyValuesQueue = new ConcurrentQueue<double>();
        readonly object lockVideoQuality = new object();
        /// <summary>
        /// MinValue lets the first adjustment pass the time checks at once. Both directions share
        /// this one field, so a downgrade also holds off the next upgrade for 60 s.
        /// </summary>
        DateTime lastVideoQualityAdjustmentTime = DateTime.MinValue;

        VideoQualityMessage.VideoQuality currentVideoQuality = VideoQualityMessage.VideoQuality.Uninitialized;
        public VideoQualityMessage.VideoQuality CurrentVideoQuality
        {
            get
            {
                lock (lockVideoQuality)
                {
                    return currentVideoQuality;
                }
            }
        }

        readonly object lockUpdateOffset = new object();

        Timer offsetTimer;
        /// <summary>
        /// Milliseconds added to every sample, taken from NetworkTimeHelper and guarded by
        /// lockOffset.
        /// </summary>
        double offset;
        readonly object lockOffset = new object();

        public Latency()
        {
            // Loads the saved setting without writing it back.
            SetVideoQuality(GlobalSettings.VideoQuality, false);
        }

        public void StartUpdatingOffset()
        {
            this.UpdateOffset(true); // do once at the beginning
            // The first update runs synchronously and is logged. The timer then fires first after
            // 10 s and every 10 s after that.
            offsetTimer = new Timer(g => { UpdateOffset(); }, null, 10000, 10000);
        }

        public double GetAverageLatency()
        {
            // At least one Update must come first, since Average on an empty sequence throws.
            return latencyValuesQueue.Average();
        }

        public void Update(DateTime sentTime)
        {
            // A message stamped 1000 ms ago with an offset of -30 gives 970 ms. Any result below
            // zero is stored as 0.
            var latency = (DateTime.UtcNow - sentTime).TotalMilliseconds;

            lock (lockOffset)
            {
                latency += offset;
            }

            if (latency < 0)
            {
                latency = 0;
            }

            // Drops the oldest sample before adding, so the window stays near 100 values.
            if (latencyValuesQueue.Count >= MaxLatencyValueSaved)
            {
                latencyValuesQueue.TryDequeue(out _); // discard oldest value
            }

            latencyValuesQueue.Enqueue(latency);
        }

        public void SetVideoQuality(VideoQualityMessage.VideoQuality videoQuality, bool saveSettings = true)
        {
            if (saveSettings)
            {
                GlobalSettings.VideoQuality = videoQuality;
            }
            
            lock (lockVideoQuality)
            {
                if (currentVideoQuality != videoQuality)
                {
                    currentVideoQuality = videoQuality;
                    // Automatic is not a concrete quality, so the current quality starts at
                    // VeryHigh. GlobalSettings keeps Automatic, which is what
                    // TryUpdateVideoQuality checks to allow adjustments.
                    if (videoQuality.Equals(VideoQualityMessage.VideoQuality.Automatic))
                    {
                        currentVideoQuality = VideoQualityMessage.VideoQuality.VeryHigh;  // default value
                    }
                }
            }
        }

        internal bool TryUpdateVideoQuality(out VideoQualityMessage.VideoQuality updatedVideoQuality)
        {
            updatedVideoQuality = currentVideoQuality;

            // Only adjusts in Automatic mode and once at least 99 samples exist. On every false
            // return, updatedVideoQuality equals the current quality.
            if (!VideoQualityMessage.VideoQuality.Automatic.Equals(GlobalSettings.VideoQuality) || latencyValuesQueue.Count < MaxLatencyValueSaved - 1)
            {
                return false;
            }

            double latencyValue = latencyValuesQueue.Average();

            if (latencyValue > MinLatencyToDowngradeQuality && DateTime.UtcNow - lastVideoQualityAdjustmentTime > TimeSpan.FromSeconds(MinTimeBeforeDowngrade))
            {
                // The time is reset even when the quality is already at its lowest, so the next
                // attempt waits the full interval.
                lastVideoQualityAdjustmentTime = DateTime.UtcNow;
                updatedVideoQuality = VideoQualityHelper.GetLowerVideoQuality(currentVideoQuality);
                if (updatedVideoQuality != currentVideoQuality)
                {
                    log.Debug($"Downgrading video quality from {currentVideoQuality} to {updatedVideoQuality}");
                    lock (lockVideoQuality)
                    {
                        currentVideoQuality = updatedVideoQuality;
                    }
                    return true;
                }
            }
            else if (latencyValue < MaxLatencyToUpgradeQuality && DateTime.UtcNow - lastVideoQualityAdjustmentTime > TimeSpan.FromSeconds(MinTimeBeforeUpgrade))
            {
                // As with downgrades, the timer restarts even if the quality is already at its
                // highest.
                lastVideoQualityAdjustmentTime = DateTime.UtcNow;
                updatedVideoQuality = VideoQualityHelper.GetHigherVideoQuality(currentVideoQuality);
                if (updatedVideoQuality != currentVideoQuality)
                {
                    log.Debug($"Upgrading video quality from {currentVideoQuality} to {updatedVideoQuality}");
                    lock (lockVideoQuality)
                    {
                        currentVideoQuality = updatedVideoQuality;
                    }
                    return true;
                }
            }
            
            return false;
        }
        
        void UpdateOffset(bool doLog = false)
        {
            // TryEnter does not wait, so a timer tick that overlaps a running update is dropped
            // instead of queued.
            if (!Monitor.TryEnter(lockUpdateOffset)) //won't be able to acquire lock if executed at the same time
            {
                return;
            }

            try
            {
                var newOffset = NetworkTimeHelper.GetTimeOffsetInMs();
                lock (lockOffset)
                {
                    this.offset = newOffset;
                }

                if (doLog) log.Debug("New time offset between viewer and reference time : " + offset + "ms");
            }
            catch (Exception ex)
            {
                // On error the previous offset stays in use.
                log.Error("An error occurred while updating offset", ex);
            }
            finally
            {
                Monitor.Exit(lockUpdateOffset);
            }

        }
    }
}
