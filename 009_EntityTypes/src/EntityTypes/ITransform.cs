using System.Numerics;

namespace EntityTypes
{
    /// <summary>
    /// A node of a transform hierarchy with local and world pose, as walked by the IK and physics
    /// helpers; implemented by Transform and by the entity transform component.
    /// </summary>
    public interface ITransform
    {
        ITransform parent { get; }
        int childCount { get; }
        ITransform GetChild(int index);

        Vector3 position { get; }
        Quaternion rotation { get; }
        Vector3 localPosition { get; }
        Quaternion localRotation { get; }
        Vector3 lossyScale { get; }
        Matrix4x4 localToWorldMatrix { get; }
        Matrix4x4 worldToLocalMatrix { get; }
    }
}
