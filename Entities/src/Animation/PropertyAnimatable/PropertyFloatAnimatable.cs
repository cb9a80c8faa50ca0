/*
 * Specializes the layer machinery for float values with FloatCurve curves.
 */
using Entities.Animation.AnimXCurves;
using EntityMathematics;
using EntityTypes;
using MessagePack;
using System;
using System.Numerics;

namespace Entities.Animation.PropertyAnimatable {
    public class PropertyFloatLayer : PropertyAnimatableLayer<float> {}

    public class PropertyFloatAnimatable : PropertyAnimatable<float, FloatCurve> {
        /// <summary>
        /// Returns the stored value, which only SetValue or EvaluateCandidate refresh, not layer
        /// evaluation by itself.
        /// </summary>
        public static implicit operator float(PropertyFloatAnimatable t) => t.value;

        /// <summary>
        /// The base constructor runs with no getter, and the getter is stored here instead.
        /// </summary>
        public PropertyFloatAnimatable(Func<float> customGetter = null) : base() {
            getter = customGetter;
        }

        /// <summary>
        /// Builds the FloatCurve used for layers created by duplication or baking.
        /// </summary>
        public override FloatCurve AllocTypedCurve(int keyCount, CurveKeyType keyType, TimeLong startTime, double samplingRate) {
            return new FloatCurve(keyCount, keyType, startTime, samplingRate);
        }
    }
}
