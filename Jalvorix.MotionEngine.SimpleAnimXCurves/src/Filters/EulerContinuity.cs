/*
 * Makes a curve of angles in degrees continuous by shifting each key to lie within half a turn of
 * the previous key, which removes jumps across the ±180 seam.
 */
namespace Jalvorix.MotionEngine.SimpleAnimXCurves.Filters;

public static class EulerContinuity
{
    public static void Filter(SimpleFloatCurve curve)
    {
        ArgumentNullException.ThrowIfNull(curve);

        if (curve.IsEmpty)
        {
            return;
        }

        curve.Keys[0].Value = NormalizeAngle(curve.Keys[0].Value);

        for (int i = 1; i < curve.KeyCount; i++)
        {
            float difference = AngularDifference(curve.Keys[i].Value, curve.Keys[i - 1].Value);
            // Example: previous 170 and current -170 give a difference of NormalizeAngle(-340) =
            // 20, so the key becomes 190.
            curve.Keys[i].Value = curve.Keys[i - 1].Value + difference;
        }
    }

    private static float NormalizeAngle(float x)
    {
        x *= float.Pi / 180.0f;
        float n = (x + float.Pi) % (float.Pi * 2);
        n = n < 0 ? n + float.Pi : n - float.Pi;
        return n * (180.0f / float.Pi);
    }

    private static float AngularDifference(float a, float b)
    {
        return NormalizeAngle(a - b);
    }
}
