using System;
using System.Collections.Generic;
using MessagePack;
using Entities.Animation.Keys.RotationalKeys;
using System.Numerics;
using Entities.Animation.AnimXCurves;
using Entities.Animation.Keys;

namespace Entities.Animation.Curves.RotationalCurves
{
	/// <summary>
	/// Typed curve that implements callbacks.
	/// Handles key creation and default internal collection instance.
	/// </summary>
	/// <typeparam name="KeyType">Key type.</typeparam>
	/// <typeparam name="ValueType">Keyframe value type.</typeparam>
	[MessagePackObject(false)]
	[Obsolete("Replaced by new AnimX based curves.")]
	public abstract class TypedRotationalCurve<KeyType, ValueType> : RotationalCurve, ICurveTypedEvaluater<Quaternion, ValueType> where KeyType : TypedRotationalCurveKey<ValueType>
	{
		/// <summary>
		/// Interal time type evaluation of the curve.
		/// </summary>
		/// <param name="time">Evaluation time.</param>
		/// <returns>Evaluated value.</returns>
		protected abstract ValueType EvaluateInternal(Quaternion time);

		/// <summary>
		/// Callback when a key is added.
		/// </summary>
		/// <param name="key">Added key.</param>
		protected abstract void OnKeyAddedInternal(KeyType key);

		/// <summary>
		/// Callback when a key is removed.
		/// </summary>
		/// <param name="key">Removed key.</param>
		protected abstract void OnKeyRemovedInternal(KeyType key);

		/// <summary>
		/// Callback when all keys are cleared.
		/// </summary>
		protected abstract void OnAllKeysClearedInternal();

		/// <summary>
		/// User implemented create key logic.
		/// </summary>
		/// <param name="time">Key time.</param>
		/// <param name="value">Key value.</param>
		/// <returns>Key instance.</returns>
		protected abstract KeyType CreateKey(Quaternion time, ValueType value);


		#region Curve<Quaternion> Valuetype Implementation

		/// <summary>
		/// Key count.
		/// </summary>
		[IgnoreMember]
		public override int keyCount
		{
			get { return keys.Count; }
		}
		/// <summary>
		/// Implements Curve base value type.
		/// </summary>
		/// <returns>ValueType</returns>
		public override Type GetValueType()
		{
			return typeof(ValueType);
		}

		/// <summary>
		/// Implements Curve base internal evaluation that outputs object expect for internal evaluation instead.
		/// </summary>
		/// <param name="time">Evaluation time.</param>
		/// <returns>Evaluated time value as an object instance of ValueType.</returns>
		public override object TypedEvaluation(Quaternion time)
		{
			return EvaluateInternal(time);
		}

		/// <summary>
		/// Evaluate the curve at the given time.
		/// </summary>
		/// <param name="time">Evaluation time.</param>
		/// <returns>Evaluated value.</returns>
		public ValueType Evaluate(Quaternion time)
		{
			return EvaluateInternal(time);
		}

		/// <summary>
		/// Grab key at specified index.
		/// </summary>
		/// <param name="index">Key index.</param>
		/// <returns>Key instance at index.</returns>
		public override CurveKey GetBaseKeyAt(int index)
		{
			return keys[index];
		}

		public override CurveKey AddKey(object time, object value)
		{
			var key = CreateKey((Quaternion)time, (ValueType)value);
			// Goes through the typed overload, so the added and key-added callbacks fire exactly
			// as for a typed add. The casts throw InvalidCastException if time is not a Quaternion
			// or value is not ValueType.
			return AddKey(key);
		}

		public override void TrimRight(object time)
		{
			// Rotational curves have no ordered time axis to trim against, so any call to this
			// throws.
			throw new NotSupportedException();
		}

		/// <summary>
		/// Remove key from collection.
		/// </summary>
		/// <param name="key">Key to be removed.</param>
		/// <returns>True if removed</returns>
		public override bool RemoveKey(CurveKey key)
		{
			// Keys of another type, or keys not held by this curve, return false without raising
			// any callback.
			return (key is KeyType k) && keys.Contains(k) && RemoveKey(k);
		}

		public override void ClearKeys()
		{
			// Clear first, then notify, so the callback sees an empty list. No per-key removed
			// event is raised here.
			keys.Clear();
			OnAllKeysClearedInternal();
		}

		#endregion

		#region Keys

		/// <summary>
		/// Add key to curve with value type, not the IKey version.
		/// </summary>
		/// <param name="key">Key instance.</param>
		/// <returns>Returns key instance.</returns>
		public KeyType AddKey(KeyType key)
		{
			// Keys are appended unsorted and duplicates are not checked. Evaluators must scan
			// every key rather than rely on order.
			keys.Add(key);
			OnKeyAddedInternal(key);
			InvokeOnKeyAdded(key);

			return key;
		}

		/// <summary>
		/// Remove key from collection.
		/// </summary>
		/// <param name="key">Key to be removed.</param>
		/// <returns>True if removed.</returns>
		public bool RemoveKey(KeyType key)
		{
			if (keys.Contains(key))
			{
				keys.Remove(key);
				OnKeyRemovedInternal(key);
				InvokeOnKeyRemoved(key);

				return true;
			}

			return false;
		}

		public override void MoveKey(CurveKeyWithTimeDimension<Quaternion> key, Quaternion newTime)
		{
			// Only the key's own time changes; the list is neither reordered nor checked for
			// membership.
			key.SetTime(newTime);
			InvokeOnKeyMoved(key);
		}

		#endregion

		/// <summary>
		/// List of keys.
		/// </summary>
		[Key("Keys")]
		protected List<KeyType> keys { get; set; } = new List<KeyType>();
	}
}
