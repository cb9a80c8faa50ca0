/*
 * Tracks the minimum, maximum and a running average of durations measured between Start and Stop,
 * in seconds. Reset sets Min to double.MaxValue and Max to double.MinValue, so the first sample
 * sets both, and ToString uses the untouched Min as a marker that nothing has been measured yet.
 */
using EntityTypes.ExposedDetails.Attributes;
using System.Diagnostics;

namespace Entities.Helper.Debugging
{
    public class OperationTimeTracker
    {
        [ExposedProperty("Min")]
        public double Min { get; private set; }

        [ExposedProperty("Average")]
        public double Average { get; private set; }

        [ExposedProperty("Max")]
        public double Max { get; private set; }

        [ExposedProperty("Label")]
        public string Label { get; private set; } = string.Empty;

        private readonly Stopwatch _timer = new Stopwatch();

        public OperationTimeTracker()
        {
            Reset();
        }

        public OperationTimeTracker(string label)
        {
            Label = label;
            Reset();
        }

        public void Reset()
        {
            Min = double.MaxValue;
            Max = double.MinValue;
            Average = 0;
        }

        public void Start()
        {
            _timer.Restart();
        }

        public void Stop()
        {
            _timer.Stop();

            // ElapsedTicks are raw timer ticks, so dividing by Stopwatch.Frequency turns them into
            // seconds.
            double elapsedTimeSec = (double)_timer.ElapsedTicks / Stopwatch.Frequency;

            Update(elapsedTimeSec);
        }

        private void Update(double value)
        {
            Min = System.Math.Min(Min, value);
            Max = System.Math.Max(Max, value);
            // This is not an arithmetic mean: each new sample halves the weight of all older ones.
            // For example, from a reset average of 0, a sample of 2 gives 1, and then a sample of
            // 4 gives 2.5.
            Average = 0.5 * (Average + value);
        }

        public override string ToString()
        {
            // Min stays at double.MaxValue until the first Stop, so this check tells whether any
            // sample exists.
            if (Min == double.MaxValue)
            {
                return $"{Label} tracker is not started yet";
            }

            return $"{Label ?? ""} {Average:N4} s | max {Max:N4} s | min {Min:N4} s";
        }
    }
}
