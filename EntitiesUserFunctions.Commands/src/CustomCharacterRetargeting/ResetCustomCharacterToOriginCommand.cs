/*
 * Resets both retargeting offsets of a component to zero as one bundled step, running a
 * position-offset command and a scale-based position-offset command through BundleCommands.
 */
using System;
using Entities.Components.Animation;
using EntitiesUserFunctions.Interfaces;
using JetBrains.Annotations;

namespace EntitiesUserFunctions.Commands.CustomCharacterRetargeting
{
    public class ResetCustomCharacterToOriginCommand : BundleCommands
    {
        private readonly RetargetedSkinConfigurationsComponent _retargetedSkinConfigurationsComponent;

        public ResetCustomCharacterToOriginCommand([NotNull] RetargetedSkinConfigurationsComponent retargetedSkinConfigurationsComponent)
        {
            _retargetedSkinConfigurationsComponent = retargetedSkinConfigurationsComponent ?? throw new ArgumentNullException(nameof(retargetedSkinConfigurationsComponent));
        }

        /// <summary>
        /// The sub-commands are built inside Do, so each captures as its undo value the offset held
        /// when the bundle runs, not the one present when this command was created.
        /// </summary>
        protected override void Do()
        {
            Do(new ChangeRetargetedSkinPositionOffsetCommand(
                _retargetedSkinConfigurationsComponent,
                System.Numerics.Vector3.Zero),
                true
            );

            Do(new ChangeRetargetedSkinScalePositionOffsetCommand(
                _retargetedSkinConfigurationsComponent,
                System.Numerics.Vector3.Zero),
                true
            );
        }
    }
}
