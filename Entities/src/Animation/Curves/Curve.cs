/*
 * Defines the abstract contract that typed curves fill in: type queries, evaluation at a boxed
 * time, indexed key access, adding, removing and trimming keys, and key events. Only the path is
 * serialized; the owning action and the key count are left out of MessagePack data.
 */
using System;
using Entities.Animation.Actions;
using Entities.Animation.Keys;
using MessagePack;

namespace Entities.Animation.Curves
{
    [MessagePackObject(false)]
    [Obsolete("Replaced by new AnimX based curves.")]
    public abstract class Curve
    {
        /// <summary>
        /// Back-reference to the owning action. It is not serialized, so a deserialized curve does
        /// not get it back.
        /// </summary>
        [IgnoreMember] public BaseAction actionReference { get; set; }

        [Key("Path")] public string path { get; set; }

        [IgnoreMember] public abstract int keyCount { get; }

        public abstract Type GetTimeType();

        public abstract Type GetValueType();

        public abstract object Evaluate(object time);

        public abstract CurveKey GetBaseKeyAt(int index);

        public abstract CurveKey AddKey(object time, object value);

        public event EventHandler<CurveKey> onKeyAdded;
        public event EventHandler<CurveKey> onKeyRemoved;
        public event EventHandler<CurveKey> onKeyMoved;

        /// <summary>
        /// Subclasses raise the key events through these helpers. The null-conditional call makes
        /// firing with no subscribers a no-op.
        /// </summary>
        protected virtual void InvokeOnKeyAdded(CurveKey key)
        {
            onKeyAdded?.Invoke(this, key);
        }

        protected virtual void InvokeOnKeyRemoved(CurveKey key)
        {
            onKeyRemoved?.Invoke(this, key);
        }

        protected virtual void InvokeOnKeyMoved(CurveKey key)
        {
            onKeyMoved?.Invoke(this, key);
        }

        public abstract bool RemoveKey(CurveKey key);

        public abstract void TrimRight(object time);

        public abstract void ClearKeys();

        /// <summary>
        /// Hook called after reading; it does nothing unless a subclass overrides it.
        /// </summary>
        public virtual void Deserialize()
        {
        }
    }
}
