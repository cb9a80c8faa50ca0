using System.Numerics;
using Jalvorix.MotionEngine.HumanoidBones;

namespace Jalvorix.MotionEngine;

/// <summary>
/// A humanoid pose independent of any rig: the hip position and each bone's model-space rotation.
/// The same shape as the studio model's Pose, which is keyed by HumanBodyBone; callers convert
/// between the two by casting the bone numbers.
/// </summary>
public record Pose(Vector3 HipPosition, Dictionary<HumanBone, Quaternion> Rotations)
{
    /// <summary>
    /// The Newton reference pose: hips at the model origin and every bone unrotated in model space,
    /// as a new studio HumanBodyPose starts. A new instance on each call, so callers may change it.
    /// </summary>
    public static Pose DefaultNewton => new(Vector3.Zero,
        Enumerable.Range((int)HumanBone.Hips, (int)HumanBone.LastBone)
            .ToDictionary(bone => (HumanBone)bone, _ => Quaternion.Identity));

    /// <summary>
    /// A bone the pose holds no rotation for is unrotated.
    /// </summary>
    public Quaternion GetBoneRotation(HumanBone bone)
    {
        return Rotations.TryGetValue(bone, out var rotation) ? rotation : Quaternion.Identity;
    }
}
