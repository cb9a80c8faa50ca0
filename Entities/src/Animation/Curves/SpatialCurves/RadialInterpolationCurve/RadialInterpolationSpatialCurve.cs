using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Curves.TypedCurves;
using Entities.Animation.Keys.SpatialKeys;

namespace Entities.Animation.Curves.SpatialCurves.RadialInterpolationCurve
{
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public abstract class RadialInterpolationSpatialCurve<KeyType, ValueType> :
        TypedSpatialCurve<KeyType, ValueType>
        where KeyType : TypedSpatialCurveKey<ValueType>
    {
        /// <summary>
        /// Evaluate time using radial interpolation across all available keys.
        /// </summary>
        /// <param name="time">Target time</param>
        /// <returns>Curve value</returns>
        protected override ValueType EvaluateInternal(Vector3 time)
        {
            // Returned when there are no keys or no key lies within range.
            var interpolatedValue = DefaultValueTypeValue();
            
            if (keys.Count == 0)
            {
                return interpolatedValue;
            }

            if (keys.Count == 1)
            {
                return keys[0].value;
            }

            // Only keys within 120 units influence the result. Despite its name,
            // influenceRangeHalf is the reciprocal of the range.
            const float influenceRange = 120.0f;
            const float influenceRangeHalf = 1 / influenceRange;
            
            float sumBlendWeight = 0.0f;

            List<KeyValuePair<float, ValueType>> influences = new List<KeyValuePair<float, ValueType>>();
            
            // Collect all values that are influencing this point.
            // Sum up weight of them to determine their blend weight.
            for (int i = 0; i < keys.Count; i++)
            {
                var dist = Vector3.Distance(time, keys[i].time);
                
                if (dist < influenceRange)
                {
                    // Weight falls linearly from 1 at the key to 0 at the range edge. A distance
                    // of 30 gives (120-30)/120 = 0.75.
                    float weight = (influenceRange - dist) * influenceRangeHalf;
                    
                    sumBlendWeight += weight;
                    
                    influences.Add(new KeyValuePair<float, ValueType>(weight, keys[i].value));
                }
            }
            
            if (influences.Count == 0)
            {
                return interpolatedValue;
            }
            
            // Sort by influence import descending
            influences.Sort((x, y) => Math.Sign(y.Key - x.Key));
            
            // First value will be set without blend by first weight
            float accumulatedWeight = 0f;
            
            // Now interpolate values by their blend weights.
            foreach (var influence in influences)
            {
                float w = influence.Key / sumBlendWeight;
                accumulatedWeight += w;
                // This is a running weighted average. Weights 0.6 and 0.4 give u = 1, then u =
                // 0.4, for a result of 0.6·a + 0.4·b.
                float u = w / accumulatedWeight;
                
                interpolatedValue = (LerpValueType(interpolatedValue, influence.Value, u));
            }
            
            return interpolatedValue;
        }
        
        internal abstract ValueType LerpValueType(ValueType value1, ValueType value2, float amount);
        internal abstract ValueType DefaultValueTypeValue();
        internal abstract float ValueDistance(ValueType value1, ValueType value2);

        protected override void OnAllKeysClearedInternal()
        {
            // Not used in this type of curve.
        }

        protected override void OnKeyAddedInternal(KeyType key)
        {
            // Not used in this type of curve.
        }

        protected override void OnKeyRemovedInternal(KeyType key)
        {
            // Not used in this type of curve.
        }
    }
}
