/*
 * Stores the keys of a curve whose every key carries time, value, both tangents and a linear flag.
 * The keys live as 24-byte FullKey records packed into the byte buffer of an IFCurveModel. Each
 * accessor reinterprets that buffer in place, so reads and writes go straight to the model's bytes
 * with no copy. Read and Write convert between a FullKey and the KeyInfo that callers exchange,
 * narrowing tangents to half precision on the way in. Sort, the end-of-segment binary search and
 * the sampling rate estimate work over the first keyCount keys and expect them in time order.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Entities.Animation.AnimXCurves.Private {
	/// <summary>
	/// Pack = 4: the 8-byte TimeLong, the 4-byte float value, both tangents as half-precision
	/// (x, y) pairs (8 bytes), the two tangent types, the linear flag and one spare byte, which is
	/// 24.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	[MessagePack.MessagePackObject]
	internal struct FullKey
	{
		/// <summary>
		/// Key and MemoryMarshal.Cast step through the buffer by this size, so it must match the
		/// struct's real layout or every key past index 0 is read at the wrong offset.
		/// </summary>
		internal const int SIZE = 24;

		/// <summary>
		/// Timestamp field in micro-seconds.
		/// </summary>
		[MessagePack.Key(0)] public TimeLong timestamp;
		/// <summary>
		/// A full-precision float, unlike the tangents below.
		/// </summary>
		[MessagePack.Key(1)] public float value;
		/// <summary>
		/// Tangent components are stored as Half, so a float tangent does not round-trip exactly:
		/// 0.1 comes back as 0.0999755859375.
		/// </summary>
		[MessagePack.Key(2)] public Half tanInX;
		[MessagePack.Key(3)] public Half tanInY;
		[MessagePack.Key(4)] public Half tanOutX;
		[MessagePack.Key(5)] public Half tanOutY;
		/// <summary>
		/// Tangent types are kept as single bytes and cast back to TangentType on read.
		/// </summary>
		[MessagePack.Key(6)] public byte tanInType;
		[MessagePack.Key(7)] public byte tanOutType;
		[MessagePack.Key(8)] public byte linearInterpolation;
		/// <summary>
		/// Not read or written by this code; Write leaves it as it was.
		/// </summary>
		[MessagePack.Key(9)] public byte reserved;

		/// <summary>
		/// Builds a new Tangent on each access, widening the halves to float, which is exact.
		/// </summary>
		[MessagePack.IgnoreMember] public Tangent TangentIn => new Tangent { type = (TangentType)tanInType, x = (float)tanInX, y = (float)tanInY };
		[MessagePack.IgnoreMember] public Tangent TangentOut => new Tangent { type = (TangentType)tanOutType, x = (float)tanOutX, y = (float)tanOutY };

		/// <summary>
		/// Changes the six tangent fields only; time, value and the linear flag are left as they
		/// were.
		/// </summary>
		public void SetTangents(Tangent tanIn, Tangent tanOut)
		{
			tanInX = (Half)tanIn.x;
			tanInY = (Half)tanIn.y;
			tanInType = (byte)tanIn.type;
			tanOutX = (Half)tanOut.x;
			tanOutY = (Half)tanOut.y;
			tanOutType = (byte)tanOut.type;
		}
	}

	/// <summary>
	/// Curve whose key is a TimeLong and a float plus its tangents and linear flag, so spans can be
	/// curved (see KeyInfo.GetSpanInterpolationMethod). Each key takes 24 bytes. SetKey writes time
	/// and value only; a new key's tangents are zero (Global) until SetKeyInfo gives them.
	/// </summary>
	[global::MessagePack.MessagePackObject(false)]
	public class FullCurve : IFCurveControl {
		#region Custom
		/// <summary>
		/// Compares raw ticks, like SmallCurve.
		/// </summary>
		private class FullKeyComparer : IComparer {
			/// <summary>
			/// Unboxes both keys and compares their tick counts. Array.Sort is not stable, so keys
			/// with equal ticks may change order.
			/// </summary>
			int IComparer.Compare(System.Object x, System.Object y) {
				long x0 = ((FullKey)x).timestamp.GetTicks();
				long y0 = ((FullKey)y).timestamp.GetTicks();
				return x0.CompareTo(y0);
			}
		}
		#endregion
		/// <summary>
		/// Owns the key buffer and keyCount. Every accessor reads _curveModel.keys afresh, so a
		/// buffer the model swaps in is picked up on the next call.
		/// </summary>
		[IgnoreMember] private readonly IFCurveModel _curveModel;
		[IgnoreMember] public CurveKeyType keyType => CurveKeyType.FULL;
		public int GetKeySize() => FullKey.SIZE;

		public FullCurve(IFCurveModel curveModel) {
			_curveModel = curveModel;
		}

		/// <summary>
		/// Index 3 maps to byte offset 72. The returned ref aliases the model's buffer, so
		/// assignments through it change the stored key.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private ref FullKey Key(byte[] keys, int index) => ref Unsafe.As<byte, FullKey>(ref keys[index * FullKey.SIZE]);

		public TimeLong GetKeyTime(int index) {
			// A negative index, such as -1 from a failed search or KeyInfo.invalid, yields
			// TimeLong.zero instead of touching the buffer.
			if (index < 0) return TimeLong.zero;
			return Key(_curveModel.keys, index).timestamp;
		}
		#region Value
		public float GetKeyValue(int index) => Key(_curveModel.keys, index).value;
		public float GetArrayKeyValue(byte[] arr, int index) => Key(arr, index).value;
		/// <summary>
		/// Same offset arithmetic as Key, over a span instead of an array.
		/// </summary>
		public float GetArrayKeyValue(Span<byte> arr, int index) {
			return Unsafe.As<byte, FullKey>(ref arr[index * FullKey.SIZE]).value;
		}
		/// <summary>
		/// An existing key moved with SetKey keeps its tangents and linear flag.
		/// </summary>
		public void SetKey(int index, TimeLong time, float value) {
			ref FullKey key = ref Key(_curveModel.keys, index);
			key.timestamp = time;
			key.value = value;
		}
		public void SetKeyValue(int index, float value) {
			Key(_curveModel.keys, index).value = value;
		}
		/// <summary>
		/// Adds in float precision directly in the buffer.
		/// </summary>
		public void AddKeyValue(int index, float value) {
			Key(_curveModel.keys, index).value += value;
		}
		#endregion
		/// <summary>
		/// Reads only time and value, skipping the tangent conversion of the KeyInfo overload.
		/// </summary>
		public void GetKeyInfo(int index, out TimeLong time, out float value) {
			ref FullKey key = ref Key(_curveModel.keys, index);
			time = key.timestamp;
			value = key.value;
		}
		public void GetKeyInfo(int index, ref KeyInfo info) {
			Read(ref Key(_curveModel.keys, index), index, ref info);
		}
		/// <summary>
		/// info.index is ignored; the target key is chosen by the index parameter.
		/// </summary>
		public void SetKeyInfo(int index, ref KeyInfo info) {
			Write(ref Key(_curveModel.keys, index), ref info);
		}
		#region Batch
		/// <summary>
		/// The cast views the whole buffer as FullKey records. keyInfos[i] receives key startIndex
		/// + i, with that absolute index stored in its index field.
		/// </summary>
		public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, FullKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < length; ++i) {
				Read(ref keys[i + startIndex], i + startIndex, ref keyInfos[i]);
			}
		}
		/// <summary>
		/// The output is parallel to indices, which may come in any order or repeat.
		/// </summary>
		public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, FullKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < indices.Length; ++i) {
				Read(ref keys[indices[i]], indices[i], ref keyInfos[i]);
			}
		}
		/// <summary>
		/// Only the time field of each KeyInfo is written; its other fields keep their earlier
		/// contents.
		/// </summary>
		public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, FullKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < indices.Length; ++i) {
				keyInfos[i].time = keys[indices[i]].timestamp;
			}
		}
		/// <summary>
		/// Writes keyInfos[0..length) to keys startIndex onward, one for one.
		/// </summary>
		public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, FullKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < length; ++i) {
				Write(ref keys[i + startIndex], ref keyInfos[i]);
			}
		}
		#endregion
		private static void Read(ref FullKey key, int index, ref KeyInfo info) {
			info.index = index;
			info.time = key.timestamp;
			info.value = key.value;
			info.tanIn = key.TangentIn;
			info.tanOut = key.TangentOut;
			// Any nonzero byte counts as linear, although Write only ever stores 0 or 1.
			info.linearInterpolation = key.linearInterpolation != 0;
		}
		private static void Write(ref FullKey key, ref KeyInfo info) {
			key.timestamp = info.time;
			key.value = info.value;
			// Tangents lose precision here, as they are narrowed to Half.
			key.SetTangents(info.tanIn, info.tanOut);
			key.linearInterpolation = info.linearInterpolation ? (byte)1 : (byte)0;
		}
		public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut) {
			ref FullKey key = ref Key(_curveModel.keys, index);
			tanIn = key.TangentIn;
			tanOut = key.TangentOut;
		}
		/// <summary>
		/// Moving one key's time can break time order; Sort, or a caller that keeps order, must
		/// follow before searching.
		/// </summary>
		public void AddKeyTime(int index, TimeLong offsetTime) {
			Key(_curveModel.keys, index).timestamp += offsetTime;
		}
		public void SetKeyTime(int index, TimeLong time) {
			Key(_curveModel.keys, index).timestamp = time;
		}
		/// <summary>
		/// Copies the first keyCount records to a managed array, sorts them by ticks and copies
		/// them back over the start of the buffer. Records past keyCount are not touched.
		/// </summary>
		public void Sort() {
			var keys = MemoryMarshal.Cast<byte, FullKey>((Span<byte>)_curveModel.keys);
			FullKey[] sortKeys = keys.Slice(0, _curveModel.keyCount).ToArray();
			Array.Sort(sortKeys, new FullKeyComparer());
			new Span<FullKey>(sortKeys).CopyTo(keys);
			_curveModel.UpdateCapacityOfKeys();
		}
		/// <summary>
		/// Same search as SmallCurve: the key at searchTime, else the first key after it, within
		/// [L, R]; -1 without keys.
		/// </summary>
		public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R) {
			// Expects keys sorted by time and L and R to be valid key indices with L <= R.
			Span<FullKey> keys = MemoryMarshal.Cast<byte, FullKey>((Span<byte>)_curveModel.keys);
			int count = _curveModel.keyCount;
			if (count == 0)
				return -1;
			// Times outside [keys[L], keys[R]] clamp to the range ends, so the loop below only
			// runs for keys[L] < searchTime < keys[R].
			if (searchTime <= keys[L].timestamp)
				return L;
			if (searchTime >= keys[R].timestamp)
				return R;
			// Example with key times 0, 10, 20, 30, search 15, L 0 and R 3: m is 1, 10 < 15 moves
			// L to 2, then keys[2] = 20 > 15 returns 2. A search for exactly 20 returns 2 from the
			// equality branch.
			while (L <= R) {
				int m = (L + R) / 2;
				TimeLong mTime = keys[m].timestamp;
				if (mTime < searchTime) {
					L = m + 1;
				} else if (mTime > searchTime) {
					R = m - 1;
				} else {
					return m;
				}
				// After each narrowing step, if the midpoint lies at or before searchTime and the
				// next key lies after it, that next key is the answer. The check is bounded by
				// count, not by R.
				if (mTime <= searchTime && m + 1 < count && keys[m + 1].timestamp > searchTime) {
					return m + 1;
				}
			}
			return -1;
		}
		/// <summary>
		/// Like SmallCurve, from the keys within 5 seconds of the first key; 0 with fewer than two
		/// keys.
		/// </summary>
		public double CalculateSamplingRate() {
			// Uses only the keys up to and including the last one within 5 seconds of key 0, and
			// stops at the first key beyond that, which assumes time order.
			Span<FullKey> keys = MemoryMarshal.Cast<byte, FullKey>((Span<byte>)_curveModel.keys);
			int count = _curveModel.keyCount;
			if (count < 2)
				return 0;
			double initialTime = keys[0].timestamp.GetSecondsDouble();
			int timesLength = 1;
			for (int index = 1; index < count; index++) {
				// The test is a strict greater-than, so a key exactly 5 seconds after the first is
				// still included. With keys at 0, 2, 4 and 6 seconds, the times passed on are 0, 2
				// and 4.
				if (keys[index].timestamp.GetSecondsDouble() - initialTime > 5) {
					break;
				}
				timesLength++;
			}
			// Allocates a fresh array of timesLength seconds values on each call.
			Span<double> times = new double[timesLength];
			for (int index = 0; index < timesLength; index++) {
				times[index] = keys[index].timestamp.GetSecondsDouble();
			}
			return FCurveUtils.CalculateSamplingRate(times);
		}
	}
}
