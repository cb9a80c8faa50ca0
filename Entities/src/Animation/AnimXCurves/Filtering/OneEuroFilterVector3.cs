using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// One Euro filter for smoothing noisy 3D samples.
    /// </summary>
    public sealed class OneEuroFilterVector3
    {
        /// <summary>
        /// Cutoff applied when smoothing the speed estimate. It is fixed, while the value cutoff
        /// adapts to speed.
        /// </summary>
        private const float DCutOff = 1f;
        
        /// <summary>
        /// Inputs are multiplied by this value before filtering and outputs are divided by it. It
        /// must be nonzero. Because the speed is measured in scaled units, beta behaves as if
        /// multiplied by scale.
        /// </summary>
        public float scale { get; set; } = 100f;

        //one euro filter params
        public float beta { get; set; }
        public float minCutoff { get; set; }

        private bool _firstTime;
        /// <summary>
        /// Holds time, scaled position and speed, shared by Step and Filter. Mixing the two methods
        /// on one instance mixes their time bases.
        /// </summary>
        private (float t, Vector3 x, Vector3 dx) prev;

        public OneEuroFilterVector3(float minCutoff, float beta, float scale)
        {
            this._firstTime = true;
            this.beta = beta;
            this.minCutoff = minCutoff;
            this.scale = scale;
        }

        public Vector3 Step(float t, Vector3 xRaw)
        {
            //scale the input value
            Vector3 x = scale * xRaw;

            //get delta time since last
            float t_e = t - prev.t;
            // Steps closer than 1e-5 s, or going back in time, return the last output unscaled and
            // leave the state unchanged.
            if (t_e < 0.00001f)
            {
                //nothing changed, use same values
                return prev.x / scale;
            }

            //delta from current position
            Vector3 dx = (x - prev.x) / t_e;
            
            //smooth the speed itself
            Vector3 edx = Vector3.Lerp(prev.dx, dx, Alpha(t_e, DCutOff));
            
            //filter speed on itself to add jumps to force movement
            float c = minCutoff + beta * edx.Length();

            //add filter using value range
            Vector3 ex = Vector3.Lerp(prev.x, x, Alpha(t_e, c));

            
            // The smoothed scaled value is stored so the next step measures speed from the
            // filtered position.
            prev = new ValueTuple<float, Vector3, Vector3>(t, ex, edx);
            
            return ex / scale;
        }
        
        /// <summary>
        /// Same filter driven by time deltas instead of absolute times. The time is accumulated
        /// from 0 at the first call.
        /// </summary>
        public Vector3 Filter(Vector3 xRaw, float dt)
        {
            // The first call only seeds the state and returns the input unchanged.
            if (_firstTime)
            {
                _firstTime = false;
                prev = new ValueTuple<float, Vector3, Vector3>(0f, scale * xRaw, xRaw);
                return xRaw;
            }

            // Accumulated before the dt check, but only stored when the step is applied.
            float t = prev.t + dt;
            
            //scale the input value
            Vector3 x = scale * xRaw;

            //get delta time since last
            if (dt < 0.00001f)
            {
                //nothing changed, use same values
                return prev.x / scale;
            }

            //delta from current position
            Vector3 dx = (x - prev.x) / dt;
            
            //smooth the speed itself
            Vector3 edx = Vector3.Lerp(prev.dx, dx, Alpha(dt, DCutOff));
            
            //filter speed on itself to add jumps to force movement
            float c = minCutoff + beta * edx.Length();

            //add filter using value range
            Vector3 ex = Vector3.Lerp(prev.x, x, Alpha(dt, c));
            
            prev = new ValueTuple<float, Vector3, Vector3>(t, ex, edx);
            
            return ex / scale;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static float Alpha(float t_e, float cutoff)
        {
            // With cutoff 1 and a step of 1/60 s, r is about 0.105 and alpha about 0.095.
            float r = 2f * MathF.PI * cutoff * t_e;
            return r / (r + 1f);
        }
    }
}
