/*
 * Moves an actor clip's root position: the handle value is the clip's rootPosition, and each
 * update is recorded in a StoreRootTransformPositionCommand and also applied as the target
 * transform's world position.
 */
using System;
using System.Numerics;
using Entities.Animation;
using Entities.Components;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.Transform;
using EntitiesUserFunctions.Interfaces;

namespace StudioRuntimes.TransformHandles.Position
{
    public class ActorRootOffsetPositionHandle : BaseHandle<Vector3>, ITransformHandle
    {
        private readonly ActorClip _actorClip;

        private StoreRootTransformPositionCommand _rootTransformPositionCommand => Command as StoreRootTransformPositionCommand;

        public Entities.Components.TransformComponent TargetTransformComponent { get; }

        public ActorRootOffsetPositionHandle(IStudioCommandStack commandStack, Entities.Components.TransformComponent transform, ActorClip actorClip) : base(commandStack)
        {
            // Both arguments are required; a null one throws ArgumentNullException.
            TargetTransformComponent = transform ?? throw new ArgumentNullException(nameof(transform));
            _actorClip = actorClip ?? throw new ArgumentNullException(nameof(actorClip));
        }

        public override Vector3 GetCurrentValue()
        {
            return _actorClip.rootPosition;
        }

        /// <summary>
        /// The same vector goes to the command and, as a world position, to the target transform,
        /// so rootPosition is treated as a world-space value here.
        /// </summary>
        protected override void UpdateValue(Vector3 newValue)
        {
            _rootTransformPositionCommand.UpdatePosition(newValue);
            TargetTransformComponent.SetWorldPosition(newValue);
        }

        protected override ICommand CreateCommand(Vector3 originalValue)
        {
            return new StoreRootTransformPositionCommand(_actorClip, originalValue);
        }
    }
}
