using System;
using System.Numerics;

namespace EntityMathematics.Extensions
{
    /// <summary>
    /// Matrix helpers shared by the FBX importer and exporter (EntitiesExporters) and the entities (Entities): copies
    /// between System.Numerics matrices and flat 16-double buffers, and the rigid fit of one point
    /// set onto another.
    /// </summary>
    public static class Matrix4x4Extensions
    {
        /// <summary>
        /// Reads a row-major buffer of 16 doubles (translation in elements 12..14, as the FBX SDK
        /// lays out its matrices) into <paramref name="matrix"/>.
        /// </summary>
        public static void CreateMatrixFromBuffer(ref Matrix4x4 matrix, double[] buffer)
        {
            Unflatten(ref matrix, buffer);
        }

        /// <summary>
        /// The inverse of <see cref="Flatten"/>: element i of the buffer becomes row i / 4, column
        /// i % 4.
        /// </summary>
        public static void Unflatten(ref Matrix4x4 matrix, double[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));
            if (buffer.Length < 16)
                throw new ArgumentException("A matrix buffer needs 16 values", nameof(buffer));

            matrix.M11 = (float)buffer[0];  matrix.M12 = (float)buffer[1];  matrix.M13 = (float)buffer[2];  matrix.M14 = (float)buffer[3];
            matrix.M21 = (float)buffer[4];  matrix.M22 = (float)buffer[5];  matrix.M23 = (float)buffer[6];  matrix.M24 = (float)buffer[7];
            matrix.M31 = (float)buffer[8];  matrix.M32 = (float)buffer[9];  matrix.M33 = (float)buffer[10]; matrix.M34 = (float)buffer[11];
            matrix.M41 = (float)buffer[12]; matrix.M42 = (float)buffer[13]; matrix.M43 = (float)buffer[14]; matrix.M44 = (float)buffer[15];
        }

        /// <summary>Writes the matrix row by row into the first 16 elements of <paramref name="buffer"/>.</summary>
        public static void Flatten(this Matrix4x4 matrix, Span<double> buffer)
        {
            if (buffer.Length < 16)
                throw new ArgumentException("A matrix buffer needs 16 values", nameof(buffer));

            buffer[0] = matrix.M11;  buffer[1] = matrix.M12;  buffer[2] = matrix.M13;  buffer[3] = matrix.M14;
            buffer[4] = matrix.M21;  buffer[5] = matrix.M22;  buffer[6] = matrix.M23;  buffer[7] = matrix.M24;
            buffer[8] = matrix.M31;  buffer[9] = matrix.M32;  buffer[10] = matrix.M33; buffer[11] = matrix.M34;
            buffer[12] = matrix.M41; buffer[13] = matrix.M42; buffer[14] = matrix.M43; buffer[15] = matrix.M44;
        }

        /// <summary>
        /// The rotation and translation that best move the points <paramref name="from"/> onto the
        /// points <paramref name="to"/> (least squares, same order, no scale), written to
        /// <paramref name="result"/> as a System.Numerics matrix: Vector3.Transform(from[i], result)
        /// is close to to[i]. Uses the closed-form quaternion solution (the eigenvector of the
        /// largest eigenvalue of the 4x4 matrix built from the cross-covariance).
        /// </summary>
        public static void ComputeRigidTransform(ref Matrix4x4 result, Vector3[] from, Vector3[] to)
        {
            if (from == null)
                throw new ArgumentNullException(nameof(from));
            if (to == null)
                throw new ArgumentNullException(nameof(to));
            if (from.Length != to.Length || from.Length == 0)
                throw new ArgumentException("Both point sets need the same, non-zero number of points");

            Vector3 fromCenter = Vector3.Zero;
            Vector3 toCenter = Vector3.Zero;
            for (int i = 0; i < from.Length; i++)
            {
                fromCenter += from[i];
                toCenter += to[i];
            }
            fromCenter /= from.Length;
            toCenter /= to.Length;

            // Cross-covariance of the centred point sets.
            double sxx = 0, sxy = 0, sxz = 0, syx = 0, syy = 0, syz = 0, szx = 0, szy = 0, szz = 0;
            for (int i = 0; i < from.Length; i++)
            {
                Vector3 a = from[i] - fromCenter;
                Vector3 b = to[i] - toCenter;
                sxx += a.X * b.X; sxy += a.X * b.Y; sxz += a.X * b.Z;
                syx += a.Y * b.X; syy += a.Y * b.Y; syz += a.Y * b.Z;
                szx += a.Z * b.X; szy += a.Z * b.Y; szz += a.Z * b.Z;
            }

            double[,] n =
            {
                { sxx + syy + szz, syz - szy,       szx - sxz,        sxy - syx },
                { syz - szy,       sxx - syy - szz, sxy + syx,        szx + sxz },
                { szx - sxz,       sxy + syx,       -sxx + syy - szz, syz + szy },
                { sxy - syx,       szx + sxz,       syz + szy,        -sxx - syy + szz },
            };

            SymmetricEigen4(n, out double[] eigenValues, out double[,] eigenVectors);

            int best = 0;
            for (int i = 1; i < 4; i++)
            {
                if (eigenValues[i] > eigenValues[best])
                    best = i;
            }

            // The eigenvector is (w, x, y, z).
            var rotation = Quaternion.Normalize(new Quaternion(
                (float)eigenVectors[1, best],
                (float)eigenVectors[2, best],
                (float)eigenVectors[3, best],
                (float)eigenVectors[0, best]));

            result = Matrix4x4.CreateFromQuaternion(rotation);
            Vector3 translation = toCenter - Vector3.Transform(fromCenter, rotation);
            result.M41 = translation.X;
            result.M42 = translation.Y;
            result.M43 = translation.Z;
        }

        /// <summary>
        /// Eigen decomposition of the symmetric 3x3 block of a covariance matrix (Entities' SmartglovesComponent):
        /// column i (M1i, M2i, M3i) of the result is the i-th eigenvector scaled by the square root of its
        /// eigenvalue (the standard deviation along that axis), so the result maps the unit sphere onto the
        /// one-sigma ellipsoid. M44 is 1, the translation is zero.
        /// </summary>
        public static Matrix4x4 Eigen(this Matrix4x4 covariance)
        {
            double[,] block =
            {
                { covariance.M11, covariance.M12, covariance.M13, 0 },
                { covariance.M21, covariance.M22, covariance.M23, 0 },
                { covariance.M31, covariance.M32, covariance.M33, 0 },
                { 0, 0, 0, 0 },
            };
            SymmetricEigen4(block, out double[] values, out double[,] vectors);

            var result = Matrix4x4.Identity;
            for (int i = 0; i < 3; i++)
            {
                float sigma = (float)Math.Sqrt(Math.Max(values[i], 0.0));
                result[0, i] = (float)vectors[0, i] * sigma;
                result[1, i] = (float)vectors[1, i] * sigma;
                result[2, i] = (float)vectors[2, i] * sigma;
            }
            return result;
        }

        /// <summary>Cyclic Jacobi eigen decomposition of a symmetric 4x4 matrix; eigenvectors are the columns.</summary>
        private static void SymmetricEigen4(double[,] matrix, out double[] values, out double[,] vectors)
        {
            const int size = 4;
            var a = (double[,])matrix.Clone();
            vectors = new double[size, size];
            for (int i = 0; i < size; i++)
                vectors[i, i] = 1.0;

            for (int sweep = 0; sweep < 50; sweep++)
            {
                double offDiagonal = 0;
                for (int p = 0; p < size; p++)
                    for (int q = p + 1; q < size; q++)
                        offDiagonal += a[p, q] * a[p, q];
                if (offDiagonal < 1e-22)
                    break;

                for (int p = 0; p < size; p++)
                {
                    for (int q = p + 1; q < size; q++)
                    {
                        if (Math.Abs(a[p, q]) < 1e-300)
                            continue;

                        double theta = (a[q, q] - a[p, p]) / (2.0 * a[p, q]);
                        double t = Math.Sign(theta) / (Math.Abs(theta) + Math.Sqrt(theta * theta + 1.0));
                        if (theta == 0)
                            t = 1.0;
                        double c = 1.0 / Math.Sqrt(t * t + 1.0);
                        double s = t * c;

                        for (int k = 0; k < size; k++)
                        {
                            double akp = a[k, p];
                            double akq = a[k, q];
                            a[k, p] = c * akp - s * akq;
                            a[k, q] = s * akp + c * akq;
                        }
                        for (int k = 0; k < size; k++)
                        {
                            double apk = a[p, k];
                            double aqk = a[q, k];
                            a[p, k] = c * apk - s * aqk;
                            a[q, k] = s * apk + c * aqk;
                        }
                        for (int k = 0; k < size; k++)
                        {
                            double vkp = vectors[k, p];
                            double vkq = vectors[k, q];
                            vectors[k, p] = c * vkp - s * vkq;
                            vectors[k, q] = s * vkp + c * vkq;
                        }
                    }
                }
            }

            values = new double[size];
            for (int i = 0; i < size; i++)
                values[i] = a[i, i];
        }
    }
}
