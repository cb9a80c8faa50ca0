/*
 * Counts events from any number of threads and derives rates from them. Increments are added
 * atomically. Once the pending count reaches targetValue, an update runs under a lock. If more
 * than a second has passed, that update stores a per-second sample in a three-slot ring and takes
 * the counted events off the pending count. About every 30 s it also refreshes the per-minute rate
 * and the quality percentage. rate is the mean of the ring.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Entities.Helper.Debugging
{
    public class SamplesCounter
    {
        private const int DEFAULT_TARGET_RATE = 100;
        private const int BUFFER_SIZE = 3;
        /// <summary>
        /// Each of the three ring slots is weighted by one third, which gives the plain mean.
        /// </summary>
        private const double ONE_SECOND_RATE_WEIGHT = 1.0 / BUFFER_SIZE;

        public int rate => GetRatePerSecond();
        /// <summary>
        /// Quality is a percentage of the target rate, capped at 100.
        /// </summary>
        public int quality { get; private set; } = DEFAULT_TARGET_RATE;
        public int targetValue { get; private set; } = DEFAULT_TARGET_RATE;

        private int rateNdx = 0;
        private int counterPerSecond = 0;
        private double ratePerMinute;
        private double counterPerMinute = 0.0;
        private double[] ratePerSecond = new double[BUFFER_SIZE];
        private long lastTicksPerSecond;
        private long lastTicksPerMinute;

        private object updateLock = new object();

        public SamplesCounter(int targetValue = 100)
        {
            lastTicksPerSecond = Stopwatch.GetTimestamp();
            lastTicksPerMinute = Stopwatch.GetTimestamp();
            this.targetValue = targetValue;
            // Reset fills the ring with targetValue, so rate reports the target until real samples
            // replace it.
            Reset();
        }

        public void SetTargetValueRate(int targetValue)
        {
            this.targetValue = targetValue;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Increment()
        {
            IncrementBy(1);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void IncrementBy(int value)
        {
            var newCounterPerSecond = Interlocked.Add(ref counterPerSecond, value);
            // Nothing is sampled until the pending count reaches targetValue. When events are
            // rare, the count keeps growing across seconds, and the next sample spreads it over
            // the whole time since the last one.
            if (newCounterPerSecond >= targetValue)
            {
                var ticks = Stopwatch.GetTimestamp();
                lock (updateLock)
                {
                    Update(newCounterPerSecond, ticks);
                }
            }
        }

        private void Update(int newCounterPerSecond, long ticks)
        {
            var seconds = (double)(ticks - lastTicksPerSecond) / Stopwatch.Frequency;

            if (seconds > 1.0)
            {
                // Only the amount that was measured is subtracted, so increments that land after
                // newCounterPerSecond was read stay counted for the next sample.
                Interlocked.Add(ref counterPerSecond, -newCounterPerSecond);

                lastTicksPerSecond = ticks;

                // For example, 250 events over 1.25 s give a sample of 200 per second.
                double sample = newCounterPerSecond / seconds;

                // update ratePerSecond buffer
                ratePerSecond[rateNdx] = sample;
                rateNdx = (rateNdx + 1) % BUFFER_SIZE;

                counterPerMinute += newCounterPerSecond;

                var minutes = (ticks - lastTicksPerMinute) / (60.0 * Stopwatch.Frequency);
                // The minute figure is refreshed about every 30 s. It is the number of
                // events counted since then, divided by the elapsed seconds.
                if (minutes > 0.5)
                {
                    // The per-minute rate is written with Interlocked.Exchange, so the double is
                    // replaced in one atomic step.
                    Interlocked.Exchange(ref ratePerMinute, counterPerMinute / (minutes * 60.0));
                    quality = CalculateQuality();
                    lastTicksPerMinute = ticks;
                    counterPerMinute = 0;
                }
            }
        }

        private int GetRatePerSecond()
        {
            // The mean is rounded; for example, samples of 90, 100 and 110 give 100.
            return (int)System.Math.Round((ratePerSecond[0] + ratePerSecond[1] + ratePerSecond[2]) * ONE_SECOND_RATE_WEIGHT);
        }

        private int GetRatePerMinute()
        {
            return (int)System.Math.Ceiling(ratePerMinute);
        }

        private int CalculateQuality()
        {
            if (targetValue <= 0) return 0;
            if (ratePerMinute > 0.0)
            {
                // Above 1.5 times the target, the rate is measured against twice the target. For
                // example, with a target of 100, a rate of 180 gives ceil(18000/200) = 90, while a
                // rate of 120 gives 120, capped to 100.
                if (ratePerMinute > 1.5 * targetValue)
                {
                    return System.Math.Min(DEFAULT_TARGET_RATE, (int)System.Math.Ceiling(100.0 * ratePerMinute / (2.0 * targetValue)));
                }
                return System.Math.Min(DEFAULT_TARGET_RATE, (int)System.Math.Ceiling(100.0 * ratePerMinute / targetValue));
            }
            else
            {
                // Before any per-minute rate exists, quality is based on the per-second mean.
                return System.Math.Min(DEFAULT_TARGET_RATE, (int)System.Math.Ceiling(100.0 * GetRatePerSecond() / targetValue));
            }
        }

        /// <summary>
        /// Reset clears only the per-minute rate and the ring. The pending counts, the ring index
        /// and quality keep their values.
        /// </summary>
        public void Reset()
        {
            ratePerMinute = 0.0;
            for (int i = 0; i < BUFFER_SIZE; i++)
            {
                ratePerSecond[i] = targetValue;
            }
        }

        public override string ToString()
        {
            var rate = GetRatePerSecond();
            var ratePerMinute = GetRatePerMinute();
            return rate + " n/sec (" + ratePerMinute + " n/min, quality " + quality + "%)";
        }
    }
}
