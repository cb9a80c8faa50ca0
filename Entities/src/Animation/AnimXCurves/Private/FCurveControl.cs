using System;
using System.Runtime.InteropServices;
using MessagePack;

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// Raw byte key storage behind a curve; keyCount is at most keyCapacity.
    /// </summary>
    [MessagePack.Union(1, typeof(FCurveModel))]
    public interface IFCurveModel
    {
        /// <returns>Byte data keys array.</returns>
        byte[] keys { get; }

        /// <returns>Number of keys in the array without allocated capacity.</returns>
        int keyCount { get; }

        /// <returns>Total number of keys in the array with allocated capacity.</returns>
        int keyCapacity { get; }

        /// <returns>Amount of bytes taken per key.</returns>
        int keySize { get; }

        /// <summary>
        /// Moving start time forward or backways is supported (not for sampled curves).
        /// Any conflicts are resolved by deleting keys.
        /// </summary>
        EntityTypes.TimeLong offsetStartTime { get; set; }

        /// <summary>
        /// Only used for sampled curve!
        /// </summary>
        double samplingRate { get; set; }

        /// <returns>Sampling rate period in microseconds.</returns>
        EntityTypes.TimeLong samplingPeriod { get; }

        /// <summary>
        /// During key array resizing on add, will set a new capcity of some multiple of the
        /// alignment value. Use a lower alignment amount (> 0) for saving memory, especialy useful
        /// for large amount of smaller curves, and a larger alignment for large curves to prevent
        /// memory defragmentation.
        /// </summary>
        /// <param name="alignment">Values more than 0 multiply capacity by allignment where 
        /// array resize triggured. Values less than 1 multiply capacity by 2.</param>
        void SetResizeAlignment(int alignment);

        /// <summary>
        /// Sets allocation for a given amount of keys. where key size == number of channels.
        /// </summary>
        /// <param name="numberOfKeys">Start number of keys where key size == channel size.</param>
        /// <param name="allocateOnlyCapacity">If false will trim down key space.</param>
        void Allocate(int numberOfKeys, bool allocateOnlyCapacity = false);

        /// <summary>
        /// Clears all keys and keeps any allocated capacity. The sampling rate property will
        /// reset to default zero value, as well as the key type.
        /// </summary>
        void Clear();

        /// <summary>
        /// Takes values from another model without the capacity rules of CopyFrom.
        /// </summary>
        void AssignFrom(IFCurveModel otherModel);

        /// <summary>
        /// Copies from a given model clearing and resizing this model array if the capacities do not match.
        /// </summary>
        /// <param name="otherModel"></param>
        /// <param name="useCustomCount">If true will assume model array length == custom count. if false will use other model as the model array length.</param>
        /// <param name="customCount">Array of data count expected to be the sum of keys field array lengths.</param>
        void CopyFrom(IFCurveModel otherModel, bool useCustomCount = false, int customCount = 0);

        #region Raw Key Array Accessors

        /// <summary>
        /// Adds a new key by only assigning a new key size to the existing array.
        /// Does not affect rest of the key map. 
        /// Easier on the performance compared to assigning various properties.
        /// </summary>
        /// <param name="size">New key size.</param>
        void SetKeySize(int size);

        /// <summary>
        /// Adds a new key by only assigning a new count to the existing array.
        /// Does not affect rest of the key map. Easier on the performance,
        /// compared to assigning new values with various propertiesto ,
        /// e.g. <c>keyMap.Allocate(keyMap.keyCount + 1, keyMap.offsetStartTime)</c>.
        /// </summary>
        /// <param name="count">Total number of keys.</param>
        void SetKeyCount(int count);

        /// <summary>
        /// Adds one key at the front, at the back, or at an index.
        /// </summary>
        void PushFront();

        void PushBack();

        void PushAt(int keyIndex);

        bool RemoveKeyAt(int index);

        void ShrinkToCount();

        #region Temp Operations
        // NOTE: call after sorting or operations where the keys are
        // not "growing out the end or sorted"
        // NOTE: Updates array capacity to reflect the actual array size.
        void UpdateCapacityOfKeys();
        #endregion

        #endregion
    }

    /// <summary>
    /// Packed sampled byte key with no time stored, so its index fixes its time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [MessagePack.MessagePackObject]
    internal struct SampledByteKey
    {
        /// <summary>
        /// SIZE must equal the packed byte size, because keys are read from the raw byte array.
        /// </summary>
        internal const int SIZE = 1;

        [MessagePack.Key(0)]
        public byte value;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    [MessagePack.MessagePackObject]
    internal struct SampledHalfKey
    {
        internal const int SIZE = 2;

        [MessagePack.Key(0)]
        public Half value;
    }

    /// <summary>
    /// No explicit layout here; SIZE assumes 4 bytes for the float.
    /// </summary>
    [MessagePack.MessagePackObject]
    internal struct SampledKey
    {
        internal const int SIZE = 4;

        [MessagePack.Key(0)]
        public float value;
    }

    /// <summary>
    /// Pack = 1 gives the 4-byte Time plus a 1-byte value, which is 5.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    [MessagePack.MessagePackObject]
    internal struct SmallByteKey
    {
        internal const int SIZE = 5;

        /// <summary>
        /// Timestamp field in micro-seconds.
        /// </summary>
        [MessagePack.Key(0)]
        public EntityTypes.Time timestamp;

        [MessagePack.Key(1)]
        public byte value;
    }

    /// <summary>
    /// Pack = 2 gives the 4-byte Time plus a 2-byte Half, which is 6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    [MessagePack.MessagePackObject]
    internal struct SmallHalfKey
    {
        internal const int SIZE = 6;

        /// <summary>
        /// Timestamp field in micro-seconds.
        /// </summary>
        [MessagePack.Key(0)]
        public EntityTypes.Time timestamp;

        [MessagePack.Key(1)]
        public Half value;
    }

    /// <summary>
    /// Pack = 4 gives the 8-byte TimeLong plus a 4-byte float, which is 12.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [MessagePack.MessagePackObject]
    internal struct SmallKey
    {
        internal const int SIZE = 12;

        /// <summary>
        /// Timestamp field in micro-seconds.
        /// </summary>
        [MessagePack.Key(0)]
        public EntityTypes.TimeLong timestamp;

        [MessagePack.Key(1)]
        public float value;
    }

}

namespace Entities.Animation.AnimXCurves.Private
{
    /// <summary>
    /// The union indexes are serialized, so existing ids must not change.
    /// </summary>
    [MessagePack.Union(1, typeof(FullCurve))]
    [MessagePack.Union(2, typeof(SmallCurve))]
    [MessagePack.Union(3, typeof(SmallHalfCurve))]
    [MessagePack.Union(4, typeof(SmallByteCurve))]
    [MessagePack.Union(5, typeof(SampledCurve))]
    [MessagePack.Union(6, typeof(SampledHalfCurve))]
    [MessagePack.Union(7, typeof(SampledByteCurve))]
    internal interface IFCurveControl
    {
        int GetKeySize();

        CurveKeyType keyType { get; }

        /// <summary>
        /// Adds an offset to the key time.
        /// </summary>
        void AddKeyTime(int index, EntityTypes.TimeLong offsetTime);

        void SetKeyValue(int index, float value);

        void AddKeyValue(int index, float offset);

        // key type: full, small
        void SetKey(int index, EntityTypes.TimeLong time, float value);

        // keyframe type: full, small
        EntityTypes.TimeLong GetKeyTime(int index);

        // keyframe type: full, small
        void SetKeyTime(int index, EntityTypes.TimeLong time);

        float GetKeyValue(int index);

        /// <summary>
        /// Reads a key's time and value in one call.
        /// </summary>
        void GetKeyInfo(int index, out EntityTypes.TimeLong time, out float value);

        void GetKeyInfo(int index, ref KeyInfo info);

        void SetKeyInfo(int index, ref KeyInfo info);

        // NotSupportedException supported only by full and small curves
        void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos);

        // Key Map Type: small | full | small half | full half
        void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos);

        // NotSupportedException supported only by full and small curves
        void GetKeyInfosTime(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos);

        // Key Map Type: small | full | small half | full half
        void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos);

        // Key Map Type: small | full | small half | full half
        void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut);

        // Get value for an array
        float GetArrayKeyValue(byte[] arr, int index);

        // Get value for an array
        float GetArrayKeyValue(Span<byte> arr, int index);

        /// <summary>
        /// Sorts keys, then UpdateCapacityOfKeys should follow.
        /// </summary>
        void Sort();

        /// <summary>
        /// Derives a sampling rate from the key times.
        /// </summary>
        double CalculateSamplingRate();

        /// <summary>
        /// Binary search between index L and index R.
        /// </summary>
        int FindClosestIndexBinarySearchEndOfSegment(EntityTypes.TimeLong searchTime, int L, int R);
    }
}
