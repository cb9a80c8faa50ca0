/*
 * Unpairs a custom character from the actor it was retargeted onto, as one bundled command. Do
 * records each step as a subcommand: it places the character at a free position when it already
 * has an unpaired offset, clears and removes the actor's retarget source, and makes the character
 * visible while switching the actor off. It then restores the humanoid reference pose, moves the
 * character to its unpaired offset and, when a callback exists, reports the change. Undo reverses
 * the recorded steps in opposite order and then re-applies a position offset measured from the
 * restored positions.
 */
using System;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper.Enums;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Commands.Transform;
using EntitiesUserFunctions.Interfaces;
using System.Collections.Generic;
using Entities.Persistence;

namespace StudioRuntimes.StudioUserFunctions
{
    public class RemoveRetargetCustomCharacterFromActorCommand : BundleCommands
    {
        public RemoveRetargetCustomCharacterFromActorCommand(NewtonComponent actor, ActorSkinUpdated onActorRetargetUpdatedCallback)
        {
            _actor = actor ?? throw new ArgumentNullException(nameof(actor));
            _onActorRetargetUpdatedCallback = onActorRetargetUpdatedCallback;
        }

        private readonly NewtonComponent _actor;
        private readonly ActorSkinUpdated _onActorRetargetUpdatedCallback;
        /// <summary>
        /// These handles let Undo reverse exactly the steps Do ran. The conditional ones stay null
        /// when their branch was skipped.
        /// </summary>
        private ICommand _setTargetNull;
        private ICommand _removeComponent;
        private ICommand _event;
        private ICommand _setCharacterVisibilityState;
        private ICommand _setCharacterMeshVisibilityState;
        private ICommand _setActorVisibilityState;
        private ICommand _setUnpairedOffset;
        private ICommand _restorePose;
        private ICommand _addUnpairedOffset;
        private ICommand _setPosition;

        protected override void Do()
        {
            var retargetedSkinSource = _actor.entity.GetComponent<RetargetedSkinSourceComponent>();

            var targetAnimatable = retargetedSkinSource.target.component;

            // Reset character position
            if (targetAnimatable.entity.TryGetComponent<UnpairedRetargetedSkinOffsetComponent>(
                out var unpairedoffset))
            {
                // This runs only when the character already has an unpaired offset component. The
                // entity's world is cast directly to World, so any other world type throws
                // InvalidCastException.
                var newPos = ((World)targetAnimatable.entity.world).GetFreeNewtonPosition();
                _setUnpairedOffset = Do(new SetUnpairedPositionOffsetCommand(unpairedoffset, newPos));
            }

            // Remove retarget link
            _setTargetNull = Do(new SetRetargetedSkinTargetCommand(retargetedSkinSource, null));
            // The target is cleared before the source component is removed, and Undo restores them
            // in the opposite order.
            _removeComponent = Do(new RemoveComponentCommand(retargetedSkinSource));
            _setCharacterVisibilityState =
                Do(new ChangeEntityVisibilityCommand(targetAnimatable, EntityVisibilityState.Visible));
            _setCharacterMeshVisibilityState =
                Do(new ChangeHumanoidMeshVisibilityCommand(targetAnimatable, MeshVisibilityState.Local));
            // After unlinking, the character is shown with local mesh visibility and the actor's
            // animatable is turned off.
            _setActorVisibilityState =
                Do(new ChangeEntityVisibilityCommand(_actor.animatableComponent, EntityVisibilityState.Off));


            // Restore character poses
            if (targetAnimatable.entity.TryGetComponent<HumanoidComponent>(out var humanoid))
            {
                _restorePose = Do(new RestoreToReferencePoseCommand(humanoid));
            }

            // Set character to unpaired position
            if (!targetAnimatable.entity.TryGetComponent<UnpairedRetargetedSkinOffsetComponent>(out var offset))
            {
                // The component is added through a command so Undo can remove it again. It is then
                // read back because the command does not hand it out.
                _addUnpairedOffset = Do(new AddComponentCommand(targetAnimatable.entity, typeof(UnpairedRetargetedSkinOffsetComponent)));
                offset = targetAnimatable.entity.GetComponent<UnpairedRetargetedSkinOffsetComponent>();
            }
            // The character moves to the stored offset, which is the fresh free position when the
            // first branch ran.
            _setPosition = Do(new TransformPositionCommand(targetAnimatable.entity.transform, offset.Offset, true));

            if (_onActorRetargetUpdatedCallback != null)
            {
                // Recorded only when a callback was given, which matches the null check in Undo.
                // The first and third delegates pass the target as the third argument, and the
                // second moves it to the last argument.
                _event = Do(new GenericActionCommand(
                    () => _onActorRetargetUpdatedCallback?.Invoke(_actor, targetAnimatable, null),
                    () => _onActorRetargetUpdatedCallback?.Invoke(_actor, null, targetAnimatable),
                    () => _onActorRetargetUpdatedCallback?.Invoke(_actor, targetAnimatable, null)
                ));
            }
        }

        protected override void Undo()
        {
            // Undo runs in reverse order, so the character is back in place and the restored source
            // component is back before they are read below.
            Undo(_setPosition);
            // These null checks mirror the conditional branches in Do.
            if (_addUnpairedOffset != null)
                Undo(_addUnpairedOffset);
            if (_restorePose != null)
                Undo(_restorePose);
            Undo(_removeComponent);
            Undo(_setTargetNull);
            Undo(_setActorVisibilityState);
            Undo(_setCharacterMeshVisibilityState);
            Undo(_setCharacterVisibilityState);
            if (_setUnpairedOffset != null)
                Undo(_setUnpairedOffset);

            // Read only after the removal and target-clearing are undone, because the restored
            // component is what links back to the character.
            var retargetedSkinSource = _actor.entity.GetComponent<RetargetedSkinSourceComponent>();

            var targetAnimatable = retargetedSkinSource.target.component;

            // To re-add the offset
            if (targetAnimatable.entity.TryGetComponent<RetargetedSkinConfigurationsComponent>(
                out var retargetedSkinConfigurationsComponent))
            {
                // The offset is measured after the visibility undo and stored on the
                // configurations component. Its undo data is appended to this bundle's undoValues.
                var offset = targetAnimatable.entity.transform.position - _actor.entity.transform.position;

                // Applied directly instead of through Do(ICommand), so it is not a recorded
                // subcommand. For example, with the actor at (0,0,0) and the character at (2,0,1),
                // the stored offset is (2,0,1).
                var applyCommand = new ChangeRetargetedSkinPositionOffsetCommand(
                    retargetedSkinConfigurationsComponent, offset);

                if (applyCommand.Do())
                {
                    undoValues.Add(applyCommand.doPath);
                    undoValues.Add(applyCommand.doValues);
                }
            }

            // The event is undone last, after the offset has been re-applied.
            if (_event != null)
                Undo(_event);
        }
    }
}
