/*
 * Scales a custom character by resizing its humanoid entity, not the given transform. After each
 * resize it moves the root transform horizontally so the hip stays where it was. The command
 * records both the new scale and a scale-based position offset, so a single commit captures the
 * two together.
 */
using Entities;
using Entities.Components;
using Entities.Components.Animation;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using System;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Scale
{
    public class CustomCharacterScaleHandle : BaseHandle<Vector3>, ITransformHandle
    {
        /// <summary>
        /// Root transform that gets moved to cancel the hip's horizontal drift; it is not the
        /// entity being scaled.
        /// </summary>
        public TransformComponent TargetTransformComponent { get; }
        private readonly RetargetedSkinConfigurationsComponent _retargetedSkinConfigurationsComponent;
        private readonly Entity _scaleTarget;
        private readonly HumanoidComponent _humanoidComponent;
        private ScalePairedCustomCharacterCommand _scaleCommand => Command as ScalePairedCustomCharacterCommand;

        public CustomCharacterScaleHandle(IStudioCommandStack commandStack, TransformComponent transform, RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent) : base(commandStack)
        {
            TargetTransformComponent = transform ?? throw new ArgumentNullException(nameof(transform));
            _retargetedSkinConfigurationsComponent = retargetedSkinConfigurationsComponent ?? throw new ArgumentNullException(nameof(retargetedSkinConfigurationsComponent));

            // Looks for the humanoid in the transform entity's children. The handle cannot be
            // built without it, so the constructor throws.
            if (!transform.entity.TryGetComponentInChildren(out _humanoidComponent))
            {
                throw new NullReferenceException($"Missing component {typeof(HumanoidComponent)}");
            }

            _scaleTarget = _humanoidComponent.entity;
        }

        public override Vector3 GetCurrentValue()
        {
            return _scaleTarget.transform.localScale;
        }

        protected override void UpdateValue(Vector3 newValue)
        {
            // Clamps each component separately to the factory's scale limits before any resize.
            newValue = Vector3.Clamp(newValue, TransformHandleFactory.MIN_TRANSFORM_SCALE, TransformHandleFactory.MAX_TRANSFORM_SCALE);

            // The hip's world position is read before and after Resize, so the difference is
            // exactly the shift that this resize caused.
            var oldHipPos = _humanoidComponent.hip.entity.transform.position;
            _scaleCommand.Resize(newValue);

            // Auto scale based position offset
            var diff = _humanoidComponent.hip.entity.transform.position - oldHipPos;
            // Only horizontal drift is cancelled; vertical movement from scaling stays. Example:
            // the hip moves from (1, 0.9, 2) to (1.2, 1.1, 2), giving diff (0.2, 0, 0). The root
            // then moves 0.2 back along X.
            diff.Y = 0;

            _scaleCommand.UpdateScalePositionOffset(_retargetedSkinConfigurationsComponent.ScaleBasedPositionOffset - diff);
            TargetTransformComponent.SetWorldPosition(TargetTransformComponent.position - diff);
        }

        protected override ICommand CreateCommand(Vector3 originalValue)
        {
            return new ScalePairedCustomCharacterCommand(_scaleTarget, _retargetedSkinConfigurationsComponent);
        }
    }
}
