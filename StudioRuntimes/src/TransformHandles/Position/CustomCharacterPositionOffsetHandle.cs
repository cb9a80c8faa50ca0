/*
 * Positions a retargeted custom character by editing its position offset relative to the actor.
 * The handle works in world space: GetCurrentValue adds the stored PositionOffset to the actor's
 * position. CreateCommand and UpdateValue subtract the actor's position again before handing the
 * offset to a ChangeRetargetedSkinPositionOffsetCommand.
 */
using System;
using System.Numerics;
using Entities;
using Entities.Components;
using Entities.Components.Animation;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.TransformHandles.Position
{
    public class CustomCharacterPositionOffsetHandle : BaseHandle<Vector3>, ITransformHandle
    {
        private readonly RetargetedSkinConfigurationsComponent _retargetedSkinConfigurationsComponent;
        private readonly Entity _actor;

        private ChangeRetargetedSkinPositionOffsetCommand _positionOffsetCommand => Command as ChangeRetargetedSkinPositionOffsetCommand;

        public Entities.Components.TransformComponent TargetTransformComponent { get; }

        public CustomCharacterPositionOffsetHandle(IStudioCommandStack commandStack, Entities.Components.TransformComponent transform, Entity actor, RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent)
            : base(commandStack)
        {
            // All three dependencies are required; any null argument throws ArgumentNullException.
            TargetTransformComponent = transform ?? throw new ArgumentNullException(nameof(transform));
            _actor = actor ?? throw new ArgumentNullException(nameof(actor));
            _retargetedSkinConfigurationsComponent = retargetedSkinConfigurationsComponent ?? throw new ArgumentNullException(nameof(retargetedSkinConfigurationsComponent));
        }

        public override Vector3 GetCurrentValue()
        {
            // Example: an actor at (1,0,2) with PositionOffset (0,1,0) gives a handle value of
            // (1,1,2).
            return _retargetedSkinConfigurationsComponent.PositionOffset + _actor.transform.position;
        }

        protected override void UpdateValue(Vector3 newValue)
        {
            // Only the actor-relative offset is stored. The transform instead gets the world value
            // plus ScaleBasedPositionOffset, so it ends up that far from the handle value.
            _positionOffsetCommand.UpdatePosition(newValue - _actor.transform.position);
            TargetTransformComponent.SetWorldPosition(newValue + _retargetedSkinConfigurationsComponent.ScaleBasedPositionOffset);
        }

        protected override ICommand CreateCommand(Vector3 originalValue)
        {
            // Converts the starting world value back to an offset, the inverse of GetCurrentValue.
            // With the actor at (1,0,2), a start of (1,1,2) stores (0,1,0).
            return new ChangeRetargetedSkinPositionOffsetCommand(_retargetedSkinConfigurationsComponent, originalValue - _actor.transform.position);
        }
    }
}
