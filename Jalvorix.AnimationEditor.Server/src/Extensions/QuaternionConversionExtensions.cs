using System.Numerics;

namespace Jalvorix.AnimationEditor.Server.Extensions;

public static class QuaternionConversionExtensions
{
    // Convert from gltf to engine by inverting the Y and Z axis while keeping X and W
    public static Quaternion FromGltfToEngine(this Quaternion gltfQuat)
    {
        return new Quaternion(
            gltfQuat.X,
            -gltfQuat.Y,
            -gltfQuat.Z,
            gltfQuat.W);
    }

    // Convert from engine to gltf by inverting the Y and Z axis while keeping X and W
    public static Quaternion FromEngineToGltf(this Quaternion engineQuat)
    {
        return new Quaternion(
            engineQuat.X,
            -engineQuat.Y,
            -engineQuat.Z,
            engineQuat.W);
    }
}
