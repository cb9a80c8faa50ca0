using System;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// One Euro filter for smoothing a noisy scalar signal (for example one blendshape weight),
    /// the float counterpart of OneEuroFilterVector2.
    /// </summary>
    public sealed class OneEuroFilter
    {
        /// <summary>
        /// Cutoff applied when smoothing the speed estimate; the value cutoff adapts to speed.
        /// </summary>
        private const float DCutOff = 1f;

        public float beta { get; set; }
        public float minCutoff { get; set; }

        private (float t, float x, float dx) prev;

        public OneEuroFilter(float minCutoff, float beta)
        {
            this.minCutoff = minCutoff;
            this.beta = beta;
        }

        /// <summary>
        /// Filters the sample x taken at time t (seconds) and returns the smoothed value.
        /// </summary>
        public float Step(float t, float x)
        {
            float t_e = t - prev.t;
            if (t_e < 0.00001f)
            {
                return prev.x;
            }

            float dx = (x - prev.x) / t_e;
            float edx = prev.dx + (dx - prev.dx) * Alpha(t_e, DCutOff);
            float c = minCutoff + beta * MathF.Abs(edx);
            float ex = prev.x + (x - prev.x) * Alpha(t_e, c);

            prev = (t, ex, edx);
            return ex;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Alpha(float t_e, float cutoff)
        {
            float r = 2f * MathF.PI * cutoff * t_e;
            return r / (r + 1f);
        }
    }
}
