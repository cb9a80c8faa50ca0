using System;
using System.Numerics;

namespace EntityMathematics
{
    /// <summary>
    /// Helpers for line segments and for least-squares polynomials.
    /// </summary>
    public static class LineMath
    {
        /// <summary>
        /// The point of the segment start..end closest to point.
        /// </summary>
        public static Vector3 ClampPointToLine(Vector3 point, Vector3 start, Vector3 end)
        {
            var segment = end - start;
            var lengthSquared = segment.LengthSquared();
            if (lengthSquared < float.Epsilon)
            {
                return start;
            }

            var t = Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSquared);
            return start + segment * t;
        }

        /// <summary>
        /// Least-squares polynomial through points, with Y as the input and X as the value (the
        /// graphs using it run vertically). Returns degree + 1 coefficients, constant first; with
        /// fewer points than that the degree is lowered and the higher coefficients stay 0.
        /// </summary>
        public static double[] PolynomialFit(Vector2[] points, int degree)
        {
            var coefficients = new double[degree + 1];
            if (points == null || points.Length == 0)
            {
                return coefficients;
            }

            var n = Math.Min(degree, points.Length - 1) + 1;

            // Normal equations: (A^T A) c = A^T x, with A[i, j] = y_i^j.
            var matrix = new double[n, n + 1];
            foreach (var point in points)
            {
                var powers = new double[2 * n];
                powers[0] = 1.0;
                for (var k = 1; k < powers.Length; k++)
                {
                    powers[k] = powers[k - 1] * point.Y;
                }

                for (var row = 0; row < n; row++)
                {
                    for (var col = 0; col < n; col++)
                    {
                        matrix[row, col] += powers[row + col];
                    }

                    matrix[row, n] += powers[row] * point.X;
                }
            }

            // Gaussian elimination with partial pivoting.
            for (var col = 0; col < n; col++)
            {
                var pivot = col;
                for (var row = col + 1; row < n; row++)
                {
                    if (Math.Abs(matrix[row, col]) > Math.Abs(matrix[pivot, col]))
                    {
                        pivot = row;
                    }
                }

                if (Math.Abs(matrix[pivot, col]) < 1e-12)
                {
                    // Repeated Y values leave this power undetermined; it stays 0.
                    continue;
                }

                if (pivot != col)
                {
                    for (var k = col; k <= n; k++)
                    {
                        (matrix[col, k], matrix[pivot, k]) = (matrix[pivot, k], matrix[col, k]);
                    }
                }

                for (var row = 0; row < n; row++)
                {
                    if (row == col)
                    {
                        continue;
                    }

                    var factor = matrix[row, col] / matrix[col, col];
                    for (var k = col; k <= n; k++)
                    {
                        matrix[row, k] -= factor * matrix[col, k];
                    }
                }
            }

            for (var i = 0; i < n; i++)
            {
                coefficients[i] = Math.Abs(matrix[i, i]) < 1e-12 ? 0.0 : matrix[i, n] / matrix[i, i];
            }

            return coefficients;
        }

        /// <summary>
        /// Evaluates the polynomial (constant coefficient first) at x.
        /// </summary>
        public static double PolynomialEvaluate(double[] coefficients, double x)
        {
            var result = 0.0;
            for (var i = coefficients.Length - 1; i >= 0; i--)
            {
                result = result * x + coefficients[i];
            }

            return result;
        }
    }
}
