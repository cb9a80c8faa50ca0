/*
 * Read-only transform exposing position and rotation in local and world space, plus local and
 * lossy scale.
 */
using System.Numerics;

namespace Jalvorix.MotionEngine.StudioModel;

public interface ITransformComponent
{
    Vector3 LocalPosition { get; }
    Vector3 WorldPosition { get; }
    Quaternion LocalRotation { get; }
    Quaternion WorldRotation { get; }
    Vector3 LocalScale { get; }
    Vector3 LossyScale { get; }
}
