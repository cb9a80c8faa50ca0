/*
 * Forwards only some of the progress reports it receives. A report at zero passes straight
 * through; any other report goes on only when it reaches the next step threshold or completion.
 * When collation is on, labels from suppressed reports are gathered and joined with commas into
 * the next forwarded report.
 */
using System;
using System.Collections.Generic;

namespace Jalvorix.MotionEngine.Common.Progress
{
    public class ThrottledProgress : IProgress<ProgressStatus>
    {
        private readonly IProgress<ProgressStatus>? s_globalProgress;
        private readonly float s_step;
        private readonly bool _collate;
        private float _lastStep;

        public static IProgress<ProgressStatus>? Create(IProgress<ProgressStatus>? progress, float step, bool collateLabels = true)
        {
            return progress is null ? null : new ThrottledProgress(progress, step, collateLabels);
        }

        private readonly List<string> _labels = new ();

        private ThrottledProgress(IProgress<ProgressStatus> progress, float step, bool collate)
        {
            if (step is <= 0f or > 1f)
                throw new ArgumentOutOfRangeException(nameof(step), "must be greater than 0f and lower or equal to 1f");

            s_globalProgress = progress;
            s_step = step;
            _collate = collate;
        }

        public void Report(ProgressStatus status)
        {
            // Always report the start
            if (Math.Abs(status.Percent - 0f) < float.Epsilon)
            {
                // A zero report neither collects its label nor moves the step threshold.
                s_globalProgress!.Report(status);
                return;
            }

            if (_collate && !string.IsNullOrWhiteSpace(status.Label))
                _labels.Add(status.Label);

            if (Math.Abs(status.Percent - 1f) < float.Epsilon || status.Percent >= _lastStep + s_step)
            {
                // The threshold rises by one step per forwarded report, however far the percent
                // jumped: with a step of 0.1, reports of 0.05, 0.12 and 0.35 forward 0.12 and 0.35
                // and leave the threshold at 0.2.
                _lastStep += s_step;
                if (_collate)
                {
                    s_globalProgress!.Report(status with {Label = string.Join(',', _labels)});
                    // Clearing the list here means each collected label appears in exactly one
                    // forwarded report.
                    _labels.Clear();
                }
                else
                {
                    s_globalProgress!.Report(status);
                }
            }
        }
    }
}
