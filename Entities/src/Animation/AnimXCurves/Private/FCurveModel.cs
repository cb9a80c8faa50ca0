using System;
using EntityTypes;
using MessagePack;
namespace Entities.Animation.AnimXCurves.Private {
	/// <summary>
	/// Keys are stored as raw bytes, keySize bytes each. Capacity is always derived from the buffer
	/// length.
	/// </summary>
	[MessagePackObject(false)]
	public class FCurveModel : IFCurveModel {
		protected const int DEFAULT_RESIZE_ALIGNMENT = 1;
		protected const int ALLOC_ALIGNMENT = 4;
		
		[Key("keys")]
		private byte[] _keys;
		[IgnoreMember]
		public byte[] keys => _keys;

		[Key("keyCount")]
		public int keyCount { get; protected set; }

		[Key("keyCapacity")]
		private int _keyCapacity;
		[IgnoreMember]
		public int keyCapacity => _keyCapacity;

		
		[Key("keySize")]
		private int _keySize;
		[IgnoreMember]
		public int keySize => _keySize; // the Size of one Key Element Struct

		[Key("offsetStartTime")]
		public TimeLong offsetStartTime { get; set; }

		[Key("samplingRate")]
		private double _samplingRate;
		[IgnoreMember]
		public double samplingRate {
			get => _samplingRate;
			set => SetSamplingRate(value);
		}

		[Key("samplingPeriod")]
		private TimeLong _samplingPeriod;
		[IgnoreMember]
		public TimeLong samplingPeriod => _samplingPeriod;
		#region ResizeOptimizations

		/// <summary>
		/// Not serialized. Field initializers run in every constructor, so a deserialized model
		/// uses the default alignment.
		/// </summary>
		[IgnoreMember] private int _resizeAlignment = DEFAULT_RESIZE_ALIGNMENT;

		#endregion
		[SerializationConstructor]
		private FCurveModel() {}

		public FCurveModel(int numberOfKeys, int keySize, TimeLong offsetStartTime, double samplingRate, bool allocateOnlyCapacity = false, int resizeAlignment = DEFAULT_RESIZE_ALIGNMENT) {
			_resizeAlignment = resizeAlignment;
			_keySize = keySize;
			this.offsetStartTime = offsetStartTime;
			this.samplingRate = samplingRate;

			Allocate(numberOfKeys, allocateOnlyCapacity);
		}

		public void SetSamplingRate(double rate) {
			// Rates at or below float.Epsilon are ignored, leaving the previous rate and period
			// unchanged.
			if (rate > float.Epsilon) {
				_samplingRate = rate;
				_samplingPeriod = new TimeLong( 1f / rate );
			}
		}
		
		public void Clear() {
			Allocate(0);
		}

		/// <summary>
		/// WARNING USE CAREFULLY! needed for later start time adjustment
		/// </summary>
		public void SetKeySize(int size) {
			_keySize = size;
		}

		/// <summary>
		/// Assigns new number of keys with same underlying mem as added value. Does not copy
		/// </summary>
		public void SetKeyCount(int newCount) {
			// Below capacity only the count changes. Otherwise Allocate replaces the buffer, and
			// existing key bytes are not kept.
			if (newCount < keyCount || newCount < _keyCapacity) // shrink
				this.keyCount = newCount;
			else if (newCount > keyCount) {
				Allocate (newCount);
			}
		}

		public void AssignFrom(IFCurveModel otherModel) {
			// Shares the other model's array, so writes through either model are visible to both.
			_keys = otherModel.keys;
			_keyCapacity = otherModel.keyCapacity;
			this.keyCount = otherModel.keyCount;
			_keySize = otherModel.keySize;
			offsetStartTime = otherModel.offsetStartTime;
			samplingRate = otherModel.samplingRate;
		}

		public void CopyFrom(IFCurveModel otherModel, bool useCustomCount = false, int customCount = 0) {
			int copyCount = useCustomCount ? Math.Min(customCount, otherModel.keyCount) : otherModel.keyCount;
			// Allocate uses the new key size and discards contents, but the copy below overwrites
			// them.
			if (_keySize != otherModel.keySize || keyCapacity < copyCount) {
				this._keySize = otherModel.keySize;
				Allocate (copyCount);	
			}

			Array.Copy (otherModel.keys, _keys, copyCount * _keySize);
			this.keyCount = copyCount;
			this.offsetStartTime = otherModel.offsetStartTime;
			this.samplingRate = otherModel.samplingRate;
		}

		public void SetResizeAlignment(int alignment) {
			_resizeAlignment = alignment;
		}

		public void Allocate (int numberOfKeys, bool allocateOnlyCapacity = false) {
			// Key count is rounded up to the resize alignment, then bytes up to a multiple of 4.
			// With 5 keys, alignment 1 and keySize 6, that is 30 bytes rounded to 32, giving
			// capacity 5.
			int aligned = (int) Math.Ceiling((int) Math.Ceiling((double)numberOfKeys / _resizeAlignment) * _resizeAlignment * _keySize / (double) ALLOC_ALIGNMENT) * ALLOC_ALIGNMENT;
			
			_keys = new byte[aligned];
			UpdateCapacityOfKeys();

			// allocateOnlyCapacity reserves space but leaves the count at 0.
			keyCount = allocateOnlyCapacity == true ? 0 : numberOfKeys;
		}

		private void AllocateMore (int newCapacity, bool useCustomAlignment = false, int customAlignment = DEFAULT_RESIZE_ALIGNMENT) {
			int aligned = (int) Math.Ceiling((int) Math.Ceiling((double)newCapacity / (useCustomAlignment ? customAlignment : _resizeAlignment)) * (useCustomAlignment ? customAlignment : _resizeAlignment) * _keySize / (double) ALLOC_ALIGNMENT) * ALLOC_ALIGNMENT;
			// Array.Resize keeps existing bytes up to the new length.
			Array.Resize(ref _keys, aligned);
			
			UpdateCapacityOfKeys();
		}

		public void UpdateCapacityOfKeys () {
			// Integer division, so padding bytes short of a whole key are not counted. A key size
			// of 0 throws.
			_keyCapacity = this.keys.Length / _keySize;
		}

		/// <summary> Adds element at start (shifts back ~O(N) ) - ONLY DO FOR OUT AREA! </summary>
		public void PushFront () {
			if (keyCapacity - keyCount <= 1) {
				AllocateMore (keyCapacity + 1, false, 1);
			}
			
			// Array.Copy handles overlapping ranges in the same array. Slot 0 is not cleared and
			// keeps its old bytes.
			Array.Copy (keys, 0, keys, _keySize, keyCount * _keySize );
			keyCount++;
		}

		/// <summary> Adds element at end (always at end of array, O(1)) </summary>
		public void PushBack () {
			if (keyCapacity - keyCount <= 0) {
				AllocateMore (keyCapacity + 1, false, 1);
			}
			keyCount++;
		}

		/// <summary> Adds element at given index, always uses index value to place! Warning expensive ( ~O(N) ) </summary>
		/// <param name="index"></param>
		public void PushAt (int index) {
			if (index < keyCount) {
				//			 ! at least // check first !
				if (keyCapacity - keyCount <= 1) {
					AllocateMore (keyCapacity + 1, false, 1);
				}
				Array.Copy (keys,  index                     * _keySize ,
				            keys, (index + 1)                * _keySize ,
				            (keyCount - index) * _keySize            );
				keyCount++;
			}else if (index >= keyCount && index < keyCapacity - 1) {
				keyCount = index + 1;
			} else { // increase array and add
				AllocateMore (index + 1, false, 1);
				keyCount = index + 1;
			}
		}
		/// <summary> Resizes the array content </summary>
		public bool RemoveKeyAt (int index) {
			// Removing the last key needs no copy. On an empty model the count stays 0.
			if (index < keyCount - 1) { // remove element inbetween
				Array.Copy (_keys,  (index + 1) * _keySize,
				            _keys,  index * _keySize ,
				            (keyCount - index - 1) * _keySize);
			}
			// reduce count (later shrink to fit)
			keyCount = Math.Max(0, keyCount - 1);
			return true;
		}
		/// <summary> Resizes the underlying array to match the key count </summary>
		public void ShrinkToCount () {
			// shrink to fit
			if (keyCount > 0 && keyCapacity - keyCount > 0) {
				// With 5 keys of 6 bytes, 6 keys are kept, giving 36 bytes and capacity 6.
				int aligned = (int) Math.Ceiling((int) Math.Ceiling((double)(keyCount + 1) / DEFAULT_RESIZE_ALIGNMENT) * DEFAULT_RESIZE_ALIGNMENT * _keySize / (double) ALLOC_ALIGNMENT) * ALLOC_ALIGNMENT; // only for non aligned
				Array.Resize(ref _keys, aligned); // set + 1 for dirty trick - allocate for end element which is still empty but used to rebuild beziers
				UpdateCapacityOfKeys();	
			}
		}
	}
}
