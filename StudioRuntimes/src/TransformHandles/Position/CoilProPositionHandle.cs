/*
 * Moves a CoilPro component through a MoveCoilProCommand. The current value is the target
 * transform's local position. AvailableAxes limits movement to XZ unless the component uses a
 * custom height, in which case all axes are offered.
 */
using System.Numerics;
using Entities.Components;
using Entities.Components.LiveInput;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CoilPro;
using EntitiesUserFunctions.Interfaces;
using EntityTypes.Enums;

namespace StudioRuntimes.TransformHandles.Position
{
    public class CoilProPositionHandle : BaseHandle<Vector3>, ITransformHandle
    {
        private readonly CoilProComponent _coilProComponent;

        private MoveCoilProCommand _moveCoilProCommand => Command as MoveCoilProCommand;

        public Entities.Components.TransformComponent TargetTransformComponent { get; }

        public CoilProPositionHandle(IStudioCommandStack commandStack, Entities.Components.TransformComponent transform, CoilProComponent coilPro)
            : base(commandStack)
        {
            TargetTransformComponent = transform;
            _coilProComponent = coilPro;
        }

        public override Vector3 GetCurrentValue()
        {
            return TargetTransformComponent.localPosition;
        }

        protected override ICommand CreateCommand(Vector3 originalValue)
        {
            return new MoveCoilProCommand(_coilProComponent, originalValue);
        }

        /// <summary>
        /// Update is reached through the BundleContinuousCommand type that the MoveCoilProCommand
        /// is cast to; if no such command is held the cast yields null and the call throws.
        /// </summary>
        protected override void UpdateValue(Vector3 newValue)
        {
            ((BundleContinuousCommand)_moveCoilProCommand).Update(newValue, true);
        }

        /// <summary>
        /// Evaluated on each access, so toggling UseCustomHeight switches between All and XZ
        /// without rebuilding the handle.
        /// </summary>
        public TransformAxis AvailableAxes => _coilProComponent.UseCustomHeight ? TransformAxis.All : TransformAxis.XZ;
    }
}
