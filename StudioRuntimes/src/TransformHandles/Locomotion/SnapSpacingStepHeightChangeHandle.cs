/*
 * Edits a clip's locomotion snap spacing through the command stack. The value is read from the
 * locomotion component of the clip's main target Newton component, which is looked up once at
 * construction. Edits go through a SetSnapSpacingCommand built on the clip, whose Move receives
 * each new spacing.
 */
using System;
using Entities.Animation;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.TransformHandles.Locomotion
{
    public class SnapSpacingStepHeightChangeHandle : BaseHandle<float>, IFloatChangeHandle
    {
        private readonly IActorClip _clip;
        private readonly Entities.Components.NewtonComponent _newtonComponent;

        private SetSnapSpacingCommand _setSnapSpacingCommand => Command as SetSnapSpacingCommand;

        public SnapSpacingStepHeightChangeHandle(IStudioCommandStack commandStack, IActorClip clip) : base(commandStack)
        {
            _clip = clip ?? throw new ArgumentNullException(nameof(clip));
            // Resolved once and cached, so construction fails for a clip without a main target,
            // and GetCurrentValue keeps reading this component even if the clip's main target
            // later changes.
            _newtonComponent = clip.GetMainTargetNewton() ?? throw new NullReferenceException($"No main target {typeof(Entities.Components.NewtonComponent)} available on clip {((IClip)clip).Name}");
        }

        public override float GetCurrentValue()
        {
            return _newtonComponent.locomotionComponent.SnapSpacing;
        }

        protected override void UpdateValue(float newValue)
        {
            _setSnapSpacingCommand.Move(newValue);
        }

        protected override ICommand CreateCommand(float originalValue)
        {
            return new SetSnapSpacingCommand(_clip, originalValue);
        }
    }
}
