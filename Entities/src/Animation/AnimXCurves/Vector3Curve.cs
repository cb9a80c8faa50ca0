/*
 * Stores a Vector3 animation curve as three parallel FloatCurve channels for X, Y and Z, and
 * implements IAnimationCurve by sending each mutation to all three channels in x, y, z order.
 * Read-only state such as key type, key count, timing and sampling rate comes from the x channel
 * only, so the channels are expected to keep matching keys. Evaluation is plain per-component with
 * no normalization. The explicit interface members box and unbox Vector3 values around the typed
 * overloads.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves.Private;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
	[MessagePackObject]
	public class Vector3Curve : IAnimationCurve
	{
		public const int NUMBER_OF_CHANNELS = 3;

		/// <summary>
		/// Serialized under key 2, after the channel array's key 1.
		/// </summary>
		[Key(2)] public string path { get; private set; }

		public void SetPath(string newPath)
		{
			path = newPath;
			
			x.SetPath(newPath);
			y.SetPath(newPath);
			z.SetPath(newPath);
		}

		/// <summary>
		/// Indices 0 to 2 hold X, Y and Z, matching the accessors and the channel number each
		/// constructor assigns.
		/// </summary>
		[Key(1)] public readonly FloatCurve[] values = new FloatCurve[NUMBER_OF_CHANNELS];

		[IgnoreMember] public FloatCurve x => values[0];

		[IgnoreMember] public FloatCurve y => values[1];

		[IgnoreMember] public FloatCurve z => values[2];

		[IgnoreMember] public CurveKeyType keyType => x.keyType;

		[IgnoreMember] public bool IsSampled => x.IsSampled;

		public Type GetTimeType() => typeof(TimeLong);

		public Type GetValueType() => typeof(Vector3);

		/// <summary>
		/// The composite reports channel 0, while its channels carry 0 to 2.
		/// </summary>
		[IgnoreMember] public int channel => 0;

		[IgnoreMember] public int channelCount => NUMBER_OF_CHANNELS;

		/// <summary>
		/// Only indices 0 to 2 are valid; any other index throws IndexOutOfRangeException.
		/// </summary>
		public IAnimationCurve GetChannelCurve(int index) => values[index];

		[IgnoreMember] public IAnimationCurve timestampCurve => x.timestampCurve;

		[Obsolete("Do not rely on serialized hashcodes! Use isTimestampCurveAssigned instead.")]
		[IgnoreMember]
		public int timestampCurvePath => x.timestampCurvePath;

		[IgnoreMember] public bool IsTimestampCurveAssigned => x.IsTimestampCurveAssigned;

		[IgnoreMember] public int keyCount => values[0].keyCount;

		[IgnoreMember] public double samplingRate => x.samplingRate;

		[IgnoreMember] public TimeLong duration => x.duration;

		[IgnoreMember] public TimeLong startTime => x.startTime;

		[IgnoreMember] public TimeLong endTime => x.endTime;
		
		/// <summary>
		/// Serializer-only constructor that creates no channels, so x, y and z depend on
		/// deserialization filling values.
		/// </summary>
		[SerializationConstructor]
		Vector3Curve()
		{
		}

		public Vector3Curve(int numberOfKeys, CurveKeyType keyType, bool allocateOnlyCapacity = false,
			int resizeAlignment = 1)
		{
			for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
				values[i] = new FloatCurve(numberOfKeys, keyType, allocateOnlyCapacity, resizeAlignment)
					{ channel = i };
		}

		public Vector3Curve(int numberOfKeys, CurveKeyType keyType, TimeLong offsetStartTime,
			double samplingRate = 100d, bool allocateOnlyCapacity = false,
			int resizeAlignment = 1)
		{
			for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
				values[i] = new FloatCurve(numberOfKeys, keyType, offsetStartTime, samplingRate, allocateOnlyCapacity,
						resizeAlignment)
					{ channel = i };
		}

		/// <summary>
		/// SMALL curve starting at TimeLong.zero at rate 100, using a resize alignment of 4 rather
		/// than the constructors' default of 1.
		/// </summary>
		public static Vector3Curve Small(int numberOfKeys = 0, bool allocateOnlyCapacity = false,
			int resizeAlignment = 4)
		{
			return new Vector3Curve(numberOfKeys, CurveKeyType.SMALL, TimeLong.zero,
				100d,
				allocateOnlyCapacity, resizeAlignment);
		}

		public static Vector3Curve Sampled(int numberOfKeys, TimeLong startTime, double samplingRate,
			bool allocateOnlyCapacity = false, int resizeAlignment = 4)
		{
			return new Vector3Curve(numberOfKeys, CurveKeyType.SAMPLED, startTime, samplingRate,
				allocateOnlyCapacity, resizeAlignment);
		}

		/// <summary>
		/// Only the key count and key type are passed to the constructor; whatever start time and
		/// sampling rate the copy ends with comes from each FloatCurve.CopyFrom.
		/// </summary>
		public IAnimationCurve Copy()
		{
			var newCurve = new Vector3Curve(keyCount, keyType);
			newCurve.CopyFrom(this);
			return newCurve;
		}

		public void Allocate(int numberOfKeys, TimeLong offsetStartTime,
			double samplingRate, bool allocateOnlyCapacity = false)
		{
			for (int i = 0; i < NUMBER_OF_CHANNELS; i++)
				values[i].Allocate(numberOfKeys, offsetStartTime, samplingRate, allocateOnlyCapacity);
		}

		/// <summary>
		/// Returns only the x channel's result and ignores the results from y and z.
		/// </summary>
		int IAnimationCurve.AddKey(TimeLong time, object value)
		{
			var vector3Value = (Vector3)value;
			int result = x.AddKey(time, vector3Value.X);
			y.AddKey(time, vector3Value.Y);
			z.AddKey(time, vector3Value.Z);
			return result;
		}

		public void Clear()
		{
			x.Clear();
			y.Clear();
			z.Clear();
		}
		
		/// <summary>
		/// Forwards the same index and time to each channel so their key times stay aligned.
		/// </summary>
		public void AddKeyTime(int index, TimeLong time)
		{
			x.AddKeyTime(index, time);
			y.AddKeyTime(index, time);
			z.AddKeyTime(index, time);
		}
        
		public void AddKeyValue(int index, Vector3 offset)
		{
			x.AddKeyValue(index, offset.X);
			y.AddKeyValue(index, offset.Y);
			z.AddKeyValue(index, offset.Z);
		}

		/// <summary>
		/// Each channel is evaluated on its own at the same time, and the vector is returned as is.
		/// </summary>
		public Vector3 Evaluate(TimeLong time)
		{
			return new Vector3(x.Evaluate(time), y.Evaluate(time), z.Evaluate(time));
		}

		/// <summary>
		/// In additive mode the curve value is summed into result; for example, result (1,2,3) plus
		/// a curve value (0.5,0,0) gives (1.5,2,3).
		/// </summary>
		public void Evaluate(ref Vector3 result, TimeLong time, bool isAdditive = false)
		{
			result.X = isAdditive ? result.X + x.Evaluate(time) : x.Evaluate(time);
			result.Y = isAdditive ? result.Y + y.Evaluate(time) : y.Evaluate(time);
			result.Z = isAdditive ? result.Z + z.Evaluate(time) : z.Evaluate(time);
		}

		public TimeLong GetKeyTime(int index)
		{
			return x.GetKeyTime(index);
		}

		public Vector3 GetKeyValue(int index)
		{
			return new Vector3(x.GetKeyValue(index), y.GetKeyValue(index), z.GetKeyValue(index));
		}

		/// <summary>
		/// Reads stored key components, summing them into result in additive mode just as Evaluate
		/// does.
		/// </summary>
		public void GetKeyValue(ref Vector3 result, int index, bool isAdditive = false)
		{
			result.X = isAdditive ? result.X + x.GetKeyValue(index) : x.GetKeyValue(index);
			result.Y = isAdditive ? result.Y + y.GetKeyValue(index) : y.GetKeyValue(index);
			result.Z = isAdditive ? result.Z + z.GetKeyValue(index) : z.GetKeyValue(index);
		}

		public void SetDirty()
		{
			x.SetDirty();
			y.SetDirty();
			z.SetDirty();
		}

		public void ClearReferences(IAnimationCurve otherCurve)
		{
			x.ClearReferences(otherCurve);
			y.ClearReferences(otherCurve);
			z.ClearReferences(otherCurve);
		}

		public void Deserialize()
		{
			x.Deserialize();
			y.Deserialize();
			z.Deserialize();
		}

		public void AddKey(TimeLong time, Vector3 value)
		{
			x.AddKey(time, value.X);
			y.AddKey(time, value.Y);
			z.AddKey(time, value.Z);
		}

		public void SetKey(int index, TimeLong time, Vector3 value)
		{
			x.SetKey(index, time, value.X);
			y.SetKey(index, time, value.Y);
			z.SetKey(index, time, value.Z);
		}

		public void SetKeyGrow(int index, TimeLong time, Vector3 value)
		{
			x.SetKeyGrow(index, time, value.X);
			y.SetKeyGrow(index, time, value.Y);
			z.SetKeyGrow(index, time, value.Z);
		}

		public void SetKeyTime(int index, TimeLong time)
		{
			x.SetKeyTime(index, time);
			y.SetKeyTime(index, time);
			z.SetKeyTime(index, time);
		}

		public void SetKeyValue(int index, Vector3 value)
		{
			x.SetKeyValue(index, value.X);
			y.SetKeyValue(index, value.Y);
			z.SetKeyValue(index, value.Z);
		}

		/// <summary>
		/// Behaves like the by-value overload; value is passed by reference and only read.
		/// </summary>
		public void SetKeyValue(int index, ref Vector3 value)
		{
			x.SetKeyValue(index, value.X);
			y.SetKeyValue(index, value.Y);
			z.SetKeyValue(index, value.Z);
		}

		[IgnoreMember] public int bufferKeyCount => x.bufferKeyCount;

		/// <summary>
		/// True only when all three channels have a buffer, which GetBufferKeyValue checks before
		/// reading.
		/// </summary>
		public bool HasBuffer()
		{
			return x.HasBuffer() && y.HasBuffer() && z.HasBuffer();
		}

		public void StoreBuffer()
		{
			x.StoreBuffer();
			y.StoreBuffer();
			z.StoreBuffer();
		}

		public void RestoreFromBuffer(int numberOfFrames)
		{
			x.RestoreFromBuffer(numberOfFrames);
			y.RestoreFromBuffer(numberOfFrames);
			z.RestoreFromBuffer(numberOfFrames);
		}

		public void SwapBuffer()
		{
			x.SwapBuffer();
			y.SwapBuffer();
			z.SwapBuffer();
		}

		public void ClearBuffer()
		{
			x.ClearBuffer();
			y.ClearBuffer();
			z.ClearBuffer();
		}

		public void GetBufferKeyValue(ref Vector3 result, int index, bool isAdditive)
		{
			// If any channel lacks a buffer, result is returned untouched.
			if (!HasBuffer())
				return;
            
			// One KeyInfo is reused, and each GetBufferKeyInfo call overwrites value before it is
			// copied out.
			var info = new KeyInfo();
			x.GetBufferKeyInfo(ref info, index);
			result.X = info.value;
			y.GetBufferKeyInfo(ref info, index);
			result.Y = info.value;
			z.GetBufferKeyInfo(ref info, index);
			result.Z = info.value;
		}

		/// <summary>
		/// Accepts only another Vector3Curve and returns false for any other curve type, leaving
		/// this curve unchanged.
		/// </summary>
		public bool AssignFrom(IAnimationCurve src)
		{
			if (src is Vector3Curve srcCurve)
			{
				x.AssignFrom(srcCurve.x);
				y.AssignFrom(srcCurve.y);
				z.AssignFrom(srcCurve.z);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Checks only the source type; unlike QuaternionCurve.CopyFrom, it does not compare key
		/// count or sampling rate here.
		/// </summary>
		public bool CopyFrom(IAnimationCurve src)
		{
			if (src is Vector3Curve srcCurve)
			{
				x.CopyFrom(srcCurve.x);
				y.CopyFrom(srcCurve.y);
				z.CopyFrom(srcCurve.z);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Converts any ITime to TimeLong through its tick count.
		/// </summary>
		object IAnimationCurve.Evaluate(ITime time)
		{
			return Evaluate(new TimeLong(time.GetTicks()));
		}

		/// <summary>
		/// Unboxes into a local, evaluates into it and reboxes so the caller's object sees the new
		/// value; a null or non-Vector3 result throws on the cast.
		/// </summary>
		void IAnimationCurve.Evaluate(ref object result, ITime time, bool isAdditive)
		{
			var resultValue = (Vector3)result;
			Evaluate(ref resultValue, new TimeLong(time.GetTicks()), isAdditive);
			result = resultValue;
		}

		void IAnimationCurve.SetKeyValue(int index, object value)
		{
			SetKeyValue(index, (Vector3)value);
		}

		void IAnimationCurve.AddKeyValue(int index, object offset)
		{
			AddKeyValue(index, (Vector3)offset);
		}

		/// <summary>
		/// The Vector3 is boxed on return.
		/// </summary>
		object IAnimationCurve.GetKeyValue(int index)
		{
			return GetKeyValue(index);
		}

		void IAnimationCurve.GetKeyValue(ref object result, int index, bool isAdditive)
		{
			var resultValue = (Vector3)result;
			GetKeyValue(ref resultValue, index, isAdditive);
			result = resultValue;
		}

		public void TrimEnd(TimeLong time)
		{
			x.TrimEnd(time);
			y.TrimEnd(time);
			z.TrimEnd(time);
		}

		public void MoveKey(int index, TimeLong newTime)
		{
			x.MoveKey(index, newTime);
			y.MoveKey(index, newTime);
			z.MoveKey(index, newTime);
		}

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
			return result;
		}

		public void ShrinkToCount()
		{
			x.ShrinkToCount();
			y.ShrinkToCount();
			z.ShrinkToCount();
		}

		/// <summary>
		/// Forwarded to each channel; EndChanges below closes the same three channels in the same
		/// order.
		/// </summary>
		public void BeginChanges()
		{
			x.BeginChanges();
			y.BeginChanges();
			z.BeginChanges();
		}

		public void EndChanges()
		{
			x.EndChanges();
			y.EndChanges();
			z.EndChanges();
		}

		/// <summary>
		/// All three channels share one timestamp curve, which the composite reads back from x.
		/// </summary>
		public void SetTimestampCurve(IAnimationCurve curve)
		{
			x.SetTimestampCurve(curve);
			y.SetTimestampCurve(curve);
			z.SetTimestampCurve(curve);
		}
	}
}
