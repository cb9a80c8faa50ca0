/*
 * Holds an ordered list of references to components of type T and implements the shared constraint
 * operations over that list for derived constraints. The two-string SetComponentReference appends
 * references. The index-based accessors read or replace references by position, and all of them go
 * through TryGetConstraintComponentReferenceByIndex, which does the bounds checking and logging.
 * The parameterless GetComponentReference reports only the first entry. Copy builds an independent
 * list of copied references, so a cloned constraint can be edited without changing the original.
 */
using Entities.Abstractions;
using Entities.Abstractions.Generics;
using Entities.Abstractions.Helper;
using Entities.Animation.Keys;
using Entities.Components;
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using EntityTypes.Animation;
using Serilog;

namespace Entities.Animation.Constraints
{
    [MessagePack.MessagePackObject(false)]
    public abstract class MultiComponentConstraint<T> : BaseConstraint where T : EntityComponent
    {
        [MessagePack.Key("ConstrainedComponents")]
        [ExposedPropertyList("Constrained Components", true, false, false, new Type[] { typeof(TransformComponent) }, null, "GetFriendlyName")]
        public readonly EventList<ConstraintComponentReference<T>> constrainedComponents = new EventList<ConstraintComponentReference<T>>();

        [MessagePack.IgnoreMember]
        public override int componentCount => constrainedComponents.Count;

        [MessagePack.IgnoreMember]
        private readonly ILogger _logger;

        public MultiComponentConstraint()
        {
            _logger = Logger.GetLogger<MultiComponentConstraint<T>>();
        }

        public override void SetComponentReference(string componentpath, string animatablekey)
        {
            // Each call appends a new entry, so calling it twice with the same path and key
            // produces two entries.
            var index = new ConstraintComponentReference<T>() { componentPath = componentpath, animatableKey = animatablekey };
            constrainedComponents.Add(index);
        }

        public override void GetComponentReference(out string componentPath, out string animatableKey)
        {
            // With no entries, both outputs become empty strings and an error is logged instead of
            // an exception being thrown.
            if(constrainedComponents.Count == 0)
            {
                componentPath = "";
                animatableKey = "";
                _logger.Error("[MultiComponentConstraint] constained components are empty");
                return;
            }

            componentPath = constrainedComponents[0].componentPath;
            animatableKey = constrainedComponents[0].animatableKey;
        }

        protected virtual bool TryGetConstraintComponentReferenceByIndex(int index, out IConstraintComponentReference componentreference)
        {
            // Valid indexes run from 0 to Count - 1. For example, with three entries both 3 and -1
            // fail, the output is null and false is returned.
            if (index < 0 || index >= constrainedComponents.Count)
            {
                _logger.Error("[MultiComponentConstraint] TryGetConstraintComponentReferenceByIndex where index is out of bounds");
                componentreference = null;
                return false;
            }

            componentreference = constrainedComponents[index];
            return true;
        }

        public override bool DoesConstraintReferenceComponent(ReadOnlySpan<BaseAnimatableReference> animatables, EntityComponent entityComponent)
        {
            if (constrainedComponents.Count == 0)
            {
                return false;
            }

            // A linear scan that resolves each reference against the animatables and stops at the
            // first one that compares equal to the given component.
            for (int i = 0; i < constrainedComponents.Count; i++)
            {
                if (constrainedComponents[i].GetReferencedEntityComponent(animatables) == entityComponent)
                {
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
            // Only enforcement is reset, back to full strength 1.0; the list of references is left
            // as it is.
            enforcement = 1.0f;
        }

        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
        }

        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            if (!TryGetConstraintComponentReferenceByIndex(index, out var componentreference))
            {
                // The bounds failure has already been logged as an error; this adds an
                // informational line with the index, and no entry is changed.
                _logger.Information($"Set Index '{index}' is out of bounds");
                return false;
            }

            // ConstraintComponentReference<T> is a reference type, so these assignments change the
            // entry stored in the list rather than a copy.
            componentreference.componentPath = componentpath;
            componentreference.animatableKey = animatablekey;

            return true;
        }

        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            if (!TryGetConstraintComponentReferenceByIndex(index, out var componentreference))
            {
                _logger.Information($"Get Index '{index}' is out of bounds");
                componentpath = "";
                animatablekey = "";
                return false;
            }

            componentpath = componentreference.componentPath;
            animatablekey = componentreference.animatableKey;

            return true;
        }

        public override BaseConstraint Copy()
        {
            // MemberwiseClone shares the readonly list with the original, so the clone is given
            // a list of its own before the copies are added.
            var con = (MultiComponentConstraint<T>)this.MemberwiseClone();
            // The field is readonly, so it can only be replaced through reflection; the public
            // field is looked up by name on this generic type.
            typeof(MultiComponentConstraint<T>).GetField(nameof(constrainedComponents)).SetValue(con, new EventList<ConstraintComponentReference<T>>());

            con.constrainedComponents.Clear();
            for (int i = 0; i < constrainedComponents.Count; i++)
            {
                // Each reference is copied through its own Copy and cast back to the typed
                // reference, and the copies keep the original order.
                con.constrainedComponents.Add(constrainedComponents[i].Copy() as ConstraintComponentReference<T>);
            }

            return con;
        }
    }
}
