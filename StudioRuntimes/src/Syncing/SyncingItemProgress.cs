/*
 * Stores the latest reported value and raises onProgressUpdated synchronously on the reporting
 * thread; the value is not range-checked.
 */
using System;

namespace StudioRuntimes.Syncing
{
    public class SyncingItemProgress : IProgress<float>
    {
        public event EventHandler<float> onProgressUpdated;
        
        public float progress { get; private set; }
        
        public void Report(float value)
        {
            progress = value;
            onProgressUpdated?.Invoke(this, progress);
        }
    }
}
