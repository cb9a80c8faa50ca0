/*
 * Maps frame rate modes to rates and labels, and matches an arbitrary rate back to the closest
 * standard mode. All of these lookups share one rate table indexed by the enum ordinal.
 */
using System;
using Jalvorix.MotionEngine.Common;

namespace Jalvorix.MotionEngine.Time
{
    public static class TimeFrameRateModeExtensions
    {
        /// <summary>
        /// Eleven entries, one per mode before Custom, in enum order.
        /// </summary>
        private static readonly double[] s_frameRates =
        {
            24d, 
            23.98d, 
            25d, 
            30d, 
            29.97d, 
            50d, 
            59.94d,
            60d,
            100d,
            120d,
            200d,
            
        };
        
        public static string ToLabel(this TimeFrameRateMode mode, double customRate = -1)
        {
            switch (mode)
            {
                case TimeFrameRateMode.Custom:
                    // The rate is formatted with at most two decimals, e.g. 12.5 gives "12.5
                    // Frames Per Second".
                    return customRate.ToString("#.## Frames Per Second");
            }
                
            return mode.ToFriendlyString();
        }

        public static double GetFrameRate(this TimeFrameRateMode mode, double frameRate)
        {
            if (mode == TimeFrameRateMode.Custom && frameRate <= 0)
            {
                throw new ArgumentException($"Frame rate must be positive, was `{frameRate}`", nameof(frameRate));
            }

            // Non-Custom modes ignore frameRate and return their table value.
            return mode == TimeFrameRateMode.Custom
                ? frameRate
                : s_frameRates[(int)mode];
        }

        public static TimeFrameRateMode FindFrameRateMode(double frameRate, double tolerance = 0.02)
        {
            var closestMode = TimeFrameRateMode.Custom;
            // Starting the best distance at the tolerance means only rates strictly closer than it
            // can match. When none matches, Custom is returned, e.g. 27 gives Custom and 30.01
            // gives Frames30.
            var closestDistance = tolerance;
            for (var i = 0; i < s_frameRates.Length; ++i)
            {
                // The closest rate within tolerance wins, so 23.98 maps to Frames2398, not to 24.
                var distance = Math.Abs(frameRate - s_frameRates[i]);
                if (distance < closestDistance)
                {
                    closestMode = (TimeFrameRateMode)i;
                    closestDistance = distance;
                }
            }

            return closestMode;
        }
    }
}
