/*
 * Ties the generic time-typed action to Vector3 values. It pairs them with spatial curves, a
 * spatial curve collection and spatial constraint containers, and marks the class for MessagePack
 * serialization. Only Deserialize has logic of its own.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;

using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;

using Entities.Animation.Curves;
using Entities.Animation.Curves.Collection;

using EntityTypes;

namespace Entities.Animation.Actions {

    [MessagePack.MessagePackObject]
    public class SpatialAction : TimeTypedAction<Vector3, SpatialCurve, SpatialCurveCollection, SpatialConstraintContainer, SpatialConstraintCollection> {

        public override IAnimationCurve CreateDefaultFCurveForType(Type type, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1) {
            throw new NotImplementedException();
        }

        public override IAnimationCurve CreateSampledFCurveForType(Type type, TimeLong startTime, double samplingRate, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The same order as the rotational action: base restore completes, then the constraints
        /// receive the world for their own restore.
        /// </summary>
        public override void Deserialize(Persistence.IWorld.IWorldOfEntities world) {
            base.Deserialize(world);

            constraints.Deserialize(world);
        }
        public override BaseConstraint.ExecutionOptions GetExecutionOptions(Vector3 timetype) {
            throw new NotImplementedException();
        }
    }
}
