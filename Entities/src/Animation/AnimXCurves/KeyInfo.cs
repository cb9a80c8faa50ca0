using System.Runtime.InteropServices;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// One key of a FloatCurve as the curve controls read and write it: its index in the curve,
    /// time, value, in and out tangents and whether the span after it is linear. Key types that
    /// store no tangents (small and sampled keys) leave the tangents as they are, or report Step
    /// tangents for byte keys.
    /// </summary>
    [MessagePackObject]
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyInfo
    {
        [Key(0)] public int index;
        [Key(1)] public TimeLong time;
        [Key(2)] public float value;
        [Key(3)] public Tangent tanIn;
        [Key(4)] public Tangent tanOut;
        [Key(5)] public bool linearInterpolation;

        /// <summary>
        /// A key reference that points at no key (index -1). Static field, not readonly: callers pass
        /// it by ref, as with Tangent.zero.
        /// </summary>
        public static KeyInfo invalid = new KeyInfo { index = -1 };

        /// <summary>
        /// How the span from this key to the next is interpolated: linear keys are linear,
        /// otherwise the out tangent decides (Linear, Step and StepNext tangents give those spans,
        /// every other tangent a curve).
        /// </summary>
        public SpanInterpolationMethod GetSpanInterpolationMethod()
        {
            if (linearInterpolation)
            {
                return SpanInterpolationMethod.Linear;
            }

            switch (tanOut.type)
            {
                case TangentType.Linear:
                    return SpanInterpolationMethod.Linear;
                case TangentType.Step:
                    return SpanInterpolationMethod.Step;
                case TangentType.StepNext:
                    return SpanInterpolationMethod.StepNext;
                default:
                    return SpanInterpolationMethod.Bezier;
            }
        }

        /// <summary>
        /// The curve shape of a curved span after this key: Sine, Parabolic and Log out tangents
        /// have their own shapes; any other is a Bezier on weighted curves and a Hermite on
        /// unweighted ones.
        /// </summary>
        public CurveInterpolatorMethod GetCurveInterpolationMethod(bool isWeighted)
        {
            switch (tanOut.type)
            {
                case TangentType.Sine:
                    return CurveInterpolatorMethod.Sine;
                case TangentType.Parabolic:
                    return CurveInterpolatorMethod.Parabolic;
                case TangentType.Log:
                    return CurveInterpolatorMethod.TangentLog;
                default:
                    return isWeighted ? CurveInterpolatorMethod.Bezier : CurveInterpolatorMethod.Hermite;
            }
        }
    }
}
