/*
 * Copies between TransformComponent and Transform, and resets a component to identity. Reading
 * copies local and world position and rotation plus lossyScale into a new Transform. Writing back
 * sets only local position, rotation and localScale.
 */
using Entities.Components;
using EntityTypes;

namespace Entities.Helper
{
    public static class TransformExtensions
    {
        public static Transform TransformFromTransformComponent(TransformComponent transformComponent)
        {
            Transform transform = new Transform();
            transform.Set(
                          transformComponent.localPosition,
                          transformComponent.localRotation,
                          transformComponent.position,
                          transformComponent.rotation,
                          transformComponent.lossyScale);
            return transform;
        }

        public static void TransformComponentFromTransform(ref TransformComponent transformComponent, Transform transform)
        {
            // The world position and rotation held in transform are not written; only these three
            // local values are applied.
            transformComponent.SetLocalPosition(transform.localPosition);
            transformComponent.SetLocalRotation(transform.localRotation);
            transformComponent.SetLocalScale(transform.localScale);
        }

        public static void ResetTransformComponent(ref TransformComponent transformComponent)
        {
            // Zero offset, identity rotation and unit scale make the component's local transform
            // the identity.
            transformComponent.SetLocalPosition(System.Numerics.Vector3.Zero);
            transformComponent.SetLocalRotation(System.Numerics.Quaternion.Identity);
            transformComponent.SetLocalScale(System.Numerics.Vector3.One);
        }
    }
}
