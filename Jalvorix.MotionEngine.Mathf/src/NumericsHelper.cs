/*
 * Builds transform matrices from position, rotation and scale, measures angles in radians between
 * vectors and between quaternions, and holds the float sign rule the vector extension applies per
 * axis.
 */
using System.Numerics;

namespace Jalvorix.MotionEngine.Mathf;

public static class NumericsHelper
{

    #region Matrix4x4

    public static Matrix4x4 ComposeMatrix(Vector3 position, Quaternion rotation, Vector3 scale)
    {
        // The chain builds the matrix in System.Numerics row layout; transposing it moves
        // translation into M14 to M34, where MultiplyPoint3X4 reads it.
        var transposedMatrix = Matrix4x4.CreateFromQuaternion(rotation).Scale(scale).SetPosition(position);
        return Matrix4x4.Transpose(transposedMatrix);
    }

    public static Matrix4x4 ComposeSRT(Vector3 translation, Quaternion rotation, Vector3 scale)
    {
        var translationMatrix = Matrix4x4.CreateTranslation(translation);
        var rotationMatrix = Matrix4x4.CreateFromQuaternion(rotation);
        // Unlike ComposeMatrix, this keeps row-vector layout and applies scale, then rotation,
        // then translation.
        return Matrix4x4.CreateScale(scale) * rotationMatrix * translationMatrix;
    }

    #endregion

    #region Float

    /// <summary>
    /// Gives value the sign of comparator unless value is within eps of zero or comparator is zero;
    /// value -3, comparator 2, eps 0.1 gives 3.
    /// </summary>
    public static float KeepContinuous(float value, float comparator, float eps)
    {
        if (System.MathF.Abs(value) < eps) return value;
        if (comparator == 0) return value;
        return System.MathF.CopySign(value, comparator);
    }
    
    #endregion
    
    public static float Angle(Vector3 from, Vector3 to)
    {
        float denominator = (float)Math.Sqrt(from.LengthSquared() * to.LengthSquared());
        if (denominator < 1e-15f)
            return 0f;

        float dot = Vector3.Dot(from, to);
        // Clamping keeps rounding just past ±1 from making Acos return NaN.
        float angle = (float)Math.Acos(Math.Clamp(dot / denominator, -1f, 1f));
        return angle;
    }
    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        float unsignedAngle = Angle(from, to);

        // The triple product axis · (from × to) picks the sign; from X to Y about Z gives +π/2,
        // about -Z gives -π/2.
        float cross_x = from.Y * to.Z - from.Z * to.Y;
        float cross_y = from.Z * to.X - from.X * to.Z;
        float cross_z = from.X * to.Y - from.Y * to.X;
        float sign = 0;
        // Math.Sign throws on NaN, so sign then stays 0 and the result is 0.
        try
        {
            sign = Math.Sign(axis.X * cross_x + axis.Y * cross_y + axis.Z * cross_z);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
        return unsignedAngle * sign;
    }

    public static float Angle(Quaternion from, Quaternion to)
    {
        var dot = Quaternion.Dot(from, to);

        // Abs treats q and -q as the same rotation, and Min caps rounding above 1.
        return (float)(2.0f * Math.Acos( Math.Min( Math.Abs( dot ), 1.0f ) ));
    }
}
