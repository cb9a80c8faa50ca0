/*
 * Matrix and vector helpers on System.Numerics types: inversion, an iteration that maps a point
 * through two matrices and back through their inverses, and a line intersection test.
 */
using EntityMathematics.Extensions;
using System.Numerics;

namespace Entities.Helper
{
    public static class MatrixExtensions
    {
        /// <summary>
        /// The bool from Matrix4x4.Invert is discarded, so a singular input returns whatever Invert
        /// wrote.
        /// </summary>
        public static Matrix4x4 Inverse(this Matrix4x4 matrix4X4)
        {
            Matrix4x4.Invert(matrix4X4, out Matrix4x4 m42);
            return m42;
        }

        /// <summary>
        /// Starts at the origin. Each round averages the point as mapped by A and by B, and returns
        /// once that average is shorter than 0.01. Otherwise it maps the average back through both
        /// inverses, averages again, and stops after itr rounds.
        /// </summary>
        public static Vector3 FindSharedPivotOfMatricies(Matrix4x4 A, Matrix4x4 B, float maximumError = 0.0005f, int itr = 50)
        {
            var pivot = Vector3.Zero;

            Matrix4x4.Invert(A, out var a_inverted);
            Matrix4x4.Invert(B, out var b_inverted);

            for (var i = 0; i < itr; i++)
            {
                var pivot1 = A.MultiplyPoint3x4(pivot);
                var pivot2 = B.MultiplyPoint3x4(pivot);
                var pivot_avg = (pivot1 + pivot2) / 2f;

                if (pivot_avg.Magnitude() < 0.01f)
                    return pivot;

                pivot = (a_inverted.MultiplyPoint3x4(pivot_avg) + b_inverted.MultiplyPoint3x4(pivot_avg)) / 2f;
            }

            return pivot;
        }

        /// <summary>
        /// Solves the lines in XY for p1's parameter l, and in YZ for z. For example, p1 (0,0,0),
        /// p2 (1,0,0), p3 (0.5,-1,0) and p4 (0.5,1,0) give f -2 and l 0.5. Here z is 0/0, but e is
        /// 0, so Z comes from p1, giving (0.5,0,0).
        /// </summary>
        public static bool TryIntersect(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4, out Vector3 intersection)
        {
            float a = p2.X - p1.X;
            float b = p2.Y - p1.Y;
            float c = p4.X - p3.X;
            float d = p4.Y - p3.Y;
            float e = p2.Z - p1.Z;
            float g = p4.Z - p3.Z;
            float f = b * c - a * d;
            float h = b * g - e * d;
            float l = ((p1.X - p3.X) * d + (p3.Y - p1.Y) * c) / f;
            float z = ((p3.Z - p1.Z) * d + (p1.Y - p3.Y) * g) / -h;

            if (float.IsInfinity(l) || float.IsInfinity(z))
            {
                intersection = Vector3.Zero;
                return false;
            }

            intersection = new Vector3(p1.X + a * l, p1.Y + b * l, e == 0 ? p1.Z : p1.Z + e * z);

            return true;
        }
    }
}
