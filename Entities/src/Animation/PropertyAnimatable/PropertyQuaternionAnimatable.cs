/*
 * Wraps a quaternion-valued animatable property. An implicit conversion yields its current value,
 * the optional delegate becomes its getter, and AllocTypedCurve creates the quaternion curve the
 * generic base requests when it needs a curve.
 */
using System;
using System.Numerics;
using System.Diagnostics.CodeAnalysis;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using EntityTypes;

namespace Entities.Animation.PropertyAnimatable {
    public class PropertyQuaternionAnimatable : PropertyAnimatable<Quaternion, QuaternionCurve> {

        public static implicit operator Quaternion(PropertyQuaternionAnimatable t) => t.value;

        /// <summary>
        /// The base receives null and getter is assigned afterward, so omitting customGetter leaves
        /// getter null.
        /// </summary>
        public PropertyQuaternionAnimatable(Func<Quaternion> customGetter = null) : base(null) {
            getter = customGetter;
        }

        public override QuaternionCurve AllocTypedCurve(int keyCount, CurveKeyType keyType, TimeLong startTime,
            double samplingRate) =>
            new QuaternionCurve(keyCount, keyType, startTime, samplingRate);

    }


}
