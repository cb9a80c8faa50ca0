using System.Numerics;
using EntityTypes.Animation;

namespace Jalvorix.MotionEngine.StudioModel;

/// <summary>
/// Represents a snapshot of posture/configuration at a specific point in time, independent of its skeleton
/// definition.
/// </summary>
public record Pose(Vector3 HipPosition, Dictionary<HumanBodyBone, Quaternion> BoneMap);
