/*
 * Generic base for curves keyed by Vector3 positions. It owns the serialized key list and offers
 * typed and untyped evaluation, leaving the computation to EvaluateInternal in subclasses. Every
 * add, remove and clear passes through an abstract hook so a subclass can keep its own structures
 * in step, then raises the matching key event. Untyped callers use AddKey(object, object), which
 * casts its arguments and relies on CreateKey to build the concrete key.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Entities.Animation.Keys;
using Entities.Animation.Keys.SpatialKeys;
using MessagePack;

namespace Entities.Animation.Curves.TypedCurves
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public abstract class TypedSpatialCurve<KeyType, ValueType> :
        SpatialCurve, ICurveTypedEvaluater<Vector3, ValueType>
        where KeyType : TypedSpatialCurveKey<ValueType>
    {
        protected abstract ValueType EvaluateInternal(Vector3 time);
        protected abstract void OnKeyAddedInternal(KeyType key);
        protected abstract void OnKeyRemovedInternal(KeyType key);
        protected abstract void OnAllKeysClearedInternal();
        
        protected abstract KeyType CreateKey(Vector3 time, ValueType value);
        
        [IgnoreMember]
        public override int keyCount => keys.Count;
        
        /// <summary>
        /// Serialized under "Keys". The list keeps insertion order; nothing sorts it by position.
        /// </summary>
        [Key("Keys")]
        protected List<KeyType> keys { get; set; } = new List<KeyType>();

        public override Type GetValueType() => typeof(ValueType);

        public override object TypedEvaluation(Vector3 time)
        {
            return EvaluateInternal(time);
        }
        
        public ValueType Evaluate(Vector3 time)
        {
            return EvaluateInternal(time);
        }

        public override CurveKey GetBaseKeyAt(int index)
        {
            return keys[index];
        }

        /// <summary>
        /// The casts throw when time is not a Vector3 or value is not a ValueType.
        /// </summary>
        public override CurveKey AddKey(object time, object value)
        {
            var newKey = CreateKey((Vector3) time, (ValueType) value);
            return AddKey(newKey);
        }

        public override void TrimRight(object time)
        {
            // Trimming is not offered for positional curves, so every call throws.
            throw new NotSupportedException();
        }

        public override bool RemoveKey(CurveKey key)
        {
            // Returns false without touching the list when the key is of another type or not in
            // this curve.
            return key is KeyType typedKey && keys.Contains(typedKey) && RemoveKey(typedKey);
        }

        public override void ClearKeys()
        {
            // The list is emptied before the hook runs. No remove events are raised for the
            // cleared keys.
            keys.Clear();
            OnAllKeysClearedInternal();
        }

        public KeyType AddKey(KeyType key)
        {
            // No duplicate check: the same key, or two keys at one position, can both be added.
            keys.Add(key);
            OnKeyAddedInternal(key);
            InvokeOnKeyAdded(key);
            return key;
        }
        
        public bool RemoveKey(KeyType key)
        {
            // The membership check means the hook and event run only for keys actually removed.
            if (!keys.Contains(key))
            {
                return false;
            }
            
            keys.Remove(key);
            OnKeyRemovedInternal(key);
            InvokeOnKeyRemoved(key);
            
            return true;
        }
        
        public override void MoveKey(CurveKeyWithTimeDimension<Vector3> key, Vector3 newTime)
        {
            // Only updates the position and raises no event, unlike the NearestPointSpatialCurve
            // override.
            key.SetTime(newTime);
        }
    }
}
