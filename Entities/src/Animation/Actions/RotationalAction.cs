/*
 * Ties the generic time-typed action to Quaternion values. It pairs them with rotational curves, a
 * rotational curve collection and rotational constraint containers, and marks the class for
 * MessagePack serialization. Deserialize is the only member here whose body does more than throw.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves;

using Entities.Animation.Constraints;
using Entities.Animation.Constraints.Collection;

using Entities.Animation.Curves.Collection;
using Entities.Animation.Curves.RotationalCurves;

using EntityTypes;

namespace Entities.Animation.Actions {

    [MessagePack.MessagePackObject]
    public class RotationalAction : TimeTypedAction<Quaternion, RotationalCurve, RotationalCurveCollection, RotationalConstraintContainer, RotationalConstraintCollection> {
        public override IAnimationCurve CreateDefaultFCurveForType(Type type, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1) {
            throw new NotImplementedException();
        }

        public override IAnimationCurve CreateSampledFCurveForType(Type type, TimeLong startTime, double samplingRate, int preAllocKeys = 0, bool allocateOnlyCapacity = true, int resizeAlignment = 1) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Base state is restored first. The constraint collection is handed the world only after
        /// base.Deserialize returns, so constraint restore always runs on top of the restored
        /// action.
        /// </summary>
        public override void Deserialize(Persistence.IWorld.IWorldOfEntities world) {
            base.Deserialize(world);

            constraints.Deserialize(world);
        }

        public override BaseConstraint.ExecutionOptions GetExecutionOptions(Quaternion timetype) {
            throw new NotImplementedException();
        }
    }
}
