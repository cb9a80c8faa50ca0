using System;
using System.Runtime.CompilerServices;
using Entities;
using Entities.Animation.AnimXCurves.Private;
using EntityMathematics;
using EntityTypes;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// Animation curve is a collection of keys (<see cref="KeyInfo"/>) that store point in time and a float value.
    /// The float value can be:
    /// - rotation value in degrees
    /// - position component in meters
    /// - boolean value
    /// - any other parameter that makes sense for user
    /// Key can be interpolated using wide range of interpolation methods (see SpanInterpolationMethod and CurveInterpolateMethod)
    /// Tangent weight and linearity is supported as well. 
    /// </summary>
    [MessagePackObject]
    public class FloatCurve : IAnimationCurve, ICloneable
    {
        [Key("curveModel")]
        private IFCurveModel _model;
        [IgnoreMember]
        private IFCurveControl _control;
        [IgnoreMember]
        private IAnimationCurve _timestampCurve = null;

        [IgnoreMember]
        private bool _isDirty = true;
        [IgnoreMember]
        private TimeLong _lastEvaluationTime = TimeLong.maxTime;
        [IgnoreMember]
        private int _lastEvaluationIndex = -1;
        [IgnoreMember]
        private float _lastEvaluationValue;
        [IgnoreMember]
        private TimeLong _lastLookupTime = TimeLong.zero;
        [IgnoreMember]
        private int _lastLookupIndex;

        //For reduce memcmp HashSet
        [IgnoreMember]
        public byte[] keys => _model.keys;

        //Temporaries for fast modificaitons of the curve
        [IgnoreMember]
        private bool _isChangesScope = false;
        [IgnoreMember]
        private ChangeOperations _doChangeFlags = ChangeOperations.None;

        //backup curve and buffer state
        [IgnoreMember]
        private IFCurveModel _bufferModel = null;

        [IgnoreMember]
        private CurveKeyType _bufferKeyType;
        [IgnoreMember]
        private IFCurveControl _bufferControl = null;

        [Key("keyType")]
        public CurveKeyType keyType { get; private set; }

        [IgnoreMember]
        public bool IsSampled => keyType == CurveKeyType.SAMPLED || keyType == CurveKeyType.SAMPLED_HALF || keyType == CurveKeyType.SAMPLED_BYTE;

        [Key("path")]
        public string path { get; private set; }

        //Number of parallel curves is needed for internal processing.
        [IgnoreMember]
        public int channelCount { get; protected set; } = 1;

        public event EventHandler<TimeLong> onChangeRequested;

        public void RaiseChangeRequested(TimeLong newTime)
        {
            onChangeRequested?.Invoke(this, newTime);
        }

        public Type GetTimeType()
        {
            return typeof(TimeLong);
        }

        public Type GetValueType()
        {
            return typeof(float);
        }

        /// <summary>
        /// Set curve path. Used by Animator to determine property that should be modified by the animation.
        /// </summary>
        /// <param name="newPath">new path value</param>
        public void SetPath(string newPath)
        {
            path = newPath;
        }

        [Key("channel")]
        public int channel { get; set; } = 0;

        public IAnimationCurve GetChannelCurve(int index)
        {
            return this;
        }

        [IgnoreMember]
        public IAnimationCurve timestampCurve => _timestampCurve;

        [Key("timestampCurvePath"), Obsolete("Do not rely on serialized hashcodes!")]
        public int timestampCurvePath { get; private set; } = 0; //deprecated on load and NEVER assigned due to loading path dependency


        [Key("isTimestampCurveAssigned")]
        public bool IsTimestampCurveAssigned { get; private set; } = false;

        [IgnoreMember]
        public int keyCapacity => _model.keyCapacity;


        [IgnoreMember]
        public int keyCount
        {
            get
            {
                if (_timestampCurve != null)
                    return Math.Min(_timestampCurve.keyCount, _model.keyCount);
                return _model.keyCount;
            }
        }

        public bool IsEmpty()
        {
            return keyCount == 0;
        }

        [IgnoreMember]
        protected TimeLong offsetStartTime
        {
            get => _model.offsetStartTime;
            set => _model.offsetStartTime = value;
        }

        [IgnoreMember]
        public TimeLong startTime => GetStartTime();

        public TimeLong GetStartTime()
        {
            if (_timestampCurve != null) return _timestampCurve.startTime;
            if (keyCount > 0) return GetKeyTime(0);
            return TimeLong.zero;
        }

        [IgnoreMember]
        public TimeLong endTime => GetEndTime();

        public TimeLong GetEndTime()
        {
            if (_timestampCurve != null) return _timestampCurve.endTime;
            if (keyCount > 0) return GetKeyTime(keyCount - 1);
            return TimeLong.zero;
        }

        [Key("preInfinityType")]
        public InfinityType _preInfinityType { get; internal set; }

        [Key("postInfinityType")]
        public InfinityType _postInfinityType { get; internal set; }

        public bool isWeighted()
        {
            return true;
        }

        public int GetKeySize()
        {
            return _control.GetKeySize();
        }

        //sampling rate is parameter specific for the curve. Usually used in sampled curve.
        [IgnoreMember]
        public virtual double samplingRate
        {
            get
            {
                ProcessChanges();
                return _model.samplingRate;
            }
            protected set => _model.samplingRate = value;
        }

        [IgnoreMember]
        public TimeLong duration => endTime - startTime;

        public static FloatCurve Full(int numberOfKeys = 0, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
        {
            return new FloatCurve(numberOfKeys, CurveKeyType.FULL, allocateOnlyCapacity: allocateOnlyCapacity, resizeAlignment: resizeAlignment);
        }

        public static FloatCurve Small(int numberOfKeys = 0, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
        {
            return new FloatCurve(numberOfKeys, CurveKeyType.SMALL, allocateOnlyCapacity: allocateOnlyCapacity, resizeAlignment: resizeAlignment);
        }

        public static FloatCurve SmallByte(int numberOfKeys = 0, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
        {
            return new FloatCurve(numberOfKeys, CurveKeyType.SMALL_BYTE, allocateOnlyCapacity: allocateOnlyCapacity, resizeAlignment: resizeAlignment);
        }

        public static FloatCurve Sampled(int numberOfKeys, TimeLong startTime, double samplingRate, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
        {
            return new FloatCurve(numberOfKeys, CurveKeyType.SAMPLED, offsetStartTime: startTime, samplingRate: samplingRate,
                                  allocateOnlyCapacity: allocateOnlyCapacity, resizeAlignment: resizeAlignment);
        }

        [SerializationConstructor]
        private FloatCurve() { }

        public FloatCurve(int numberOfKeys, CurveKeyType keyType, bool allocateOnlyCapacity = false, int resizeAlignment = 4)
        {
            var startTime = TimeLong.zero;
            var samplingRate = 100f;
            this.keyType = keyType;
            _model = new FCurveModel(numberOfKeys, TypedCurveControlKeySize(keyType), startTime, samplingRate,
                                     allocateOnlyCapacity: allocateOnlyCapacity, resizeAlignment: resizeAlignment);
            this.offsetStartTime = startTime;
            this.samplingRate = samplingRate;
            _control = AllocTypedCurveControl(keyType, _model);
            _model.SetKeySize(GetKeySize());
        }

        public FloatCurve(int numberOfKeys, CurveKeyType keyType, TimeLong offsetStartTime, double samplingRate = 100f,
            bool allocateOnlyCapacity = false, int resizeAlignment = 4)
        {
            this.keyType = keyType;
            _model = new FCurveModel(numberOfKeys, TypedCurveControlKeySize(keyType), offsetStartTime, samplingRate,
                                     allocateOnlyCapacity: allocateOnlyCapacity, resizeAlignment: resizeAlignment);

            this.offsetStartTime = offsetStartTime;
            this.samplingRate = samplingRate;
            _control = AllocTypedCurveControl(keyType, _model);
            _model.SetKeySize(GetKeySize());
        }

        public void SetTimestampCurve(IAnimationCurve timeWrapCurve)
        {
            _timestampCurve = timeWrapCurve;
            IsTimestampCurveAssigned = timeWrapCurve != null;
        }

        public void ClearReferences(IAnimationCurve otherCurve)
        {
            if (_timestampCurve == otherCurve)
                SetTimestampCurve(null);
        }

        public void Deserialize()
        {
            _control = AllocTypedCurveControl(keyType, _model);
            _model.SetKeySize(GetKeySize());
            if (timestampCurvePath != 0)
                IsTimestampCurveAssigned = true;
        }

        public void Clear()
        {
            _model.Clear();
            SetDirty();
        }

        /// <summary>
        /// Call this method to batch changes. During RBeginChanges/EndChanges some operation are disabled (e.g. re-calculate sample rate)
        /// And all changes are less responsive on large curves e.g. sampling rate correction, curve sorting during time change.
        /// </summary>
        public void BeginChanges()
        {
            _isChangesScope = true;
            _doChangeFlags = ChangeOperations.None;
        }

        public void EndChanges()
        {
            ProcessChanges();
        }

        /// <summary>
        /// private void ProcessChanges() handles the flag changes with smart processing.
        /// </summary>
        [Flags]
        private enum ChangeOperations
        {
            None = 0,
            ModifyTime = 0x1,
            SamplingRate = 0x2 << 2,
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddKeyTime(int index, TimeLong offsetTime)
        {
            _control.AddKeyTime(index, offsetTime);
            SetDirty();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetKey(int index, TimeLong time, float value)
        {
            _doChangeFlags |= ChangeOperations.SamplingRate;
            _control.SetKey(index, time, value);
            SetDirty();
        }

        /// <summary>
        /// Set the key with index and bounds check (std:vector behavior) and grow when index is out of range.
        /// </summary>
        /// <param name="index">key index</param>
        /// <param name="time">key time</param>
        /// <param name="value">key value</param>
        public void SetKeyGrow(int index, TimeLong time, float value)
        {
            _model.PushAt(index);
            _doChangeFlags |= ChangeOperations.SamplingRate;
            _control.SetKey(index, time, value);
            SetDirty();
        }

        /// <summary>
        /// Add key at the specified time. Time argument expects user to add in sorted manner.
        /// If time is future, then the new key is added to the end.
        /// </summary>
        /// <param name="timeLong">new key time</param>
        /// <param name="value">new key value</param>
        /// <returns></returns>
        public int AddKey(TimeLong timeLong, float value)
        {
            //Add to end of curve
            if (keyCount == 0 || endTime < timeLong)
            {
                _model.PushBack();
                SetKey(keyCount - 1, timeLong, value);
                _doChangeFlags |= ChangeOperations.SamplingRate;
                return keyCount - 1;
            }

            //If inside changes scope then insert in back and sort on endChanges
            if (_isChangesScope)
            {
                _doChangeFlags |= ChangeOperations.ModifyTime | ChangeOperations.SamplingRate;
                _model.PushBack();
                SetKey(keyCount - 1, timeLong, value);
                return keyCount - 1;
            }

            //search for index binary search
            int foundIndex = FindClosestIndexBinarySearchEndOfSegment(timeLong);

            //Set key at 0 index when new time is before the existing curve
            if (foundIndex < 0)
            {
                _model.PushFront();
                SetKey(0, timeLong, value);
                return 0;
            }

            //Add to end of curve
            if (foundIndex >= keyCount)
            {
                _model.PushBack();
                SetKey(keyCount - 1, timeLong, value);
                return keyCount - 1;
            }

            //Overwrite existing key
            if (GetKeyTime(foundIndex) == timeLong)
            {
                SetKey(foundIndex, timeLong, value);
                return foundIndex;
            }

            //overwrite existing key on right side (segment change)
            if (foundIndex + 1 < keyCount && GetKeyTime(foundIndex + 1) == timeLong)
            {
                SetKey(foundIndex + 1, timeLong, value);
                return foundIndex + 1;
            }

            //Add at specific location when everything else fails
            _model.PushAt(foundIndex);
            SetKey(foundIndex, timeLong, value);
            return foundIndex;
        }

        /// <summary>
        /// AddKey that takes KeyInfo
        /// </summary>
        /// <param name="keyInfo">new key to add</param>
        /// <returns>index of the newly added key</returns>
        public int AddKey(ref KeyInfo keyInfo)
        {
            return AddKey(keyInfo.time, keyInfo.value);
        }

        /// <summary>
        /// Add keyframe with boolean value
        /// </summary>
        /// <param name="time">keyframe time</param>
        /// <param name="value">keyframe boolean value</param>
        /// <returns></returns>
        public int AddKey(TimeLong time, bool value)
        {
            return AddKey(time, value ? 1f : 0f);
        }

        /// <summary>
        /// Removes key at index
        /// </summary>
        /// <param name="index">index to remove and remove memory of the key</param>
        /// <returns>true if the remove successful; false out of bounds or any other problem. In case of false return use your own error handling.</returns>
        public bool RemoveKeyAt(int index)
        {
            SetDirty();
            return _model.RemoveKeyAt(index);
        }

        /// <summary>
        /// Get key time (in seconds) at index
        /// </summary>
        /// <param name="index">key index to lookup in the collection</param>
        /// <returns>time in seconds</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TimeLong GetKeyTime(int index)
        {
            if (_timestampCurve == null) return _control.GetKeyTime(index);
            return _timestampCurve.GetKeyTime(index);
        }

        /// <summary>
        /// Set key time (in seconds) at index. Be aware key remains unsorted! To sort the array - call Sort method
        /// </summary>
        /// <param name="index">index to modify</param>
        /// <param name="time">new time value (in seconds)</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetKeyTime(int index, TimeLong time)
        {
            _control.SetKeyTime(index, time);
            SetDirty();
        }

        /// <summary>
        /// Get all key properties in one method to reduce virtual call overhead.
        /// </summary>
        /// <param name="index">key index to lookup</param>
        /// <param name="time">key time at index</param>
        /// <param name="value">key value at index</param>
        public void GetKeyInfo(int index, out TimeLong time, out float value)
        {
            _control.GetKeyInfo(index, out time, out value);
            if (_timestampCurve != null)
            {
                time = _timestampCurve.GetKeyTime(index);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetKeyInfo(int index, ref KeyInfo info)
        {
            _control.GetKeyInfo(index, ref info);
            if (_timestampCurve != null)
            {
                info.time = _timestampCurve.GetKeyTime(index);
            }
        }

        /// <summary>
        /// Sets key info at index
        /// </summary>
        /// <param name="index">key index</param>
        /// <param name="info">new value</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetKeyInfo(int index, ref KeyInfo info)
        {
            _control.SetKeyInfo(index, ref info);
            SetDirty();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            _control.GetKeyInfos(startIndex, length, keyInfos);
        }

        /// <summary>
        /// Get key info for multiple keys packed as index array.
        /// </summary>
        /// <param name="indices">index array</param>
        /// <param name="keyInfos">output parameters - length must be the same as indices.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void GetKeyInfos(ReadOnlySpan<int> indices, Span<KeyInfo> keyInfos)
        {
            _control.GetKeyInfos(indices, keyInfos);
            if (_timestampCurve != null)
                _control.GetKeyInfosTime(indices, keyInfos);
        }

        /// <summary>
        /// Set key info for multiple kerys at start index, length. Sparse arrays not supported!
        /// </summary>
        /// <param name="startIndex">start index of the array</param>
        /// <param name="length">length of the array</param>
        /// <param name="keyInfos">keys to write in the array starting at index startIndex</param>
        public void SetKeyInfos(int startIndex, int length, Span<KeyInfo> keyInfos)
        {
            _control.SetKeyInfos(startIndex, length, keyInfos);
            SetDirty();
        }

        /// <summary>
        /// Set key value at index
        /// </summary>
        /// <param name="index">index to modify</param>
        /// <param name="value">new key value</param>
        public void SetKeyValue(int index, float value)
        {
            _control.SetKeyValue(index, value);
            SetDirty();
        }

        /// <summary>
        /// Offset key value at index
        /// </summary>
        /// <param name="index">index to modify</param>
        /// <param name="offset">add offset to key value at index</param>
        public void AddKeyValue(int index, float offset)
        {
            _control.AddKeyValue(index, offset);
            SetDirty();
        }

        /// <summary>
        /// Get float key value at index
        /// </summary>
        /// <param name="index">key index</param>
        /// <returns>value at the specified index</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public float GetKeyValue(int index)
        {
            return _control.GetKeyValue(index);
        }

        /// <summary>
        /// Get key value at index
        /// </summary>
        /// <param name="result">store result here/param>
        /// <param name="index">key index</param>
        /// <param name="isAdditive">flag to tell the caller to call additive or overwrite flag</param>
        public void GetKeyValue(ref float result, int index, bool isAdditive = false)
        {
            float v = GetKeyValue(index);
            result = !isAdditive ? v : result + v;
        }

        public void GetKeyTangents(int index, out Tangent tanIn, out Tangent tanOut)
        {
            _control.GetKeyTangents(index, out tanIn, out tanOut);
        }

        /// <summary>
        /// Access function to get value from raw array. Used only during performance critical operations.
        /// </summary>
        /// <param name="arr"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public float GetArrayKeyValue(byte[] arr, int index)
        {
            return _control.GetArrayKeyValue(arr, index);
        }

        public float GetArrayKeyValue(Span<byte> arr, int index)
        {
            return _control.GetArrayKeyValue(arr, index);
        }

        /// <summary>
        /// Set key as boolean. Converts to float. True is 1.0f and False is 0.0f
        /// </summary>
        /// <param name="index">index to modify</param>
        /// <param name="value">value to convert to float. (true=1.0f, false=0.0f)</param>
        public void SetKeyBoolValue(int index, bool value)
        {
            SetKeyValue(index, value ? 1.0f : 0.0f);
        }

        /// <summary>
        /// Get key value as boolean. Reads the key as float. If the float is greater than 0.0f it returns true, otherwise false.
        /// </summary>
        /// <param name="index">index to read value from</param>
        /// <returns>float to bool conversion. If value is greater than 0.0f then the function returns True otherwise is false.</returns>
        public bool GetKeyBoolValue(int index)
        {
            return GetKeyValue(index) > 0f;
        }

        /// <summary>
        /// Evaluate the curve at time. Returns bool value. Internally uses Evaluate(float) method.
        /// </summary>
        /// <param name="time">time to evaluate at</param>
        /// <returns>The value at the specific time</returns>
        public bool EvaluateBool(TimeLong time)
        {
            return Evaluate(time) > 0f;
        }

        /// <summary>
        /// Evaluate the curve at time.
        /// </summary>
        /// <param name="evalTime">time to evaluate at</param>
        /// <returns>The float value at the specific time</returns>
        public float Evaluate(TimeLong evalTime)
        {
            if (keyCount <= 0) return 0f;

            var result = 0f;
            //Fast exit when cache is valid
            if (!_isDirty && evalTime == _lastEvaluationTime)
            {
                return _lastEvaluationValue;
            }

            TimeLong startCurveTime = this.startTime;
            TimeLong endCurveTime = this.endTime;
            if (_timestampCurve != null)
            {
                startCurveTime = _timestampCurve.startTime;
                endCurveTime = _timestampCurve.endTime;
            }

            if (evalTime >= startCurveTime && evalTime <= endCurveTime)
            {
                int closestIdx = FindClosestIndexBinarySearchEndOfSegment(evalTime);
                result = closestIdx > 0 ? (float) EvaluateInternal(evalTime, closestIdx - 1, closestIdx) : GetKeyValue(0);
            }
            else if (evalTime < startCurveTime)
            {
                if (_preInfinityType == InfinityType.DefaultValueType)
                    result = GetKeyValue(0);
                else
                    result = (float) EvaluateInfinity(evalTime, Infinity.Pre);
            }
            else
            {
                if (_postInfinityType == InfinityType.DefaultValueType)
                    result = GetKeyValue(keyCount - 1);
                else
                {
                    result = (float) EvaluateInfinity(evalTime, Infinity.Post);
                }
            }

            _lastEvaluationValue = result;
            _isDirty = false;
            _lastEvaluationTime = evalTime;

            return result;
        }

        /// <summary>
        /// Evalate the curve at specified time and store the result in bypass reference .
        /// </summary>
        /// <param name="result">store evaluated result here</param>
        /// <param name="time">evaluation time</param>
        /// <param name="isAdditive">True to store additive result</param>
        public void Evaluate(ref float result, TimeLong time, bool isAdditive = false)
        {
            float v = Evaluate(time);
            result = !isAdditive ? v : result + v;
        }

        /// <summary>
        /// Process structural validations on the curve like:
        /// -- sorting the curve when additions happen
        /// -- sampling rate correction for large curves
        /// </summary>
        private void ProcessChanges()
        {
            if (_doChangeFlags.HasFlag(ChangeOperations.ModifyTime))
                _control.Sort();
            if (_doChangeFlags.HasFlag(ChangeOperations.SamplingRate))
                _model.samplingRate = _control.CalculateSamplingRate();

            _doChangeFlags = ChangeOperations.None;
            _isChangesScope = false;
        }

        /// <summary>
        /// Find closest key data index in the curve using binary search algorithm.
        /// </summary>
        /// <param name="searchTime"></param>
        /// <param name="L"></param>
        /// <param name="R"></param>
        /// <returns>Returns index or negative value when the point isn't found</returns>
        internal int FindClosestIndexBinarySearch(TimeLong searchTime, int L, int R)
        {
            while (R >= L)
            {
                int M = (L + R) / 2;

                TimeLong keyT = GetKeyTime(M);

                if (keyT < searchTime)
                    L = M + 1;
                else if (keyT > searchTime)
                    R = M - 1;
                else if (keyT == searchTime)
                {
                    //prefer next segment keyframe
                    return M;
                }

                //exit and fix result when binary search fails to find the exact
                if (keyT <= searchTime && M + 1 < keyCount && GetKeyTime(M + 1) > searchTime)
                    return M;
            }

            return -1;
        }

        /// <summary>
        /// Find closest index and point to the end of the segment (derivative)
        /// Essentially point can be after the data.
        /// </summary>
        /// <param name="searchTime">time to evaluate at</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime)
        {
            if (_timestampCurve != null)
                return Math.Min(keyCount - 1, _timestampCurve.GetNearestIndex(searchTime));
            return _control.FindClosestIndexBinarySearchEndOfSegment(searchTime, 0, keyCount - 1);
        }

        internal int FindClosestIndexBinarySearchEndOfSegment(TimeLong searchTime, int L, int R)
        {
            if (keyCount == 0) return -1;

            if (searchTime < GetKeyTime(L))
                return L;
            while (R >= L)
            {
                int M = (L + R) / 2;

                TimeLong keyT = GetKeyTime(M);

                if (keyT < searchTime)
                    L = M + 1;
                else if (keyT > searchTime)
                    R = M - 1;
                else if (keyT == searchTime)
                {
                    //prefer next segment keyframe
                    return M;
                }

                //exit and fix result when binary search fails to find the exact
                if (keyT <= searchTime && M + 1 < keyCount && GetKeyTime(M + 1) > searchTime)
                    return M + 1;
            }

            return -1;
        }

        private double EvaluateInfinity(TimeLong time, Infinity infinity)
        {
            if (keyCount <= 0) return 0;

            TimeLong st = this.startTime;
            TimeLong et = this.endTime;
            InfinityType undefTypeStart = _preInfinityType;
            InfinityType undefTypeEnd = _postInfinityType;

            double result = 0.0;

            // Constant holds the end key's value, as the LocomotionLocks threshold curve expects.
            if ((infinity == Infinity.Pre ? undefTypeStart : undefTypeEnd) == InfinityType.Constant)
                return GetKeyValue(infinity == Infinity.Pre ? 0 : keyCount - 1);

            //all keys at one time leave no range to repeat: hold the key, or run on along its tangent when linear
            double delta = et.GetSecondsDouble() - st.GetSecondsDouble();
            if (delta == 0.0f && (infinity == Infinity.Pre ? undefTypeStart : undefTypeEnd) != InfinityType.Linear)
                return GetKeyValue(infinity == Infinity.Pre ? 0 : keyCount - 1);

            double ratio;
            double nTime;
            if (time.GetSecondsDouble() > et.GetSecondsDouble())
                nTime = Math.Abs(AnimXMath.Modf((time.GetSecondsDouble() - et.GetSecondsDouble()) / delta, out ratio));
            else nTime = Math.Abs(AnimXMath.Modf((time.GetSecondsDouble() - st.GetSecondsDouble()) / delta, out ratio));

            double offsetEvaluationTime = delta * nTime;
            ratio = Math.Abs(ratio) + 1.0f;

            if (infinity == Infinity.Pre)
            {
                if (undefTypeStart == InfinityType.DefaultValueType)
                {
                    return 0;
                }
                else if (undefTypeStart == InfinityType.Oscillate)
                {
                    if (AnimXMath.Modf(ratio / 2.0f, out double nr) != 0.0f)
                        offsetEvaluationTime = st.GetSecondsDouble() + offsetEvaluationTime;
                    else
                        offsetEvaluationTime = et.GetSecondsDouble() - offsetEvaluationTime;
                }
                else if (undefTypeStart == InfinityType.Cycle || undefTypeStart == InfinityType.CycleRelative)
                {
                    offsetEvaluationTime = et.GetSecondsDouble() - offsetEvaluationTime;
                }
                else if (undefTypeStart == InfinityType.Linear)
                {
                    double delta_t = st.GetSecondsDouble() - time.GetSecondsDouble();
                    double angle = TangentAngle(0, true);
                    result = GetKeyValue(0) - (delta_t * Math.Tan(angle));
                    return result;
                }
            }
            else //post
            {
                if (undefTypeEnd == InfinityType.DefaultValueType)
                {
                    return 0;
                }
                else if (undefTypeEnd == InfinityType.Oscillate)
                {
                    if (AnimXMath.Modf(ratio / 2.0f, out double nr) != 0.0f)
                        offsetEvaluationTime = et.GetSecondsDouble() - offsetEvaluationTime;
                    else
                        offsetEvaluationTime = st.GetSecondsDouble() + offsetEvaluationTime;
                }
                else if (undefTypeEnd == InfinityType.Cycle || undefTypeEnd == InfinityType.CycleRelative)
                {
                    offsetEvaluationTime = st.GetSecondsDouble() + offsetEvaluationTime;
                }
                else if (undefTypeEnd == InfinityType.Linear)
                {
                    double delta_t = time.GetSecondsDouble() - et.GetSecondsDouble();
                    double angle = TangentAngle(keyCount - 1, false);
                    result = GetKeyValue(keyCount - 1) + (delta_t * Math.Tan(angle));
                    return result;
                }
            }

            TimeLong evalTime = new TimeLong();
            evalTime.SetSecondsDouble(offsetEvaluationTime);
            result = Evaluate(evalTime);
            if (infinity == Infinity.Pre && undefTypeStart == InfinityType.CycleRelative)
            {
                //the value hasn't been corrected by the cycling loop. Correct it here
                double valueDelta = GetKeyValue(keyCount - 1) - GetKeyValue(0);
                result -= (ratio * valueDelta);
            }
            else if (infinity == Infinity.Post && undefTypeEnd == InfinityType.CycleRelative)
            {
                //the value hasn't been corrected by the cycling loop. Correct it here
                double valueDelta = GetKeyValue(keyCount - 1) - GetKeyValue(0);
                result += (ratio * valueDelta);
            }

            return result;
        }

        private double TangentAngle(int index, bool inTangent, double xScale = 1.0f, double yScale = 1.0f)
        {
            GetKeyTangents(index, out var tanIn, out var tanOut);

            double x, y;
            if (inTangent)
            {
                x = tanIn.x;
                y = tanIn.y;
            }
            else
            {
                x = tanOut.x;
                y = tanOut.y;
            }

            if (!AnimXMath.Equivalent(x, 0.0f, 0.0000000001))
            {
                return Math.Atan(y * yScale / (x * xScale));
            }
            return (AnimXMath.Equivalent(y, 0.0f, 0.0000000001) ? 0.0f : Math.Sign(y) * 90.0f) * Math.PI / 180.0;
        }

        internal virtual unsafe double EvaluateInternal(TimeLong time, int prev, int next)
        {
            var indices = stackalloc int[2];
            indices[0] = prev;
            indices[1] = next;

            Span<int> lookupIdx = new Span<int>(indices, 2);
            Span<KeyInfo> info = stackalloc KeyInfo[2];

            GetKeyInfos(lookupIdx, info);
            if (_timestampCurve != null)
            {
                info[0].time = prev < keyCount ? _timestampCurve.GetKeyTime(prev) : endTime;
                info[1].time = next < keyCount ? _timestampCurve.GetKeyTime(next) : endTime;
            }


            // mid points for cubic bezier. Usually sampled curves can do well without the expensive compute to get the exact
            return EvaluateCurveSegment(info[0].GetSpanInterpolationMethod(), info[0].GetCurveInterpolationMethod(isWeighted()),
                time.GetSecondsDouble(),
                //left key
                info[0].time.GetSecondsDouble(), info[0].value,
                (info[0].time + info[0].tanOut.x * (1.0f / 3.0f)).GetSecondsDouble(), info[0].value + info[0].tanOut.y * (1.0f / 3.0f),
                //right key
                (info[1].time - info[1].tanIn.x * (1.0f / 3.0f)).GetSecondsDouble(), info[1].value - info[1].tanIn.y * (1.0f / 3.0f),
                info[1].time.GetSecondsDouble(), info[1].value);
        }

        private double EvaluateCurveSegment(SpanInterpolationMethod interpolationMethod, CurveInterpolatorMethod curveInterpolatorMethod,
                                            double time, double startTime, float startValue, double x1, double y1, double x2, double y2,
                                            double endTime, float endValue)
        {
            double result = 0.0f;
            switch (interpolationMethod)
            {
                case SpanInterpolationMethod.Bezier:
                    switch (curveInterpolatorMethod)
                    {
                        case CurveInterpolatorMethod.Bezier:
                            result = FloatCurveInterpolators.Bezier(startTime, startValue, x1, y1, x2, y2, endTime, endValue, time);
                            break;
                        case CurveInterpolatorMethod.Hermite:
                            result = FloatCurveInterpolators.Hermite(startTime, startValue, x1, y1, x2, y2, endTime, endValue, time);
                            break;
                        case CurveInterpolatorMethod.Sine:
                            result = FloatCurveInterpolators.Sine(startTime, startValue, x1, y1, x2, y2, endTime, endValue, time);
                            break;
                        case CurveInterpolatorMethod.Parabolic:
                            result = FloatCurveInterpolators.Parabolic(startTime, startValue, x1, y1, x2, y2, endTime, endValue, time);
                            break;
                        case CurveInterpolatorMethod.TangentLog:
                            result = FloatCurveInterpolators.Log(startTime, startValue, x1, y1, x2, y2, endTime, endValue, time);
                            break;
                    }

                    break;
                case SpanInterpolationMethod.Linear:
                    result = InterpolateLinear(time, startTime, startValue, endTime, endValue);
                    break;
                case SpanInterpolationMethod.Step:
                    result = InterpolateStep(time, startTime, startValue, endTime, endValue);
                    break;
                case SpanInterpolationMethod.StepNext:
                    result = InterpolateStepNext(time, startTime, startValue, endTime, endValue);
                    break;
            }

            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private double InterpolateLinear(double time, double key1Time, float key1Value, double key2Time, float key2Value)
        {
            double factor = (time - key1Time) / (key2Time - key1Time);

            return Mathf.LerpUnclamped(key1Value, key2Value, (float) factor);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private float InterpolateStep(double time, double key1Time, float key1Value, double key2Time, float key2Value)
        {
            return time < key2Time ? key1Value : key2Value;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private float InterpolateStepNext(double time, double key1Time, float key1Value, double key2Time, float key2Value)
        {
            return key2Value;
        }

        public bool AssignFrom(IAnimationCurve src)
        {
            if (src is FloatCurve se)
            {
                keyType = src.keyType;
                _model.AssignFrom(se._model);
                (_control) = AllocTypedCurveControl(src.keyType, _model);
                SetDirty();
                return true;
            }

            return false;
        }

        public bool CopyFrom(IAnimationCurve src)
        {
            if (src is FloatCurve se)
            {
                //Copy Curve under the hood. No buffer allocation occurs.
                _model.CopyFrom(se._model);
                //assign new control because of type conversion?
                if (_control == null || keyType != src.keyType)
                {
                    keyType = src.keyType;
                    _control = AllocTypedCurveControl(src.keyType, _model);
                }

                //Post processing after copy
                //Copy curve data
                _preInfinityType = se._preInfinityType;
                _postInfinityType = se._postInfinityType;
                SetDirty();

                return true;
            }

            return false;
        }

        public IAnimationCurve Copy()
        {
            var clone = new FloatCurve(keyCount, keyType);
            clone.CopyFrom(this);
            return clone;
        }

        public void SetDirty()
        {
            _lastLookupIndex = -1;
            _lastLookupTime = TimeLong.maxTime;
            _isDirty = true;
        }

        public int GetNearestIndex(TimeLong time)
        {
            if (!_isDirty && _lastLookupTime == time && _lastLookupIndex > 0)
                return _lastLookupIndex;
            int res = FindClosestIndexBinarySearchEndOfSegment(time);
            _lastLookupTime = time;
            _lastLookupIndex = res;
            return _lastLookupIndex;
        }

        /// <summary>
        /// Shrinks capacity to number of keyframes.
        /// </summary>
        public void ShrinkToCount()
        {
            _model.ShrinkToCount();
        }

        [IgnoreMember]
        public int bufferKeyCount => _bufferModel?.keyCount ?? 0;

        public bool HasBuffer()
        {
            return _bufferModel != null && _bufferModel.keyCount > 0;
        }

        /// <summary>
        /// Backup the existing curve for later uses e.g. displaying
        /// </summary>
        public void StoreBuffer()
        {
            _bufferModel = new FCurveModel(keyCount, TypedCurveControlKeySize(keyType), offsetStartTime, samplingRate, false, 1);
            _bufferModel.CopyFrom(_model);
            _bufferKeyType = keyType;
            _bufferControl = AllocTypedCurveControl(keyType, _bufferModel);
        }

        /// <summary>
        /// Restore curve from buffer if exists. Optionally restore only subset of the curve. Specify startTime and numberOfFrames
        /// to the provided values.
        /// </summary>
        /// <param name="numberOfFrames">if -1 restore full buffer. Otherwise restore only X frames.</param>
        public void RestoreFromBuffer(int numberOfFrames)
        {
            //No emergency handling of misuse of this instrument
            if (!HasBuffer()) return;
            int restoreKeyCount = numberOfFrames < 0 ? _bufferModel.keyCount : Math.Min(numberOfFrames, _bufferModel.keyCount);
            _model.CopyFrom(_bufferModel, true, restoreKeyCount);
            //Keep the changes of the new
            keyType = _bufferKeyType;
            _control = AllocTypedCurveControl(keyType, _model);
            SetDirty();
        }

        public void SwapBuffer()
        {
            //No emergency handling of misuse of this instrument
            if (!HasBuffer()) return;

            //hold the current values in temporaries
            var tempModel = new FCurveModel(keyCount, TypedCurveControlKeySize(keyType), offsetStartTime, samplingRate, false, 1);
            tempModel.CopyFrom(_model);
            var tempKeyType = keyType;

            //Swap curve and control type between buffers
            _model.AssignFrom(_bufferModel);
            keyType = _bufferKeyType;
            _control = AllocTypedCurveControl(keyType, _model);

            _bufferModel = tempModel;
            _bufferKeyType = tempKeyType;
            _bufferControl = AllocTypedCurveControl(_bufferKeyType, _bufferModel);
            SetDirty();
        }

        /// <summary>
        /// Clears the buffer state. Usually can be skipped because RestoreFromBuffer frees unnecessary allocated memory internally.
        /// </summary>
        public void ClearBuffer()
        {
            _bufferModel = null;
            _bufferControl = null;
        }

        /// <summary>
        /// Get buffer key info. Same as GetkeyInfo but uses buffer data.
        /// </summary>
        /// <param name="keyInfo"></param>
        /// <param name="index"></param>
        public void GetBufferKeyInfo(ref KeyInfo keyInfo, int index)
        {
            if (!HasBuffer()) return;
            _bufferControl.GetKeyInfo(index, ref keyInfo);
        }

        private static int TypedCurveControlKeySize(CurveKeyType keyType)
        {
            switch (keyType)
            {
                case CurveKeyType.FULL:
                    return FullKey.SIZE;
                case CurveKeyType.SMALL:
                    return SmallKey.SIZE;
                case CurveKeyType.SMALL_BYTE:
                    return SmallByteKey.SIZE;
                case CurveKeyType.SMALL_HALF:
                    return SmallHalfKey.SIZE;
                case CurveKeyType.SAMPLED:
                    return SampledKey.SIZE;
                case CurveKeyType.SAMPLED_BYTE:
                    return SampledByteKey.SIZE;
                case CurveKeyType.SAMPLED_HALF:
                    return SampledHalfKey.SIZE;
                default:
                    throw new ArgumentException("Curve Key Type is not supported");
            }
        }

        private IFCurveControl AllocTypedCurveControl(CurveKeyType keyType, IFCurveModel model)
        {
            switch (keyType)
            {
                case CurveKeyType.FULL:
                    return new FullCurve(model);
                case CurveKeyType.SMALL:
                    return new SmallCurve(model);
                case CurveKeyType.SMALL_BYTE:
                    return new SmallByteCurve(model);
                case CurveKeyType.SMALL_HALF:
                    return new SmallHalfCurve(model);
                case CurveKeyType.SAMPLED:
                    return new SampledCurve(model);
                case CurveKeyType.SAMPLED_BYTE:
                    return new SampledByteCurve(model);
                case CurveKeyType.SAMPLED_HALF:
                    return new SampledHalfCurve(model);
                default:
                    throw new ArgumentException("Curve Key Type is not supported");
            }
        }

        object IAnimationCurve.Evaluate(ITime time)
        {
            return Evaluate(new TimeLong(time.GetTicks()));
        }

        void IAnimationCurve.Evaluate(ref object result, ITime time, bool isAdditive)
        {
            float tmp = (float) result;
            Evaluate(ref tmp, new TimeLong(time.GetTicks()), isAdditive);
            result = tmp;
        }

        void IAnimationCurve.SetKeyValue(int index, object value)
        {
            SetKeyValue(index, (float) value);
        }

        int IAnimationCurve.AddKey(TimeLong time, object value)
        {
            switch (value)
            {
                case float v:
                    return AddKey(time, v);
                case Time t:
                    return AddKey(time, t.GetSeconds());
                case TimeLong tl:
                    return AddKey(time, tl.GetSeconds());
                case bool b:
                    return AddKey(time, b ? 1.0f : 0f);
                case int i:
                    return AddKey(time, (float) i);
                case Enum e:
                    return AddKey(time, Convert.ToSingle(e));
                default:
                    return AddKey(time, (float) value);
            }
        }

        void IAnimationCurve.AddKeyValue(int index, object offset)
        {
            AddKeyValue(index, (float) offset);
        }

        object IAnimationCurve.GetKeyValue(int index)
        {
            return GetKeyValue(index);
        }

        void IAnimationCurve.GetKeyValue(ref object result, int index, bool isAdditive)
        {
            float tmp = (float) result;
            GetKeyValue(ref tmp, index, isAdditive);
            result = tmp;
        }

        bool IAnimationCurve.AssignFrom(IAnimationCurve src)
        {
            return AssignFrom(src);
        }

        bool IAnimationCurve.CopyFrom(IAnimationCurve src)
        {
            return CopyFrom(src);
        }

        public FloatCurve Clone()
        {
            var clone = new FloatCurve(0, CurveKeyType.SMALL);
            clone.CopyFrom(this);
            return clone;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <summary>
        /// Trim timeline up to specific time. Finds closest key to the specified time and assigns it as the last element of the timeline.
        /// </summary>
        /// <param name="time"></param>
        public void TrimEnd(TimeLong time)
        {
            if (IsEmpty() || time > endTime)
                return;
            //find nearest index. Closest next.
            int idx;
            if (time < startTime)
                idx = 0;
            else
                idx = GetNearestIndex(time);

            //not found? return at last index
            if (idx < 0)
                idx = keyCount - 1;

            //Trim the array exactly at idx + 1
            _model.SetKeyCount(idx + 1);
            SetKeyTime(idx, time);
            ReCalculateSamplingRate();
        }

        public void RemoveKeysAfter(TimeLong time)
        {
            if (IsEmpty() || time > endTime)
                return;
            //If we're in the middle of keyframes, return to previous segment
            int idx;
            if (time < startTime)
                idx = 0;
            else
                idx = GetNearestIndex(time);

            //not found? return at last index
            if (idx < 0)
                idx = keyCount - 1;

            //Trim the array exactly at idx
            _model.SetKeyCount(idx);
            SetDirty();
        }

        public void TrimEnd(int trimmedKeyCount)
        {
            if (IsEmpty() || trimmedKeyCount < 0 || trimmedKeyCount >= keyCount)
                return;
            _model.SetKeyCount(trimmedKeyCount);
            _model.ShrinkToCount();
            SetDirty();
        }

        private void ReCalculateSamplingRate()
        {
            if (_timestampCurve != null && _timestampCurve.samplingRate > 0.0f)
            {
                samplingRate = _timestampCurve.samplingRate;
                return;
            }

            //estimate time sampling properties
            double calculatedSamplingRate = _control.CalculateSamplingRate();

            if (calculatedSamplingRate > 0.0f)
                samplingRate = calculatedSamplingRate;
        }

        public void MoveKey(int index, TimeLong time)
        {
            SetKeyTime(index, time);
        }

        public void Allocate(int numberOfKeys, TimeLong offsetStartTime, double samplingRate, bool allocateOnlyCapacity = false)
        {
            _model.offsetStartTime = offsetStartTime;
            _model.samplingRate = samplingRate;
            _model.Allocate(numberOfKeys, allocateOnlyCapacity);
            SetDirty();
        }
    }
}
