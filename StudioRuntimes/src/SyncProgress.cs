/*
 * Rescales the percent of each sync progress event by offset and scale, then hands the base
 * reporter a new event with the same title.
 */
using System;
using StudioRuntimes.Syncing;

namespace StudioRuntimes
{
    public class SyncProgress : System.Progress<SyncProgressEventArgs>
    {
        private readonly float _offset;
        private readonly float _scale;

        public SyncProgress(Action<SyncProgressEventArgs> handler, float offset = 0.0f, float scale = 1.0f) : base(handler)
        {
            _offset = offset;
            _scale = scale;
        }

        protected override void OnReport(SyncProgressEventArgs e)
        {
            var progress = _offset + _scale * e.Percent;
            // A new event is built rather than the incoming one being changed.
            base.OnReport(new SyncProgressEventArgs(e.Title, progress));
        }
    }
}
