/*
 * The abstract base for the collections that store and evaluate animation constraints, held in
 * containers. MessagePack serializes it as a union, so stored data records which of the three
 * concrete subclasses it holds. Each concrete subclass only fixes the generic arguments of
 * TypedConstraintCollection: the value type (Quaternion, Vector3 or Time), the curve type, the
 * curve collection type and the container type. The lookup, insert, move and remove members here
 * are the shared surface that callers use without knowing the concrete type.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using EntityTypes;
using EntityMathematics.Extensions;
using MessagePack;
using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Persistence;

namespace Entities.Animation.Constraints.Collection
{
    /// <summary>
    /// The union keys 0, 1 and 2 are written into serialized data to pick the subclass on load, so
    /// changing or reusing a key would make existing data load as the wrong type.
    /// </summary>
    [MessagePackObject(false)]
    [Union(0, typeof(TimeConstraintCollection))]
    [Union(1, typeof(SpatialConstraintCollection))]
    [Union(2, typeof(RotationalConstraintCollection))]
    public abstract class ConstraintCollection
    {
        /// <summary>
        /// The count is derived from the contents, so the serializer skips it.
        /// </summary>
        [IgnoreMember]
        public abstract int count { get; }

        /// <summary>
        /// Time is passed as object so that one signature serves all three typed subclasses.
        /// </summary>
        internal abstract void Evaluate(ReadOnlySpan<BaseAnimatableReference> animatables, object time,
            BlendMethod blendmethod);


        public abstract void AddConstraintInContainer(BaseConstraint constraint);
        internal abstract int IndexOfConstraint(Guid constraintId);
        internal abstract void MoveConstraintContainer(ConstraintContainer container, int index);
        internal abstract void RemoveConstraintContainer(ConstraintContainer constraintContainer);
        internal abstract void InsertConstraintContainer(ConstraintContainer constraintContainer, int index);
        public abstract BaseConstraint GetConstraintById(Guid constraintId);
        public abstract BaseConstraint GetConstraintByIndex(int index);
        public abstract BaseConstraint GetConstraintByType(Type type);
        public abstract T GetConstraintWithInterface<T>() where T : class;
        public abstract List<T> GetConstraintsWithInterface<T>() where T : class;
        public abstract BaseConstraint[] GetConstraintsByType(Type type);
        public abstract T[] GetConstraintsByType<T>() where T : BaseConstraint;
        public abstract BaseConstraint FindConstraint(Predicate<BaseConstraint> predicate);
        internal abstract ConstraintContainer GetConstraintContainerById(Guid constraintId);
        internal abstract ConstraintContainer GetConstraintContainerByIndex(int index);
        internal abstract Guid GetLastConstraintId();
        internal abstract ConstraintContainer GetLastConstraintContainer();

        internal abstract List<ConstraintContainer> GetConstraintContainersByConstrainedComponent(
            ReadOnlySpan<BaseAnimatableReference> animatables, EntityComponent entityComponent);

        public abstract void Deserialize(Entities.Persistence.IWorld.IWorldOfEntities world);
    }

    /// <summary>
    /// Rotational constraints animate Quaternion values through RotationalCurve.
    /// </summary>
    [MessagePackObject(false)]
    public class RotationalConstraintCollection : TypedConstraintCollection<
        Quaternion,
        Entities.Animation.Curves.RotationalCurves.RotationalCurve,
        RotationalCurveCollection,
        RotationalConstraintContainer>
    {
    }

    /// <summary>
    /// Spatial constraints animate Vector3 values through SpatialCurve.
    /// </summary>
    [MessagePackObject(false)]
    public class SpatialConstraintCollection : TypedConstraintCollection<
        Vector3,
        SpatialCurve,
        SpatialCurveCollection,
        SpatialConstraintContainer>
    {
    }

    /// <summary>
    /// Time constraints animate Time values through TimeCurve.
    /// </summary>
    [MessagePackObject(false)]
    public class TimeConstraintCollection : TypedConstraintCollection<
        Time,
        TimeCurve,
        TimeCurveCollection,
        TimeConstraintContainer>
    {
    }
}
