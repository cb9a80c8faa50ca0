/*
 * Maps each reported percent into the minValue to maxValue sub-range of an inner reporter and
 * passes the label on unchanged. Create returns null for a null inner reporter, so a missing
 * target needs no separate handling.
 */
using System;

namespace Jalvorix.MotionEngine.Common.Progress
{
    public class ScaledProgress : IProgress<ProgressStatus>
    {
        private readonly IProgress<ProgressStatus>? _globalProgress;
        private readonly float _minValue;
        private readonly float _maxValue;
        private readonly float _scale;

        public static IProgress<ProgressStatus>? Create(IProgress<ProgressStatus>? globalProgress, float minValue, float maxValue)
        {
            return globalProgress is null ? null : new ScaledProgress(globalProgress, minValue, maxValue);
        }

        private ScaledProgress(IProgress<ProgressStatus> globalProgress, float minValue, float maxValue)
        {
            // Both bounds must lie within 0 to 1 and maxValue must exceed minValue, so the scale
            // is always positive.
            if(minValue < 0f || minValue >= 1f)
                throw new ArgumentOutOfRangeException(nameof(minValue), "must be equal or greater than 0f and less than 1f");

            if (maxValue <= 0f || maxValue > 1f)
                throw new ArgumentOutOfRangeException(nameof(maxValue), "must be greater than 0f and lower or equal to 1f");

            if (maxValue <= minValue)
                throw new ArgumentException("must be strictly greater than minValue", nameof(maxValue));

            _globalProgress = globalProgress;
            _minValue = minValue;
            _maxValue = maxValue;
            _scale = maxValue - minValue;
        }

        public void Report(ProgressStatus status)
        {
            // The record copy replaces only Percent and keeps the label.
            _globalProgress!.Report(status with {Percent = GetScaledValue(status.Percent)});
        }

        private float GetScaledValue(float value)
        {
            // With minValue 0.2 and maxValue 0.6 the scale is 0.4: an input of 0.5 maps to 0.4,
            // and 1.5 gives 0.8, which is clamped to 0.6.
            return Math.Clamp(_minValue + value * _scale, _minValue, _maxValue);
        }
    }
}
