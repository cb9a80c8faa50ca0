/*
 * Keeps an ordered list of constraint containers for one time type and curve family. The
 * object-typed members inherited from ConstraintCollection cast their arguments to the concrete
 * container or time type here. For containers, a wrong type throws ArgumentException. The lookups
 * by guid, index, type and interface walk the list in order, and the single-result lookups return
 * the first match. The list order is set only by adding, inserting, moving and removing
 * containers. Deserialize passes the world to each container in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.Synchronization;
using MessagePack;
using Entities.Abstractions.Generics;
using EntityTypes.ExposedDetails.Attributes;

namespace Entities.Animation.Constraints.Collection
{
    [MessagePackObject(false)]
    public abstract class TypedConstraintCollection<TimeType, CurveType, CurveCollectionType, ConstraintContainerType> :
        ConstraintCollection
        where CurveType : CurveWithTimeDimension<TimeType>
        where CurveCollectionType : TypedCurveCollection<TimeType, CurveType>, new()
        where ConstraintContainerType :
        TypedConstraintContainer<TimeType, CurveType, CurveCollectionType>, new()
    {
        /// <summary>
        /// The attribute names AddConstraintInContainer and GetFriendlyName through nameof, so
        /// renaming those members keeps the attribute in step.
        /// </summary>
        [ExposedPropertyList("Constraints", true, false, false, new Type[] { typeof(PositionConstraint),
            typeof(RotationConstraint), typeof(ParentConstraint), typeof(HumanoidRetargetingConstraint),
            typeof(FaceRetargetingConstraint), typeof(SimpleHandPoseConstraint), typeof(SmoothLiveConstraint),
            typeof(ConformActorProfileConstraint) }, nameof(AddConstraintInContainer), nameof(BaseConstraint.GetFriendlyName))]
        [Key("Containers")] public readonly EventList<ConstraintContainerType> containers = new();

        [IgnoreMember] public override int count => containers.Count;

        public Type GetConstraintContainerType()
        {
            return typeof(ConstraintContainerType);
        }

        public Type GetTimeType()
        {
            return typeof(TimeType);
        }

        internal ConstraintContainerType CreateNewConstraintContainer()
        {
            // The new() constraint on ConstraintContainerType is what allows this parameterless
            // creation.
            return Activator.CreateInstance<ConstraintContainerType>();
        }

        /// <summary>
        /// The untyped time is cast to TimeType and handed to the typed overload; a time of another
        /// type fails at the cast.
        /// </summary>
        internal override void Evaluate(ReadOnlySpan<BaseAnimatableReference> animatables, object time,
            BlendMethod blendmethod)
        {
            Evaluate(animatables, (TimeType)time, blendmethod);
        }


        /// <summary>
        /// Each constraint is wrapped in a fresh container and appended at the end of the list.
        /// </summary>
        public override void AddConstraintInContainer(BaseConstraint constraint)
        {
            var container = CreateNewConstraintContainer();
            container.constraint = constraint;
            containers.Add(container);
        }

        /// <summary>
        /// The container is looked up by constraint guid first, and its position is then taken from
        /// the list.
        /// </summary>
        internal override int IndexOfConstraint(Guid constraintId)
        {
            var container = GetConstraintContainerById(constraintId) as ConstraintContainerType;
            return containers.IndexOf(container);
        }

        internal override Guid GetLastConstraintId()
        {
            return GetLastConstraintContainer().guid;
        }

        /// <summary>
        /// This is the container at index Count - 1, so it is meaningful only when the list has at
        /// least one entry.
        /// </summary>
        internal override ConstraintContainer GetLastConstraintContainer()
        {
            return containers[containers.Count - 1];
        }

        /// <summary>
        /// Only containers whose constraint references the component, as reported by
        /// DoesConstraintReferenceComponent, are returned.
        /// </summary>
        internal override List<ConstraintContainer> GetConstraintContainersByConstrainedComponent(
            ReadOnlySpan<BaseAnimatableReference> animatables,
            EntityComponent entityComponent)
        {
            var outputContainers = new List<ConstraintContainer>();

            foreach (var constraintContainer in containers)
            {
                if (constraintContainer.constraint.DoesConstraintReferenceComponent(animatables, entityComponent))
                    outputContainers.Add(constraintContainer);
            }

            return outputContainers;
        }

        /// <summary>
        /// Removing before inserting means the index counts positions in the shortened list: moving
        /// A in [A,B,C] to index 2 gives [B,C,A]. A container that was not in the list is simply
        /// inserted.
        /// </summary>
        internal override void MoveConstraintContainer(ConstraintContainer constraintContainer, int index)
        {
            if (constraintContainer is ConstraintContainerType container)
            {
                containers.Remove(container);
                containers.Insert(index, container);
            }
            else
            {
                // Handle case where the provided object is not of the expected type
                throw new ArgumentException("Given constraint does not match type.");
            }
        }

        /// <summary>
        /// A negative index, the default, appends the container; any other index inserts it there.
        /// </summary>
        internal override void InsertConstraintContainer(ConstraintContainer constraintContainer, int index = -1)
        {
            if (constraintContainer is ConstraintContainerType container)
            {
                if (index < 0)
                    containers.Add(container);
                else
                    containers.Insert(index, container);
            }
            else
            {
                // Handle case where the provided object is not of the expected type
                throw new ArgumentException("Given constraint does not match type.");
            }
        }

        internal override void RemoveConstraintContainer(ConstraintContainer container)
        {
            if (container is ConstraintContainerType containerType)
            {
                containers.Remove(containerType);
            }
            else
            {
                // Handle case where the provided object is not of the expected type
                throw new ArgumentException("Given constraint does not match type.");
            }
        }

        public override BaseConstraint GetConstraintById(Guid constraintId)
        {
            return containers?.Find(x => x.constraint.guid == constraintId)?.constraint;
        }

        public override BaseConstraint GetConstraintByIndex(int index)
        {
            // Returns null when the index is at or past the end.
            return containers != null && containers.Count > index ? containers[index].constraint : null;
        }

        /// <summary>
        /// The type must match exactly, so a constraint of a derived type is not returned; the
        /// generic GetConstraintsByType&lt;T&gt; uses `is` and does include derived types.
        /// </summary>
        public override BaseConstraint GetConstraintByType(Type type)
        {
            if (containers != null)
            {
                foreach (var container in containers)
                {
                    if (container.constraint?.GetType() == type)
                    {
                        return container.constraint;
                    }
                }
            }

            return null;
        }

        public override BaseConstraint[] GetConstraintsByType(Type type)
        {
            var constraints = new List<BaseConstraint>();

            if (containers != null)
            {
                foreach (var container in containers)
                {
                    if (container.constraint?.GetType() == type)
                    {
                        constraints.Add(container.constraint);
                    }
                }
            }

            return constraints.ToArray();
        }

        public override T[] GetConstraintsByType<T>()
        {
            var constraints = new List<T>();
            if (containers != null)
            {
                foreach (var container in containers)
                {
                    if (container.constraint is T desiredConstraint)
                    {
                        constraints.Add(desiredConstraint);
                    }
                }
            }

            return constraints.ToArray();
        }

        public override T GetConstraintWithInterface<T>()
        {
            // Returns the first constraint that casts to T, or null when no container holds one.
            return containers.FirstOrDefault(c => c.constraint as T != null)?.constraint as T;
        }

        public override List<T> GetConstraintsWithInterface<T>()
        {
            var constraints = new List<T>();
            foreach (var container in containers)
            {
                if (container.constraint is T desiredConstraint)
                {
                    constraints.Add(desiredConstraint);
                }
            }

            return constraints;
        }


        public override BaseConstraint FindConstraint(Predicate<BaseConstraint> predicate)
        {
            // Returns the first constraint the predicate accepts, checked in list order.
            return containers?.Find(container => predicate(container.constraint))?.constraint ?? null;
        }

        internal override ConstraintContainer GetConstraintContainerById(Guid constraintId)
        {
            return containers?.Find(x => x.constraint.guid == constraintId);
        }

        internal void RemoveConstraintById(Guid constraintId)
        {
            containers.Remove(containers.Find(x => x.constraint.guid == constraintId));
        }

        /// <summary>
        /// The live list is returned, so changes made through it change this collection.
        /// </summary>
        public EventList<ConstraintContainerType> GetConstraintConstainers()
        {
            return containers;
        }

        public override void Deserialize(IWorldOfEntities world)
        {
            containers.ForEach(c => { c.Deserialize(world); });
        }

        /// <summary>
        /// Unlike the indexer, this returns null for an index out of range instead of reading the
        /// list.
        /// </summary>
        internal override ConstraintContainer GetConstraintContainerByIndex(int index)
        {
            if (index >= 0 && index < containers.Count)
            {
                return containers[index];
            }

            return null;
        }
    }
}
