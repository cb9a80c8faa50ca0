/*
 * A percent with an optional label, implicitly convertible to its percent.
 */
using System;

namespace Jalvorix.MotionEngine.Common.Progress
{
    public record ProgressStatus(float Percent, string? Label = null)
    {
        public static implicit operator float (ProgressStatus progress) => progress.Percent;
    }
}
