/*
 * Holds a serializable reference to a component of type T, located by an animatable key plus a
 * component path resolved under that animatable's target. Resolution happens afresh on every call,
 * scanning the given animatables.
 */
using System;
using Entities.Abstractions;
using Entities.Abstractions.Helper;
using Entities.Components;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Constraints
{
    [MessagePackObject(keyAsPropertyName: false)]
    public class ConstraintComponentReference<T> : IConstraintComponentReference
        where T : EntityComponent
    {
        [IgnoreMember] private readonly ILogger _logger;

        [Key("AnimatableKey")]
        [ExposedProperty(displayName: "AnimatableKey")]
        public string animatableKey { get; set; }

        [Key("ComponentPath")] 
        [ExposedProperty(displayName: "ComponentPath")]
        public string componentPath { get; set; }

        /// <summary>
        /// Key and path joined by "|"; key "A" with path "B" gives "A|B".
        /// </summary>
        [IgnoreMember]
        public string fullPath => animatableKey + "|" +  componentPath;
        
        [IgnoreMember] public string FriendlyName => animatableKey + "|" +  componentPath;

        public ConstraintComponentReference()
        {
            _logger = Logger.GetLogger<ConstraintComponentReference<T>>();
        }

        public Type GetComponentReferenceType()
        {
            return typeof(T);
        }

        public void SetPath(string animatableKey, string componentPath)
        {
            this.animatableKey = animatableKey;
            this.componentPath = componentPath;
        }

        /// <summary>
        /// Scans in order and returns the first path that resolves to a T. A component of another
        /// type is logged and the scan continues, and default (null) is returned when nothing
        /// matches.
        /// </summary>
        public T GetReferencedComponent(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            foreach (var animatableReference in animatables)
            {
                if (animatableReference.GetKey() == animatableKey
                    && animatableReference.target.component != null)
                {
                    var component = animatableReference.target.component.ResolvePathForComponent(componentPath);
                    if(component != null)
                    {
                        if (component is T entc) return entc;
                        _logger.Information($"{component.ToString()} is not a {this.GetComponentReferenceType().ToString()}");
                    }
                }
            }
            return default;
        }

        public EntityComponent GetReferencedEntityComponent(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            return GetReferencedComponent(animatables);
        }

        /// <summary>
        /// Shallow clone: the strings are immutable, so the copy's paths change independently,
        /// while the logger is shared.
        /// </summary>
        public object Copy()
        {
            return this.MemberwiseClone();
        }
    }
}
