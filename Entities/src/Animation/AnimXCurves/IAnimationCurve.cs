using System.Numerics;
using Entities.Animation.AnimXCurves.Private;
using EntityMathematics;
using EntityTypes;

namespace Entities.Animation.AnimXCurves
{
    // Public API for all animation curve types

    [MessagePack.Union(0, typeof(FloatCurve))]
    [MessagePack.Union(1, typeof(Vector3Curve))]
    [MessagePack.Union(2, typeof(QuaternionCurve))]
    [MessagePack.Union(3, typeof(MatrixCurve))]
    public interface IAnimationCurve
    {
        #region Properties

        /// <summary>
        /// Key type of the curve (sampled/small/full).
        /// </summary>
        CurveKeyType keyType { get; }

        /// <summary>
        /// Indicates whether curve is sampled (fixed time interval).
        /// </summary>
        bool IsSampled { get; }

        /// <summary>
        /// Curve path, changed only through SetPath.
        /// </summary>
        string path { get; }

        void SetPath(string path);

        int channel { get; }

        int channelCount { get; }

        IAnimationCurve GetChannelCurve(int index);

        IAnimationCurve timestampCurve { get; }

        /// <summary>
        /// Hash-based; use IsTimestampCurveAssigned instead.
        /// </summary>
        [System.Obsolete("Do not rely on serialized hashcodes! Use isTimestampCurveAssigned instead.")]
        public int timestampCurvePath { get; }

        bool IsTimestampCurveAssigned { get; }

        int keyCount { get; }

        double samplingRate { get; }

        TimeLong duration { get; }

        TimeLong startTime { get; }

        TimeLong endTime { get; }

        System.Type GetTimeType();

        System.Type GetValueType();

        #endregion

        #region Main API Methods

        /// <summary>
        /// Allocates keys from offsetStartTime; allocateOnlyCapacity reserves space without setting
        /// the key count.
        /// </summary>
        void Allocate(int numberOfKeys,
            TimeLong offsetStartTime, double samplingRate, bool allocateOnlyCapacity = false);

        void Clear();

        // disable/enable wraps around a single operation, use for multiple mutationg operations for performance.
        void BeginChanges();

        void EndChanges();

        /// <summary>
        /// Returns the index of the added key.
        /// </summary>
        int AddKey(TimeLong time, object value);

        void SetKeyTime(int index, TimeLong time);

        TimeLong GetKeyTime(int index);

        void MoveKey(int index, TimeLong newTime);

        void SetKeyValue(int index, object value);

        void AddKeyValue(int index, object offset);

        object GetKeyValue(int index);

        /// <summary>
        /// isAdditive adds the key value into result rather than replacing it.
        /// </summary>
        void GetKeyValue(ref object result, int index, bool isAdditive = false);

        void SetTimestampCurve(IAnimationCurve curve);

        object Evaluate(ITime time);

        void Evaluate(ref object result, ITime time, bool isAdditive = false);

        int GetNearestIndex(TimeLong time);

        bool RemoveKeyAt(int index);

        /// <summary>
        /// Clear the buffer first so stored buffers know the end time.
        /// </summary>
        void TrimEnd(TimeLong endTime);

        /// <summary>
        /// CopyFrom and AssignFrom return false when the source cannot be used.
        /// </summary>
        bool CopyFrom(IAnimationCurve src);

        bool AssignFrom(IAnimationCurve src);

        IAnimationCurve Copy();

        void ShrinkToCount();

        void SetDirty();

        void ClearReferences(IAnimationCurve otherCurve);

        void Deserialize();

        #endregion

        #region Live Recording Buffering API

        /// <returns>Size of the buffer key count.</returns>
        int bufferKeyCount { get; }

        /// <returns>True if internal buffer has been stored.</returns>
        bool HasBuffer();

        /// <summary>
        /// Use to store internal keys in a buffer. Call this operation multiple times to allow for
        /// undo.
        /// </summary>
        void StoreBuffer();

        /// <summary>
        /// Restore keys from buffer's last stored position to the given new number of frames.
        /// </summary>
        /// <param name="numberOfFrames">Should be the same as <paramref name="EndKeyAt"/> in <seealso cref="LiveFrameCache.BaseLiveFrameCache{T}.SetupCacheBufferPositions(int)"/></param>
        void RestoreFromBuffer(int numberOfFrames);

        /// <summary>
        /// Use to store an additional buffer if an undo feature needs to be multi-layered.
        /// </summary>
        void SwapBuffer();

        /// <summary>
        /// Should be called before trimming (<see cref="TrimEnd"/>) curves so that the endtime
        /// is known by stored buffers.
        /// </summary>
        void ClearBuffer();

        #endregion
    }
}
