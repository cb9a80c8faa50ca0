/*
 * Supplies the Vector3 versions of the generic animatable types. An empty class fixes the property
 * layer to Vector3. The animatable converts implicitly to its current value, takes an optional
 * getter delegate and creates Vector3 curves for the base.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using EntityTypes;

namespace Entities.Animation.PropertyAnimatable {

    public class PropertyVector3Layer : PropertyAnimatableLayer<Vector3> {

    }

    public class PropertyVector3Animatable : PropertyAnimatable<Vector3, Vector3Curve> {

        public static implicit operator Vector3(PropertyVector3Animatable t) => t.value;

        /// <summary>
        /// The base receives null and getter is assigned afterward, so omitting customGetter leaves
        /// getter null.
        /// </summary>
        public PropertyVector3Animatable(Func<Vector3> customGetter = null) : base(null) {
            getter = customGetter;
        }

        public override Vector3Curve AllocTypedCurve(int keyCount, CurveKeyType keyType, TimeLong startTime,
            double samplingRate) =>
            new Vector3Curve(keyCount, keyType, startTime, samplingRate);

    }

}
