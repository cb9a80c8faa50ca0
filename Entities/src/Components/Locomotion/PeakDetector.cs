using System.Collections.Generic;
using System.Linq;

namespace Entities.Components.Locomotion {
    /// <summary>
    /// Detects peaks (local maximum/minimum) and zero crossings in a real-time signal stream using an optional moving average for smoothing.
    /// </summary>
    public class PeakDetector {
        /// <summary>
        /// Initializes a new instance of the <see cref="PeakDetector"/> class with the specified threshold, minimum interval, and smoothing window size.
        /// </summary>
        /// <param name="threshold">The minimum absolute value required for peak/trough detection (default is 0.5f).</param>
        /// <param name="minInterval">The minimum interval in seconds between consecutive peaks (default is 0.1f).</param>
        /// <param name="smoothingWindow">The size of the window for calculating the moving average.</param>
        public PeakDetector(float threshold = 0.5f, float minInterval = 0.1f, int smoothingWindow = 5) {
            _threshold = threshold;
            _minInterval = minInterval;
            // A window below 1 is raised to 1, which keeps the buffer non-empty so Average never
            // throws.
            _smoothingWindow = System.Math.Max(smoothingWindow, 1);
        }

        /// <summary>
        /// Resets the detector state, clearing the buffer and initialization status.
        /// </summary>
        public void Reset() {
            _smoothingBuffer.Clear();
            // The peak time, the stored samples and the last smoothed value are kept, so the peak
            // spacing and zero-crossing check carry over from before the reset.
            _initialized = false;
        }

        /// <summary>
        /// Updates the detector with a new value and its timestamp, returning peak and zero crossing detection results.
        /// </summary>
        /// <param name="value">The new signal value to update detection.</param>
        /// <param name="timestamp">The timestamp (in seconds) of the new value.</param>
        /// <returns>A <see cref="PeakDetectionResult"/> containing the detected peak type, zero crossing type, and smoothed value.</returns>
        public PeakDetectionResult Update(float value, float timestamp) {
            // Apply moving average smoothing
            var smoothedValue = Smooth(value);

            // Replace earliest stored values with newest
            _v1 = _v2;
            _v2 = _v3;
            _v3 = smoothedValue;
            _t1 = _t2;
            _t2 = _t3;
            _t3 = timestamp;

            if (!_initialized) {
                // Initialize after receiving 3 timestamps
                _initialized = _t1 != 0.0f && _t2 != 0.0f && _t3 != 0.0f;
                _lastSmoothed = smoothedValue;
                return new PeakDetectionResult(PeakType.None, ZeroCrossingType.None, smoothedValue, timestamp);
            }

            var peakType = PeakType.None;

            // Peak/trough detection using timestamp interval
            var delta = _t2 - _lastPeakTime;
            // The interval is measured from the middle sample's time, because a peak found at this
            // call belongs to the previous reading, one sample behind the newest.
            var isPeakInterval = delta >= _minInterval;

            if (isPeakInterval) {
                // A strict comparison on both sides means a flat top such as 1, 2, 2, 1 is never
                // reported as a peak.
                var isMax = _v2 > _v1 && _v2 > _v3 && System.Math.Abs(_v2) > _threshold;
                var isMin = _v2 < _v1 && _v2 < _v3 && System.Math.Abs(_v2) > _threshold;

                if (isMax) {
                    peakType = PeakType.Maximum;
                    _lastPeakTime = _t2;
                }
                else if (isMin) {
                    peakType = PeakType.Minimum;
                    _lastPeakTime = _t2;
                }
            }

            // Zero-crossing detection
            var zcType = ZeroCrossingType.None;
            // A value landing exactly on zero counts as crossed, and the next move away from zero
            // then counts as a second crossing.
            if (_lastSmoothed < 0.0f && smoothedValue >= 0.0f) {
                zcType = ZeroCrossingType.NegativeToPositive;
            }
            else if (_lastSmoothed > 0.0f && smoothedValue <= 0.0f) {
                zcType = ZeroCrossingType.PositiveToNegative;
            }

            _lastSmoothed = smoothedValue;

            return new PeakDetectionResult(peakType, zcType, smoothedValue, timestamp);
        }

        private float Smooth(float value) {
            _smoothingBuffer.Enqueue(value);
            if (_smoothingBuffer.Count > _smoothingWindow) _smoothingBuffer.Dequeue();
            // Until the buffer fills, the average covers only the readings so far; with window 5,
            // the readings 2 and 4 average to 3.
            return _smoothingBuffer.Average();
        }

        private readonly float               _threshold;
        private readonly float               _minInterval;
        private readonly int                 _smoothingWindow;
        private          Queue<float>        _smoothingBuffer = new Queue<float>();
        /// <summary>
        /// Starting at float.MinValue makes the first interval check pass whatever the first
        /// timestamps are.
        /// </summary>
        private          float               _lastPeakTime    = float.MinValue;
        private          float               _t1;
        private          float               _t2;
        private          float               _t3;
        private          float               _v1;
        private          float               _v2;
        private          float               _v3;
        private          float               _lastSmoothed;
        private          bool                _initialized;
    }
}
