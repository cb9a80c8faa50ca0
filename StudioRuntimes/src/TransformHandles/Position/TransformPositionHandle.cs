/*
 * Generic position handle for any continuously updatable command type T. Everything except the
 * read-out comes from TransformHandle, and the read-out is always the target transform's local
 * position, whatever isLocal is.
 */
using System.Numerics;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.TransformHandles.Position
{
    public class TransformPositionHandle<T> : TransformHandle<T> where T : ICommandContinuousUpdate
    {
        public TransformPositionHandle(IStudioCommandStack commandStack, Entities.Components.TransformComponent transform, bool isLocal, bool addAKey)
            : base(commandStack, transform, isLocal, addAKey)
        {
        }

        public override Vector3 GetCurrentValue()
        {
            return TargetTransformComponent.localPosition;
        }
    }
}
