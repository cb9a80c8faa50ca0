/*
 * Serves as the base for constraints that act on one component type T, held in the serialized
 * constrainedComponent reference at index 0. Subclasses add more references by overriding
 * TryGetConstraintComponentReferenceByIndex, and the index-based getters and setters all route
 * through it, logging and returning false when an index is out of range. Copy makes a new instance
 * with its own reference object.
 */
using System;
using System.Reflection;
using Entities.Abstractions;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Helper;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;

namespace Entities.Animation.Constraints
{
    
    [MessagePackObject(keyAsPropertyName: false)]
    public abstract class ComponentConstraint <T> : BaseConstraint where T : EntityComponent
    {
        /// <summary>
        /// Logger used only for out-of-range index messages.
        /// </summary>
        [IgnoreMember] private readonly ILogger _logger;

        public ComponentConstraint()
        {
            _logger = Logger.GetLogger<ComponentConstraint<T>>();
        }
        
        /// <summary>
        /// Serialized under the key "ConstrainedComponent", so renaming the key breaks existing
        /// saved data.
        /// </summary>
        [Key("ConstrainedComponent")]
        [ExposedProperty(displayName: "Constrained Component")]
        public ConstraintComponentReference<T> constrainedComponent { get; set; } = new ConstraintComponentReference<T>();

       
    
        public override void SetComponentReference(string componentpath, string animatablekey)
        {
            constrainedComponent.componentPath = componentpath;
            constrainedComponent.animatableKey = animatablekey;
        }

        public override void GetComponentReference(out string componentPath, out string animatableKey)
        {
            componentPath = constrainedComponent.componentPath;
            animatableKey = constrainedComponent.animatableKey;
        }

        /// <summary>
        /// The base exposes only index 0; it still assigns the reference on failure, so callers
        /// must check the return value.
        /// </summary>
        protected virtual bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
        {
            componentreference = constrainedComponent;
            return index == 0;
        }

        public override bool DoesConstraintReferenceComponent(ReadOnlySpan<BaseAnimatableReference> animatables, EntityComponent entityComponent)
        {
            // Uses reflection to scan every instance member whose type implements
            // IConstraintComponentReference, including members typed as ConstraintComponentReference<T>.
            foreach (var member in ReflectionHelper.GetAllMembers(this.GetType(),BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (typeof(IConstraintComponentReference).IsAssignableFrom(ReflectionHelper.GetObjectType(member)))
                {
                    // Returns true at the first reference that resolves, through ==, to the given
                    // component.
                    if (((IConstraintComponentReference) ReflectionHelper.GetValue(member, this))
                        .GetReferencedEntityComponent(animatables) == entityComponent)
                        return true;
                }
            }

            return false;
        }

        public override Type GetConstraintComponentType()
        {
            return typeof(T);
        }

        public override void InternalResetProperties()
        {
            // Restores full enforcement, 1.
            enforcement = 1f;
        }
        
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
        }
      

        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            if (TryGetConstraintComponentReferenceByIndex(index, out var crc))
            {
                crc.componentPath = componentpath;
                crc.animatableKey = animatablekey;
                return true;
            }
            _logger.Information($"Set Index \'{index}\' is out of bounds");
            return false;
        }

        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            if (TryGetConstraintComponentReferenceByIndex(index, out var crc))
            {
                componentpath = crc.componentPath;
                animatablekey = crc.animatableKey;
                return true;
            }
            _logger.Information($"Get Index \'{index}\' is out of bounds");
            // On failure, callers receive empty strings rather than null.
            componentpath = "";
            animatablekey = "";
            return false;
        }

        public override BaseConstraint Copy()
        {
            // MemberwiseClone is shallow, so the reference is replaced to keep path edits on the
            // copy from reaching the original; subclasses with extra references must do the same.
            ComponentConstraint<T> copy = this.MemberwiseClone() as ComponentConstraint<T>;
            copy.constrainedComponent = this.constrainedComponent.Copy() as ConstraintComponentReference<T>;
            return copy;
        }
    }
}
