/*
 * Turns running byte totals into a smoothed bytes-per-second rate. Reset, or the first Sample,
 * sets a baseline. Each later Sample taken at least MinSampleSeconds after the last accepted one
 * blends its rate into the previous one. A lock guards every shared field, and the tick source and
 * its frequency can be injected.
 */
using System;
using System.Diagnostics;

namespace GameLauncher
{
    public sealed class DownloadSpeedSampler
    {
        public const double MinSampleSeconds = 0.1;

        private readonly Func<long> getTicks;
        private readonly double ticksPerSecond;
        private readonly object gate = new object();
        private long lastBytes;
        private long lastTicks;
        private double bytesPerSecond;
        private bool started;

        public DownloadSpeedSampler()
            : this(Stopwatch.GetTimestamp, Stopwatch.Frequency)
        {
        }

        /// <summary>
        /// A non-positive frequency falls back to Stopwatch.Frequency, so the division in Sample
        /// never uses zero or a negative value.
        /// </summary>
        public DownloadSpeedSampler(Func<long> getTicks, long ticksPerSecond)
        {
            this.getTicks = getTicks ?? throw new ArgumentNullException(nameof(getTicks));
            this.ticksPerSecond = ticksPerSecond > 0 ? ticksPerSecond : Stopwatch.Frequency;
        }

        /// <summary>
        /// Passing bytes already on disk sets the baseline, so resumed bytes are not counted as
        /// speed.
        /// </summary>
        public void Reset(long alreadyDownloadedBytes = 0)
        {
            lock (gate)
            {
                lastBytes = alreadyDownloadedBytes;
                lastTicks = getTicks();
                bytesPerSecond = 0;
                started = true;
            }
        }

        public double Sample(long totalDownloadedBytes)
        {
            lock (gate)
            {
                var now = getTicks();

                if (!started)
                {
                    lastBytes = totalDownloadedBytes;
                    lastTicks = now;
                    started = true;
                    return 0;
                }

                var elapsedSeconds = (now - lastTicks) / ticksPerSecond;

                // Samples closer than 0.1 s return the last rate and keep the old baseline, so the
                // interval keeps growing until it passes the minimum.
                if (elapsedSeconds < MinSampleSeconds)
                {
                    return bytesPerSecond;
                }

                var deltaBytes = totalDownloadedBytes - lastBytes;

                // A falling total, such as after a restart, counts as no progress instead of a
                // negative speed.
                if (deltaBytes < 0)
                {
                    deltaBytes = 0;
                }

                var instantaneous = deltaBytes / elapsedSeconds;

                // The first rate is taken as is, and later rates are blended. For example, a
                // previous 1000 B/s and a new 2000 B/s give 1000 × 0.7 + 2000 × 0.3 = 1300. Once
                // the rate reaches zero, the next sample starts fresh.
                bytesPerSecond = bytesPerSecond <= 0
                    ? instantaneous
                    : bytesPerSecond * 0.7 + instantaneous * 0.3;

                lastBytes = totalDownloadedBytes;
                lastTicks = now;

                return bytesPerSecond;
            }
        }
    }
}
