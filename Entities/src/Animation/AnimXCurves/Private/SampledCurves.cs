/*
 * Implements the sampled curve types, which store only values and derive every key time from a
 * fixed grid on the model. SampledTiming holds the shared time logic: reading, setting and
 * shifting times, plus the end-of-segment search, all expressed through offsetStartTime and
 * samplingPeriod. SampledCurve keeps float values, SampledHalfCurve keeps Half values and
 * SampledByteCurve keeps raw bytes. None of the three stores tangents: SetKeyInfo and SetKeyInfos
 * write only the value, and Sort never reorders, because order is the index. The two float types
 * report linear spans, while the byte type reports step spans.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Entities.Animation.AnimXCurves.Private {
	/// <summary>
	/// Time handling shared by the sampled curves. A sampled key stores no time: key i sits at
	/// offsetStartTime + i * samplingPeriod of the model. Giving the first key a time (SetKey or
	/// AddKeyTime on index 0) or any key a time (SetKeyTime) moves the whole sample grid.
	/// </summary>
	internal static class SampledTiming {
		/// <summary>
		/// With offsetStartTime 1 s and samplingPeriod 0.1 s, key 3 sits at 1.3 s. A negative index
		/// yields zero, as in FullCurve.
		/// </summary>
		public static TimeLong GetKeyTime(IFCurveModel model, int index) {
			if (index < 0) return TimeLong.zero;
			return model.offsetStartTime + model.samplingPeriod * index;
		}

		/// <summary>
		/// Solves for the grid start that puts this index at time. With period 0.5 s, setting key 2
		/// to 5 s moves the start to 4 s, so key 3 then sits at 5.5 s.
		/// </summary>
		public static void SetKeyTime(IFCurveModel model, int index, TimeLong time) {
			model.offsetStartTime = time - model.samplingPeriod * index;
		}

		/// <summary>
		/// Only index 0 shifts the grid, and every other index is ignored. A loop that adds the
		/// same offset to every key therefore moves the grid exactly once.
		/// </summary>
		public static void AddKeyTime(IFCurveModel model, int index, TimeLong offsetTime) {
			if (index == 0) {
				model.offsetStartTime += offsetTime;
			}
		}

		/// <summary>
		/// The key at searchTime, else the first key after it, within [L, R], as the keyed curves
		/// search; -1 without keys.
		/// </summary>
		public static int FindClosestIndexEndOfSegment(IFCurveModel model, TimeLong searchTime, int L, int R) {
			if (model.keyCount == 0)
				return -1;
			// A zero or negative period puts every key at the start time, so L is returned.
			long period = model.samplingPeriod.GetTicks();
			if (period <= 0)
				return L;
			// The search works in ticks relative to the grid start.
			long offset = searchTime.GetTicks() - model.offsetStartTime.GetTicks();
			// Clamps to the range ends before dividing, so a negative offset never reaches the
			// division.
			if (offset <= (long)L * period)
				return L;
			if (offset >= (long)R * period)
				return R;
			// Ceiling division selects the key at or after searchTime. With a period of 100 ticks,
			// offset 250 gives index 3 and offset 300 gives index 3.
			long index = offset / period;
			if (offset % period != 0)
				index++;
			// Clamps the result to [L, R], which also keeps it within int range for the cast.
			return (int)Math.Min(Math.Max(index, L), R);
		}
	}

	/// <summary>
	/// Sampled curve of float keys (4 bytes each), interpolated linearly.
	/// </summary>
	[global::MessagePack.MessagePackObject(false)]
	public class SampledCurve : IFCurveControl {
		/// <summary>
		/// Holds the value buffer and the time grid that every method reads.
		/// </summary>
		[IgnoreMember] private readonly IFCurveModel _curveModel;
		[IgnoreMember] public CurveKeyType keyType => CurveKeyType.SAMPLED;
		public int GetKeySize() => SampledKey.SIZE;

		public SampledCurve(IFCurveModel curveModel) {
			_curveModel = curveModel;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static ref SampledKey Key(byte[] keys, int index) => ref Unsafe.As<byte, SampledKey>(ref keys[index * SampledKey.SIZE]);

		public TimeLong GetKeyTime(int index) => SampledTiming.GetKeyTime(_curveModel, index);
		public float GetKeyValue(int index) => Key(_curveModel.keys, index).value;
		public float GetArrayKeyValue(byte[] arr, int index) => Key(arr, index).value;
		public float GetArrayKeyValue(Span<byte> arr, int index) => Unsafe.As<byte, SampledKey>(ref arr[index * SampledKey.SIZE]).value;
		/// <summary>
		/// The time only matters for index 0, where it moves the grid; for any other index it is
		/// ignored, and the key keeps its grid time.
		/// </summary>
		public void SetKey(int index, TimeLong time, float value) {
			if (index == 0) _curveModel.offsetStartTime = time;
			Key(_curveModel.keys, index).value = value;
		}
		public void SetKeyValue(int index, float value) => Key(_curveModel.keys, index).value = value;
		public void AddKeyValue(int index, float value) => Key(_curveModel.keys, index).value += value;
		public void GetKeyInfo(int index, out TimeLong time, out float value) {
			time = GetKeyTime(index);
			value = GetKeyValue(index);
		}
		/// <summary>
		/// Setting linearInterpolation makes KeyInfo.GetSpanInterpolationMethod report Linear; the
		/// tangent fields of info are left as they were.
		/// </summary>
		public void GetKeyInfo(int index, ref KeyInfo info) {
			info.index = index;
			info.time = GetKeyTime(index);
			info.value = GetKeyValue(index);
			info.linearInterpolation = true;
		}
		/// <summary>
		/// Only the value is kept; time, tangents and the linear flag in info are dropped.
		/// </summary>
		public void SetKeyInfo(int index, ref KeyInfo info) => SetKeyValue(index, info.value);
		public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < length; ++i) GetKeyInfo(i + startIndex, ref keyInfos[i]);
		}
		public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < indices.Length; ++i) GetKeyInfo(indices[i], ref keyInfos[i]);
		}
		public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < indices.Length; ++i) keyInfos[i].time = GetKeyTime(indices[i]);
		}
		public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < length; ++i) SetKeyValue(i + startIndex, keyInfos[i].value);
		}
		/// <summary>
		/// No tangents are stored, so both come back as Tangent.zero.
		/// </summary>
		public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut) {
			tanIn = Tangent.zero;
			tanOut = Tangent.zero;
		}
		public void AddKeyTime(int index, TimeLong offsetTime) => SampledTiming.AddKeyTime(_curveModel, index, offsetTime);
		public void SetKeyTime(int index, TimeLong time) => SampledTiming.SetKeyTime(_curveModel, index, time);
		/// <summary>
		/// Sampled keys are in time order by their index already.
		/// </summary>
		public void Sort() => _curveModel.UpdateCapacityOfKeys();
		/// <summary>
		/// Returns the model's stored rate rather than measuring key times as FullCurve does.
		/// </summary>
		public double CalculateSamplingRate() => _curveModel.samplingRate;
		public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R) =>
			SampledTiming.FindClosestIndexEndOfSegment(_curveModel, searchTime, L, R);
	}

	/// <summary>
	/// Sampled curve of half-precision keys (2 bytes each), interpolated linearly.
	/// </summary>
	[global::MessagePack.MessagePackObject(false)]
	public class SampledHalfCurve : IFCurveControl {
		[IgnoreMember] private readonly IFCurveModel _curveModel;
		[IgnoreMember] public CurveKeyType keyType => CurveKeyType.SAMPLED_HALF;
		public int GetKeySize() => SampledHalfKey.SIZE;

		public SampledHalfCurve(IFCurveModel curveModel) {
			_curveModel = curveModel;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static ref SampledHalfKey Key(byte[] keys, int index) => ref Unsafe.As<byte, SampledHalfKey>(ref keys[index * SampledHalfKey.SIZE]);

		public TimeLong GetKeyTime(int index) => SampledTiming.GetKeyTime(_curveModel, index);
		/// <summary>
		/// Widening from Half to float is exact.
		/// </summary>
		public float GetKeyValue(int index) => (float)Key(_curveModel.keys, index).value;
		public float GetArrayKeyValue(byte[] arr, int index) => (float)Key(arr, index).value;
		public float GetArrayKeyValue(Span<byte> arr, int index) => (float)Unsafe.As<byte, SampledHalfKey>(ref arr[index * SampledHalfKey.SIZE]).value;
		public void SetKey(int index, TimeLong time, float value) {
			if (index == 0) _curveModel.offsetStartTime = time;
			// Set rounds to half precision; values beyond 65504 in magnitude become infinity.
			Key(_curveModel.keys, index).value.Set(value);
		}
		public void SetKeyValue(int index, float value) => Key(_curveModel.keys, index).value.Set(value);
		/// <summary>
		/// Adds in float and rounds once. Small increments can vanish: at 2048 the half spacing is
		/// 2, so adding 0.5 leaves 2048.
		/// </summary>
		public void AddKeyValue(int index, float value) {
			ref SampledHalfKey key = ref Key(_curveModel.keys, index);
			key.value.Set(value + (float)key.value);
		}
		public void GetKeyInfo(int index, out TimeLong time, out float value) {
			time = GetKeyTime(index);
			value = GetKeyValue(index);
		}
		/// <summary>
		/// Reports linear spans, as SampledCurve does.
		/// </summary>
		public void GetKeyInfo(int index, ref KeyInfo info) {
			info.index = index;
			info.time = GetKeyTime(index);
			info.value = GetKeyValue(index);
			info.linearInterpolation = true;
		}
		public void SetKeyInfo(int index, ref KeyInfo info) => SetKeyValue(index, info.value);
		public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < length; ++i) GetKeyInfo(i + startIndex, ref keyInfos[i]);
		}
		public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < indices.Length; ++i) GetKeyInfo(indices[i], ref keyInfos[i]);
		}
		public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < indices.Length; ++i) keyInfos[i].time = GetKeyTime(indices[i]);
		}
		public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < length; ++i) SetKeyValue(i + startIndex, keyInfos[i].value);
		}
		public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut) {
			tanIn = Tangent.zero;
			tanOut = Tangent.zero;
		}
		public void AddKeyTime(int index, TimeLong offsetTime) => SampledTiming.AddKeyTime(_curveModel, index, offsetTime);
		public void SetKeyTime(int index, TimeLong time) => SampledTiming.SetKeyTime(_curveModel, index, time);
		public void Sort() => _curveModel.UpdateCapacityOfKeys();
		public double CalculateSamplingRate() => _curveModel.samplingRate;
		public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R) =>
			SampledTiming.FindClosestIndexEndOfSegment(_curveModel, searchTime, L, R);
	}

	/// <summary>
	/// Sampled step curve of byte keys (1 byte each), like SmallByteCurve without times: flags
	/// such as foot locks.
	/// </summary>
	[global::MessagePack.MessagePackObject(false)]
	public class SampledByteCurve : IFCurveControl {
		[IgnoreMember] private readonly IFCurveModel _curveModel;
		[IgnoreMember] public CurveKeyType keyType => CurveKeyType.SAMPLED_BYTE;
		public int GetKeySize() => SampledByteKey.SIZE;

		public SampledByteCurve(IFCurveModel curveModel) {
			_curveModel = curveModel;
		}

		public TimeLong GetKeyTime(int index) => SampledTiming.GetKeyTime(_curveModel, index);
		/// <summary>
		/// Each key is one raw byte read straight from the model buffer, giving values from 0 to
		/// 255.
		/// </summary>
		public float GetKeyValue(int index) => _curveModel.keys[index * SampledByteKey.SIZE];
		public float GetArrayKeyValue(byte[] arr, int index) => arr[index * SampledByteKey.SIZE];
		public float GetArrayKeyValue(Span<byte> arr, int index) => arr[index * SampledByteKey.SIZE];
		/// <summary>
		/// The cast truncates toward zero, as in SmallByteCurve.SetKey.
		/// </summary>
		public void SetKey(int index, TimeLong time, float value) {
			if (index == 0) _curveModel.offsetStartTime = time;
			_curveModel.keys[index * SampledByteKey.SIZE] = (byte)value;
		}
		public void SetKeyValue(int index, float value) => _curveModel.keys[index * SampledByteKey.SIZE] = (byte)value;
		/// <summary>
		/// The addend is cast to byte first, so 1.7 adds 1, and in an unchecked context the sum
		/// wraps: 250 plus 10 stores 4.
		/// </summary>
		public void AddKeyValue(int index, float value) => _curveModel.keys[index * SampledByteKey.SIZE] += (byte)value;
		public void GetKeyInfo(int index, out TimeLong time, out float value) {
			time = GetKeyTime(index);
			value = GetKeyValue(index);
		}
		/// <summary>
		/// Step keys report no interpolation and Step tangents, as SmallByteCurve does.
		/// </summary>
		public void GetKeyInfo(int index, ref KeyInfo info) {
			// With linear false and a Step out tangent, GetSpanInterpolationMethod reports Step.
			// Only the tangent types are set, so their x and y keep their earlier values.
			info.index = index;
			info.time = GetKeyTime(index);
			info.value = GetKeyValue(index);
			info.linearInterpolation = false;
			info.tanIn.type = TangentType.Step;
			info.tanOut.type = TangentType.Step;
		}
		/// <summary>
		/// The cast truncates toward zero, as in SmallByteCurve.SetKeyInfo.
		/// </summary>
		public void SetKeyInfo(int index, ref KeyInfo info) {
			_curveModel.keys[index * SampledByteKey.SIZE] = (byte)info.value;
		}
		public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < length; ++i) GetKeyInfo(i + startIndex, ref keyInfos[i]);
		}
		public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < indices.Length; ++i) GetKeyInfo(indices[i], ref keyInfos[i]);
		}
		public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			for (int i = 0; i < indices.Length; ++i) keyInfos[i].time = GetKeyTime(indices[i]);
		}
		public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			// Goes through SetKeyInfo per key, so each value gets the same byte cast.
			for (int i = 0; i < length; ++i) SetKeyInfo(i + startIndex, ref keyInfos[i]);
		}
		/// <summary>
		/// Returns Tangent.zero; the Step types appear only through GetKeyInfo.
		/// </summary>
		public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut) {
			tanIn = Tangent.zero;
			tanOut = Tangent.zero;
		}
		/// <summary>
		/// Shifts the grid only when index is 0, as in the other sampled curves.
		/// </summary>
		public void AddKeyTime(int index, TimeLong offsetTime) => SampledTiming.AddKeyTime(_curveModel, index, offsetTime);
		public void SetKeyTime(int index, TimeLong time) => SampledTiming.SetKeyTime(_curveModel, index, time);
		public void Sort() => _curveModel.UpdateCapacityOfKeys();
		/// <summary>
		/// The rate comes from the model, not from key times.
		/// </summary>
		public double CalculateSamplingRate() => _curveModel.samplingRate;
		public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R) =>
			SampledTiming.FindClosestIndexEndOfSegment(_curveModel, searchTime, L, R);
	}
}
