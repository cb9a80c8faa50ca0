using System;
using System.Numerics;

namespace EntityMathematics
{
    /// <summary>
    /// Scalar helpers in single precision (with double and int overloads where callers pass
    /// them). Lerp and InverseLerp clamp to 0..1; LerpUnclamped does not. Angles are in degrees.
    /// </summary>
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float HalfPI = (float)(Math.PI / 2.0);
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float value) => Math.Abs(value);
        public static double Abs(double value) => Math.Abs(value);
        public static int Abs(int value) => Math.Abs(value);

        public static float Min(float a, float b) => a < b ? a : b;
        public static double Min(double a, double b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;

        public static float Max(float a, float b) => a > b ? a : b;
        public static double Max(double a, double b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static float Clamp01(this float value) => Clamp(value, 0f, 1f);
        public static double Clamp01(this double value) => Clamp(value, 0.0, 1.0);

        /// <summary>
        /// Limits value from above: the result is never greater than max.
        /// </summary>
        public static float ClampFromAbove(this float value, float max) => value > max ? max : value;

        /// <summary>
        /// True when index is a valid position in a collection of count items (0 &lt;= index &lt; count).
        /// </summary>
        public static bool IsInRange(int index, int count) => index >= 0 && index < count;

        /// <summary>
        /// Modulo whose result always has the sign of b, so Mod(-1, 5) is 4.
        /// </summary>
        public static int Mod(int a, int b)
        {
            var r = a % b;
            return r < 0 ? r + b : r;
        }

        public static int RoundToInt(float value) => (int)Math.Round(value);
        public static int RoundToInt(double value) => (int)Math.Round(value);

        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static int CeilToInt(double value) => (int)Math.Ceiling(value);

        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static double Lerp(double a, double b, double t) => a + (b - a) * Clamp(t, 0.0, 1.0);

        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

        /// <summary>
        /// Where value lies between a and b, clamped to 0..1; 0 when a equals b.
        /// </summary>
        public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
        public static double InverseLerp(double a, double b, double value) => a != b ? Clamp((value - a) / (b - a), 0.0, 1.0) : 0.0;

        /// <summary>
        /// Smoothstep of t clamped to 0..1: 3t² - 2t³, with zero slope at both ends.
        /// </summary>
        public static float Smooth01(float t)
        {
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// InverseLerp eased with Smooth01.
        /// </summary>
        public static float InverseLerpSmoothf(float a, float b, float value) => Smooth01(InverseLerp(a, b, value));

        /// <summary>
        /// Maps value linearly from fromMin..fromMax onto toMin..toMax (not clamped).
        /// </summary>
        public static float Rescalef(float value, float fromMin, float fromMax, float toMin, float toMax)
            => toMin + (value - fromMin) / (fromMax - fromMin) * (toMax - toMin);

        /// <summary>
        /// Maps value from fromMin..fromMax onto toMin..toMax through Smooth01, so the result stays
        /// within toMin..toMax.
        /// </summary>
        public static float RescaleSmoothf(float value, float fromMin, float fromMax, float toMin, float toMax)
            => LerpUnclamped(toMin, toMax, InverseLerpSmoothf(fromMin, fromMax, value));

        /// <summary>
        /// Target shifted by whole turns to lie within 180 degrees of current, so that moving from
        /// current to the result never takes the long way round. NearestAngle(170, -170) is 190.
        /// </summary>
        public static float NearestAngle(float current, float target)
        {
            var delta = target - current;
            delta -= 360f * (float)Math.Floor((delta + 180f) / 360f);
            return current + delta;
        }

        /// <summary>
        /// Lerps between two angles in degrees along the shorter way; amount is clamped to 0..1.
        /// </summary>
        public static float LerpAngleValue(float from, float to, float amount) => from + (NearestAngle(from, to) - from) * Clamp01(amount);

        /// <summary>
        /// Moves current toward target through a velocity that is itself lerped toward the
        /// remaining gap by deltaTime each call; the velocity is kept by the caller between calls.
        /// With isAngle the target is taken as an angle in degrees and approached the shorter way.
        /// </summary>
        public static float SmoothDampLerp(float current, float target, ref float currentVelocity, float deltaTime, bool isAngle = false)
        {
            if (isAngle)
            {
                target = NearestAngle(current, target);
            }

            currentVelocity = Lerp(currentVelocity, target - current, deltaTime);
            return current + currentVelocity * deltaTime;
        }

        public static Vector3 Average(Vector3[] values)
        {
            if (values == null || values.Length == 0)
            {
                return Vector3.Zero;
            }

            var sum = Vector3.Zero;
            for (var i = 0; i < values.Length; i++)
            {
                sum += values[i];
            }

            return sum / values.Length;
        }

        public static Vector2 Average(Vector2[] values)
        {
            if (values == null || values.Length == 0)
            {
                return Vector2.Zero;
            }

            var sum = Vector2.Zero;
            for (var i = 0; i < values.Length; i++)
            {
                sum += values[i];
            }

            return sum / values.Length;
        }
    }
}
