/*
 * Extension shortcuts that wrap a progress reporter in a scaled or throttled reporter; both return
 * null for a null reporter, so calls can be chained without checks.
 */
using System;

namespace Jalvorix.MotionEngine.Common.Progress
{
    public static class ProgressExtensions
    {
        public static IProgress<ProgressStatus>? Scale(this IProgress<ProgressStatus>? progress, float minValue, float maxValue)
        {
            return ScaledProgress.Create(progress, minValue, maxValue);
        }

        public static IProgress<ProgressStatus>? Throttle(this IProgress<ProgressStatus>? progress, float step, bool collateLabels = true)
        {
            return ThrottledProgress.Create(progress, step, collateLabels);
        }
    }
}
