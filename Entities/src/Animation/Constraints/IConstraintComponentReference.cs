/*
 * Declares how a constraint stores an animatable key and component path, reports the referenced
 * type, and finds the component from a span of animatables.
 */
using Entities.Components;
using Entities.Components.Animation;

namespace Entities.Animation.Constraints
{
    public interface IConstraintComponentReference
    {
        string animatableKey { get; set; }
        string componentPath { get; set; }
        System.Type GetComponentReferenceType();
        void SetPath(string animatableKey, string componentPath);
        EntityComponent GetReferencedEntityComponent(System.ReadOnlySpan<BaseAnimatableReference> animatables);
    }
}
