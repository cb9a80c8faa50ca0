/*
 * Vector2 direction constants and per-component clamping; both Clamp overloads apply the same min
 * and max to X and Y, one returning a new vector and one updating the caller's vector through ref.
 */
using System.Numerics;

namespace EntityMathematics.Extensions
{
    public static class Vector2Extensions
    {
        public static Vector2 Right { get; private set; } = Vector2.UnitX;
        public static Vector2 Left { get; private set; } = -Vector2.UnitX;
        public static Vector2 Up { get; private set; } = Vector2.UnitY;
        public static Vector2 Down { get; private set; } = -Vector2.UnitY;

        public static Vector2 Clamp(Vector2 value, float min, float max) => new(Mathf.Clamp(value.X, min, max), Mathf.Clamp(value.Y, min, max));

        public static void Clamp(ref Vector2 value, float min, float max)
        {
            value.X = Mathf.Clamp(value.X, min, max);
            value.Y = Mathf.Clamp(value.Y, min, max);
        }
    }
}
