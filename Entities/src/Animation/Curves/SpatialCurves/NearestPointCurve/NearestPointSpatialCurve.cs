/*
 * Curve whose keys sit at Vector3 positions. A query point takes the value of the single nearest
 * key, with no blending. Keys live only in the base class's list, so the add, remove and clear
 * hooks have nothing to maintain. Moving a key changes its position and raises the moved event.
 */
using System;
using System.Numerics;
using Entities.Animation.Curves.TypedCurves;
using Entities.Animation.Keys;
using Entities.Animation.Keys.SpatialKeys;
using MessagePack;

namespace Entities.Animation.Curves.SpatialCurves.NearestPointCurve
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public abstract class NearestPointSpatialCurve<KeyType, ValueType> :
        TypedSpatialCurve<KeyType, ValueType>
        where KeyType : TypedSpatialCurveKey<ValueType>
    {
        /// <summary>
        /// Get nearest key in relation to given point
        /// </summary>
        /// <param name="time">Target time</param>
        /// <returns>Key value</returns>
        protected override ValueType EvaluateInternal(Vector3 time)
        {
            // Linear scan over every key, so each evaluation costs O(n). The strict comparison
            // keeps the first key found when two keys are equally distant.
            KeyType selectedKey = default;
            float distance = float.MaxValue;
            foreach (var key in keys)
            {
                var dist = Vector3.Distance(time, key.time);
                if (dist < distance)
                {
                    distance = dist;
                    selectedKey = key;
                }
            }

            // selectedKey stays null when the key list is empty, and the default value is
            // returned.
            if (selectedKey != null)
            {
                return selectedKey.value;
            }

            return default;
        }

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

        public override void MoveKey(CurveKeyWithTimeDimension<Vector3> key, Vector3 newTime)
        {
            // Unlike TypedSpatialCurve.MoveKey, this also raises the key-moved event. No index
            // needs updating because evaluation scans all keys.
            key.SetTime(newTime);
            InvokeOnKeyMoved(key);
        }
    }
}
