using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Entities.Animation.AnimXCurves;
using EntityMathematics.Extensions;
using EntityTypes;

namespace Entities.Helper
{
    public static class ConstKeyReducer
    {
        public const float KEY_REDUCER_THRESHOLD = 1e-4f;
        public const float KEY_REDUCER_Q_THRESHOLD = 1e-6f;

        /// <summary>
        /// This function adds a key for the selected curve and avoids adding the .... key.
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="value"></param>
        /// <param name="testTime"></param>
        public static bool AddKeyWithTest(IAnimationCurve curve, object value, TimeLong testTime)
        {
            switch (curve)
            {
                case FloatCurve c:
                    return AddKeyWithTest(c, (float) value, testTime);
                case Vector3Curve vec3Curve:
                    return AddKeyWithTest(vec3Curve, (Vector3) value, testTime);
                case QuaternionCurve quatCurve:
                    return AddKeyWithTest(quatCurve, (Quaternion) value, testTime);
                case MatrixCurve matCurve:
                    return AddKeyWithTest(matCurve, (Matrix4x4) value, testTime);
                default:
                    throw new ArgumentException($"a given curve type is not supported {curve.GetType()}");
            }
        }
        /// <summary>
        /// This function adds a key for the float curve and avoids adding the same keyed value.
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="value"></param>
        /// <param name="testTime"></param>
        public static bool AddKeyWithTest(FloatCurve curve, float value, TimeLong testTime)
        {
            bool add = true;
            if (curve.keyCount > 1)
            {
                // If the last two added keys are the same, modification of last is required
                // Notice: If we had n times same values, now only the two key remain (first and last)
                //         This is due to the fact that comparison is always done with the last two keys and not the intermediated removed
                float lastValue = curve.GetKeyValue(curve.keyCount - 1);
                if (CompareValues(lastValue, value) && CompareValues(curve.GetKeyValue(curve.keyCount - 2), lastValue))
                {
                    // Update Time in last key, and avoid adding to curve since it is duplicate
                    curve.SetKeyTime(curve.keyCount - 1, testTime);
                    add = false;
                }
            }
            else if (curve.keyCount == 1)
            {
                add = !CompareValues(curve.GetKeyValue(0), value);
                if(!add)
                    curve.SetKeyTime(0, testTime);
            }

            if (add)
                curve.AddKey(testTime, value);
            return add;
        }

        /// <summary>
        /// This function adds a key for the vector3 curve and avoids adding the same keyed value.
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="value"></param>
        /// <param name="testTime"></param>
        public static bool AddKeyWithTest(Vector3Curve curve, Vector3 value, TimeLong testTime)
        {
            bool add = true;
            if (curve.keyCount > 1)
            {
                // If the last two added keys are the same, modification of last is required
                // Notice: If we had n times same values, now only the two key remain (first and last)
                //         This is due to the fact that comparison is always done with the last two keys and not the intermediated removed
                Vector3 lastValue = curve.GetKeyValue(curve.keyCount - 1);
                if (CompareValues(lastValue, value) && CompareValues(curve.GetKeyValue(curve.keyCount - 2), lastValue))
                {
                    // Update Time in last key and avoid adding to curve since it is duplicate
                    curve.SetKeyTime(curve.keyCount - 1, testTime);
                    add = false;
                }
            }
            else if (curve.keyCount == 1)
            {
                add = !CompareValues(curve.GetKeyValue(0), value);
                if(!add)
                    curve.SetKeyTime(0, testTime);
            }

            if (add)
                curve.AddKey(testTime, value);
            return add;
        }

        /// <summary>
        /// This function adds a key for the quaternion curve and avoids adding the same keyed value.
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="value"></param>
        /// <param name="testTime"></param>
        public static bool AddKeyWithTest(QuaternionCurve curve, Quaternion value, TimeLong testTime)
        {
            bool add = true;
            if (curve.keyCount > 1)
            {
                // If the last two added keys are the same, modification of last is required
                // Notice: If we had n times same values, now only the two key remain (first and last)
                //         This is due to the fact that comparison is always done with the last two keys and not the intermediated removed
                Quaternion lastValue = curve.GetKeyValue(curve.keyCount - 1);
                if (CompareValues(lastValue, value) && CompareValues(curve.GetKeyValue(curve.keyCount - 2), lastValue))
                {
                    // Update Time in last key and avoid adding to curve since it is duplicate
                    curve.SetKeyTime(curve.keyCount - 1, testTime);
                    add = false;
                }
            }
            else if (curve.keyCount == 1)
            {
                add = !CompareValues(curve.GetKeyValue(0), value);
                if(!add)
                    curve.SetKeyTime(0, testTime);
            }

            if (add)
                curve.AddKey(testTime, value);
            return add;
        }

        /// <summary>
        /// This function adds a key for the matrix curve and avoids adding the same keyed value.
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="value"></param>
        /// <param name="testTime"></param>
        public static bool AddKeyWithTest(MatrixCurve curve, Matrix4x4 value, TimeLong testTime)
        {
            bool add = true;
            if (curve.keyCount > 1)
            {
                // If the last two added keys are the same, modification of last is required
                // Notice: If we had n times same values, now only the two key remain (first and last)
                //         This is due to the fact that comparison is always done with the last two keys and not the intermediated removed
                Matrix4x4 lastValue = curve.GetKeyValue(curve.keyCount - 1);
                if (CompareValues(lastValue, value) && CompareValues(curve.GetKeyValue(curve.keyCount - 2), lastValue))
                {
                    // Update Time in last key and avoid adding to curve since it is duplicate
                    curve.SetKeyTime(curve.keyCount - 1, testTime);
                    add = false;
                }
            }
            else if (curve.keyCount == 1)
            {
                add = !CompareValues(curve.GetKeyValue(0), value);
                if(!add)
                    curve.SetKeyTime(0, testTime);
            }

            if (add)
                curve.AddKey(testTime, value);
            return add;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CompareValues(float f1, float f2)
        {
            return Math.Abs(f1 - f2) < KEY_REDUCER_THRESHOLD;
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CompareValues(Vector3 v1, Vector3 v2)
        {
            return (v1 - v2).LengthSquared() < (KEY_REDUCER_THRESHOLD);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CompareValues(Quaternion q1, Quaternion q2)
        {
            return q1.Angle2(q2) < KEY_REDUCER_Q_THRESHOLD;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool CompareValues(Matrix4x4 value1, Matrix4x4 value2)
        {
            Matrix4x4.Invert(value2, out Matrix4x4 value2Inv);
            return (value1 * value2Inv).IsIdentity;
        }
    }
}
