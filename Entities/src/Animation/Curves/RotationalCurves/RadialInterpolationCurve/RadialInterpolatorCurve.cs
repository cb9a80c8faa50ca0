using System;
using System.Collections.Generic;
using System.Numerics;
using EntityMathematics.Extensions;
using MessagePack;
using Entities.Animation.Keys.RotationalKeys;
using EntityMathematics;
using Entities.Animation.AnimXCurves;

namespace Entities.Animation.Curves.RotationalCurves.RadialInterpolationCurve
{
	/// <summary>
	/// Radial interpolation curve handles "spherical" curve evauluation based on nearest point and proximity weighting.
	/// </summary>
	/// <typeparam name="KeyType">Key type.</typeparam>
	/// <typeparam name="ValueType">Value type.</typeparam>
	[Obsolete("Replaced by new AnimX based curves.")]
	public abstract class RadialInterpolationRotationalCurve<KeyType, ValueType> : TypedRotationalCurve<KeyType, ValueType>  where KeyType : TypedRotationalCurveKey<ValueType>
	{
		#region Abstract methods for derived implementation

		/// <summary>
		/// Override with how the value type can be lerped.
		/// </summary>
		/// <param name="value1">Start value.</param>
		/// <param name="value2">End value.</param>
		/// <param name="amount">Lerp amount.</param>
		/// <returns>Lerped value.</returns>
		internal abstract ValueType LerpValueType(ValueType value1, ValueType value2, float amount);

		/// <summary>
		/// Override to return a default value state like for example Vector3.Zero.
		/// </summary>
		/// <returns>Default value.</returns>
		internal abstract ValueType DefaultValueTypeValue();

		/// <summary>
		/// Get the distance between two values
		/// </summary>
		/// <param name="value1">Value1.</param>
		/// <param name="value2">Value2.</param>
		/// <returns>Scalar value for the values distance where 0.0f is on top of each other.</returns>
		internal abstract float ValueDistance(ValueType value1, ValueType value2);

		#endregion

		#region Debug Visualization

		/// <summary>
		/// Temp method to grab keys sorted by their angle to the given time for debug purposes.
		/// </summary>
		/// <param name="time">Time to evaluate.</param>
		/// <returns>Pairs of angle and key, largest angle first.</returns>
		public List<KeyValuePair<float, KeyType>> GetSortedKeyList(Quaternion time)
		{
			int count = keys.Count;

			var alignmentList = new List<KeyValuePair<float, KeyType>>();
			for (int i = 0; i < count; i++)
			{
				// Angle between the query rotation and the key rotation, used as the distance
				// measure.
				var value = time.Angle(keys[i].time);
				alignmentList.Add(new KeyValuePair<float, KeyType>(value, keys[i]));
			}

			// Math.Sign of the difference gives the descending order, largest angle first.
			alignmentList.Sort((x, y) => Math.Sign(y.Key - x.Key));

			return alignmentList;
		}

		#endregion

		#region Curve Evaluation

		/// <summary>
		/// Evaluate the exact current value
		/// </summary>
		/// <param name="time">Evaluation time.</param>
		/// <returns>Evalueted value.</returns>
		protected override ValueType EvaluateInternal(Quaternion time)
		{
			var ret = DefaultValueTypeValue();

			int count = keys.Count;

			if (count == 0)
				return ret;

			if (count == 1)
				return keys[0].value;

			// Keys whose angle from the query is 120 or more get no weight. This assumes Angle
			// returns degrees.
			float radius = 2 * 60;
			float radInv = 1 / radius;

			float totalWeighting = 0;

			// Generate a list to hold results.
			var alignmentList = new List<KeyValuePair<float, ValueType>>();

			// Iterate all the keys and gather a list with cull.
			for (int i = 0; i < count; i++)
			{
				var value = time.Angle(keys[i].time);

				// If values are too far away, skip fall through
				// Since the values are not sorted always
				// we need to iterate all keys.
				if (value < radius)
				{
					// Weight falls linearly from 1 at 0 angle to 0 at the radius. For example, an
					// angle of 60 gives (120-60)/120 = 0.5.
					var weighting = (radius - value) * radInv;

					totalWeighting += weighting;

					alignmentList.Add(new KeyValuePair<float, ValueType>(weighting, keys[i].value));
				}
			}

			// If key count is zero or non alignment return default value.
			if (alignmentList.Count == 0)
				return ret;

			// Sorting by weighting, highest first.
			alignmentList.Sort((x, y) => Math.Sign(y.Key - x.Key));

			// past is the running sum of normalized weights, so each lerp of w/past gives a
			// weighted average. With weights 0.75 and 0.25: the first lerp at 0.75/0.75 = 1 takes
			// the value outright, and the second at 0.25/1.0 blends 25% in.
			float past = 0;

			foreach (var align in alignmentList)
			{
				float multiplier = align.Key / totalWeighting;

				past += multiplier;

				var lerpAmount = multiplier / past;
				// The first lerp amount is always 1, so the starting default value never affects
				// the result.
				ret = LerpValueType(ret, align.Value, lerpAmount);
			}

			return ret;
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

		#endregion
	}

	/// <summary>
	/// Radial curve for float typed values.
	/// </summary>
	[Obsolete("Replaced by new AnimX based curves.")]
	public class RadialInterpolationRotationalFloatCurve : RadialInterpolationRotationalCurve<RotationalFloatKey, float>
	{
		protected override RotationalFloatKey CreateKey(Quaternion time, float value)
		{
			return new RotationalFloatKey(time, value);
		}

		#region Implements

		internal override float LerpValueType(float value1, float value2, float amount)
		{
			return Mathf.Lerp(value1, value2, amount);
		}

		internal override float DefaultValueTypeValue()
		{
			return 0.0f;
		}

		internal override float ValueDistance(float value1, float value2)
		{
			return Mathf.Abs(value1 - value2);
		}

		#endregion
	}

	/// <summary>
	/// Radial curve for quaternion typed values.
	/// </summary>
	[Obsolete("Replaced by new AnimX based curves.")]
	public class RadialInterpolationRotationalQuaternionCurve : RadialInterpolationRotationalCurve<RotationalQuaternionKey, Quaternion>
	{
		protected override RotationalQuaternionKey CreateKey(Quaternion time, Quaternion value)
		{
			return new RotationalQuaternionKey(time, value);
		}
		
		#region Implements

		internal override Quaternion LerpValueType(Quaternion value1, Quaternion value2, float amount)
		{
			// A component-wise lerp; the blend is only as well-formed as the inputs are
			// sign-consistent.
			return Quaternion.Lerp(value1, value2, amount);
		}

		internal override Quaternion DefaultValueTypeValue()
		{
			return Quaternion.Identity;
		}

		internal override float ValueDistance(Quaternion value1, Quaternion value2)
		{
			return value1.Angle(value2);
		}

		#endregion
	}

	/// <summary>
	/// Radial curve for vector3 typed values.
	/// </summary>
	[Obsolete("Replaced by new AnimX based curves.")]
	public class RadialInterpolationRotationalVector3Curve : RadialInterpolationRotationalCurve<RotationalVector3Key, Vector3>
	{
		protected override RotationalVector3Key CreateKey(Quaternion time, Vector3 value)
		{
			return new RotationalVector3Key(time, value);
		}

		#region Implements

		internal override Vector3 LerpValueType(Vector3 value1, Vector3 value2, float amount)
		{
			return Vector3.Lerp(value1, value2, amount);
		}

		internal override Vector3 DefaultValueTypeValue()
		{
			return Vector3.Zero;
		}

		internal override float ValueDistance(Vector3 value1, Vector3 value2)
		{
			return Vector3.Distance(value1, value2);
		}

		#endregion
	}
}
