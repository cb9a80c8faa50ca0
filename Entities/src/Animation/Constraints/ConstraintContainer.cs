/*
 * Wraps a BaseConstraint for MessagePack serialization, with the concrete container chosen by
 * union tag. Subclasses provide the curve collections, deserialization against a world, and
 * copying.
 */
using System;
using Entities.Animation.AnimXCurves.Collections;
using Entities.Animation.Curves.Collection;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// The tag numbers are written into serialized data, so changing them alters how stored
    /// containers are read.
    /// </summary>
    [MessagePackObject(keyAsPropertyName: false)]
    [Union(0, typeof(TimeConstraintContainer))]
    [Union(1, typeof(SpatialConstraintContainer))]
    [Union(2, typeof(RotationalConstraintContainer))]
  
    public abstract class ConstraintContainer
    {
        /// <summary>
        /// Reads through to the constraint, so constraint must be set before guid is used.
        /// </summary>
        [IgnoreMember] public Guid guid => this.constraint.guid;
        
        [Key("constraint")] [ExposedProperty(displayName: "Constraint")]
        public BaseConstraint constraint;

        [IgnoreMember] public abstract CurveCollection baseCurves { get; }
        [IgnoreMember] public abstract AnimationCurveCollection baseXCurves { get; }
        public abstract void Deserialize(Persistence.IWorld.IWorldOfEntities world);
        public abstract ConstraintContainer Copy();
    }
}
