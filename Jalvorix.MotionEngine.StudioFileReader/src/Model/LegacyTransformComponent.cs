/*
 * Exposes a wrapped transform component through ITransformComponent. Local position, rotation and
 * scale are read straight from its fields. World position and rotation are computed by its getter
 * methods on each access, and lossy scale comes from its lossyScale member.
 */
using Jalvorix.MotionEngine.StudioModel;
using System.Numerics;

namespace Jalvorix.MotionEngine.StudioFileReader.Model
{
    internal class LegacyTransformComponent : ITransformComponent
    {
        private readonly Entities.Components.TransformComponent _entityTransform;

        public LegacyTransformComponent(Entities.Components.TransformComponent entityTransform)
        {
            _entityTransform = entityTransform;
            // The field is set before this check, but a null argument still throws, so no instance
            // is returned with a null transform.
            ArgumentNullException.ThrowIfNull(entityTransform, nameof(entityTransform));
        }

        public Vector3 LocalPosition => _entityTransform.localPosition;

        public Vector3 WorldPosition => _entityTransform.GetWorldPosition();

        public Quaternion LocalRotation => _entityTransform.localRotation;

        public Quaternion WorldRotation => _entityTransform.GetWorldRotation();

        public Vector3 LocalScale => _entityTransform.localScale;

        public Vector3 LossyScale => _entityTransform.lossyScale;
    }
}
