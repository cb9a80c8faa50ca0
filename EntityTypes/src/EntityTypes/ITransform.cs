using System.Numerics;

namespace EntityTypes
{
    /// <summary>
    /// A node of a transform hierarchy with local and world pose, as walked by the IK, physics and
    /// locomotion helpers; implemented by Transform, the entity transform component and the
    /// locomotion handles.
    /// </summary>
    public interface ITransform
    {
        ITransform parent { get; }
        int childCount { get; }
        ITransform GetChild(int index);

        Vector3 localPosition { get; }
        Quaternion localRotation { get; }
        Vector3 localScale { get; }
        /// <summary>
        /// The world scale read as one number, which is exact only for uniform scale.
        /// </summary>
        float uniformScale { get; }

        Vector3 GetWorldPosition();
        Quaternion GetWorldRotation();

        void SetLocalPosition(Vector3 localPosition);
        void SetLocalRotation(Quaternion localRotation);
        void SetWorldPosition(Vector3 position);
        void SetWorldRotation(Quaternion rotation);

        Vector3 TransformVector(Vector3 vector);
        Vector3 InverseTransformPoint(Vector3 point);
        Vector3 InverseTransformVector(Vector3 vector);
    }
}
