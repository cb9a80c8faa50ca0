/*
 * Yields frame times from a start to an end time at a fixed step. The enumerable only validates
 * and stores the bounds and step. Each GetEnumerator call builds a fresh enumerator, so the
 * sequence can be walked again. The enumerator steps forward from the start and reports the end
 * time itself as the last value, even when the range is not a whole number of steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.Time
{
    public sealed class FrameTimeEnumerable : IEnumerable<TimeStruct>
    {
        private readonly TimeStruct _step;
        private readonly TimeStruct _startTime;
        private readonly TimeStruct _endTime;

        /// <summary>
        /// The step must be positive, since the enumerator divides by its ticks; an end equal to
        /// the start is allowed.
        /// </summary>
        private FrameTimeEnumerable(TimeStruct startTime, TimeStruct endTime, TimeStruct step)
        {
            if (step.Ticks <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(step), step, "Must be greater than zero.");
            }

            if (endTime < startTime)
            {
                throw new ArgumentException(
                    $"{nameof(endTime)} ({endTime.GetSeconds<float>()}) must be greater than {nameof(startTime)} ({startTime.GetSeconds<float>()})");
            }

            _startTime = startTime;
            _endTime = endTime;
            _step = step;
        }
        
        public static FrameTimeEnumerable AllFrameTimesWithFPS(TimeStruct startTime, TimeStruct endTime, double fps)
        {
            if (fps <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(fps), fps, "Must be greater than zero.");
            }

            // At 25 fps this gives 400,000 ticks; a rate high enough to truncate the step to zero
            // ticks makes the constructor throw.
            var step = TimeStruct.FromSeconds(1 / fps);
            return AllFrameTimes(startTime, endTime, step);
        }
        
        public static FrameTimeEnumerable AllFrameTimes(TimeStruct startTime, TimeStruct endTime, TimeStruct step)
        {
            return new FrameTimeEnumerable(startTime, endTime, step);
        }

        public IEnumerator<TimeStruct> GetEnumerator()
        {
            return new FrameTimeEnumerator(_startTime, _endTime, _step);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    internal sealed class FrameTimeEnumerator : IEnumerator<TimeStruct>
    {
        private readonly TimeStruct _endTime;
        private readonly TimeStruct _step;
        private readonly long _expectedFrames;

        private int _frameCount;
        private TimeStruct _currentTime;

        internal FrameTimeEnumerator(TimeStruct startTime, TimeStruct endTime, TimeStruct step)
        {
            var expectedDuration = endTime - startTime;
            // This is the number of whole steps in the range, at least 1: 1 s with a 0.3 s step
            // gives 3, and an empty range still gives 1.
            var expectedFrames = expectedDuration.Ticks / step.Ticks;
            _expectedFrames = Math.Max(1, expectedFrames);
            // Starting at -1 lets the first MoveNext stay on the start time.
            _frameCount = -1;
            _endTime = endTime;
            _step = step;
            _currentTime = startTime;
        }

        /// <summary>
        /// From 0 to 1 s at 0.3 s this yields 0, 0.3 and 0.6, then the end, 1.0, on count 3, and
        /// stops on count 4, so a walk gives expected frames + 1 values.
        /// </summary>
        public bool MoveNext()
        {
            if (_frameCount >= 0)
            {
                _currentTime += _step;
            }

            _frameCount += 1;
            return _frameCount <= _expectedFrames;
        }

        public void Reset()
        {
            throw new NotImplementedException("never used for anything");
        }

        TimeStruct IEnumerator<TimeStruct>.Current
        {
            get
            {
                // From the expected frame count on, the end time replaces the stepped time.
                if (_frameCount < _expectedFrames)
                {
                    return _currentTime;
                }
                else
                {
                    return _endTime;
                }
            }
        }

        object IEnumerator.Current
        {
            get
            {
                if (_frameCount < _expectedFrames)
                {
                    return _currentTime;
                }
                else
                {
                    return _endTime;
                }
            }
        }

        public void Dispose() { }
    }
}
