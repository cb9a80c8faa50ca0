/*
 * Three compact key layouts get a common IFCurveControl view over the byte buffer owned by an
 * IFCurveModel. Each class reads that buffer in place as an array of its own key struct, either
 * through a byte offset of index times GetKeySize or by casting the whole buffer to a key span, so
 * every write changes the model's bytes directly. Sort, the binary search and the sampling-rate
 * estimate treat only the first keyCount keys as live. The search and the estimate expect keys in
 * ascending time order, which Sort produces. The byte layout reports step keys, and the other two
 * report linear interpolation.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Entities.Animation.AnimXCurves.Private {
	/// <summary>
	/// Each key holds a Time timestamp and a one-byte value, so stored values are whole numbers
	/// from 0 to 255. Every key reads back as a step key with no linear interpolation.
	/// </summary>
	[global::MessagePack.MessagePackObject(false)]
	public class SmallByteCurve : IFCurveControl {
		#region Custom
		/// <summary>
		/// Orders boxed SmallByteKey values by their timestamp as float seconds, and Sort passes it
		/// to Array.Sort.
		/// </summary>
		private class SmallByteKeyComparer : IComparer {
			// Implement IComparer interface
			int IComparer.Compare(System.Object x, System.Object y) {
				SmallByteKey p1 = (SmallByteKey)x;
				float x0 = p1.timestamp.GetSeconds();
				p1 = (SmallByteKey)y;
				float y0 = p1.timestamp.GetSeconds();
				return x0.CompareTo(y0);
			}
		}
		#endregion
		/// <summary>
		/// Excluded from MessagePack serialization; it supplies the key buffer and key count that
		/// every method here reads or writes.
		/// </summary>
		[IgnoreMember] private IFCurveModel _curveModel;
		[IgnoreMember] public CurveKeyType keyType => CurveKeyType.SMALL_BYTE;
		/// <summary>
		/// Byte stride of one key, 1 plus sizeof(float) or 5, so key 3 starts at byte offset 15 of
		/// the buffer.
		/// </summary>
		public int GetKeySize() => 1 + sizeof(float);

		public SmallByteCurve(IFCurveModel curveModel) {
			_curveModel = curveModel;
		}
		public TimeLong GetKeyTime(int index) {
			// Indexes the buffer cast to a key span instead of a byte offset, and widens the
			// stored Time to TimeLong through float seconds.
			Time timestamp = MemoryMarshal.Cast<byte, SmallByteKey>((Span<byte>)_curveModel.keys)[index].timestamp;
			return new TimeLong(timestamp.GetSeconds());
		}
		#region Value
		public float GetKeyValue(int index) {
			int startIndex = index * GetKeySize();
			// Unsafe.As views the bytes at that offset as a key without copying them.
			return Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]).value;
		}
		/// <summary>
		/// Same read as GetKeyValue, but from a caller-supplied buffer with this layout instead of
		/// the model's keys.
		/// </summary>
		public float GetArrayKeyValue(byte[] arr, int index) {
			int startIndex = index * GetKeySize();
			return Unsafe.As<byte, SmallByteKey>(ref arr[startIndex]).value;
		}
		public float GetArrayKeyValue(Span<byte> arr, int index) {
			int startIndex = index * GetKeySize();
			return Unsafe.As<byte, SmallByteKey>(ref arr[startIndex]).value;
		}
		public void SetKey(int index, TimeLong time, float value) {
			int startIndex = index * GetKeySize();
			ref SmallByteKey bKey = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]);
			// The TimeLong is narrowed to Time through float seconds, so the stored time keeps
			// only float precision.
			bKey.timestamp = new Time(time.GetSeconds());
			bKey.value = (byte)value;
		}
		public void SetKeyValue(int index, float value) {
			int startIndex = index * GetKeySize();
			Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]).value = (byte)value;
		}
		public void AddKeyValue(int index, float value) {
			int startIndex = index * GetKeySize();
			// The float is cast to byte first, and the byte sum wraps in an unchecked context: a
			// stored 250 plus 10 gives 4.
			Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]).value += (byte)value;
		}
		#endregion
		public void GetKeyInfo(int index, out TimeLong time, out float value) {
			int startIndex = index * GetKeySize();
			ref SmallByteKey bKey = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]);
			time = new TimeLong( bKey.timestamp.GetSeconds());
			value = bKey.value;
		}
		/// <summary>
		/// The layout stores no tangents or interpolation flag, so these are filled with fixed step
		/// tangents and linearInterpolation false.
		/// </summary>
		public void GetKeyInfo(int index, ref KeyInfo info) {
			int startIndex = index * GetKeySize();
			ref SmallByteKey bKey = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]);
			info.time.SetSeconds(bKey.timestamp.GetSeconds());
			info.value = bKey.value;
			info.index = index;
			info.linearInterpolation = false;
			info.tanIn.type = TangentType.Step;
			info.tanOut.type = TangentType.Step;
		}
		public void SetKeyInfo(int index, ref KeyInfo info) {
			int startIndex = index * GetKeySize();
			ref SmallByteKey bKey = ref Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]);
			bKey.timestamp.SetSeconds(info.time.GetSeconds());
			// Like SetKey, the cast truncates toward zero.
			bKey.value = (byte)info.value;
		}
		#region Batch
		/// <summary>
		/// Copies length keys starting at key startIndex into keyInfos[0..length). info.index keeps
		/// the absolute key index, and keyInfos must hold at least length entries.
		/// </summary>
		public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallByteKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallByteKey bKey = ref keys[i + startIndex];
				info.time.SetSeconds(bKey.timestamp.GetSeconds());
				info.value = bKey.value;
				info.index = i + startIndex;
				info.linearInterpolation = false;
				info.tanIn.type = TangentType.Step;
				info.tanOut.type = TangentType.Step;
			}
		}
		/// <summary>
		/// Gathers the keys named by indices, in that order, into the matching positions of
		/// keyInfos. Indices need not be sorted or distinct.
		/// </summary>
		public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallByteKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < indices.Length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallByteKey bKey = ref keys[indices[i]];
				info.time.SetSeconds(bKey.timestamp.GetSeconds());
				info.value = bKey.value;
				info.index = indices[i];
				info.linearInterpolation = false;
				info.tanIn.type = TangentType.Step;
				info.tanOut.type = TangentType.Step;
			}
		}
		/// <summary>
		/// Writes only the time of each KeyInfo and leaves its value, index and tangents as they
		/// were.
		/// </summary>
		public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallByteKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < indices.Length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallByteKey bKey = ref keys[indices[i]];
				info.time.SetSeconds(bKey.timestamp.GetSeconds());
			}
		}
		/// <summary>
		/// Writes time and value from keyInfos[0..length) into keys startIndex onward. The KeyInfo
		/// tangent and interpolation fields are not stored.
		/// </summary>
		public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallByteKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallByteKey bKey = ref keys[i + startIndex];
				bKey.timestamp.SetSeconds(info.time.GetSeconds());
				// Stores the same byte that SetKeyInfo stores.
				bKey.value = (byte)info.value;
			}
		}
		#endregion
		/// <summary>
		/// Both tangents are Tangent.zero for every index, because the layout stores none.
		/// </summary>
		public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut) {
			tanIn = Tangent.zero;
			tanOut = Tangent.zero;
		}
		public void AddKeyTime(int index, TimeLong offsetTime) {
			int startIndex = index * GetKeySize();
			// The offset is converted to float seconds and then added to the stored Time.
			Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]).timestamp += offsetTime.GetSeconds();
		}
		public void SetKeyTime(int index, TimeLong time) {
			int startIndex = index * GetKeySize();
			Unsafe.As<byte, SmallByteKey>(ref _curveModel.keys[startIndex]).timestamp = new Time(time.GetSeconds());
		}
		/// <summary>
		/// Copies the live keys out, sorts the copy by time and writes it back over the front of
		/// the buffer, leaving bytes past keyCount untouched. Array.Sort is not stable, so keys
		/// with equal times may change order. The model's UpdateCapacityOfKeys runs afterward.
		/// </summary>
		public void Sort() {
			var keys = MemoryMarshal.Cast<byte, SmallByteKey>((Span<byte>)_curveModel.keys);
			SmallByteKey[] sortKeys = keys.Slice(0, _curveModel.keyCount).ToArray();
			Array.Sort(sortKeys, new SmallByteKeyComparer());
			var span = new Span<SmallByteKey>(sortKeys);
			span.CopyTo(keys);
			_curveModel.UpdateCapacityOfKeys();
		}

		/// <summary>
		/// Returns the index of the key that ends the segment containing searchTime within keys
		/// L..R, which must be ascending and below keyCount. A time before keys[L] gives L, a time
		/// at or after keys[R] gives R, an exact match gives that key, and otherwise the result is
		/// the first later key. Example with times 0,1,2,3 and search 1.5: m = 1 has time 1, so L
		/// becomes 2, and keys[2] at 2 is later, so 2 is returned. An empty curve gives -1.
		/// </summary>
		public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTimeLong, int L, int R) {
			// The comparison runs at Time precision, because the TimeLong is narrowed through
			// float seconds first.
			Time searchTime = new Time(searchTimeLong.GetSeconds());
			Span<SmallByteKey> keys = MemoryMarshal.Cast<byte, SmallByteKey>((Span<byte>)_curveModel.keys);
			int count = _curveModel.keyCount;
			if (count == 0)
				return -1;
			if (searchTime < keys[L].timestamp)
				return L;
			if (searchTime >= keys[R].timestamp)
				return R;
			while (L <= R) {
				int m = (L + R) / 2;
				Time mTime = keys[m].timestamp;
				if (mTime < searchTime) {
					L = m + 1;
				} else if (mTime > searchTime) {
					R = m - 1;
				} else if (mTime == searchTime) {
					return m;
				}
				// After L moves past m, this checks whether the next key already lies beyond
				// searchTime and, if so, ends the search early on that key.
				if (mTime <= searchTime) {
					if (m + 1 < count && keys[m+1].timestamp > searchTime) {
						return m + 1;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Collects the time of the first key and of each following key, stopping at the first key
		/// more than 5 seconds after the first, and passes them to
		/// FCurveUtils.CalculateSamplingRate. Fewer than two keys return 0. With keys every second
		/// from 0 to 10, the keys at 0 through 5 are kept, because 5 - 0 is not more than 5, and
		/// the key at 6 stops the scan.
		/// </summary>
		public double CalculateSamplingRate() {
			Span<SmallByteKey> keys = MemoryMarshal.Cast<byte, SmallByteKey>((Span<byte>)_curveModel.keys);
			int count = _curveModel.keyCount;
			if (count < 2)
				return 0;
			double initialTime = keys[0].timestamp.GetSecondsDouble();
			int timesLength = 1;
			// The first pass only counts, so the array can be allocated at exact size. The second
			// pass must stop at the same key, or the fill would not match that count.
			for (int index = 1; index < count; index++) {
				if (keys[index].timestamp.GetSecondsDouble() - initialTime > 5) {
					break;
				}
				timesLength++;
			}
			Span<double> times = new double[timesLength];
			times[0] = initialTime;
			timesLength = 1;
			for (int index = 1; index < count; index++) {
				double currentTime = keys[index].timestamp;
				if (currentTime - initialTime > 5) {
					break;
				}
				times[timesLength] = currentTime;
				timesLength++;
			}
			return FCurveUtils.CalculateSamplingRate(times);
		}
	}
	/// <summary>
	/// Each key holds a TimeLong timestamp and a float value, stored without narrowing, and reads
	/// back with linear interpolation.
	/// </summary>
	[global::MessagePack.MessagePackObject(false)]
	public class SmallCurve : IFCurveControl {
		#region Custom
		/// <summary>
		/// Compares the tick counts of the TimeLong timestamps, so ordering does not pass through
		/// float seconds.
		/// </summary>
		private class SmallKeyComparer : IComparer {
			// Implement IComparer interface
			int IComparer.Compare(System.Object x, System.Object y) {
				SmallKey p1 = (SmallKey)x;
				long x0 = p1.timestamp.GetTicks();
				p1 = (SmallKey)y;
				long y0 = p1.timestamp.GetTicks();
				return x0.CompareTo(y0);
			}
		}

		#endregion
		[IgnoreMember] private readonly IFCurveModel _curveModel;
		[IgnoreMember] public CurveKeyType keyType => CurveKeyType.SMALL;
		/// <summary>
		/// Byte stride is sizeof(ulong) plus sizeof(float), or 12, so key 2 starts at byte offset
		/// 24.
		/// </summary>
		public int GetKeySize() => sizeof(ulong) + sizeof(float);

		public SmallCurve(IFCurveModel curveModel) {
			_curveModel = curveModel;
		}
		public TimeLong GetKeyTime(int index) {
			int startIndex = index * GetKeySize();
			// A negative index returns TimeLong.zero instead of reading from the buffer, and the
			// offset computed above then goes unused.
			if (index < 0) return TimeLong.zero;
			return Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]).timestamp;
		}
		#region Value
		public float GetKeyValue(int index) {
			int startIndex = index * GetKeySize();
			return Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]).value;
		}
		public float GetArrayKeyValue(byte[] arr, int index) {
			int startIndex = index * GetKeySize();
			return Unsafe.As<byte, SmallKey>(ref arr[startIndex]).value;
		}
		public float GetArrayKeyValue(Span<byte> arr, int index) {
			int startIndex = index * GetKeySize();
			return Unsafe.As<byte, SmallKey>(ref arr[startIndex]).value;
		}
		/// <summary>
		/// Time and value are stored as given; no conversion takes place, unlike in the other two
		/// layouts.
		/// </summary>
		public void SetKey(int index, TimeLong time, float value) {
			int startIndex = index * GetKeySize();
			ref SmallKey sKey = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]);
			sKey.timestamp = time;
			sKey.value = value;
		}
		public void SetKeyValue(int index, float value) {
			int startIndex = index * GetKeySize();
			Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]).value = value;
		}
		public void AddKeyValue(int index, float value) {
			int startIndex = index * GetKeySize();
			Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]).value += value;
		}
		#endregion
		public void GetKeyInfo(int index, out TimeLong time, out float value) {
			int startIndex = index * GetKeySize();
			ref SmallKey sKey = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]);
			time = sKey.timestamp;
			value = sKey.value;
		}
		/// <summary>
		/// Sets index, time, value and linearInterpolation true, and leaves the KeyInfo's tangents
		/// as the caller passed them.
		/// </summary>
		public void GetKeyInfo(int index, ref KeyInfo info) {
			int startIndex = index * GetKeySize();
			ref SmallKey sKey = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]);
			info.index = index;
			info.time = sKey.timestamp;
			info.value = sKey.value;
			info.linearInterpolation = true;
		}
		#region Batch
		/// <summary>
		/// Copies length keys from startIndex into keyInfos[0..length), with info.index set to the
		/// absolute key index.
		/// </summary>
		public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallKey sKey = ref keys[i + startIndex];
				info.index = i + startIndex;
				info.time = sKey.timestamp;
				info.value = sKey.value;
				info.linearInterpolation = true;
			}
		}
		public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < indices.Length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallKey sKey = ref keys[indices[i]];
				info.index = indices[i];
				info.time = sKey.timestamp;
				info.value = sKey.value;
				info.linearInterpolation = true;
			}
		}
		/// <summary>
		/// Only the time field of each KeyInfo is written.
		/// </summary>
		public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < indices.Length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallKey sKey = ref keys[indices[i]];
				info.time = sKey.timestamp;
			}
		}
		/// <summary>
		/// Only time and value are stored; the interpolation and tangent fields of info are
		/// dropped.
		/// </summary>
		public void SetKeyInfo(int index, ref KeyInfo info) {
			int startIndex = index * GetKeySize();
			ref SmallKey sKey = ref Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]);
			sKey.timestamp = info.time;
			sKey.value = info.value;
		}
		public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallKey sKey = ref keys[i + startIndex];
				sKey.timestamp = info.time;
				sKey.value = info.value;
			}
		}
		#endregion
		public void SetKeyTime(int index, TimeLong time) {
			int startIndex = index * GetKeySize();
			Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]).timestamp = time;
		}
		public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut) {
			tanIn = Tangent.zero;
			tanOut = Tangent.zero;
		}
		public void AddKeyTime(int index, TimeLong offsetTime) {
			int startIndex = index * GetKeySize();
			Unsafe.As<byte, SmallKey>(ref _curveModel.keys[startIndex]).timestamp += offsetTime;
		}
		/// <summary>
		/// Same copy, sort and copy-back as the byte layout, but ordered by ticks, followed by
		/// UpdateCapacityOfKeys.
		/// </summary>
		public void Sort() {
			var keys = MemoryMarshal.Cast<byte, SmallKey>((Span<byte>)_curveModel.keys);
			SmallKey[] sortKeys = keys.Slice(0, _curveModel.keyCount).ToArray();
			Array.Sort(sortKeys, new SmallKeyComparer());
			var span = new Span<SmallKey>(sortKeys);
			span.CopyTo(keys);
			_curveModel.UpdateCapacityOfKeys();
		}
		// Binary search to nearest
		public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R) {
			// Same search as the byte layout, but on full TimeLong values with no narrowing. Here
			// a searchTime equal to keys[L] is caught by the first guard with <= and returns L
			// directly.
			Span<SmallKey> keys = MemoryMarshal.Cast<byte, SmallKey>((Span<byte>)_curveModel.keys);
			int count = _curveModel.keyCount;
			if (count == 0)
				return -1;
			if (searchTime <= keys[L].timestamp)
				return L;
			if (searchTime >= keys[R].timestamp)
				return R;
			while (L <= R) {
				int m = (L + R) / 2;
				TimeLong mTime = keys[m].timestamp;
				if (mTime < searchTime) {
					L = m + 1;
				} else if (mTime > searchTime) {
					R = m - 1;
				} else if (mTime == searchTime) {
					return m;
				}
				if (mTime <= searchTime) {
					if (m + 1 < count && keys[m + 1].timestamp > searchTime) {
						return m + 1;
					}
				}
			}
			return -1;
		}
		/// <summary>
		/// Collects times the same way as the byte layout. Here the cutoff of 5 is compared against
		/// a TimeLong difference directly, while the collected values are converted with
		/// GetSecondsDouble.
		/// </summary>
		public double CalculateSamplingRate() {
			Span<SmallKey> keys = MemoryMarshal.Cast<byte, SmallKey>((Span<byte>)_curveModel.keys);
			int count = _curveModel.keyCount;
			if (count < 2)
				return 0;
			TimeLong initialTime = keys[0].timestamp;
			int timesLength = 1;
			for (var index = 1; index < count; index++) {
				if (keys[index].timestamp - initialTime > 5) {
					break;
				}
				timesLength++;
			}
			Span<double> times = new double[timesLength];
			times[0] = initialTime.GetSecondsDouble();
			timesLength = 1;
			for (var index = 1; index < count; index++) {
				TimeLong currentTime = keys[index].timestamp;
				if (currentTime - initialTime > 5) {
					break;
				}
				times[timesLength] = currentTime.GetSecondsDouble();
				timesLength++;
			}
			return FCurveUtils.CalculateSamplingRate(times);
		}
	}
	
	/// <summary>
	/// Each key holds a Time timestamp and a two-byte value that is written through Set and read
	/// back with a float cast, so stored values can differ from the floats passed in. Keys read
	/// back with linear interpolation.
	/// </summary>
	[global::MessagePack.MessagePackObject(false)]
	public class SmallHalfCurve : IFCurveControl {
		#region Custom
		/// <summary>
		/// Orders keys by float seconds, like the byte layout.
		/// </summary>
		private class SmallHalfKeyComparer : IComparer {
			// Implement IComparer interface
			int IComparer.Compare(System.Object x, System.Object y) {
				SmallHalfKey p1 = (SmallHalfKey)x;
				float x0 = p1.timestamp.GetSeconds();
				p1 = (SmallHalfKey)y;
				float y0 = p1.timestamp.GetSeconds();
				return x0.CompareTo(y0);
			}
		}
		#endregion
		[IgnoreMember] private IFCurveModel _curveModel;
		[IgnoreMember] public CurveKeyType keyType => CurveKeyType.SMALL_HALF;
		/// <summary>
		/// Byte stride is sizeof(float) plus sizeof(ushort), or 6, so key 4 starts at byte offset
		/// 24.
		/// </summary>
		public int GetKeySize() => sizeof(float) + sizeof(ushort);

		public SmallHalfCurve(IFCurveModel curveModel) {
			_curveModel = curveModel;
		}
		public TimeLong GetKeyTime(int index) {
			Time timestamp = MemoryMarshal.Cast<byte, SmallHalfKey>((Span<byte>)_curveModel.keys)[index].timestamp;
			// Unlike the byte layout, this widens to TimeLong through double seconds.
			return new TimeLong(timestamp.GetSecondsDouble());
		}
		#region Value
		public float GetKeyValue(int index) {
			int startIndex = index * GetKeySize();
			return (float)Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]).value;
		}
		public float GetArrayKeyValue(byte[] arr, int index) {
			int startIndex = index * GetKeySize();
			return (float)Unsafe.As<byte, SmallHalfKey>(ref arr[startIndex]).value;
		}
		public float GetArrayKeyValue(Span<byte> arr, int index) {
			int startIndex = index * GetKeySize();
			return (float)Unsafe.As<byte, SmallHalfKey>(ref arr[startIndex]).value;
		}
		public void SetKey(int index, TimeLong time, float value) {
			int startIndex = index * GetKeySize();
			ref SmallHalfKey bKey = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]);
			// The TimeLong is narrowed to Time through float seconds before it is stored.
			bKey.timestamp = new Time(time.GetSeconds());
			bKey.value.Set(value);
		}
		public void SetKeyValue(int index, float value) {
			int startIndex = index * GetKeySize();
			Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]).value.Set(value);
		}
		public void AddKeyValue(int index, float value) {
			int startIndex = index * GetKeySize();
			ref SmallHalfKey bKey = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]);
			// Reads the stored value as float, adds the argument and stores the sum back through
			// Set, so the total is converted once instead of adding in the stored form.
			bKey.value.Set(value + (float)bKey.value);
		}
		#endregion
		public void GetKeyInfo(int index, out TimeLong time, out float value) {
			int startIndex = index * GetKeySize();
			ref SmallHalfKey bKey = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]);
			time = new TimeLong(bKey.timestamp.GetSeconds());
			value = (float)bKey.value;
		}
		/// <summary>
		/// Tangents are left untouched and linearInterpolation is set true, the same as SmallCurve.
		/// </summary>
		public void GetKeyInfo(int index, ref KeyInfo info) {
			int startIndex = index * GetKeySize();
			ref SmallHalfKey bKey = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]);
			info.index = index;
			info.time.SetSeconds(bKey.timestamp.GetSeconds());
			info.value = (float)bKey.value;
			info.linearInterpolation = true;
		}
		#region Batch
		/// <summary>
		/// Copies length keys from startIndex into keyInfos[0..length), converting each value to
		/// float.
		/// </summary>
		public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallHalfKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallHalfKey b = ref keys[i + startIndex];
				info.index = i + startIndex;
				info.time.SetSeconds(b.timestamp.GetSeconds());
				info.value = (float)b.value;
				info.linearInterpolation = true;
			}
		}
		public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallHalfKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < indices.Length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallHalfKey bKey = ref keys[indices[i]];
				info.index = indices[i];
				info.time.SetSeconds(bKey.timestamp.GetSeconds());
				info.value = (float)bKey.value;
				info.linearInterpolation = true;
			}
		}
		public void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallHalfKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < indices.Length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallHalfKey bKey = ref keys[indices[i]];
				info.time.SetSeconds(bKey.timestamp.GetSeconds());
			}
		}
		/// <summary>
		/// Only time and value are stored; the interpolation and tangent fields of info are
		/// dropped.
		/// </summary>
		public void SetKeyInfo(int index, ref KeyInfo info) {
			int startIndex = index * GetKeySize();
			ref SmallHalfKey bKey = ref Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]);
			bKey.timestamp.SetSeconds(info.time.GetSeconds());
			bKey.value.Set(info.value);
		}
		public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos) {
			var keys = MemoryMarshal.Cast<byte, SmallHalfKey>((Span<byte>)_curveModel.keys);
			for (int i = 0; i < length; ++i) {
				ref KeyInfo info = ref keyInfos[i];
				ref SmallHalfKey bKey = ref keys[i + startIndex];
				bKey.timestamp.SetSeconds(info.time.GetSeconds());
				bKey.value.Set(info.value);
			}
		}
		#endregion
		public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut) {
			tanIn = Tangent.zero;
			tanOut = Tangent.zero;
		}
		public void AddKeyTime(int index, TimeLong offsetTime) {
			int startIndex = index * GetKeySize();
			// The offset goes through float seconds before it is added to the stored Time.
			Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]).timestamp += offsetTime.GetSeconds();
		}
		public void SetKeyTime(int index, TimeLong time) {
			int startIndex = index * GetKeySize();
			Unsafe.As<byte, SmallHalfKey>(ref _curveModel.keys[startIndex]).timestamp.SetSeconds(time.GetSeconds());
		}
		/// <summary>
		/// Same copy, sort and copy-back as the byte layout, followed by UpdateCapacityOfKeys.
		/// </summary>
		public void Sort() {
			var keys = MemoryMarshal.Cast<byte, SmallHalfKey>((Span<byte>)_curveModel.keys);
			SmallHalfKey[] sortKeys = keys.Slice(0, _curveModel.keyCount).ToArray();
			Array.Sort(sortKeys, new SmallHalfKeyComparer());
			var span = new Span<SmallHalfKey>(sortKeys);
			span.CopyTo(keys);
			_curveModel.UpdateCapacityOfKeys();
		}
		/// <summary>
		/// Same search as the byte layout, comparing at Time precision after narrowing
		/// searchTimeLong through float seconds.
		/// </summary>
		public int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTimeLong, int L, int R) {
			Time searchTime = new Time(searchTimeLong.GetSeconds());
			Span<SmallHalfKey> keys = MemoryMarshal.Cast<byte, SmallHalfKey>((Span<byte>)_curveModel.keys);
			int count = _curveModel.keyCount;
			if (count == 0)
				return -1;
			if (searchTime < keys[L].timestamp)
				return L;
			if (searchTime >= keys[R].timestamp)
				return R;
			while (L <= R) {
				int m = (L + R) / 2;
				Time mTime = keys[m].timestamp;
				if (mTime < searchTime) {
					L = m + 1;
				} else if (mTime > searchTime) {
					R = m - 1;
				} else if (mTime == searchTime) {
					return m;
				}
				if (mTime <= searchTime) {
					if (m + 1 < count && keys[m + 1].timestamp > searchTime) {
						return m + 1;
					}
				}
			}
			return -1;
		}

		/// <summary>
		/// Uses the same 5-second window as the byte layout, measured with GetSecondsDouble in the
		/// counting pass.
		/// </summary>
		public double CalculateSamplingRate() {
			Span<SmallHalfKey> keys = MemoryMarshal.Cast<byte, SmallHalfKey>((Span<byte>)_curveModel.keys);
			int count = _curveModel.keyCount;
			if (count < 2)
				return 0;
			double initialTime = keys[0].timestamp.GetSecondsDouble();
			int timesLength = 1;
			for (int index = 1; index < count; index++) {
				if (keys[index].timestamp.GetSecondsDouble() - initialTime > 5) {
					break;
				}
				timesLength++;
			}
			Span<double> times = new double[timesLength];
			times[0] = initialTime;
			timesLength = 1;
			for (int index = 1; index < count; index++) {
				double currentTime = keys[index].timestamp;
				if (currentTime - initialTime > 5) {
					break;
				}
				times[timesLength] = currentTime;
				timesLength++;
			}
			return FCurveUtils.CalculateSamplingRate(times);
		}
	}
}
