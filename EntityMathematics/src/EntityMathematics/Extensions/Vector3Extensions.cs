/*
 * Vector3 direction constants and helpers for magnitude limits, projection, angles, rotation
 * between directions, centroids and sphere sampling. Angle underlies SignedAngle and
 * FromToRotation, and FromToRotation passes its degrees and axis to NumericsExtension.AngleAxis;
 * Project and ProjectOnPlane build on Dot. kEpsilonNormalSqrt is the shared cut-off below which a
 * squared length, or Angle's product of lengths, counts as zero.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace EntityMathematics.Extensions
{
    public static class Vector3Extensions
    {
        public const float kEpsilonNormalSqrt = 1e-15f;

        public static Vector3 Forward => Vector3.UnitZ;
        public static Vector3 Back => -Vector3.UnitZ;
        public static Vector3 Right => Vector3.UnitX;
        public static Vector3 Up => Vector3.UnitY;
        public static Vector3 Down => -Vector3.UnitY;
        public static Vector3 Left => -Vector3.UnitX;

        /// <summary>
        /// Rescales only when the vector is longer than maxMagnitude. Example: (3, 4, 0) with max 2
        /// has squared length 25 &gt; 4 and becomes (1.2, 1.6, 0).
        /// </summary>
        public static Vector3 ClampMagnitude(this Vector3 vector3, float maxMagnitude)
        {
            var sqrMagnitude = vector3.LengthSquared();
            var result = vector3.Clone();
            if (sqrMagnitude > maxMagnitude * maxMagnitude)
            {
                result = (vector3).Scale(maxMagnitude / (float)Math.Sqrt(sqrMagnitude));
            }

            return result;
        }

        /// <summary>
        /// Lengthens short vectors to minMagnitude. For a zero vector with a positive minimum the
        /// factor is infinite, so each component becomes 0 times infinity, which is NaN.
        /// </summary>
        public static Vector3 MinimumMagnitude(this Vector3 vector3, float minMagnitude)
        {
            var sqrMagnitude = vector3.LengthSquared();
            var result = vector3.Clone();
            if (sqrMagnitude < minMagnitude * minMagnitude)
            {
                result = (vector3).Scale(minMagnitude / (float)Math.Sqrt(sqrMagnitude));
            }

            return result;
        }

        public static Vector3 Scale(this Vector3 vector3, float factor)
        {
            vector3.X *= factor;
            vector3.Y *= factor;
            vector3.Z *= factor;
            return vector3;
        }

        public static Vector3 Scale(this Vector3 a, Vector3 b) => new(a.X * b.X, a.Y * b.Y, a.Z * b.Z);

        /// <summary>
        /// Dividing by a zero component gives infinity or NaN, which IsVectorValid reports as
        /// invalid.
        /// </summary>
        public static Vector3 UnScale(this Vector3 a, Vector3 b) => new(a.X / b.X, a.Y / b.Y, a.Z / b.Z);

        public static bool IsVectorValid(this Vector3 vector) => !float.IsNaN(vector.X) && !float.IsNaN(vector.Y) && !float.IsNaN(vector.Z) &&
                                                            !float.IsInfinity(vector.X) && !float.IsInfinity(vector.Y) && !float.IsInfinity(vector.Z);

        /// <summary>
        /// Returns the component along onNormal, dividing by its squared length so onNormal need
        /// not be unit; a near-zero onNormal gives zero.
        /// </summary>
        public static Vector3 Project(this Vector3 vector, Vector3 onNormal)
        {
            var sqrMagnitude = Dot(onNormal, onNormal);
            if (sqrMagnitude < float.Epsilon)
            {
                return Vector3.Zero;
            }

            var dot = Dot(vector, onNormal);
            return new Vector3(onNormal.X * dot / sqrMagnitude, onNormal.Y * dot / sqrMagnitude, onNormal.Z * dot / sqrMagnitude);
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            var sqrMag = Dot(planeNormal, planeNormal);
            if (sqrMag < float.Epsilon)
            {
                return vector;
            }

            var dot = Dot(vector, planeNormal);
            return new Vector3(vector.X - planeNormal.X * dot / sqrMag, vector.Y - planeNormal.Y * dot / sqrMag, vector.Z - planeNormal.Z * dot / sqrMag);
        }

        public static float Dot(Vector3 lhs, Vector3 rhs) => lhs.X * rhs.X + lhs.Y * rhs.Y + lhs.Z * rhs.Z;

        public static float SqrMagnitude(this Vector3 vector) => vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z;

        /// <summary>
        /// Dividing by the square root of the product of squared lengths normalizes both inputs at
        /// once; when either input is near zero the angle is 0.
        /// </summary>
        public static float Angle(this Vector3 from, Vector3 to)
        {
            var denominator = (float)Math.Sqrt(SqrMagnitude(from) * SqrMagnitude(to));
            if (denominator < kEpsilonNormalSqrt)
            {
                return 0f;
            }

            // The cosine is clamped because rounding can push it just outside [-1, 1], where Acos
            // returns NaN; Rad2Deg converts radians to degrees.
            return (float)Math.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static float Angle2(Vector3 from, Vector3 to)
        {
            var denominator = (float)Math.Sqrt(SqrMagnitude(from) * SqrMagnitude(to));
            if (denominator < kEpsilonNormalSqrt)
            {
                return 0f;
            }

            return (float)Math.Acos(Mathf.Clamp(Dot(from, to) / denominator, -1f, 1f));
        }

        /// <summary>
        /// Unlike NumericsExtension.SignedAngle, a zero triple product keeps the positive angle
        /// instead of giving 0.
        /// </summary>
        public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
        {
            var unsignedAngle = Angle(from, to);
            return (Vector3.Dot(Vector3.Cross(from, to), axis) < 0) ? -unsignedAngle : unsignedAngle;
        }

        /// <summary>
        /// tangent becomes (n × t) × n with n unit, so it is unit length, perpendicular to normal
        /// and in the plane of the two inputs; a tangent parallel to normal makes the cross zero
        /// and its normalization NaN.
        /// </summary>
        public static void OrthoNormalize(ref Vector3 normal, ref Vector3 tangent)
        {
            normal = Vector3.Normalize(normal);
            var proj = Vector3.Cross(normal, tangent);
            proj = Vector3.Normalize(proj);
            tangent = Vector3.Cross(proj, normal);
        }

        /// <summary>
        /// When the squared length is at or below kEpsilonNormalSqrt, returns false and leaves v as
        /// it is, so AngleAxis keeps a tiny axis tiny.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool NormalizeSafe(this ref Vector3 v)
        {
            var sqrMagnitude = v.LengthSquared();
            if (sqrMagnitude > kEpsilonNormalSqrt)
            {
                var invMagnitude = 1f / (float)Math.Sqrt(sqrMagnitude);
                v.X *= invMagnitude;
                v.Y *= invMagnitude;
                v.Z *= invMagnitude;
                return true;
            }

            return false;
        }

        public static Quaternion FromToRotation(this Vector3 fromDirection, Vector3 toDirection)
        {
            // Angle is in degrees, as AngleAxis expects; opposite directions turn about any axis
            // perpendicular to fromDirection, and parallel directions give a zero axis, which
            // AngleAxis turns into identity.
            var angle = Angle(fromDirection, toDirection);
            var axis = Vector3.Cross(fromDirection, toDirection);
            // Example: (1, 0, 0) to (-1, 0, 0) gives angle 180 and a zero cross product. Crossing
            // with Right is also zero, so crossing with Up gives (0, 0, 1), a half turn about Z.
            if (axis.LengthSquared() < kEpsilonNormalSqrt && Dot(fromDirection, toDirection) < 0f)
            {
                axis = Vector3.Cross(fromDirection, Right);
                if (axis.LengthSquared() < kEpsilonNormalSqrt)
                {
                    axis = Vector3.Cross(fromDirection, Up);
                }
            }
            return NumericsExtension.AngleAxis(angle, axis);
        }

        /// <summary>
        /// Null or empty input yields the origin; otherwise the result is the arithmetic mean of
        /// the points.
        /// </summary>
        public static void ComputePointsCenter(out Vector3 center, Vector3[] points)
        {
            if (points == null || points.Length == 0)
            {
                center = Vector3.Zero;
                return;
            }

            var centerSum = Vector3.Zero;
            var count = points.Length;
            for (var ptCount = 0; ptCount < count; ptCount++)
            {
                centerSum.X += points[ptCount].X;
                centerSum.Y += points[ptCount].Y;
                centerSum.Z += points[ptCount].Z;
            }

            center = new Vector3
            {
                X = centerSum.X / count,
                Y = centerSum.Y / count,
                Z = centerSum.Z / count
            };
        }

        public static Vector3 NearestEuler(this Vector3 from, Vector3 to)
        {
            return new Vector3(Mathf.NearestAngle(from.X, to.X), Mathf.NearestAngle(from.Y, to.Y), Mathf.NearestAngle(from.Z, to.Z));
        }

        public static Vector3 LerpEuler(Vector3 from, Vector3 to, float amount)
        {
            return new Vector3(Mathf.LerpAngleValue(from.X, to.X, amount), Mathf.LerpAngleValue(from.Y, to.Y, amount), Mathf.LerpAngleValue(from.Z, to.Z, amount));
        }

        /// <summary>
        /// y runs linearly from 1 to -1, each ring has radius sqrt(1 - y²), and each step turns by
        /// π(3 - √5) ≈ 2.4 radians, spreading the points over the unit sphere. Example: samples 3
        /// gives y = 1, 0, -1. With samples 1, i / 0f is 0/0, so y is NaN.
        /// </summary>
        public static Vector3[] Fibonacci_Sphere(int samples = 1000)
        {
            var points = new Vector3[samples];
            var offset = (float)Math.PI * (float)(3 - Math.Sqrt(5));
            for (var i = 0; i < samples; i++)
            {
                var y = 1 - i / (samples - 1f) * 2f;
                var radius = Math.Sqrt(1 - (double)y * y);
                var theta = offset * i;
                var x = (float)(Math.Cos(theta) * radius);
                var z = (float)(Math.Sin(theta) * radius);
                points[i] = new Vector3(x, y, z);
            }

            return points;
        }

        /// <summary>
        /// Compares the squared distance with EPS, so the default 1e-4 allows a distance of up to
        /// 0.01.
        /// </summary>
        public static bool AreEqualWithinPrecision(this Vector3 a, Vector3 b, float EPS = 1e-4f) => (a - b).LengthSquared() < EPS;
    }
}
