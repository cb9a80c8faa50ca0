/*
 * Smooths a stream of rotations with a One Euro filter on quaternions, where the cutoff rises with
 * the filtered rotation speed. Slow motion is therefore smoothed strongly, and fast motion is
 * followed quickly. OneEuroFilterQuat uses QuatFilterable to estimate the rotation since the last
 * filtered value and smooths that estimate at a fixed cutoff. The resulting cutoff drives a second
 * LowPassFilterQuat, which slerps toward each new sample. Filter must be called once per sample,
 * in time order, with the elapsed time.
 */
using System;
using System.Runtime.CompilerServices;
using System.Numerics;

namespace Entities.Animation.AnimXCurves.Filtering
{
    public class OneEuroFilterQuat
    {
        public float minCutoff { get; internal set; }
        public float beta { get; internal set; }
        public float scale { get; internal set; }

        private bool firstTime;
        private LowPassFilterQuat xFilt;
        private LowPassFilterQuat dxFilt;
        private float dcutoff;

        public OneEuroFilterQuat(float minCutoff, float beta, float scale)
        {
            this.firstTime = true;
            this.minCutoff = minCutoff;
            this.beta = beta;
            this.xFilt = new LowPassFilterQuat();
            this.dxFilt = new LowPassFilterQuat();
            this.dcutoff = 1;
            this.scale = scale;
        }

        public void Reset()
        {
            firstTime = true;
            xFilt = new LowPassFilterQuat();
            dxFilt = new LowPassFilterQuat();
        }

        /// <summary>
        /// A NaN component resets both stages and returns the sample unfiltered, so the next valid
        /// sample restarts the filter.
        /// </summary>
        public Quaternion Filter(Quaternion x, float dt)
        {
            //------  Estimate filtered derivative of signal
            if (Single.IsNaN(x.X) || Single.IsNaN(x.Y) || Single.IsNaN(x.Z) || Single.IsNaN(x.W))
            {
                this.Reset();
                return x;
            }

            var dx = Quaternion.Identity;
            // The first sample has no previous estimate, so its derivative stays the identity,
            // meaning no rotation.
            if (this.firstTime)
            {
                this.firstTime = false;
            }
            else
            {
                QuatFilterable.ComputeDerivative(ref dx, xFilt.Last(), x, dt);
            }

            var edx = this.dxFilt.Filter(dx, Alpha(dt, this.dcutoff));
            var edxMag = QuatFilterable.ComputeDerivativeMagnitude(ref edx);

            //---- Use it to update cutoff frequency and update signal estimate
            var cutoff = this.minCutoff + this.beta * edxMag;
            return this.xFilt.Filter(x, Alpha(dt, cutoff));
        }

        /// <summary>
        /// The smoothing factor is 1/(1 + 1/(2·pi·cutoff·dt)). With cutoff 1 and dt = 1/60, r ≈
        /// 6.283 and alpha ≈ 0.095. A higher cutoff or a longer dt moves alpha toward 1.
        /// </summary>
        protected float Alpha(float dt, float cutoff)
        {
            float r = 2 * (float)Math.PI * cutoff;
            // Note that [cutoff] must be reciprocal for the time.
            return 1 / (1 + (1 / r) / dt);
        }
    }

    public class LowPassFilterQuat
    {
        private bool firstTime;

        private Quaternion hatXPrev;

        public LowPassFilterQuat()
        {
            this.firstTime = true;
        }

        /// <summary>
        /// Returns the last filtered rotation; before the first Filter call this is the default
        /// all-zero quaternion.
        /// </summary>
        public Quaternion Last()
        {
            return this.hatXPrev;
        }

        public Quaternion Filter(Quaternion x, float alpha)
        {
            var hatX = x;
            if (this.firstTime)
            {
                this.firstTime = false;
            }
            else
            {
                // Later samples move a fraction alpha of the way from the previous estimate toward
                // the new one and are renormalized to unit length.
                hatX = Quaternion.Normalize(Quaternion.Slerp(hatXPrev, x, alpha));
            }

            this.hatXPrev = hatX;
            return hatX;
        }
    }

    public class QuatFilterable
    {
        /// <summary>
        /// Forms the relative rotation current·prev⁻¹ and scales it by 1/dt, with W becoming W/dt +
        /// 1 - 1/dt so that no change stays the identity. For example, an identity input keeps xyz
        /// at 0 and gives W = 1/dt + 1 - 1/dt = 1.
        /// </summary>
        public static void ComputeDerivative(ref Quaternion dx, Quaternion prev, Quaternion current, float dt)
        {
            float dtrecip = 1 / dt;
            var res = Quaternion.Identity;
            Q_invert(ref res, ref prev);
            Q_mult(ref dx, ref current, ref res);

            dx.X = dx.X * dtrecip;
            dx.Y = dx.Y * dtrecip;
            dx.Z = dx.Z * dtrecip;
            dx.W = dx.W * dtrecip + (1 - dtrecip);
            dx = Quaternion.Normalize(dx);
        }

        /// <summary>
        /// Returns the rotation angle of the unit quaternion in radians, 2·acos(W).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float ComputeDerivativeMagnitude(ref Quaternion dx)
        {
            // Note, dx is normalized, so using just W is sufficient
            return 2 * (float)Math.Acos(dx.W);
        }

        /// <summary>
        /// Writes the conjugate divided by the squared norm, which is the inverse of any nonzero
        /// quaternion.
        /// </summary>
        public static void Q_invert(ref Quaternion destQuat, ref Quaternion srcQuat)
        {
            float normInverse = 1 / (srcQuat.X * srcQuat.X + srcQuat.Y * srcQuat.Y + srcQuat.Z * srcQuat.Z + srcQuat.W * srcQuat.W);
            destQuat.X = -1 * srcQuat.X * normInverse;
            destQuat.Y = -1 * srcQuat.Y * normInverse;
            destQuat.Z = -1 * srcQuat.Z * normInverse;
            destQuat.W = 1 * srcQuat.W * normInverse;
        }

        public static void Q_mult(ref Quaternion destQuat, ref Quaternion qLeft, ref Quaternion qRight)
        {
            destQuat = qLeft * qRight;
        }
    }
}
