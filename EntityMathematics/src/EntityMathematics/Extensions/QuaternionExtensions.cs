/*
 * Quaternion helpers. LookRotation builds an orthonormal basis and converts it with the
 * trace-based matrix-to-quaternion method, GetQuaternion feeds it axes from a ComposeMatrix-style
 * matrix, and the rest check validity or compare two quaternions.
 */
using System;
using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class QuaternionExtensions
    {
        /// <summary>
        /// The two crosses make up perpendicular to forward, so only the part of up orthogonal to
        /// forward matters; an up parallel to forward makes the first cross zero, and normalizing
        /// it gives NaN.
        /// </summary>
        public static Quaternion LookRotation(this Vector3 forward, Vector3 up)
        {
            var zAxis = Vector3.Normalize(forward);
            var xAxis = Vector3.Normalize(Vector3.Cross(up, zAxis));
            var yAxis = Vector3.Cross(zAxis, xAxis);
            var m00 = xAxis.X;
            var m01 = xAxis.Y;
            var m02 = xAxis.Z;
            var m10 = yAxis.X;
            var m11 = yAxis.Y;
            var m12 = yAxis.Z;
            var m20 = zAxis.X;
            var m21 = zAxis.Y;
            var m22 = zAxis.Z;

            var trace = (m00 + m11) + m22;
            var quaternion = new Quaternion();
            // Each branch picks the largest of the trace and the diagonal entries so that the
            // square root stays away from zero. Example: forward (0, 0, 1) with up (0, 1, 0) gives
            // the identity basis, trace 3 and root 2, so W = 1 and X = Y = Z = 0.
            if (trace > 0f)
            {
                var root = (float)Math.Sqrt(trace + 1f);
                quaternion.W = root * 0.5f;
                root = 0.5f / root;
                quaternion.X = (m12 - m21) * root;
                quaternion.Y = (m20 - m02) * root;
                quaternion.Z = (m01 - m10) * root;
                return quaternion;
            }

            if ((m00 >= m11) && (m00 >= m22))
            {
                var rootX = (float)Math.Sqrt(((1f + m00) - m11) - m22);
                var scaleX = 0.5f / rootX;
                quaternion.X = 0.5f * rootX;
                quaternion.Y = (m01 + m10) * scaleX;
                quaternion.Z = (m02 + m20) * scaleX;
                quaternion.W = (m12 - m21) * scaleX;
                return quaternion;
            }

            if (m11 > m22)
            {
                var rootY = (float)Math.Sqrt(((1f + m11) - m00) - m22);
                var scaleY = 0.5f / rootY;
                quaternion.X = (m10 + m01) * scaleY;
                quaternion.Y = 0.5f * rootY;
                quaternion.Z = (m21 + m12) * scaleY;
                quaternion.W = (m20 - m02) * scaleY;
                return quaternion;
            }

            var rootZ = (float)Math.Sqrt(((1f + m22) - m00) - m11);
            var scaleZ = 0.5f / rootZ;
            quaternion.X = (m20 + m02) * scaleZ;
            quaternion.Y = (m21 + m12) * scaleZ;
            quaternion.Z = 0.5f * rootZ;
            quaternion.W = (m01 - m10) * scaleZ;
            return quaternion;
        }


        /// <summary>
        /// Rejects any NaN or infinite component, and the all-zero quaternion, which encodes no
        /// rotation.
        /// </summary>
        public static bool IsQuaternionValid(this Quaternion quaternion) => !float.IsNaN(quaternion.X) && !float.IsNaN(quaternion.Y) && !float.IsNaN(quaternion.Z) &&
                                                                       !float.IsNaN(quaternion.W) && !float.IsInfinity(quaternion.X) &&
                                                                       !float.IsInfinity(quaternion.Y) && !float.IsInfinity(quaternion.Z) && !float.IsInfinity(quaternion.W) &&
                                                                       !(quaternion.X == 0 && quaternion.Y == 0 && quaternion.Z == 0 && quaternion.W == 0);

        public static float Angle(this Quaternion a, Quaternion b) => (float)(Math.Acos(Math.Min(Math.Abs(Quaternion.Dot(a, b)), 1.0f)) * 2.0 * 57.295780181884766);

        /// <summary>
        /// 2·acos(|dot|) is the angle between unit quaternions in radians. The absolute value
        /// treats q and -q as the same rotation, and Min with 1 keeps Acos from returning NaN on
        /// rounding.
        /// </summary>
        public static float Angle2(this Quaternion a, Quaternion b)
        {
            var d = Quaternion.Dot(a, b);
            return (float)(2 * Math.Acos(Math.Min(Math.Abs(d), 1)));
        }

        /// <summary>
        /// Uses the signed dot, so q and -q compare as not similar. For unit quaternions, 0.99
        /// allows about 16 degrees of difference.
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
