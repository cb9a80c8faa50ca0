/*
 * Moves a custom character's retargeted skin onto an actor as one undoable bundle of sub-commands.
 * Do first detaches the character from another actor whose RetargetedSkinSourceComponent already
 * targets it. It then makes sure the actor has its own source component, shows the actor without
 * skin, hides the character, zeroes any position offset and points the actor's source at the
 * character. Each sub-command returned by Do is cached in a field so Undo can reverse it. The
 * optional callback is wrapped in GenericActionCommand, so listeners hear of the change on do,
 * undo and redo, with the old and new targets swapped on undo.
 */
using System;
using System.Numerics;
using System.Linq;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Helper.Enums;
using Entities.Persistence;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.StudioUserFunctions
{
    public class RetargetCustomCharacterToActorCommand : BundleCommands
    {
        private readonly World _world;
        private readonly NewtonComponent _actor;
        private readonly AnimatableComponent _character;
        /// <summary>
        /// May be null; then neither notification command is created, and Undo skips both because
        /// their fields stay null.
        /// </summary>
        private readonly ActorSkinUpdated _onActorRetargetUpdatedCallback;

        /// <summary>
        /// Set only when Do detached the character from another actor; Undo uses it to choose
        /// between restoring that pairing and resetting the character to its reference pose.
        /// </summary>
        private  bool _hasExistingSkin;

        #region cached command references
        private ICommand _existingSkinEvent;
        private ICommand _existingSkinClearTarget;
        private ICommand _existingSkinRemoveComponent;
        private ICommand _addComponent;
        private ICommand _setTargetPositionOffset;
        private ICommand _setTarget;
        private ICommand _event;
        private ICommand _setPreviousActorVisibility;
        private ICommand _setPreviousCharacterVisibility;
        private ICommand _setPreviousCharacterMeshVisibility;
        private ICommand _setNewActorVisibility;
        private ICommand _setNewCharacterVisibility;
        private ICommand _setNewCharacterMeshVisibility;
        #endregion
        
        public RetargetCustomCharacterToActorCommand(World world, NewtonComponent actor, AnimatableComponent character, ActorSkinUpdated onActorRetargetUpdatedCallback)
        {
            _world = world ?? throw new ArgumentNullException(nameof(world));
            _actor = actor ?? throw new ArgumentNullException(nameof(actor));
            _character = character ?? throw new ArgumentNullException(nameof(character));
            _onActorRetargetUpdatedCallback = onActorRetargetUpdatedCallback;
        }
        
        protected override void Do()
        {
            // Scans every component in the world indexer, and FirstOrDefault detaches only the
            // first matching source even if several target the character.
            var skinséWithTargetAsTheCharacter = _world.Indexer.Components.FirstOrDefault(c =>
                c is RetargetedSkinSourceComponent source && // it is a source
                source.target.IsValid && // with a valid target
                source.target.component == _character ); // the target is our character
            
            if (skinséWithTargetAsTheCharacter != null)
            {
                _hasExistingSkin = true;
                var existingSkinSource = skinséWithTargetAsTheCharacter as RetargetedSkinSourceComponent;
                // The other actor is read from the same entity as the matching source, and its
                // animatable component is hidden once it loses the skin.
                NewtonComponent otherActor = skinséWithTargetAsTheCharacter.entity.GetComponent<NewtonComponent>();
                
                // remove the target from the other retarget skin source and have the skin "inherit" the actor
                _setPreviousActorVisibility = Do(new ChangeEntityVisibilityCommand(otherActor.animatableComponent, EntityVisibilityState.Hidden));
                // The target is cleared before the component is removed; Undo brings the component
                // back first and then restores its target, the reverse order.
                _existingSkinClearTarget = Do(new SetRetargetedSkinTargetCommand(existingSkinSource, null));
                _existingSkinRemoveComponent = Do(new RemoveComponentCommand(existingSkinSource));
                
                if(_onActorRetargetUpdatedCallback != null)
                    _existingSkinEvent = Do(new GenericActionCommand( // update references on press, undo and redo
                        () => { _onActorRetargetUpdatedCallback(otherActor, _character, null); }, 
                        () => { _onActorRetargetUpdatedCallback(otherActor, null, _character); },
                        () => { _onActorRetargetUpdatedCallback(otherActor, _character, null); }));
            }
            
            // add the retarget component to the actor if it doesn't exist
            var previousSourceOnActor = _actor.entity.GetComponent<RetargetedSkinSourceComponent>();
            AnimatableComponent? previousTarget = null;
            if (previousSourceOnActor == null)
            {
                // AddComponentCommand takes a type, not an instance, so the new component is
                // fetched from the entity on the next step to become the target holder.
                _addComponent = Do(new AddComponentCommand(_actor.entity, typeof(RetargetedSkinSourceComponent)));
                
                previousSourceOnActor = _actor.entity.GetComponent<RetargetedSkinSourceComponent>();
            }
            else
            {
                // previousTarget stays null when the source was just added or its target is
                // invalid, so no earlier character is shown again.
                previousTarget = previousSourceOnActor.target.IsValid ? previousSourceOnActor.target.component : null;
            }
            
            // hide the skin on the main actor
            if (previousTarget != null)
            {
                // The character the actor wore before is made visible again with mesh state Both,
                // because it no longer drives the actor's skin.
                _setPreviousCharacterVisibility = Do(new ChangeEntityVisibilityCommand(previousTarget, EntityVisibilityState.Shown));
                _setPreviousCharacterMeshVisibility = Do(new ChangeHumanoidMeshVisibilityCommand(previousTarget, MeshVisibilityState.Both));
            }
            _setNewActorVisibility = Do(new ChangeEntityVisibilityCommand(_actor.animatableComponent, EntityVisibilityState.ShownWithoutSkin));
            _setNewCharacterVisibility = Do(new ChangeEntityVisibilityCommand(_character, EntityVisibilityState.Hidden));
            // The character's mesh visibility copies the actor's current state.
            _setNewCharacterMeshVisibility = Do(new ChangeHumanoidMeshVisibilityCommand(_character, _actor.animatableComponent.HumanoidMeshVisibilityState));
            
            // reset position offset before retargeting
            if (_character.entity.TryGetComponent<RetargetedSkinConfigurationsComponent>(out var configuration))
            {
                Vector3 zero = Vector3.Zero;
                // Runs only when the character has a configuration component; otherwise
                // _setTargetPositionOffset stays null and Undo skips it.
                _setTargetPositionOffset = Do(new ChangeRetargetedSkinPositionOffsetCommand(configuration, zero));
            }
            
            // The target is set after the visibility and offset steps, so the retarget starts from
            // a zero offset.
            _setTarget = Do(new SetRetargetedSkinTargetCommand(previousSourceOnActor, _character));
            
            if(_onActorRetargetUpdatedCallback != null)
                _event = Do(new GenericActionCommand( // update references on press, undo and redo
                    () => { _onActorRetargetUpdatedCallback(_actor, previousTarget, _character); }, 
                    () => { _onActorRetargetUpdatedCallback(_actor, _character, previousTarget); },
                    () => { _onActorRetargetUpdatedCallback(_actor, previousTarget, _character); }));      
        }

        protected override void Undo()
        {
            // Sub-commands are undone from the target change backwards, with optional ones guarded
            // by their null fields.
            if (_event != null)
                Undo(_event);
            
            Undo(_setTarget);
            Undo(_setNewActorVisibility);
            Undo(_setNewCharacterVisibility);
            Undo(_setNewCharacterMeshVisibility);
            
            if(_setTargetPositionOffset != null)
                Undo(_setTargetPositionOffset);
            
            if(_addComponent != null)
                Undo(_addComponent);
            
            if (_hasExistingSkin)
            {
                // Undone in the reverse of Do's order, so the removed source is back before its
                // target is restored.
                Undo(_existingSkinRemoveComponent);
                Undo(_existingSkinClearTarget);                
                Undo(_setPreviousActorVisibility);
                
                if (_existingSkinEvent != null)
                    Undo(_existingSkinEvent);
            }
            else
            {
                // restore reference pose
                if(_character.entity.TryGetComponent<HumanoidComponent>(out HumanoidComponent humanoid))
                    new RestoreToReferencePoseCommand(humanoid).Do();
                
                if (_character.entity.TryGetComponent<UnpairedRetargetedSkinOffsetComponent>(out var unpairedPlacementTransforms))
                {
                    var position = (_character.entity.world as World).GetFreeNewtonPosition(); 
                    new SetUnpairedPositionOffsetCommand(unpairedPlacementTransforms, position).Do();    
                }
            }

            // Both previous-character commands are created together in Do, so one null check
            // covers both; the mesh state is undone before the visibility.
            if (_setPreviousCharacterVisibility != null)
            {
                Undo(_setPreviousCharacterMeshVisibility);
                Undo(_setPreviousCharacterVisibility);
            }
        }
    }
}
