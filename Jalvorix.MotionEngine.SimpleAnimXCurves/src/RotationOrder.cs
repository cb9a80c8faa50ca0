/*
 * Rotation representation: a quaternion, or Euler angles in ZXY order.
 */
namespace Jalvorix.MotionEngine.SimpleAnimXCurves;

public enum RotationOrder
{
    Quaternion,
    EulerZXY
}
