/*
 * Unity-style helpers over System.Numerics types. Each method works on copies of its struct
 * arguments and returns a new value, so Scale and SetPosition can be chained, as ComposeMatrix
 * does, without changing the caller's matrix. The point and direction multipliers read translation
 * from the fourth column, which is the layout ComposeMatrix returns after it transposes.
 */
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Jalvorix.MotionEngine.Mathf;

/// <summary>
/// Extensions to the System.Numerics builtins that make it easier to write similar code to in UnityEngine.
/// </summary>
public static class NumericsExtensions
{

    /// <summary>
    /// Multiplies rows one to three by x, y and z, the same as left-multiplying by a diagonal scale
    /// matrix; the fourth row, where System.Numerics keeps translation, is left as is.
    /// </summary>
    public static Matrix4x4 Scale(this Matrix4x4 matrix, Vector3 vector)
    {
        var result = matrix;
        float x = vector.X;
        float y = vector.Y;
        float z = vector.Z;
        result.M11 *= x;
        result.M21 *= y;
        result.M31 *= z;
        result.M12 *= x;
        result.M22 *= y;
        result.M32 *= z;
        result.M13 *= x;
        result.M23 *= y;
        result.M33 *= z;
        result.M14 *= x;
        result.M24 *= y;
        result.M34 *= z;
        return result;
    }

    /// <summary>
    /// Overwrites the System.Numerics translation row, M41 to M43, replacing any earlier value.
    /// </summary>
    public static Matrix4x4 SetPosition(this Matrix4x4 matrix, Vector3 vector)
    {
        var result = matrix;
        result.M41 = vector.X;
        result.M42 = vector.Y;
        result.M43 = vector.Z;
        return result;
    }
    
    /// <summary>
    /// Column-vector product with an implied w of 1, so M14, M24 and M34 add the translation; the
    /// fourth row is ignored and there is no perspective divide.
    /// </summary>
    public static Vector3 MultiplyPoint3X4(this Matrix4x4 m, Vector3 point)
    {
        Vector3 result;
        result.X = m.M11 * point.X + m.M12 * point.Y + m.M13 * point.Z + m.M14;
        result.Y = m.M21 * point.X + m.M22 * point.Y + m.M23 * point.Z + m.M24;
        result.Z = m.M31 * point.X + m.M32 * point.Y + m.M33 * point.Z + m.M34;
        return result;
    }
    
    /// <summary>
    /// Same product without the translation column, so only the upper 3x3 part reaches the
    /// direction.
    /// </summary>
    public static Vector3 MultiplyPointVector(this Matrix4x4 m, Vector3 vector)
    {
        Vector3 result;
        result.X = m.M11 * vector.X + m.M12 * vector.Y + m.M13 * vector.Z;
        result.Y = m.M21 * vector.X + m.M22 * vector.Y + m.M23 * vector.Z;
        result.Z = m.M31 * vector.X + m.M32 * vector.Y + m.M33 * vector.Z;
        return result;
    }
    
    /// <summary>
    /// Applies the quaternion's rotation-matrix terms, whose 1 - (...) diagonal holds only for unit
    /// length. For 90° about Z, (0, 0, 0.7071, 0.7071), zz and wz are 1, so (1, 0, 0) becomes (0,
    /// 1, 0).
    /// </summary>
    public static Vector3 MultiplyWithVector(this Quaternion quaternion, Vector3 vector3)
    {
        var x  = quaternion.X * 2F;
        var y  = quaternion.Y * 2F;
        var z  = quaternion.Z * 2F;
        var xx = quaternion.X * x;
        var yy = quaternion.Y * y;
        var zz = quaternion.Z * z;
        var xy = quaternion.X * y;
        var xz = quaternion.X * z;
        var yz = quaternion.Y * z;
        var wx = quaternion.W * x;
        var wy = quaternion.W * y;
        var wz = quaternion.W * z;

        var newVector = new Vector3();
        newVector.X = (1.0f - (yy + zz)) * vector3.X +       ( xy - wz ) * vector3.Y       + ( xz + wy ) * vector3.Z;
        newVector.Y =        ( xy + wz ) * vector3.X + (1.0f - (  xx + zz )) * vector3.Y      +  ( yz - wx) * vector3.Z;
        newVector.Z =       ( xz - wy ) * vector3.X +       ( yz + wx ) * vector3.Y + (1.0f - (xx + yy )) * vector3.Z;

        return newVector;
    }

    /// <summary>
    /// Component-wise product, not a dot or cross product.
    /// </summary>
    public static Vector3 Scale(this Vector3 a, Vector3 b)
    {
        return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    }

    /// <summary>
    /// Applies the float sign rule to each axis independently.
    /// </summary>
    public static Vector3 KeepContinuous(this Vector3 vector, Vector3 comparator, float eps)
    {
        return new Vector3(
            NumericsHelper.KeepContinuous(vector.X, comparator.X, eps),
            NumericsHelper.KeepContinuous(vector.Y, comparator.Y, eps),
            NumericsHelper.KeepContinuous(vector.Z, comparator.Z, eps));
    }
}
