/*
 * Rotation handle that exposes the local rotation as Euler angles. UpdateValue converts the angles
 * back with Euler() before passing them to the command.
 */
using Entities.Components;
using EntitiesUserFunctions.Commands.Transform;
using EntitiesUserFunctions.Interfaces;
using EntityMathematics.Extensions;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Rotation
{
    public class TransformRotationHandle<T> : TransformHandle<T> where T : ICommandContinuousUpdate
    {
        public TransformRotationHandle(IStudioCommandStack commandStack, TransformComponent transform, bool isLocal, bool addAKey) : base(commandStack, transform, isLocal, addAKey)
        {
        }

        public override Vector3 GetCurrentValue()
        {
            // Always reads localRotation. HasValueChanged and the saved value therefore compare
            // Euler vectors from this conversion.
            return TargetTransformComponent.localRotation.ToEuler();
        }

        protected override void UpdateValue(Vector3 newValue)
        {
            (Command as ICommandContinuousUpdate).Update(newValue.Euler(), true);
        }
    }
}
