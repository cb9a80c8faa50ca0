/*
 * Rescales each reported value before the base reporter delivers it, letting a sub-step fill one
 * slice of a larger range.
 */
using System;

namespace StudioRuntimes
{
    public class Progress : System.Progress<float>
    {
        private readonly float _offset;
        private readonly float _scale;

        public Progress(Action<float> handler, float offset = 0.0f, float scale = 1.0f) : base(handler)
        {
            _offset = offset;
            _scale = scale;
        }

        protected override void OnReport(float value)
        {
            // Offset 0.5 and scale 0.25 map 0.4 to 0.6.
            base.OnReport(_offset + _scale * value);
        }
    }
}
