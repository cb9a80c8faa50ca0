using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// One Euro filter for smoothing noisy 2D samples.
    /// </summary>
    internal sealed class OneEuroFilterVector2
    {
        /// <summary>
        /// Cutoff applied when smoothing the speed estimate. It is fixed, while the value cutoff
        /// adapts to speed.
        /// </summary>
        private const float DCutOff = 1f;

        //one euro filter params
        public float beta { get; set; }
        public float minCutoff { get; set; }

        /// <summary>
        /// Starts as all zeros, so the first Step runs against time 0 and position zero rather than
        /// being seeded from the first sample.
        /// </summary>
        private (float t, Vector2 x, Vector2 dx) prev;

        public Vector2 Step(float t, Vector2 x)
        {
            //get delta time since last
            float t_e = t - prev.t;
            // Samples less than 1e-5 s after the previous one, including earlier times, return the
            // last output and leave the state unchanged. This also keeps the division below from
            // blowing up.
            if (t_e < 0.00001f)
            {
                //nothing changed, use same values
                return prev.x;
            }

            //delta from current position
            Vector2 dx = (x - prev.x) / t_e;

            //smooth the speed itself
            Vector2 edx = Vector2.Lerp(prev.dx, dx, Alpha(t_e, DCutOff));

            //filter speed on itself to add jumps to force movement
            float c = minCutoff + beta * edx.Length();

            //add filter using value range
            Vector2 ex = Vector2.Lerp(prev.x, x, Alpha(t_e, c));

            // The filtered value is stored, not the raw input, so the next speed is measured from
            // the smoothed position.
            prev = new ValueTuple<float, Vector2, Vector2>(t, ex, edx);

            return ex;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Alpha(float t_e, float cutoff)
        {
            // With cutoff 1 and a step of 1/60 s, r is about 0.105 and alpha about 0.095. A larger
            // cutoff or step gives less smoothing.
            float r = 2f * MathF.PI * cutoff * t_e;
            return r / (r + 1f);
        }
    }
}
