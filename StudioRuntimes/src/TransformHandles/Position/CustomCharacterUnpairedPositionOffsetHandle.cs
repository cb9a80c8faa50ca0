/*
 * Edits the offset of an unpaired retargeted skin. The stored Offset is used directly as the
 * handle value. Each update sets it through a SetUnpairedPositionOffsetCommand and also places the
 * target transform at that value as a world position.
 */
using System;
using System.Numerics;
using Entities.Components;
using Entities.Components.Animation;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.TransformHandles.Position
{
    public class CustomCharacterUnpairedPositionOffsetHandle : BaseHandle<Vector3>, ITransformHandle
    {
        private readonly UnpairedRetargetedSkinOffsetComponent _unpairedRetargetedSkinOffsetComponent;

        private SetUnpairedPositionOffsetCommand _setUnpairedPositionOffsetCommand => Command as SetUnpairedPositionOffsetCommand;

        public Entities.Components.TransformComponent TargetTransformComponent { get; }

        public CustomCharacterUnpairedPositionOffsetHandle(IStudioCommandStack commandStack, Entities.Components.TransformComponent transform,
            UnpairedRetargetedSkinOffsetComponent unpairedRetargetedSkinOffsetComponent)
            : base(commandStack)
        {
            // Both dependencies are required; a null argument throws ArgumentNullException at
            // construction.
            TargetTransformComponent = transform ?? throw new ArgumentNullException(nameof(transform));
            _unpairedRetargetedSkinOffsetComponent = unpairedRetargetedSkinOffsetComponent ?? throw new ArgumentNullException(nameof(unpairedRetargetedSkinOffsetComponent));
        }

        public override Vector3 GetCurrentValue()
        {
            // Returned as is and later passed unchanged to SetWorldPosition, so unlike the paired
            // handle no actor position is added and the offset acts as a world position.
            return _unpairedRetargetedSkinOffsetComponent.Offset;
        }

        protected override void UpdateValue(Vector3 newValue)
        {
            _setUnpairedPositionOffsetCommand.UpdateOffset(newValue);
            TargetTransformComponent.SetWorldPosition(newValue);
        }

        protected override ICommand CreateCommand(Vector3 originalValue)
        {
            // Built from originalValue; later values reach this same command through UpdateOffset.
            return new SetUnpairedPositionOffsetCommand(_unpairedRetargetedSkinOffsetComponent, originalValue);
        }
    }
}
