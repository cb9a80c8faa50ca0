/*
 * Holds an RGBA color value that MessagePack serializes under the keys r, g, b and a, and offers
 * named presets, linear and hue-based blending, Vector4 conversions and exact per-channel
 * equality. LerpHSL converts both ends with ToHSL, blends the hue along the shorter arc and
 * saturation and lightness linearly, then rebuilds RGB through FromHSL. FromHSL computes each
 * channel with HueToChannel at hue offsets of plus one third, zero and minus one third. The
 * presets are computed properties, so each read builds a new value.
 */
using System;
using System.Numerics;
using MessagePack;

namespace EntityTypes.Color
{
    /// <summary>
    /// RGBA color with float channels in the 0..1 range.
    /// </summary>
    [MessagePackObject]
    public struct Color : IEquatable<Color>
    {
        [Key("r")]
        public float r;

        [Key("g")]
        public float g;

        [Key("b")]
        public float b;

        [Key("a")]
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// From a packed 0xAARRGGBB code, one byte per channel.
        /// </summary>
        public Color(uint argb)
        {
            // Each byte is shifted down and divided by 255, so 0x80FF0000 gives a = 128/255 ≈
            // 0.502, r = 1 and g = b = 0.
            a = ((argb >> 24) & 0xFF) / 255f;
            r = ((argb >> 16) & 0xFF) / 255f;
            g = ((argb >> 8) & 0xFF) / 255f;
            b = (argb & 0xFF) / 255f;
        }

        [IgnoreMember] public static Color red => new Color(1f, 0f, 0f);
        [IgnoreMember] public static Color green => new Color(0f, 1f, 0f);
        [IgnoreMember] public static Color blue => new Color(0f, 0f, 1f);
        [IgnoreMember] public static Color white => new Color(1f, 1f, 1f);
        [IgnoreMember] public static Color grey => new Color(0.5f, 0.5f, 0.5f);
        [IgnoreMember] public static Color darkgrey => new Color(0.25f, 0.25f, 0.25f);
        [IgnoreMember] public static Color cyan => new Color(0f, 1f, 1f);
        [IgnoreMember] public static Color magenta => new Color(1f, 0f, 1f);
        [IgnoreMember] public static Color yellow => new Color(1f, 0.92f, 0.016f);
        [IgnoreMember] public static Color orange => new Color(1f, 0.5f, 0f);

        /// <summary>
        /// Channel-wise blend; t is clamped to 0..1.
        /// </summary>
        public static Color Lerp(Color from, Color to, float t)
        {
            t = EntityMathematics.Mathf.Clamp(t, 0f, 1f);
            return new Color(
                from.r + (to.r - from.r) * t,
                from.g + (to.g - from.g) * t,
                from.b + (to.b - from.b) * t,
                from.a + (to.a - from.a) * t);
        }

        /// <summary>
        /// Blends in hue, saturation and lightness, turning the hue the short way round, so red to
        /// green passes through yellow instead of a muddy brown. Alpha blends linearly; t is clamped
        /// to 0..1.
        /// </summary>
        public static Color LerpHSL(Color from, Color to, float t)
        {
            t = EntityMathematics.Mathf.Clamp(t, 0f, 1f);
            ToHSL(from, out float h1, out float s1, out float l1);
            ToHSL(to, out float h2, out float s2, out float l2);

            // A grey has no hue of its own and takes the other color's.
            if (s1 <= 0f) h1 = h2;
            if (s2 <= 0f) h2 = h1;

            // dh is folded into -0.5..0.5: from hue 0.9 to 0.1 the raw difference -0.8 becomes
            // 0.2, so the blend crosses hue 1.0 (the same as 0) instead of sweeping back through
            // 0.5.
            float dh = h2 - h1;
            if (dh > 0.5f) dh -= 1f;
            else if (dh < -0.5f) dh += 1f;

            float h = h1 + dh * t;
            // Wraps the blended hue back into 0..1: at t = 1 the example above gives 0.9 + 0.2 =
            // 1.1, which becomes 0.1.
            h -= (float)Math.Floor(h);

            Color result = FromHSL(h, s1 + (s2 - s1) * t, l1 + (l2 - l1) * t);
            // FromHSL builds its result with alpha 1, so alpha is blended separately and written
            // afterwards.
            result.a = from.a + (to.a - from.a) * t;
            return result;
        }

        /// <summary>
        /// Hue, saturation and lightness, each in 0..1.
        /// </summary>
        private static void ToHSL(Color c, out float h, out float s, out float l)
        {
            float max = Math.Max(c.r, Math.Max(c.g, c.b));
            float min = Math.Min(c.r, Math.Min(c.g, c.b));
            l = (max + min) * 0.5f;
            float d = max - min;
            if (d <= 0f)
            {
                h = 0f;
                s = 0f;
                return;
            }

            s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
            // The hue is first found in sixths of the circle, with a different base for each
            // dominant channel, and divided by 6 below; pure green (0, 1, 0) gives (0 - 0) / 1 + 2
            // = 2, which is 1/3. The + 6 for red keeps hues just below red positive.
            if (max == c.r)
                h = (c.g - c.b) / d + (c.g < c.b ? 6f : 0f);
            else if (max == c.g)
                h = (c.b - c.r) / d + 2f;
            else
                h = (c.r - c.g) / d + 4f;
            h /= 6f;
        }

        private static Color FromHSL(float h, float s, float l)
        {
            if (s <= 0f)
                return new Color(l, l, l);

            // q and p are the highest and lowest channel levels for this lightness and saturation;
            // for l = 0.5 and s = 1, q = 1 and p = 0.
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            return new Color(HueToChannel(p, q, h + 1f / 3f), HueToChannel(p, q, h), HueToChannel(p, q, h - 1f / 3f));
        }

        private static float HueToChannel(float p, float q, float t)
        {
            // The ±1/3 offsets leave t less than one unit outside 0..1, so a single wrap is
            // enough.
            if (t < 0f) t += 1f;
            if (t > 1f) t -= 1f;
            // Ramps up from p to q over the first sixth, stays at q until one half, ramps down
            // until two thirds, then stays at p. For hue 0 with p = 0 and q = 1, red gets t = 1/3
            // → 1, green t = 0 → 0 and blue t = 2/3 → 0.
            if (t < 1f / 6f) return p + (q - p) * 6f * t;
            if (t < 0.5f) return q;
            if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
            return p;
        }

        /// <summary>
        /// The channels map in order r, g, b, a to X, Y, Z, W, and the reverse conversion below
        /// uses the same order.
        /// </summary>
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);

        public static implicit operator Color(Vector4 v) => new Color(v.X, v.Y, v.Z, v.W);

        /// <summary>
        /// Scales every channel, alpha included.
        /// </summary>
        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);

        public static bool operator ==(Color lhs, Color rhs) => lhs.Equals(rhs);

        public static bool operator !=(Color lhs, Color rhs) => !lhs.Equals(rhs);

        /// <summary>
        /// float.Equals compares exactly, so nearly equal colors differ. Unlike ==, it treats NaN
        /// as equal to NaN.
        /// </summary>
        public readonly bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);

        public override readonly bool Equals(object obj) => obj is Color other && Equals(other);

        /// <summary>
        /// The hash combines the same four channels that Equals compares.
        /// </summary>
        public override readonly int GetHashCode() => HashCode.Combine(r, g, b, a);

        public override readonly string ToString() => string.Format("{{ Color-> R:{0} G:{1} B:{2} A:{3} }}", r, g, b, a);
    }
}
