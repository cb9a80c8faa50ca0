using System;
using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class QuaternionExtensions
    {
        /// <summary>
        /// Builds a rotation whose Z axis is forward and Y axis lies as close to up as possible;
        /// forward parallel to up gives NaN.
        /// </summary>
        public static Quaternion LookRotation(this Vector3 forward, Vector3 up)
        {
            var vector = Vector3.Normalize(forward);
            var vector2 = Vector3.Normalize(Vector3.Cross(up, vector));
            var vector3 = Vector3.Cross(vector, vector2);
            var m00 = vector2.X;
            var m01 = vector2.Y;
            var m02 = vector2.Z;
            var m10 = vector3.X;
            var m11 = vector3.Y;
            var m12 = vector3.Z;
            var m20 = vector.X;
            var m21 = vector.Y;
            var m22 = vector.Z;

            // The matrix trace picks the numerically stable branch: positive trace uses W,
            // otherwise the largest diagonal element decides which component is derived first.
            var num8 = (m00 + m11) + m22;
            var quaternion = new Quaternion();
            if (num8 > 0f)
            {
                var num = (float)Math.Sqrt(num8 + 1f);
                quaternion.W = num * 0.5f;
                num = 0.5f / num;
                quaternion.X = (m12 - m21) * num;
                quaternion.Y = (m20 - m02) * num;
                quaternion.Z = (m01 - m10) * num;
                return quaternion;
            }

            if ((m00 >= m11) && (m00 >= m22))
            {
                var num7 = (float)Math.Sqrt(((1f + m00) - m11) - m22);
                var num4 = 0.5f / num7;
                quaternion.X = 0.5f * num7;
                quaternion.Y = (m01 + m10) * num4;
                quaternion.Z = (m02 + m20) * num4;
                quaternion.W = (m12 - m21) * num4;
                return quaternion;
            }

            if (m11 > m22)
            {
                var num6 = (float)Math.Sqrt(((1f + m11) - m00) - m22);
                var num3 = 0.5f / num6;
                quaternion.X = (m10 + m01) * num3;
                quaternion.Y = 0.5f * num6;
                quaternion.Z = (m21 + m12) * num3;
                quaternion.W = (m20 - m02) * num3;
                return quaternion;
            }

            var num5 = (float)Math.Sqrt(((1f + m22) - m00) - m11);
            var num2 = 0.5f / num5;
            quaternion.X = (m20 + m02) * num2;
            quaternion.Y = (m21 + m12) * num2;
            quaternion.Z = 0.5f * num5;
            quaternion.W = (m01 - m10) * num2;
            return quaternion;
        }


        /// <summary>
        /// Besides rejecting NaN and infinity, the all-zero quaternion is treated as invalid
        /// because it represents no rotation.
        /// </summary>
        public static bool IsQuaternionValid(this Quaternion quaternion) => !float.IsNaN(quaternion.X) && !float.IsNaN(quaternion.Y) && !float.IsNaN(quaternion.Z) &&
                                                                       !float.IsNaN(quaternion.W) && !float.IsInfinity(quaternion.X) &&
                                                                       !float.IsInfinity(quaternion.Y) && !float.IsInfinity(quaternion.Z) && !float.IsInfinity(quaternion.W) &&
                                                                       !(quaternion.X == 0 && quaternion.Y == 0 && quaternion.Z == 0 && quaternion.W == 0);

        /// <summary>
        /// Abs of the dot treats q and -q as the same rotation; Min guards Acos against rounding
        /// above 1; the result is in degrees.
        /// </summary>
        public static float Angle(this Quaternion a, Quaternion b) => (float)(Math.Acos(Math.Min(Math.Abs(Quaternion.Dot(a, b)), 1.0f)) * 2.0 * 57.295780181884766);

        public static float Angle2(this Quaternion a, Quaternion b)
        {
            var d = Quaternion.Dot(a, b);
            return (float)(2 * Math.Acos(Math.Min(Math.Abs(d), 1)));
        }

        /// <summary>
        /// Without Abs, q and -q count as dissimilar even though they rotate identically.
        /// </summary>
        public static bool AreQuaternionsSimilar(this Quaternion a, Quaternion b) => Quaternion.Dot(a, b) > 0.99f;

        /// <summary>
        /// The matrix is in the column layout ComposeMatrix builds, so the third column is passed as
        /// forward and the second as up.
        /// </summary>
        public static Quaternion GetQuaternion(this Matrix4x4 matrix) => LookRotation(
            new Vector3(matrix.M13, matrix.M23, matrix.M33), new Vector3(matrix.M12, matrix.M22, matrix.M32));
    }
}
