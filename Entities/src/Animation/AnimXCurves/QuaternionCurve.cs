/*
 * Stores a quaternion animation curve as four parallel FloatCurve channels, one each for X, Y, Z
 * and W, and implements IAnimationCurve on top of them. Mutating calls go to every channel in x,
 * y, z, w order with the same index and time arguments, so the channels must keep matching key
 * counts and key times. Read-only state such as key type, key count, timing and sampling rate is
 * taken from the x channel alone. Evaluate interpolates each component separately and then
 * normalizes the quaternion, while DecomposeToEuler and ComposeFromEuler resample through Euler
 * angles at a chosen rate.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves.Private;
using EntityTypes;
using EntityMathematics.Extensions;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
	[MessagePackObject]
	public class QuaternionCurve : IAnimationCurve
	{
		public const int NUMBER_OF_CHANNELS = 4;

		[Key(1)] public string path { get; private set; }

		/// <summary>
		/// Writes the path to the composite and to each channel, so all five objects report the
		/// same path afterwards.
		/// </summary>
		public void SetPath(string newPath)
		{
			path = newPath;
			
			x.SetPath(newPath);
			y.SetPath(newPath);
			z.SetPath(newPath);
			w.SetPath(newPath);
		}

		/// <summary>
		/// Channel order is fixed: indices 0 to 3 hold X, Y, Z and W, matching the accessors below
		/// and the channel number each constructor assigns; the serialized path uses key 1, after
		/// this array's key 0.
		/// </summary>
		[Key(0)] public readonly FloatCurve[] values = new FloatCurve[NUMBER_OF_CHANNELS];

		[IgnoreMember] public FloatCurve x => values[0];

		[IgnoreMember] public FloatCurve y => values[1];

		[IgnoreMember] public FloatCurve z => values[2];

		[IgnoreMember] public FloatCurve w => values[3];

		/// <summary>
		/// Read from the x channel only; this relies on every constructor and Allocate configuring
		/// all four channels alike.
		/// </summary>
		[IgnoreMember] public CurveKeyType keyType => x.keyType;

		[IgnoreMember] public bool IsSampled => x.IsSampled;

		public Type GetTimeType() => typeof(TimeLong);

		public Type GetValueType() => typeof(Quaternion);

		/// <summary>
		/// The composite always reports channel 0, while its individual channels carry 0 to 3 as
		/// set in the constructors.
		/// </summary>
		[IgnoreMember] public int channel => 0;

		[IgnoreMember] public int channelCount => NUMBER_OF_CHANNELS;

		/// <summary>
		/// Only indices 0 to 3 are valid; any other index throws IndexOutOfRangeException from the
		/// array.
		/// </summary>
		public IAnimationCurve GetChannelCurve(int index) => values[index];

		[IgnoreMember] public IAnimationCurve timestampCurve => x.timestampCurve;

		[Obsolete("Do not rely on serialized hashcodes! Use isTimestampCurveAssigned instead.")]
		[IgnoreMember]
		public int timestampCurvePath => x.timestampCurvePath;

		[IgnoreMember] public bool IsTimestampCurveAssigned => x.IsTimestampCurveAssigned;

		[IgnoreMember] public int keyCount => values[0].keyCount;

		/// <summary>
		/// True when the x channel holds no keys; the other channels are not checked.
		/// </summary>
		public bool IsEmpty() => keyCount == 0;

		[IgnoreMember] public double samplingRate => x.samplingRate;

		[IgnoreMember] public TimeLong duration => x.duration;

		[IgnoreMember] public TimeLong startTime => x.startTime;

		[IgnoreMember] public TimeLong endTime => x.endTime;
		
		/// <summary>
		/// Serializer-only constructor that creates no channels, so the x to w accessors depend on
		/// values being filled by deserialization before use.
		/// </summary>
		[SerializationConstructor]
		QuaternionCurve()
		{
		}
		
		/// <summary>
		/// Builds four channels with identical settings and tags each with its index as its channel
		/// number.
		/// </summary>
		public QuaternionCurve(int numberOfKeys, CurveKeyType keyType, bool allocateOnlyCapacity = false, int resizeAlignment = 1)
		{
			for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
				values[i] = new FloatCurve(numberOfKeys, keyType, allocateOnlyCapacity, resizeAlignment) { channel = i };
		}

		public QuaternionCurve(int numberOfKeys, CurveKeyType keyType, TimeLong startTime,
			double samplingRate = 100d,
			bool allocateOnlyCapacity = false, int resizeAlignment = 1)
		{
			for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
				values[i] = new FloatCurve(numberOfKeys, keyType, startTime, samplingRate, allocateOnlyCapacity,
					resizeAlignment) { channel = i };
		}

		/// <summary>
		/// SMALL curve starting at TimeLong.zero with the 100 default rate, using a resize
		/// alignment of 4 where the constructors default to 1.
		/// </summary>
		public static QuaternionCurve Small(int numberOfKeys = 0, bool allocateOnlyCapacity = false,
			int resizeAlignment = 4)
		{
			return new QuaternionCurve(numberOfKeys, CurveKeyType.SMALL, TimeLong.zero, 100d,
				allocateOnlyCapacity, resizeAlignment);
		}

		public static QuaternionCurve Sampled(int numberOfKeys, TimeLong startTime, double samplingRate,
			bool allocateOnlyCapacity = false, int resizeAlignment = 4)
		{
			return new QuaternionCurve(numberOfKeys, CurveKeyType.SAMPLED, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment);
		}

		/// <summary>
		/// Copy allocates with the source key count and sampling rate first because CopyFrom below
		/// refuses curves whose key count or sampling rate differ.
		/// </summary>
		public IAnimationCurve Copy()
		{
			var newCurve = new QuaternionCurve(keyCount, keyType, startTime, samplingRate);
			newCurve.CopyFrom(this);
			return newCurve;
		}

		public void Allocate(int numberOfKeys, TimeLong offsetStartTime,
			double samplingRate = 100d, bool allocateOnlyCapacity = false)
		{
			for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
				values[i].Allocate(numberOfKeys, offsetStartTime, samplingRate, allocateOnlyCapacity);
		}

		/// <summary>
		/// Returns only the x channel's result; the results from the y, z and w calls are
		/// discarded, on the assumption that they match.
		/// </summary>
		int IAnimationCurve.AddKey(TimeLong time, object value)
		{
			var val = (Quaternion)value;
			var result = x.AddKey(time, val.X);
			y.AddKey(time, val.Y);
			z.AddKey(time, val.Z);
			w.AddKey(time, val.W);
			return result;
		}

		public void Clear()
		{
			x.Clear();
			y.Clear();
			z.Clear();
			w.Clear();
		}
		
		/// <summary>
		/// Adds the offset component by component without renormalizing, so adding (0,0,0,1) to a
		/// key of (0,0,0,1) stores (0,0,0,2).
		/// </summary>
		public void AddKeyValue(int index, Quaternion offset)
		{
			x.AddKeyValue(index, offset.X);
			y.AddKeyValue(index, offset.Y);
			z.AddKeyValue(index, offset.Z);
			w.AddKeyValue(index, offset.W);
		}

		public Quaternion Evaluate(TimeLong evalTime)
		{
			TimeLong firstKeyTime = startTime;
			TimeLong lastKeyTime = endTime;
			// Only times inside the key range take the bracketed path; earlier or later times fall
			// through to the per-channel Evaluate below.
			if (evalTime >= firstKeyTime && evalTime <= lastKeyTime)
			{
				// The index found on the x channel is used as the upper key of the bracketing pair
				// for all four channels; when it is 0 there is no key to its left, and the
				// fallback handles the time.
				int rightIndex = x.GetNearestIndex(evalTime);
				int leftIndex = rightIndex - 1;
				if (leftIndex >= 0)
				{
					// Components are interpolated independently, so the blend usually is not unit
					// length; for example, channel values (0,0,0.5,0.5) normalize to about
					// (0,0,0.707,0.707).
					return Quaternion.Normalize(new Quaternion(
						(float)x.EvaluateInternal(evalTime, leftIndex, rightIndex),
						(float)y.EvaluateInternal(evalTime, leftIndex, rightIndex),
						(float)z.EvaluateInternal(evalTime, leftIndex, rightIndex),
						(float)w.EvaluateInternal(evalTime, leftIndex, rightIndex)
						));
				}
			}

			// Fallback for times outside the range or with no left key, still normalized so
			// callers always receive a unit quaternion.
			return Quaternion.Normalize(
				new Quaternion(x.Evaluate(evalTime), y.Evaluate(evalTime), z.Evaluate(evalTime),
					w.Evaluate(evalTime)));
		}

		/// <summary>
		/// In additive mode the curve value is summed into result component by component before
		/// normalizing; for example, (0,0,0,1) plus (0,0,0,1) gives (0,0,0,2), which normalizes
		/// back to (0,0,0,1).
		/// </summary>
		public void Evaluate(ref Quaternion result, TimeLong time, bool isAdditive = false)
		{
			result.X = isAdditive ? result.X + x.Evaluate(time) : x.Evaluate(time);
			result.Y = isAdditive ? result.Y + y.Evaluate(time) : y.Evaluate(time);
			result.Z = isAdditive ? result.Z + z.Evaluate(time) : z.Evaluate(time);
			result.W = isAdditive ? result.W + w.Evaluate(time) : w.Evaluate(time);
			result = Quaternion.Normalize(result);
		}

		public TimeLong GetKeyTime(int index)
		{
			return x.GetKeyTime(index);
		}

		/// <summary>
		/// Returns the raw stored components; unlike Evaluate, no normalization is applied.
		/// </summary>
		public Quaternion GetKeyValue(int index)
		{
			return new Quaternion(x.GetKeyValue(index), y.GetKeyValue(index),
				z.GetKeyValue(index), w.GetKeyValue(index));
		}

		public void GetKeyValue(ref Quaternion result, int index, bool isAdditive = false)
		{
			result.X = isAdditive ? result.X + x.GetKeyValue(index) : x.GetKeyValue(index);
			result.Y = isAdditive ? result.Y + y.GetKeyValue(index) : y.GetKeyValue(index);
			result.Z = isAdditive ? result.Z + z.GetKeyValue(index) : z.GetKeyValue(index);
			result.W = isAdditive ? result.W + w.GetKeyValue(index) : w.GetKeyValue(index);
		}

		public void SetDirty()
		{
			x.SetDirty();
			y.SetDirty();
			z.SetDirty();
			w.SetDirty();
		}

		public void ClearReferences(IAnimationCurve otherCurve)
		{
			x.ClearReferences(otherCurve);
			y.ClearReferences(otherCurve);
			z.ClearReferences(otherCurve);
			w.ClearReferences(otherCurve);
		}

		public void Deserialize()
		{
			x.Deserialize();
			y.Deserialize();
			z.Deserialize();
			w.Deserialize();
 		}

		public void AddKey(TimeLong time, Quaternion value)
		{
			x.AddKey(time, value.X);
			y.AddKey(time, value.Y);
			z.AddKey(time, value.Z);
			w.AddKey(time, value.W);
		}

		public void SetKey(int index, TimeLong time, Quaternion value)
		{
			x.SetKey(index, time, value.X);
			y.SetKey(index, time, value.Y);
			z.SetKey(index, time, value.Z);
			w.SetKey(index, time, value.W);
		}

		public void SetKeyGrow(int index, TimeLong time, Quaternion value)
		{
			x.SetKeyGrow(index, time, value.X);
			y.SetKeyGrow(index, time, value.Y);
			z.SetKeyGrow(index, time, value.Z);
			w.SetKeyGrow(index, time, value.W);
		}

		public void SetKeyTime(int index, TimeLong time)
		{
			x.SetKeyTime(index, time);
			y.SetKeyTime(index, time);
			z.SetKeyTime(index, time);
			w.SetKeyTime(index, time);
		}

		public void SetKeyValue(int index, Quaternion value)
		{
			x.SetKeyValue(index, value.X);
			y.SetKeyValue(index, value.Y);
			z.SetKeyValue(index, value.Z);
			w.SetKeyValue(index, value.W);
		}

		[IgnoreMember] public int bufferKeyCount => x.bufferKeyCount;

		/// <summary>
		/// True only when all four channels have a buffer, which is the guard GetBufferKeyValue
		/// relies on.
		/// </summary>
		public bool HasBuffer()
		{
			return x.HasBuffer() && y.HasBuffer() && z.HasBuffer() && w.HasBuffer();
		}

		public void StoreBuffer()
		{
			x.StoreBuffer();
			y.StoreBuffer();
			z.StoreBuffer();
			w.StoreBuffer();
		}

		public void RestoreFromBuffer(int numberOfFrames)
		{
			x.RestoreFromBuffer(numberOfFrames);
			y.RestoreFromBuffer(numberOfFrames);
			z.RestoreFromBuffer(numberOfFrames);
			w.RestoreFromBuffer(numberOfFrames);
		}

		public void SwapBuffer()
		{
			x.SwapBuffer();
			y.SwapBuffer();
			z.SwapBuffer();
			w.SwapBuffer();
		}

		public void ClearBuffer()
		{
			x.ClearBuffer();
			y.ClearBuffer();
			z.ClearBuffer();
			w.ClearBuffer();
		}

		public void GetBufferKeyValue(ref Quaternion result, int index, bool isAdditive)
		{
			// If any channel lacks a buffer, result is left exactly as the caller passed it.
			if (!HasBuffer())
				return;
            
			// One KeyInfo is reused for all channels; each GetBufferKeyInfo call overwrites value
			// before it is copied out.
			var info = new KeyInfo();
			x.GetBufferKeyInfo(ref info, index);
			result.X = info.value;
			y.GetBufferKeyInfo(ref info, index);
			result.Y = info.value;
			z.GetBufferKeyInfo(ref info, index);
			result.Z = info.value;
			w.GetBufferKeyInfo(ref info, index);
			result.W = info.value;
		}

		/// <summary>
		/// Replaces each channel from the matching source channel; unlike CopyFrom, it does not
		/// compare key count or sampling rate first.
		/// </summary>
		public bool AssignFrom(IAnimationCurve src)
		{
			if (src is QuaternionCurve srcCurve)
			{
				x.AssignFrom(srcCurve.x);
				y.AssignFrom(srcCurve.y);
				z.AssignFrom(srcCurve.z);
				w.AssignFrom(srcCurve.w);
				return true;
			}

			return false;
		}

		public bool CopyFrom(IAnimationCurve src)
		{
			// Rejects a source whose key count or sampling rate differs before checking its type,
			// and leaves this curve unchanged in either failure case.
			if (keyCount != src.keyCount || samplingRate != src.samplingRate)
				return false;
			if (src is QuaternionCurve srcCurve)
			{
				x.CopyFrom(srcCurve.x);
				y.CopyFrom(srcCurve.y);
				z.CopyFrom(srcCurve.z);
				w.CopyFrom(srcCurve.w);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts any ITime to TimeLong through its tick count before evaluating.
		/// </summary>
		object IAnimationCurve.Evaluate(ITime time)
		{
			return Evaluate(new TimeLong(time.GetTicks()));
		}

		/// <summary>
		/// Unboxes into a local, evaluates into that local and reboxes, because a ref to the
		/// unboxed copy would not reach the caller's object; a null or non-Quaternion result throws
		/// on the cast.
		/// </summary>
		void IAnimationCurve.Evaluate(ref object result, ITime time, bool isAdditive)
		{
			var resultValue = (Quaternion)result;
			Evaluate(ref resultValue, new TimeLong(time.GetTicks()), isAdditive);
			result = resultValue;
		}

		void IAnimationCurve.SetKeyValue(int index, object value)
		{
			SetKeyValue(index, (Quaternion)value);
		}

		void IAnimationCurve.AddKeyValue(int index, object offset)
		{
			AddKeyValue(index, (Quaternion)offset);
		}

		object IAnimationCurve.GetKeyValue(int index)
		{
			return GetKeyValue(index);
		}

		void IAnimationCurve.GetKeyValue(ref object result, int index, bool isAdditive)
		{
			var resultValue = (Quaternion)result;
			GetKeyValue(ref resultValue, index, isAdditive);
			result = resultValue;
		}

		public IAnimationCurve DecomposeToEuler(int samplingRate)
		{
			// The key count is the duration in seconds times the rate, rounded; for example, 2 s
			// at 30 gives 60 keys.
			int newKeyCount = (int)Math.Round(duration.GetSecondsDouble() * samplingRate);
			// The sampling period, computed in float and then widened to double.
			double newFrameRate = 1f / samplingRate;

			// A SAMPLED curve allocated with newKeyCount keys, so SetKeyValue can address indices
			// 0 to newKeyCount - 1 directly.
			var vectorCurve = new Vector3Curve(newKeyCount, CurveKeyType.SAMPLED, startTime, samplingRate);

			for (int i = 0; i < newKeyCount; i++)
			{
				// Sample i sits i periods after startTime, and the loop stops at index newKeyCount
				// - 1.
				TimeLong time = startTime + (new TimeLong(i * newFrameRate));
				vectorCurve.SetKeyValue(i, NumericsExtension.ToEuler(Evaluate(time)));
			}

			return vectorCurve;
		}

		public void ComposeFromEuler(FloatCurve srcX, FloatCurve srcY, FloatCurve srcZ, int samplingRate)
		{
			// Uses this curve's duration before reallocation, not the duration of the source
			// curves.
			int newKeyCount = (int)Math.Round(duration.GetSecondsDouble() * samplingRate);
			double newFrameRate = 1f / samplingRate;

			// Resizes all four channels to newKeyCount keys starting at srcX.startTime.
			Allocate(newKeyCount, srcX.startTime, samplingRate);

			for (int i = 0; i < newKeyCount; i++)
			{
				// startTime is read after Allocate, so it reflects the x channel's new start.
				TimeLong time = startTime + (new TimeLong(i * newFrameRate));
				// Each Euler sample from the three sources is converted to a quaternion and
				// written across all four channels.
				SetKeyValue(i, NumericsExtension.Euler(new Vector3(srcX.Evaluate(time),
					srcY.Evaluate(time),
					srcZ.Evaluate(time))));
			}
		}

		public void TrimEnd(TimeLong time)
		{
			x.TrimEnd(time);
			y.TrimEnd(time);
			z.TrimEnd(time);
			w.TrimEnd(time);
		}

		public void MoveKey(int index, TimeLong newTime)
		{
			x.MoveKey(index, newTime);
			y.MoveKey(index, newTime);
			z.MoveKey(index, newTime);
			w.MoveKey(index, newTime);
		}

		/// <summary>
		/// The x channel's index stands for every channel, since all of them share key times.
		/// </summary>
		public int GetNearestIndex(TimeLong time)
		{
			return x.GetNearestIndex(time);
		}

		public bool RemoveKeyAt(int index)
		{
			bool result = true;
			result |= x.RemoveKeyAt(index);
			result |= y.RemoveKeyAt(index);
			result |= z.RemoveKeyAt(index);
			result |= w.RemoveKeyAt(index);
			return result;
		}

		public void ShrinkToCount()
		{
			x.ShrinkToCount();
			y.ShrinkToCount();
			z.ShrinkToCount();
			w.ShrinkToCount();
		}

		/// <summary>
		/// Forwarded to each channel; EndChanges below closes the same four channels in the same
		/// order.
		/// </summary>
		public void BeginChanges()
		{
			x.BeginChanges();
			y.BeginChanges();
			z.BeginChanges();
			w.BeginChanges();
		}

		public void EndChanges()
		{
			x.EndChanges();
			y.EndChanges();
			z.EndChanges();
			w.EndChanges();
		}

		/// <summary>
		/// All four channels receive the same timestamp curve, and the composite's timestamp
		/// properties read it back from x.
		/// </summary>
		public void SetTimestampCurve(IAnimationCurve curve)
		{
			x.SetTimestampCurve(curve);
			y.SetTimestampCurve(curve);
			z.SetTimestampCurve(curve);
			w.SetTimestampCurve(curve);
		}
	}
}
