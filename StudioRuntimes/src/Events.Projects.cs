/*
 * Declares the callback for an actor's animation target changing from one component to another.
 */
using Entities.Components;
using Entities.Components.Animation;

namespace StudioRuntimes
{
    public delegate void ActorSkinUpdated(NewtonComponent actor, AnimatableComponent previousTarget, AnimatableComponent newTarget);
}
