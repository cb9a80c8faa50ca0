namespace Jalvorix.MotionEngine.SharpFbx;

/// <summary>
/// What a node created by <see cref="FbxScene.CreateNewNode"/> stands for: a plain node, a skeleton
/// joint of the given kind, or a node that carries a mesh.
/// </summary>
public enum SkeletonBoneType
{
    None,
    Root,
    Limb,
    LimbNode,
    Effector,
    Mesh
}
