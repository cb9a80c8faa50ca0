using EntityMathematics;
using System.Numerics;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace Entities.Helper
{
    /// <summary>
    /// Bezier Curve helper methods.
    /// </summary>
    public static class Bezier
    {
        /// <summary>
        /// Gets Position of point at t percentage in bezier curve.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        /// <param name="D"></param>
        /// <param name="t">position (0 is closer to A, 1 is closer to D).</param>
        /// <returns></returns>
        public static float GetPoint(float A, float B, float C, float D, float t)
        {
            float t2 = 1f - t;
            float t3 = t2 * t2;
            float t4 = t * t;
            // Cubic Bernstein form, where t2 is one minus t and t3 is its square. At t 0.5 each
            // weight is 1/8, 3/8, 3/8, 1/8.
            return A * t2 * t3 + 3f * B * t * t3 + 3f * C * t4 * t2 + D * t * t4;
        }

        /// <summary>
        /// Gets Position of point at t percentage in bezier curve.
        /// </summary>
        /// <param name="A"></param>
        /// <param name="B"></param>
        /// <param name="C"></param>
        /// <param name="D"></param>
        /// <param name="t">position (0 is closer to A, 1 is closer to D).</param>
        /// <returns></returns>
        public static Vector3 GetPoint(Vector3 A, Vector3 B, Vector3 C, Vector3 D, float t)
        {
            float t2 = 1f - t;
            float t3 = t2 * t2;
            float t4 = t * t;
            return A * t2 * t3 + 3f * B * t * t3 + 3f * C * t4 * t2 + D * t * t4;
        }

        /// <summary>
        /// Finds the position in a 1 m unit length 1 m unit height cubic bezier curve.
        /// </summary>
        /// <param name="b">Start Weight.</param>
        /// <param name="c">End Weight as if it were flipped at (0, 1) x, y.</param>
        /// <param name="t">Time</param>
        /// <returns></returns>
        public static float GetPositionForUnitLengthBezier(float b, float c, float t)
        {
            float omt = 1f - t;
            float omt2 = omt * omt;
            float t2 = t * t;
            // Cubic Bezier with control values 0, b, c, 1. Example: b 0.2, c 0.8, t 0.5 gives 3
            // times (0.05 plus 0.1), plus 0.125, which is 0.575.
            return 3 * (b * t * omt2 + c * t2 * omt) + t2 * t;
        }

        /// <summary>
        /// Finds the t for Start (0, 0) and End (1, 1) if given an X position target.
        /// Uses bisection until the position is within tolerance.
        /// </summary>
        /// <param name="positionTarget"></param>
        /// <param name="startWeight"></param>
        /// <param name="endWeight"></param>
        /// <returns></returns>
        public static float GetBezierTforLinearPosition(float positionTarget, float startWeight, float endWeight)
        {
            // Bisection assumes the curve rises steadily over 0 to 1. A target outside the curve's
            // range, or a curve that is not monotonic, means the loop never reaches the tolerance
            // and never ends.
            float Lo = 0;
            float Hi = 1;
            float t = 0.5f;
            // The end weight is flipped here, so the caller passes it measured from the end point.
            float flippedEndWeight = 1f - endWeight;
            float LinearEaseTest = GetPositionForUnitLengthBezier(startWeight, flippedEndWeight, t);
            while (Mathf.Abs(positionTarget - LinearEaseTest) > 0.00001f)
            {
                if (positionTarget > LinearEaseTest)
                {
                    Lo = t;
                }
                else
                {
                    Hi = t;
                }
                t = (Hi + Lo) / 2.0f;
                LinearEaseTest = GetPositionForUnitLengthBezier(startWeight, flippedEndWeight, t);
            }
            return t;
        }


    }
}
