/*
 * Scale handle over localScale that clamps each requested scale before forwarding it to the
 * continuous-update command.
 */
using Entities.Components;
using EntitiesUserFunctions.Interfaces;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Scale
{
    public class TransformScaleHandle<T> : TransformHandle<T> where T : ICommandContinuousUpdate
    {
        public TransformScaleHandle(IStudioCommandStack commandStack, TransformComponent transform, bool isLocal, bool addAKey) : base(commandStack, transform, isLocal, addAKey)
        {
        }

        public override Vector3 GetCurrentValue()
        {
            return TargetTransformComponent.localScale;
        }

        protected override void UpdateValue(Vector3 newValue)
        {
            // Clamps each component separately, so an out-of-range axis is pinned to its limit and
            // the other axes stay as requested.
            base.UpdateValue(Vector3.Clamp(newValue, TransformHandleFactory.MIN_TRANSFORM_SCALE, TransformHandleFactory.MAX_TRANSFORM_SCALE));
        }
    }
}
