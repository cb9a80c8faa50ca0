/*
 * Yields a fixed list of sixteen constraint types in the order they are written below. Nothing is
 * discovered by reflection, so a constraint class is returned only if it is listed in this array.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Animation.Constraints;

namespace Entities.Enumerators.Exposed
{
    public class ConstraintTypesEnumerator : IEnumerable<Type>
    {
        /// <summary>
        /// Entry order is the enumeration order, and each enumerator object creates its own copy of
        /// this array.
        /// </summary>
        private readonly Type[] items = new Type[]
        {
            typeof(PositionConstraint),
            typeof(RotationConstraint),
            typeof(Rotation2Constraint),
            typeof(LocomotionConstraint),
            typeof(SmartglovesConstraint),
            typeof(HumanoidRetargetingConstraint),
            typeof(SmartsuitProConstraint),
            typeof(ToeBendConstraint),
            typeof(TreadmillConstraint),
            typeof(FaceRetargetingConstraint),
            typeof(HumanoidControlRigConstraint),
            typeof(SimpleHandPoseConstraint),
            typeof(SmoothLiveConstraint),
            typeof(CollisionConstraint),
            typeof(RootTrackerConstraint),
            typeof(CenterOfMassConstraint),
        };

        public IEnumerator<Type> GetEnumerator()
        {
            foreach (Type item in items)
                yield return item;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
