/*
 * Tracks a titled task's progress toward 1 and notifies listeners through onProgressChanged.
 * Report only lets progress rise, rounds it to two decimals and caps it at 1. Given an expected
 * duration, a background loop also calls Report on its own, alongside outside callers, until
 * progress reaches 1, the duration passes, or the next step would round to 1.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using Serilog;
using Entities.Abstractions.Helper;

namespace StudioRuntimes
{
    public class StudioRuntimeTask : IProgress<float>
    {
        private const int AUTO_PROGRESS_UPDATE_INTERVAL = 33;
        private const float AUTO_PROGRESS_RELATIVE_PROGRESS = 0.01f;

        public event EventHandler<float> onProgressChanged;

        public string Title { get; private set; }
        public float CurrentProgress { get; private set; }
        public StudioRuntimeTaskId StudioRuntimeTaskId { get; private set; }

        private readonly int _expectedDuration;
        private CancellationTokenSource _autoProgressCancellationSource;
        ILogger _logger = Logger.GetLogger<StudioRuntimeTask>();

        public StudioRuntimeTask(string title, StudioRuntimeTaskId? taskId = null, float initialProgress = 0f, float expectedDurationSec = 0f)
        {
            Title = title;
            StudioRuntimeTaskId = taskId ?? default;
            CurrentProgress = initialProgress;
            // Seconds become whole milliseconds: 1.5 s gives 1500, while anything under 1 ms
            // truncates to 0 and leaves auto-progress off.
            _expectedDuration = (int)(expectedDurationSec * 1000);

            if (_expectedDuration > 0)
                StartAutoProgress();
        }

        public void Report(float value)
        {
            // The lower bound is the current value, so 0.3 after 0.4 stays 0.4, and 1.2 becomes 1.
            CurrentProgress = (float) Math.Round(Math.Clamp(value, CurrentProgress, 1.0f), 2);
            
            if (CurrentProgress >= 1)
                _autoProgressCancellationSource?.Cancel();
            
            // Listeners get the value as passed in, not the clamped and rounded CurrentProgress.
            onProgressChanged?.Invoke(this, value);
        }
        
        public void Report(float progress, string title)
        {
            if (!string.IsNullOrWhiteSpace(title))
                Title = title;
            
            Report(progress); 
        }

        private void StartAutoProgress()
        {
            if (_expectedDuration <= 0)
                throw new InvalidOperationException($"Cannot auto-start progression on a task with expected duration of {_expectedDuration} sec. Needs to be above 0.");

            // The source cancels itself after the expected duration in milliseconds, ending the
            // loop even if the elapsed counter lags real time.
            _autoProgressCancellationSource = new CancellationTokenSource(_expectedDuration);

            Task.Run(async () =>
            {
                var duration = 0f;
                
                while (!_autoProgressCancellationSource.Token.IsCancellationRequested && duration <= _expectedDuration)
                {
                    await Task.Delay(AUTO_PROGRESS_UPDATE_INTERVAL);
                    duration += AUTO_PROGRESS_UPDATE_INTERVAL;
                    // Auto-progress stops short of 1, so completion needs an explicit Report with
                    // 1.
                    if (Math.Round(CurrentProgress + AUTO_PROGRESS_RELATIVE_PROGRESS, 2) >= 1)
                        break;
                    Report(CurrentProgress + AUTO_PROGRESS_RELATIVE_PROGRESS);
                }
            });
        }
    }
}
