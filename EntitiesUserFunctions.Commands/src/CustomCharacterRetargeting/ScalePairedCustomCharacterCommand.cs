/*
 * Groups a transform scale change and a scale-based position offset change for a paired custom
 * character into one bundled command. Both sub-commands are built in the constructor from the
 * target's current localScale and ScaleBasedPositionOffset. Resize and UpdateScalePositionOffset
 * forward new values to them while editing, and Do runs both through BundleCommands.
 */
using System;
using System.Numerics;
using Entities;
using Entities.Components.Animation;
using EntitiesUserFunctions.Commands.Transform;
using EntitiesUserFunctions.Interfaces;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class ScalePairedCustomCharacterCommand : BundleCommands
    {
        private readonly TransformScaleCommand _setScaleCommand;
        private readonly ChangeRetargetedSkinScalePositionOffsetCommand _setPositionOffsetCommand;

        public ScalePairedCustomCharacterCommand(
            Entity scaleTarget,
            RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent)
        {
            if (scaleTarget == null)
                throw new ArgumentNullException(nameof(scaleTarget));

            if (retargetedSkinConfigurationsComponent == null)
                throw new ArgumentNullException(nameof(retargetedSkinConfigurationsComponent));

            _setScaleCommand = new TransformScaleCommand(
                scaleTarget.transform,
                scaleTarget.transform.localScale
            );

            // Passing the current offset as the new one means this command's Do changes nothing
            // until UpdateScalePositionOffset supplies a value; its undo value is this same
            // offset.
            _setPositionOffsetCommand = new ChangeRetargetedSkinScalePositionOffsetCommand(
                retargetedSkinConfigurationsComponent,
                retargetedSkinConfigurationsComponent.ScaleBasedPositionOffset
            );
        }

        protected override void Do()
        {
            Do(_setScaleCommand, true);
            Do(_setPositionOffsetCommand, true);
        }

        public void Resize(Vector3 value)
        {
            _setScaleCommand.Resize(value);
        }

        /// <summary>
        /// Applies the offset immediately through UpdatePosition and replaces the do value that a
        /// later Redo of the bundle uses.
        /// </summary>
        public void UpdateScalePositionOffset(Vector3 value)
        {
            _setPositionOffsetCommand.UpdatePosition(value);
        }
    }
}
