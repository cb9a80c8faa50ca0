/*
 * Smooths animation curves by replacing each key value with the average of a window of 2*feather+1
 * neighbouring keys, clamping the window at the curve ends. Filter on a single curve dispatches on
 * its runtime type. Float curves are averaged directly, quaternion curves by repeated Lerp, and
 * Vector3 curves as three separate float channels. A curve with fewer than 2*feather keys is left
 * untouched and reported as false. FilterOld and FilterOnStack are byte-buffer variants for float
 * curves that average a copy of the raw key bytes, and they leave the keys near both ends
 * unchanged.
 */
using System;

namespace Entities.Animation.AnimXCurves.Filtering
{
    /// <summary>
    /// Smoothing filter will create an average of samples nearby current keys position.
    /// </summary>
    public class SmoothFCurveFilter : IFCurveFilter
    {
        /// <summary>
        /// The default of 2 gives a five-key window.
        /// </summary>
        private int _feather = 2;

        /// <summary>
        /// Quality of smoothing. The lower the value the better residual motion info you will have, higher value will
        /// reduce small movements, but will reduce overall quality of fine animation.
        /// </summary>
        /// <param name="feather">1..n</param>
        public int feather
        {
            get { return _feather; }
            // Values below 1 are clamped, so 0 or -3 become 1, which gives a three-key window.
            set { _feather = Math.Max(1, value); }
        }

        public int GetMaxChannelsCount()
        {
            return 1;
        }

        public int GetMinChannelsCount()
        {
            return 100;
        }

        public bool Filter(IAnimationCurve[] curves)
        {
            foreach (var c in curves)
            {
                // Stops at the first curve that fails. Curves earlier in the array have already
                // been modified in place.
                if (!Filter(c))
                    return false;
            }

            return true;
        }

        public bool Filter(IAnimationCurve animCurve)
        {
            switch (animCurve)
            {
                case FloatCurve floatCurve:
                    return Filter(floatCurve);
                case QuaternionCurve quaternionCurve:
                    return Filter(quaternionCurve);
                case Vector3Curve vector3Curve:
                    return Filter(vector3Curve);
            }

            throw new ArgumentException("Filter is designed to be used with FloatCurve only");
        }

        /// <summary>
        /// Reads sums from a byte copy of the keys, so every average uses unsmoothed values. Only
        /// keys from feather up to keyCount - feather - 2 are rewritten.
        /// </summary>
        public bool FilterOld(FloatCurve curve)
        {
            var keyCount = curve.keyCount;

            if (keyCount < feather * 2)
                return false;

            // With feather 2, the window holds 5 keys, each weighted by 0.2.
            var c = feather * 2 + 1;
            var r = 1f / c;

            // More than 2 sections means at least 3072 keys. Those curves go through a 1024-key
            // buffer, and shorter curves are copied whole.
            var sectionCount = keyCount / 1024;

            var keySize = curve.GetKeySize();
            if (sectionCount > 2)
            {
                //2 section
                var sectionSize = 1024 * keySize;
                var section = new byte[sectionSize];
                Array.Copy(curve.keys, section, sectionSize);

                int offset = 0;

                for (var k = feather; k < keyCount - feather - 1; k++)
                {
                    float sum = 0;

                    var pos = k - offset - feather;
                    for (var f = pos; f < pos + c; f++)
                    {
                        sum += curve.GetArrayKeyValue(section, f);
                    }

                    sum *= r;
                    curve.SetKeyValue(k, sum);


                    // When the window start reaches 1024 - c, the buffer's last 2*feather keys
                    // move to its front and the next keys are loaded behind them. The count is
                    // clamped so the load stops at the curve end. Offset then rebases window
                    // positions onto the refilled buffer.
                    if (pos != 1024 - c) continue;
                    //copy to start using feather
                    var copyCount = feather * 2 * keySize;
                    Array.Copy(section, sectionSize - copyCount, section, 0, copyCount);

                    //when we will reach last section we need to clamp not to read/write more items than we have
                    var count = Math.Min(1024 - feather * 2, keyCount - k - feather - 1);

                    Array.Copy(curve.keys, (k + feather + 1) * keySize, section, copyCount, count * keySize);

                    offset = k - feather + 1;
                }
            }
            else
            {
                var fullSize = keyCount * keySize;
                var section = new byte[fullSize];
                Array.Copy(curve.keys, section, fullSize);
                for (var k = feather; k < keyCount - feather - 1; k++)
                {
                    float sum = 0;

                    var pos = k - feather;
                    for (var f = pos; f < k + 1 + feather; f++)
                    {
                        sum += curve.GetArrayKeyValue(section, f);
                    }

                    sum *= r;
                    curve.SetKeyValue(k, sum);
                }
            }

            return true;
        }

        /// <summary>
        /// A ring of c values, prefilled with key 0, holds the keys k - 2*feather through k,
        /// clamped to the curve, and their mean is written to key k - feather. Writes trail reads
        /// by feather keys, so every average uses original values. Example: with feather 1, keys 0,
        /// 3, 6, 9 become 1, 3, 6, 8.
        /// </summary>
        public bool Filter(FloatCurve curve)
        {
            var keyCount = curve.keyCount;

            if (keyCount < feather * 2)
                return false;

            var c = feather * 2 + 1;
            var floats = new float[c];

            //fill in current values
            var v = curve.GetKeyValue(0);
            for (int i = 0; i < floats.Length; i++)
            {
                floats[i] = v;
            }

            var index = 0;
            // Starting at -c instead of -feather only adds extra writes of key 0 into the ring.
            // Output begins once k - feather reaches 0.
            for (var k = -c; k < keyCount + feather; k++)
            {
                floats[index] = curve.GetKeyValue(Math.Clamp(k, 0, keyCount - 1));
                index++;
                if (index > floats.Length - 1)
                    index = 0;
                
                var keyIndex = k - feather;
                if (keyIndex < 0 || keyIndex >= keyCount)
                    continue;
                
                var sum = AvgFloat(floats);

                curve.SetKeyValue(keyIndex, sum);
            }

            return true;
        }

        /// <summary>
        /// Uses the same trailing ring-buffer scheme as the float overload, averaging the window
        /// with AvgQuaternion.
        /// </summary>
        public bool Filter(QuaternionCurve curve)
        {
            var keyCount = curve.keyCount;

            if (keyCount < feather * 2)
                return false;

            var c = feather * 2 + 1;
            var quats = new System.Numerics.Quaternion[c];

            //fill in current values
            var v = curve.GetKeyValue(0);
            for (int i = 0; i < quats.Length; i++)
            {
                quats[i] = v;
            }

            var index = 0;
            for (var k = -c; k < keyCount + feather; k++)
            {
                quats[index] = curve.GetKeyValue(Math.Clamp(k, 0, keyCount - 1));
                index++;
                if (index > quats.Length - 1)
                    index = 0;
                
                var keyIndex = k - feather;
                if (keyIndex < 0 || keyIndex >= keyCount)
                    continue;
                
                var sum = AvgQuaternion(quats);

                curve.SetKeyValue(keyIndex, sum);
            }

            return true;
        }

        private float AvgFloat(float[] floats)
        {
            var sum = 0f;
            for (var index = 0; index < floats.Length; index++)
            {
                sum += floats[index];
            }

            return sum / floats.Length;
        }

        /// <summary>
        /// This is a running mean built from repeated Lerp. Step i blends in the i-th entry with
        /// weight 1/(i+1), and for plain numbers that yields the arithmetic mean. The first step
        /// uses weight 1 and just reproduces quats[0].
        /// </summary>
        private System.Numerics.Quaternion AvgQuaternion(System.Numerics.Quaternion[] quats)
        {
            var sum = quats[0];
            for (var index = 0; index < quats.Length; index++)
            {
                sum = System.Numerics.Quaternion.Lerp(sum, quats[index], 1f / (index + 1f));
            }

            return sum;
        }

        public bool Filter(Vector3Curve curve)
        {
            // The && stops at the first failing channel, so the channels after it stay unsmoothed.
            return this.Filter(curve.x) && this.Filter(curve.y) && this.Filter(curve.z);
        }

        /// <summary>
        /// Follows the same algorithm as FilterOld, but with the buffer allocated on the stack:
        /// 1024 keys for curves of at least 3072 keys, otherwise the whole curve. A non-float curve
        /// throws.
        /// </summary>
        public bool FilterOnStack(IAnimationCurve animCurve)
        {
            FloatCurve curve = animCurve as FloatCurve;
            if (curve == null) throw new ArgumentException("Filter is designed to be used with FloatCurve only");
            var keyCount = curve.keyCount;

            if (keyCount < feather * 2)
                return false;


            Span<byte> keys = curve.keys.AsSpan();

            var c = feather * 2 + 1;
            var r = 1f / c;
            var sectionCount = keyCount / 1024;

            var keySize = curve.GetKeySize();
            if (sectionCount > 2)
            {
                //2 section
                var sectionSize = 1024 * keySize;
                Span<byte> section = stackalloc byte[sectionSize];
                keys.Slice(0, sectionSize).CopyTo(section);

                int offset = 0;

                for (var k = feather; k < keyCount - feather - 1; k++)
                {
                    float sum = 0;

                    var pos = k - offset - feather;
                    for (var f = pos; f < pos + c; f++)
                    {
                        sum += curve.GetArrayKeyValue(section, f);
                    }

                    sum *= r;
                    curve.SetKeyValue(k, sum);


                    if (pos != 1024 - c) continue;
                    //copy to start using feather
                    var copyCount = feather * 2 * keySize;
                    section.Slice(sectionSize - copyCount, copyCount).CopyTo(section);

                    //when we will reach last section we need to clamp not to read/write more items than we have
                    var count = Math.Min(1024 - feather * 2, keyCount - k - feather - 1);

                    keys.Slice((k + feather + 1) * keySize, count * keySize).CopyTo(section.Slice(copyCount));

                    offset = k - feather + 1;
                }
            }
            else
            {
                var fullSize = keyCount * keySize;
                Span<byte> section = stackalloc byte[fullSize];
                keys.Slice(0, fullSize).CopyTo(section);
                for (var k = feather; k < keyCount - feather - 1; k++)
                {
                    float sum = 0;

                    var pos = k - feather;
                    for (var f = pos; f < k + 1 + feather; f++)
                    {
                        sum += curve.GetArrayKeyValue(section, f);
                    }

                    sum *= r;
                    curve.SetKeyValue(k, sum);
                }
            }

            return true;
        }
    }
}
