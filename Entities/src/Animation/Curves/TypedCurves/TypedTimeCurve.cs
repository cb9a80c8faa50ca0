/*
 * Generic base for Time-keyed curves. It holds the serialized key list and routes add, remove,
 * clear and bulk removal through abstract hooks, so subclasses such as LinearTimeCurve can mirror
 * the keys in a sorted structure. Single removals call OnKeyRemovedInternal. Bulk removals are
 * bracketed by StartMultiRemoveKeys and EndMultiRemoveKeys, so a subclass can drop its index first
 * and rebuild it from the remaining keys at the end. Key events are raised after the hook has run.
 */
using System;
using System.Collections.Generic;
using EntityTypes;
using Entities.Animation.Keys;
using Entities.Animation.Keys.TimeKeys;
using MessagePack;

namespace Entities.Animation.Curves.TypedCurves
{
    [MessagePackObject(false)]
#pragma warning disable CS0618 // Type or member is obsolete
    [Obsolete("Replaced by new AnimX based curves.", false)]
#pragma warning restore CS0618 // Type or member is obsolete
    public abstract class TypedTimeCurve<KeyType, ValueType> : TimeCurve, ICurveTypedEvaluater<Time, ValueType>
        where KeyType : TypedTimeCurveKey<ValueType>
    {
        protected abstract ValueType EvaluateInternal(Time time);
        protected abstract void OnKeyAddedInternal(KeyType key);
        protected abstract void OnKeyRemovedInternal(KeyType key);
        protected abstract void OnStartMultiKeyRemovedInternal();
        protected abstract void OnEndMultiKeyRemovedInternal();
        protected abstract void OnAllKeysClearedInternal();
        
        protected abstract KeyType CreateKey(Time time, ValueType value);
        
        [IgnoreMember]
        public override int keyCount => keys.Count;
        
        /// <summary>
        /// The list keeps insertion order; any time ordering must be kept by the subclass.
        /// </summary>
        [Key("Keys")]
        protected List<KeyType> keys { get; set; } = new List<KeyType>();

        public override Type GetValueType() => typeof(ValueType);
        
        public override object TypedEvaluation(Time time)
        {
            return EvaluateInternal(time);
        }
        
        public override CurveKey GetBaseKeyAt(int index)
        {
            return keys[index];
        }

        public override CurveKey AddKey(object time, object value)
        {
            var newKey = CreateKey((Time) time, (ValueType) value);
            return AddKey(newKey);
        }
        
        public override void AddTimeCurveKey(TimeCurveKey key)
        {
            AddKey(key as KeyType);
        }
        
        public override bool RemoveKey(CurveKey key)
        {
            // Returns false when the key has another type or is not in this curve.
            return key is KeyType typedKey && keys.Contains(typedKey) && RemoveKey((KeyType)key);
        }

        public override void TrimRight(object time)
        {
            // time must be a boxed TimeLong; its seconds form the cut point, and keys at or before
            // it stay.
            var cutTime = (TimeLong) time;
            var sec = cutTime.GetSeconds();

            var keysToRemove = new List<KeyType>();
            
            // Walks back from the end and stops at the first key at or before the cut. Example:
            // with keys at 1, 2, 3 and 4 and a cut at 2.5, keys 4 and 3 are removed.
            for (int i = keys.Count - 1; i >= 0; i--)
            {
                if ((Time) ((CurveKey) keys[i]).GetTime() <= sec)
                {
                    break;
                }
                
                keysToRemove.Add(keys[i]);
            }
            
            // The bracket lets a subclass rebuild its index once rather than per key.
            // LinearTimeCurve clears its sorted list here and refills it from keys afterwards.
            StartMultiRemoveKeys();
            foreach (var key in keysToRemove)
            {
                RemoveKey(key);
            }
            EndMultiRemoveKeys();
        }

        public override void ClearKeys()
        {
            keys.Clear();
            // The hook runs after the list is emptied. No per-key remove events are raised.
            OnAllKeysClearedInternal();
        }

        public KeyType AddKey(KeyType key)
        {
            keys.Add(key);
            OnKeyAddedInternal(key);
            InvokeOnKeyAdded(key);
            return key;
        }

        public void StartMultiRemoveKeys()
        {
            OnStartMultiKeyRemovedInternal();
        }
        
        public bool RemoveKey(KeyType key)
        {
            // No membership check here: the hook and event run and true is returned even for a key
            // not in the list. The CurveKey overload does the check.
            keys.Remove(key);
            OnKeyRemovedInternal(key);
            InvokeOnKeyRemoved(key);
            return true;
        }
        
        public void EndMultiRemoveKeys()
        {
            OnEndMultiKeyRemovedInternal();
        }

        public ValueType Evaluate(Time time)
        {
            return EvaluateInternal(time);
        }
    }
}
