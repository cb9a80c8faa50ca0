/*
 * Combines several weighted child reporters into one overall progress. Each child keeps its latest
 * percent, and on every report it asks the parent to recompute a weighted average over all
 * children and forward it, with a label, to the global reporter. All children must be created
 * before any of them reports, because adding one after that point throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvorix.MotionEngine.Common.Progress
{
    public class AggregatedProgress
    {
        private readonly IProgress<ProgressStatus>? _globalProgress;

        public static AggregatedProgress Create(IProgress<ProgressStatus>? globalProgress)
        {
            return new AggregatedProgress(globalProgress);
        }

        private readonly List<AggregatedProgressChild> _children = new();

        private AggregatedProgress(IProgress<ProgressStatus>? globalProgress)
        {
            _globalProgress = globalProgress;
        }

        private void Report(string? label = null)
        {
            var weightSum = _children.Sum(child => child.Weight);
            // Children that have not reported yet count as zero; for example, weights 1 and 3 with
            // latest values 1.0 and 0.5 give 1·1/4 + 0.5·3/4 = 0.625.
            var percent = _children.Sum(child => (child.LatestValue ?? 0f) * child.Weight / weightSum);
            _globalProgress!.Report(new ProgressStatus(percent, label));
        }

        public IProgress<ProgressStatus>? NewChild(string label, float weight = 1f)
        {
            // Without a global reporter no child is created and callers get null, so the private
            // Report is only reached when a target exists.
            if (_globalProgress is null)
                return null;

            if (_children.Any(child => child?.LatestValue.HasValue is true))
                throw new InvalidOperationException("Cannot add a new child once global progress has started");

            var child = new AggregatedProgressChild(this, label, weight);
            _children.Add(child);
            return child;
        }

        private class AggregatedProgressChild : IProgress<ProgressStatus>
        {
            private AggregatedProgress _poolProgress;

            public AggregatedProgressChild(AggregatedProgress poolProgress, string label, float weight)
            {
                _poolProgress = poolProgress;
                Label = label;
                Weight = weight;
            }
            public float? LatestValue { get; private set; }

            private string Label { get; }
            internal float Weight { get; }

            public void Report(ProgressStatus status)
            {
                var previousPercent = LatestValue;
                LatestValue = status.Percent;

                // A child's first report adds a Started line before its own label line, and a
                // report at exactly 1 adds a Completed line after it.
                if (previousPercent is null)
                    _poolProgress.Report($"{Label} | Started");

                _poolProgress.Report($"{Label}{(string.IsNullOrWhiteSpace(status.Label)?"":" | ")}{status.Label}");

                if (Math.Abs(status.Percent - 1f) < float.Epsilon)
                    _poolProgress.Report($"{Label} | Completed");

            }
        }
    }
}
