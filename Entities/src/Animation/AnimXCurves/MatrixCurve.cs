/*
 * Animates a 4x4 matrix by keeping one FloatCurve per element, 16 in all, stored row by row in the
 * values array. Matrix-level operations such as adding, setting, evaluating, buffering, trimming
 * and copying split a Matrix4x4 into its elements, or build one from them, and apply the same call
 * to each channel at the same index or time. Shared facts like key count, key type, sampling rate,
 * times and timestamp curve are read from the first channel (M11) alone. That is only correct
 * while all channels keep the same key times and counts, so a single channel should not be edited
 * on its own. The IAnimationCurve members that take or return object box and unbox Matrix4x4
 * values around the typed methods.
 */
using System.Numerics;
using EntityTypes;
using MessagePack;
using System;

namespace Entities.Animation.AnimXCurves
{
    /// <summary>
    /// Only the channel array (key 0) and the path (key 1) are serialized; the M11..M44 accessors
    /// and the other derived properties are marked IgnoreMember because they are recomputed from
    /// the channels.
    /// </summary>
    [MessagePackObject]
    public class MatrixCurve : IAnimationCurve
    {
        // ------------------------------------------------------------------------------------------
        //
        // properties
        //
        // ------------------------------------------------------------------------------------------

        // the number of channels is rigidly fixed
        public const int NUMBER_OF_CHANNELS = 16;

        /// <summary>
        /// The field initializer creates 16 empty slots, and the public constructors fill each one
        /// with a FloatCurve. The serialization constructor leaves them as they are. Element (row
        /// r, column c) lives at index (r - 1) * 4 + (c - 1).
        /// </summary>
        [Key(0)]
        public readonly FloatCurve[] values = new FloatCurve[NUMBER_OF_CHANNELS];

        /// <summary>
        /// The setter is private, so SetPath is the way code outside the class changes the path,
        /// and it also updates the channels.
        /// </summary>
        [Key(1)] public string path { get; private set; }

        /// <summary>
        /// Gives every channel the same path, so the 16 element curves stay tied to one target.
        /// </summary>
        public void SetPath(string newPath)
        {
            path = newPath;

            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
            {
                values[i].SetPath(newPath);
                // Renumbers each channel to its array position, so values[i].channel matches the
                // element index even on a curve built by the serialization constructor.
                values[i].channel = i;
            }
        }

        //
        // properties
        //

        [IgnoreMember]
        public FloatCurve M11
        {
            // Row 1, column 1 maps to index 0; the other accessors follow the same row-major
            // formula, for example M23 gives (2 - 1) * 4 + (3 - 1) = 6.
            get { return values[0]; }
        }

        [IgnoreMember]
        public FloatCurve M12
        {
            get { return values[1]; }
        }

        [IgnoreMember]
        public FloatCurve M13
        {
            get { return values[2]; }
        }

        [IgnoreMember]
        public FloatCurve M14
        {
            get { return values[3]; }
        }

        [IgnoreMember]
        public FloatCurve M21
        {
            get { return values[4]; }
        }

        [IgnoreMember]
        public FloatCurve M22
        {
            get { return values[5]; }
        }

        [IgnoreMember]
        public FloatCurve M23
        {
            get { return values[6]; }
        }

        [IgnoreMember]
        public FloatCurve M24
        {
            get { return values[7]; }
        }

        [IgnoreMember]
        public FloatCurve M31
        {
            get { return values[8]; }
        }

        [IgnoreMember]
        public FloatCurve M32
        {
            get { return values[9]; }
        }

        [IgnoreMember]
        public FloatCurve M33
        {
            get { return values[10]; }
        }

        [IgnoreMember]
        public FloatCurve M34
        {
            get { return values[11]; }
        }

        [IgnoreMember]
        public FloatCurve M41
        {
            get { return values[12]; }
        }

        [IgnoreMember]
        public FloatCurve M42
        {
            get { return values[13]; }
        }

        [IgnoreMember]
        public FloatCurve M43
        {
            get { return values[14]; }
        }

        [IgnoreMember]
        public FloatCurve M44
        {
            get { return values[15]; }
        }

        /// <summary>
        /// Key type, sampling state and the other shared properties below come from M11 on the
        /// assumption that the constructors gave all 16 channels the same settings.
        /// </summary>
        [IgnoreMember]
        public CurveKeyType keyType
        {
            get { return M11.keyType; }
        }

        [IgnoreMember]
        public bool IsSampled
        {
            get { return M11.IsSampled; }
        }

        /// <summary>
        /// Curve times are TimeLong and evaluated values are System.Numerics Matrix4x4, which is
        /// what the object-based interface members cast to and from.
        /// </summary>
        public Type GetTimeType()
        {
            return typeof(TimeLong);
        }

        public Type GetValueType()
        {
            return typeof(Matrix4x4);
        }

        //
        // IAnimationCurve properties
        //

        [IgnoreMember]
        public int channel
        {
            // The matrix curve as a whole reports channel 0, while channelCount reports its 16
            // element curves, which GetChannelCurve hands out one by one.
            get { return 0; }
        }

        [IgnoreMember]
        public int channelCount
        {
            get { return NUMBER_OF_CHANNELS; }
        }

        /// <summary>
        /// Returns the live channel, not a copy. An index outside 0..15 throws
        /// IndexOutOfRangeException from the array access.
        /// </summary>
        public IAnimationCurve GetChannelCurve(int index)
        {
            return values[index];
        }

        [IgnoreMember]
        public IAnimationCurve timestampCurve
        {
            get { return M11.timestampCurve; }
        }

        /// <summary>
        /// Forwards M11's value unchanged; IsTimestampCurveAssigned below is the alternative the
        /// attribute message names.
        /// </summary>
        [System.Obsolete("Do not rely on serialized hashcodes! Use isTimestampCurveAssigned instead.")]
        [IgnoreMember]
        public int timestampCurvePath
        {
            get { return M11.timestampCurvePath; }
        }

        [IgnoreMember]
        public bool IsTimestampCurveAssigned
        {
            get { return M11.IsTimestampCurveAssigned; }
        }

        /// <summary>
        /// Key count is taken from the first channel; the per-channel calls in the add, remove and
        /// trim methods keep the other 15 counts equal to it.
        /// </summary>
        [IgnoreMember]
        public int keyCount
        {
            get { return values[0].keyCount; }
        }

        /// <summary>
        /// A curve is empty when M11 has no keys, so a freshly built curve with numberOfKeys of 0
        /// reports empty.
        /// </summary>
        public bool IsEmpty()
        {
            return keyCount == 0;
        }

        [IgnoreMember]
        public double samplingRate
        {
            get { return M11.samplingRate; }
        }

        /// <summary>
        /// Duration, start and end times all come from M11, so they describe the whole matrix only
        /// while channel key times stay aligned.
        /// </summary>
        [IgnoreMember]
        public TimeLong duration
        {
            get { return M11.duration; }
        }

        [IgnoreMember]
        public TimeLong startTime
        {
            get { return M11.startTime; }
        }

        [IgnoreMember]
        public TimeLong endTime
        {
            get { return M11.endTime; }
        }

        // ------------------------------------------------------------------------------------------
        //
        // constructors
        //
        // ------------------------------------------------------------------------------------------

        [SerializationConstructor]
        MatrixCurve()
        {
        }

        /// <summary>
        /// Create a slot based matrix curve with a specific number of key slots and types,.
        /// </summary>
        /// <param name="numberOfKeys">number of keys to allocate for each channel</param>
        /// <param name="keyType">curve type for each channel</param>
        /// <param name="allocateOnlyCapacity">allocate using memory capacity by offsetting start to a location which result in no reallocation until capacity is exceeded</param>
        public MatrixCurve(int numberOfKeys, CurveKeyType keyType, bool allocateOnlyCapacity = false, int resizeAlignment = 1)
        {
            // create channel curves
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i] = new FloatCurve(numberOfKeys, keyType, allocateOnlyCapacity, resizeAlignment) {channel = i};
        }

        /// <summary>
        /// Create a slot based matrix curve with a specific number of key slots and types,.
        /// </summary>
        /// <param name="numberOfKeys">number of keys to allocate for each channel</param>
        /// <param name="keyType">curve type for each channel</param>
        /// <param name="samplingRate">sampling rate if keys are samples (default: 100)</param>
        /// <param name="allocateOnlyCapacity">allocate using memory capacity by offsetting start to a location which result in no reallocation until capacity is exceeded</param>
        public MatrixCurve(int numberOfKeys, CurveKeyType keyType, TimeLong startTime,
                           double samplingRate = 100.0, bool allocateOnlyCapacity = false, int resizeAlignment = 1)
        {
            // create channel curves
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i] = new FloatCurve(numberOfKeys, keyType, startTime, samplingRate, allocateOnlyCapacity, resizeAlignment) {channel = i};
        }

        // ------------------------------------------------------------------------------------------
        //
        // operations
        //
        // ------------------------------------------------------------------------------------------

        /// <summary>
        /// Create a deep copy of itself.
        /// </summary>
        public IAnimationCurve Copy()
        {
            // Allocates with this curve's key count, type and sampling rate so CopyFrom's count
            // and rate check passes, then fills the keys from this curve.
            MatrixCurve curve = new MatrixCurve(keyCount, keyType, startTime, samplingRate);
            curve.CopyFrom(this);

            return curve;
        }

        /// <summary>
        /// Reallocates all 16 channels with the same key count, start offset and sampling rate, so
        /// their key slots stay the same length.
        /// </summary>
        public void Allocate(int numberOfKeys, TimeLong offsetStartTime, double samplingRate = 100.0, bool allocateOnlyCapacity = false)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].Allocate(numberOfKeys, offsetStartTime, samplingRate, allocateOnlyCapacity);
        }

        /// <summary>
        /// The object-typed add used through the interface. The value must be a boxed Matrix4x4, or
        /// the cast throws InvalidCastException (NullReferenceException for null).
        /// </summary>
        int IAnimationCurve.AddKey(TimeLong time, Object value)
        {
            Matrix4x4 matrix = (Matrix4x4) value;

            // add key to channels
            int key = M11.AddKey(time, matrix.M11);
            M12.AddKey(time, matrix.M12);
            M13.AddKey(time, matrix.M13);
            M14.AddKey(time, matrix.M14);

            M21.AddKey(time, matrix.M21);
            M22.AddKey(time, matrix.M22);
            M23.AddKey(time, matrix.M23);
            M24.AddKey(time, matrix.M24);

            M31.AddKey(time, matrix.M31);
            M32.AddKey(time, matrix.M32);
            M33.AddKey(time, matrix.M33);
            M34.AddKey(time, matrix.M34);

            M41.AddKey(time, matrix.M41);
            M42.AddKey(time, matrix.M42);
            M43.AddKey(time, matrix.M43);
            M44.AddKey(time, matrix.M44);

            // The index M11 gave the new key is returned as the index for the whole matrix; the
            // other channels received the same time, so their keys are expected at that same
            // index.
            return key;
        }

        /// <summary>
        /// Clears each channel in turn, so keyCount, which reads M11, drops together with the rest.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].Clear();
        }

        /// <summary>
        /// Passes each element of the offset matrix to the matching channel's AddKeyValue at the
        /// same key index; the elements are handled one by one, not by matrix multiplication.
        /// </summary>
        public void AddKeyValue(int index, Matrix4x4 offset)
        {
            M11.AddKeyValue(index, offset.M11);
            M12.AddKeyValue(index, offset.M12);
            M13.AddKeyValue(index, offset.M13);
            M14.AddKeyValue(index, offset.M14);

            M21.AddKeyValue(index, offset.M21);
            M22.AddKeyValue(index, offset.M22);
            M23.AddKeyValue(index, offset.M23);
            M24.AddKeyValue(index, offset.M24);

            M31.AddKeyValue(index, offset.M31);
            M32.AddKeyValue(index, offset.M32);
            M33.AddKeyValue(index, offset.M33);
            M34.AddKeyValue(index, offset.M34);

            M41.AddKeyValue(index, offset.M41);
            M42.AddKeyValue(index, offset.M42);
            M43.AddKeyValue(index, offset.M43);
            M44.AddKeyValue(index, offset.M44);
        }

        /// <summary>
        /// Samples all 16 channels at the same time and passes the results to the Matrix4x4
        /// constructor in its row-major argument order, M11 first and M44 last.
        /// </summary>
        public Matrix4x4 Evaluate(TimeLong time)
        {
            return new Matrix4x4(
                M11.Evaluate(time), M12.Evaluate(time), M13.Evaluate(time), M14.Evaluate(time),
                M21.Evaluate(time), M22.Evaluate(time), M23.Evaluate(time), M24.Evaluate(time),
                M31.Evaluate(time), M32.Evaluate(time), M33.Evaluate(time), M34.Evaluate(time),
                M41.Evaluate(time), M42.Evaluate(time), M43.Evaluate(time), M44.Evaluate(time)
            );
        }

        /// <summary>
        /// Writes into a caller-owned matrix. When isAdditive is false each element is replaced;
        /// when true the sampled value is added to what is already there, element by element.
        /// </summary>
        public void Evaluate(ref Matrix4x4 result, TimeLong time, bool isAdditive = false)
        {
            // Example: if result.M11 is 1.0 and M11 samples to 0.5, the additive path leaves 1.5
            // and the non-additive path leaves 0.5.
            result.M11 = (!isAdditive) ? M11.Evaluate(time) : result.M11 + M11.Evaluate(time);
            result.M12 = (!isAdditive) ? M12.Evaluate(time) : result.M12 + M12.Evaluate(time);
            result.M13 = (!isAdditive) ? M13.Evaluate(time) : result.M13 + M13.Evaluate(time);
            result.M14 = (!isAdditive) ? M14.Evaluate(time) : result.M14 + M14.Evaluate(time);
            result.M21 = (!isAdditive) ? M21.Evaluate(time) : result.M21 + M21.Evaluate(time);
            result.M22 = (!isAdditive) ? M22.Evaluate(time) : result.M22 + M22.Evaluate(time);
            result.M23 = (!isAdditive) ? M23.Evaluate(time) : result.M23 + M23.Evaluate(time);
            result.M24 = (!isAdditive) ? M24.Evaluate(time) : result.M24 + M24.Evaluate(time);
            result.M31 = (!isAdditive) ? M31.Evaluate(time) : result.M31 + M31.Evaluate(time);
            result.M32 = (!isAdditive) ? M32.Evaluate(time) : result.M32 + M32.Evaluate(time);
            result.M33 = (!isAdditive) ? M33.Evaluate(time) : result.M33 + M33.Evaluate(time);
            result.M34 = (!isAdditive) ? M34.Evaluate(time) : result.M34 + M34.Evaluate(time);
            result.M41 = (!isAdditive) ? M41.Evaluate(time) : result.M41 + M41.Evaluate(time);
            result.M42 = (!isAdditive) ? M42.Evaluate(time) : result.M42 + M42.Evaluate(time);
            result.M43 = (!isAdditive) ? M43.Evaluate(time) : result.M43 + M43.Evaluate(time);
            result.M44 = (!isAdditive) ? M44.Evaluate(time) : result.M44 + M44.Evaluate(time);
        }

        /// <summary>
        /// Key times are read from M11 alone, because the per-channel add, set and move calls write
        /// the same time to every channel.
        /// </summary>
        public TimeLong GetKeyTime(int index)
        {
            return M11.GetKeyTime(index);
        }

        /// <summary>
        /// Builds a matrix from the 16 channels' stored values at one key index, in the same
        /// row-major order as Evaluate.
        /// </summary>
        public Matrix4x4 GetKeyValue(int index)
        {
            return new Matrix4x4(
                M11.GetKeyValue(index), M12.GetKeyValue(index), M13.GetKeyValue(index), M14.GetKeyValue(index),
                M21.GetKeyValue(index), M22.GetKeyValue(index), M23.GetKeyValue(index), M24.GetKeyValue(index),
                M31.GetKeyValue(index), M32.GetKeyValue(index), M33.GetKeyValue(index), M34.GetKeyValue(index),
                M41.GetKeyValue(index), M42.GetKeyValue(index), M43.GetKeyValue(index), M44.GetKeyValue(index)
            );
        }

        /// <summary>
        /// Same replace-or-add rule as the ref Evaluate above, but it reads stored key values at an
        /// index instead of sampling at a time.
        /// </summary>
        public void GetKeyValue(ref Matrix4x4 result, int index, bool isAdditive = false)
        {
            result.M11 = (!isAdditive) ? M11.GetKeyValue(index) : result.M11 + M11.GetKeyValue(index);
            result.M12 = (!isAdditive) ? M12.GetKeyValue(index) : result.M12 + M12.GetKeyValue(index);
            result.M13 = (!isAdditive) ? M13.GetKeyValue(index) : result.M13 + M13.GetKeyValue(index);
            result.M14 = (!isAdditive) ? M14.GetKeyValue(index) : result.M14 + M14.GetKeyValue(index);
            result.M21 = (!isAdditive) ? M21.GetKeyValue(index) : result.M21 + M21.GetKeyValue(index);
            result.M22 = (!isAdditive) ? M22.GetKeyValue(index) : result.M22 + M22.GetKeyValue(index);
            result.M23 = (!isAdditive) ? M23.GetKeyValue(index) : result.M23 + M23.GetKeyValue(index);
            result.M24 = (!isAdditive) ? M24.GetKeyValue(index) : result.M24 + M24.GetKeyValue(index);
            result.M31 = (!isAdditive) ? M31.GetKeyValue(index) : result.M31 + M31.GetKeyValue(index);
            result.M32 = (!isAdditive) ? M32.GetKeyValue(index) : result.M32 + M32.GetKeyValue(index);
            result.M33 = (!isAdditive) ? M33.GetKeyValue(index) : result.M33 + M33.GetKeyValue(index);
            result.M34 = (!isAdditive) ? M34.GetKeyValue(index) : result.M34 + M34.GetKeyValue(index);
            result.M41 = (!isAdditive) ? M41.GetKeyValue(index) : result.M41 + M41.GetKeyValue(index);
            result.M42 = (!isAdditive) ? M42.GetKeyValue(index) : result.M42 + M42.GetKeyValue(index);
            result.M43 = (!isAdditive) ? M43.GetKeyValue(index) : result.M43 + M43.GetKeyValue(index);
            result.M44 = (!isAdditive) ? M44.GetKeyValue(index) : result.M44 + M44.GetKeyValue(index);
        }

        /// <summary>
        /// Marks all channels dirty together, so no element curve is left with stale derived data.
        /// </summary>
        public void SetDirty()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].SetDirty();
        }

        /// <summary>
        /// Each channel is given the same other curve to drop references to.
        /// </summary>
        public void ClearReferences(IAnimationCurve otherCurve)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].ClearReferences(otherCurve);
        }

        /// <summary>
        /// Runs each channel's post-load step; it expects all 16 slots to already hold FloatCurves.
        /// </summary>
        public void Deserialize()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].Deserialize();
        }

        //
        // setting keys
        //

        public void AddKey(TimeLong time, Matrix4x4 value)
        {
            // add key to channels
            M11.AddKey(time, value.M11);
            // Unlike the object-typed AddKey, this overload does not return the new key's index;
            // callers can use GetNearestIndex with the same time to find it.
            M12.AddKey(time, value.M12);
            M13.AddKey(time, value.M13);
            M14.AddKey(time, value.M14);

            M21.AddKey(time, value.M21);
            M22.AddKey(time, value.M22);
            M23.AddKey(time, value.M23);
            M24.AddKey(time, value.M24);

            M31.AddKey(time, value.M31);
            M32.AddKey(time, value.M32);
            M33.AddKey(time, value.M33);
            M34.AddKey(time, value.M34);

            M41.AddKey(time, value.M41);
            M42.AddKey(time, value.M42);
            M43.AddKey(time, value.M43);
            M44.AddKey(time, value.M44);
        }

        /// <summary>
        /// Writes the same index and time to every channel, with each channel getting its own
        /// element of the matrix.
        /// </summary>
        public void SetKey(int index, TimeLong time, Matrix4x4 value)
        {
            // add key for each channel
            M11.SetKey(index, time, value.M11);
            M12.SetKey(index, time, value.M12);
            M13.SetKey(index, time, value.M13);
            M14.SetKey(index, time, value.M14);

            M21.SetKey(index, time, value.M21);
            M22.SetKey(index, time, value.M22);
            M23.SetKey(index, time, value.M23);
            M24.SetKey(index, time, value.M24);

            M31.SetKey(index, time, value.M31);
            M32.SetKey(index, time, value.M32);
            M33.SetKey(index, time, value.M33);
            M34.SetKey(index, time, value.M34);

            M41.SetKey(index, time, value.M41);
            M42.SetKey(index, time, value.M42);
            M43.SetKey(index, time, value.M43);
            M44.SetKey(index, time, value.M44);
        }

        /// <summary>
        /// Same per-channel fan-out as SetKey, but it calls SetKeyGrow on each channel, and all 16
        /// get the same index and time.
        /// </summary>
        public void SetKeyGrow(int index, TimeLong time, Matrix4x4 value)
        {
            // add key for each channel
            M11.SetKeyGrow(index, time, value.M11);
            M12.SetKeyGrow(index, time, value.M12);
            M13.SetKeyGrow(index, time, value.M13);
            M14.SetKeyGrow(index, time, value.M14);

            M21.SetKeyGrow(index, time, value.M21);
            M22.SetKeyGrow(index, time, value.M22);
            M23.SetKeyGrow(index, time, value.M23);
            M24.SetKeyGrow(index, time, value.M24);

            M31.SetKeyGrow(index, time, value.M31);
            M32.SetKeyGrow(index, time, value.M32);
            M33.SetKeyGrow(index, time, value.M33);
            M34.SetKeyGrow(index, time, value.M34);

            M41.SetKeyGrow(index, time, value.M41);
            M42.SetKeyGrow(index, time, value.M42);
            M43.SetKeyGrow(index, time, value.M43);
            M44.SetKeyGrow(index, time, value.M44);
        }

        /// <summary>
        /// Moves the time of one key index on every channel, so GetKeyTime, which reads M11, stays
        /// representative.
        /// </summary>
        public void SetKeyTime(int index, TimeLong time)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].SetKeyTime(index, time);
        }

        /// <summary>
        /// Changes only the values at an existing key index; times are left as they are.
        /// </summary>
        public void SetKeyValue(int index, Matrix4x4 value)
        {
            M11.SetKeyValue(index, value.M11);
            M12.SetKeyValue(index, value.M12);
            M13.SetKeyValue(index, value.M13);
            M14.SetKeyValue(index, value.M14);

            M21.SetKeyValue(index, value.M21);
            M22.SetKeyValue(index, value.M22);
            M23.SetKeyValue(index, value.M23);
            M24.SetKeyValue(index, value.M24);

            M31.SetKeyValue(index, value.M31);
            M32.SetKeyValue(index, value.M32);
            M33.SetKeyValue(index, value.M33);
            M34.SetKeyValue(index, value.M34);

            M41.SetKeyValue(index, value.M41);
            M42.SetKeyValue(index, value.M42);
            M43.SetKeyValue(index, value.M43);
            M44.SetKeyValue(index, value.M44);
        }

        // ------------------------------------------------------------------------------------------
        //
        // frame buffer operations
        //
        // ------------------------------------------------------------------------------------------

        [IgnoreMember]
        public int bufferKeyCount
        {
            // Buffered key count is reported from M11 alone.
            get { return M11.bufferKeyCount; }
        }

        /// <summary>
        /// Only the four diagonal channels are checked, and all four must report a buffer for this
        /// to return true.
        /// </summary>
        public bool HasBuffer()
        {
            return (M11.HasBuffer() && M22.HasBuffer() && M33.HasBuffer() && M44.HasBuffer());
        }

        /// <summary>
        /// copy keys (values only) to buffer and clear keys in original array
        /// </summary>
        public void StoreBuffer()
        {
            // Stores every channel's buffer, so the 16 buffers hold keys from the same frames.
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].StoreBuffer();
        }

        /// <summary>
        /// Append saved keys from the buffer
        /// </summary>
        public void RestoreFromBuffer(int numberOfFrames)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].RestoreFromBuffer(numberOfFrames);
        }

        /// <summary>
        /// Swap keys between buffer and non-buffer array
        /// </summary>
        public void SwapBuffer()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].SwapBuffer();
        }

        /// <summary>
        /// Clear contents of the buffer array
        /// </summary>
        public void ClearBuffer()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].ClearBuffer();
        }

        /// <summary>
        /// Reads buffered key values into the caller's matrix, overwriting every element that is
        /// read.
        /// </summary>
        public void GetBufferKeyValue(ref Matrix4x4 result, int index, bool isAdditive)
        {
            // With no buffer on the diagonal channels, result is returned exactly as the caller
            // passed it.
            if (!HasBuffer())
                return;

            // One KeyInfo is reused for all 16 reads, and each element copies its value out right
            // after its channel fills it.
            KeyInfo keyInfo = new KeyInfo();

            M11.GetBufferKeyInfo(ref keyInfo, index);
            result.M11 = keyInfo.value;
            M12.GetBufferKeyInfo(ref keyInfo, index);
            result.M12 = keyInfo.value;
            M13.GetBufferKeyInfo(ref keyInfo, index);
            result.M13 = keyInfo.value;
            M14.GetBufferKeyInfo(ref keyInfo, index);
            result.M14 = keyInfo.value;

            M21.GetBufferKeyInfo(ref keyInfo, index);
            result.M21 = keyInfo.value;
            M22.GetBufferKeyInfo(ref keyInfo, index);
            result.M22 = keyInfo.value;
            M23.GetBufferKeyInfo(ref keyInfo, index);
            result.M23 = keyInfo.value;
            M24.GetBufferKeyInfo(ref keyInfo, index);
            result.M24 = keyInfo.value;

            M31.GetBufferKeyInfo(ref keyInfo, index);
            result.M31 = keyInfo.value;
            M32.GetBufferKeyInfo(ref keyInfo, index);
            result.M32 = keyInfo.value;
            M33.GetBufferKeyInfo(ref keyInfo, index);
            result.M33 = keyInfo.value;
            M34.GetBufferKeyInfo(ref keyInfo, index);
            result.M34 = keyInfo.value;

            M41.GetBufferKeyInfo(ref keyInfo, index);
            result.M41 = keyInfo.value;
            M42.GetBufferKeyInfo(ref keyInfo, index);
            result.M42 = keyInfo.value;
            M43.GetBufferKeyInfo(ref keyInfo, index);
            result.M43 = keyInfo.value;
            M44.GetBufferKeyInfo(ref keyInfo, index);
            result.M44 = keyInfo.value;
        }

        // ------------------------------------------------------------------------------------------
        //
        // curve operations
        //
        // ------------------------------------------------------------------------------------------

        public bool AssignFrom(IAnimationCurve src)
        {
            // Succeeds only when src is a MatrixCurve: channel i takes channel i of the source.
            // Any other curve type returns false and leaves this curve as it was.
            var matrixCurve = src as MatrixCurve;
            if (matrixCurve != null)
            {
                for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                    values[i].AssignFrom(matrixCurve.values[i]);

                return true;
            }

            return false;
        }

        public bool CopyFrom(IAnimationCurve src)
        {
            // Key count and sampling rate are compared before the type check. Example: this curve
            // has 12 keys and src has 10, so the method returns false without touching any
            // channel.
            if (keyCount != src.keyCount || samplingRate != src.samplingRate)
                return false; // cannot copy keys different in count or sampling rate

            // Even with matching count and rate, a source that is not a MatrixCurve is rejected,
            // since its channels cannot be matched by index.
            var matrixCurve = src as MatrixCurve;
            if (matrixCurve != null)
            {
                for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                    values[i].CopyFrom(matrixCurve.values[i]);

                return true;
            }

            return false;
        }

        // ------------------------------------------------------------------------------------------
        //
        // IAnimationCurve implementation
        //
        // ------------------------------------------------------------------------------------------

        object IAnimationCurve.Evaluate(ITime time)
        {
            // Converts any ITime to TimeLong through its tick count, then uses the typed Evaluate
            // and returns the matrix boxed.
            return Evaluate(new TimeLong(time.GetTicks()));
        }

        void IAnimationCurve.Evaluate(ref Object result, ITime time, bool isAdditive)
        {
            // Unboxing gives a local copy, so the typed method works on that copy rather than on
            // the boxed object.
            Matrix4x4 matrix = (Matrix4x4) result;
            Evaluate(ref matrix, new TimeLong(time.GetTicks()), isAdditive);

            // Reboxing into result is what sends the evaluated or summed matrix back to the
            // caller; without it the boxed value passed in would be left as it was.
            result = matrix;
        }

        /// <summary>
        /// The cast requires a boxed Matrix4x4; any other type throws InvalidCastException before
        /// any channel changes.
        /// </summary>
        void IAnimationCurve.SetKeyValue(int index, Object value)
        {
            SetKeyValue(index, (Matrix4x4) value);
        }

        void IAnimationCurve.AddKeyValue(int index, Object offset)
        {
            AddKeyValue(index, (Matrix4x4) offset);
        }

        /// <summary>
        /// The Matrix4x4 is boxed on return to match the object-typed interface member.
        /// </summary>
        object IAnimationCurve.GetKeyValue(int index)
        {
            return GetKeyValue(index);
        }

        void IAnimationCurve.GetKeyValue(ref Object result, int index, bool isAdditive)
        {
            // Uses the same unbox, fill and rebox steps as the object-typed Evaluate, so a
            // non-matrix result throws at this cast.
            Matrix4x4 matrix = (Matrix4x4) result;
            GetKeyValue(ref matrix, index, isAdditive);

            result = matrix;
        }

        /// <summary>
        /// Trims every channel at the same time, so the key counts stay equal.
        /// </summary>
        public void TrimEnd(TimeLong time)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].TrimEnd(time);
        }

        /// <summary>
        /// Moves the key at one index to a new time on all channels together.
        /// </summary>
        public void MoveKey(int index, TimeLong newTime)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].MoveKey(index, newTime);
        }

        /// <summary>
        /// Because the channels share key times, M11's answer serves as the index for the whole
        /// matrix.
        /// </summary>
        public int GetNearestIndex(TimeLong time)
        {
            // all channels will return the same value
            return M11.GetNearestIndex(time);
        }

        public bool RemoveKeyAt(int index)
        {
            // remove key for each channels
            bool success = true;
            // Each channel's removal is called even after one fails, since the call is the
            // right-hand operand of &=. The result is true only if all 16 removals succeeded.
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                success &= values[i].RemoveKeyAt(index);

            return success;
        }

        /// <summary>
        /// Shrinks each channel's storage to its own key count; the channels stay equal to each
        /// other as long as their counts were equal.
        /// </summary>
        public void ShrinkToCount()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].ShrinkToCount();
        }

        /// <summary>
        /// Opens a change batch on every channel; it should be paired with EndChanges so no channel
        /// is left inside a batch.
        /// </summary>
        public void BeginChanges()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].BeginChanges();
        }

        /// <summary>
        /// Closes the batch on all 16 channels, in the same order BeginChanges opened them.
        /// </summary>
        public void EndChanges()
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].EndChanges();
        }

        /// <summary>
        /// All channels share one timestamp curve, which is why timestampCurve and
        /// IsTimestampCurveAssigned can report M11's state for the whole matrix.
        /// </summary>
        public void SetTimestampCurve(IAnimationCurve curve)
        {
            for (int i = 0; i < NUMBER_OF_CHANNELS; ++i)
                values[i].SetTimestampCurve(curve);
        }
    }
}
