using System;
using System.Numerics;
using MessagePack;
using Entities.Animation.Keys.RotationalKeys;
using EntityMathematics.Extensions;
using Entities.Animation.AnimXCurves;

namespace Entities.Animation.Curves.RotationalCurves.NearestPointCurve
{
	/// <summary>
	/// Nearest point based rotational curve.
	/// </summary>
	/// <typeparam name="KeyType">Key type.</typeparam>
	/// <typeparam name="ValueType">Value type.</typeparam>
	[Obsolete("Replaced by new AnimX based curves.")]
	public abstract class NearestPointRotationalCurve<KeyType, ValueType> : TypedRotationalCurve<KeyType, ValueType> where KeyType : TypedRotationalCurveKey<ValueType>
	{
		/// <summary>
		/// Return value of closest key to time.
		/// </summary>
		protected override ValueType EvaluateInternal(Quaternion time)
		{
			// Null marks an empty key list, which returns default(ValueType).
			KeyType ret = null;

			float closest = float.MaxValue;

			foreach (var key in keys)
			{
				var dis = time.Angle(key.time);

				// The strict less-than means ties keep the earliest key in list order.
				if (dis < closest)
				{
					closest = dis;
					ret = key;
				}
			}

			return ret != null ? ret.value : default(ValueType);
		}

		/// <summary>
		/// Callback overridden from base class when all keys are cleared.
		/// </summary>
		protected override void OnAllKeysClearedInternal()
		{
		}

		/// <summary>
		/// Callback overridden from base class when a key is added.
		/// </summary>
		/// <param name="key">Key instance that was added.</param>
		protected override void OnKeyAddedInternal(KeyType key)
		{
		}

		/// <summary>
		/// Callback overridden from base class when a key is removed.
		/// </summary>
		/// <param name="key">Key instance that was removed.</param>
		protected override void OnKeyRemovedInternal(KeyType key)
		{
		}

	}
	/// <summary>
	/// Nearest point curve for flaot typed values.
	/// </summary>
	[MessagePackObject(false)]
	[Obsolete("Replaced by new AnimX based curves.")]
	public class NearestPointRotationalFloatCurve : NearestPointRotationalCurve<RotationalFloatKey, float>
	{
		protected override RotationalFloatKey CreateKey(Quaternion time, float value)
		{
			return new RotationalFloatKey(time, value);

		}
	}
}
