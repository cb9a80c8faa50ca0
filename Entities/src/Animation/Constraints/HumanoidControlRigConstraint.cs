/*
 * Drives a humanoid's hips and legs from targets held on its HumanoidControlRigComponent. Execute
 * runs only when the constraint is active or forced. Run converts the hip and foot targets from
 * the hip's parent space to world space and places the hip. ApplyKinematics then bends both legs
 * toward the foot targets through a cached IKbody.
 */
using System;
using System.Numerics;
using Entities.Character.Humanoid;
using Entities.Components;
using Entities.Components.Animation;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using MessagePack;
using Serilog;

namespace Entities.Animation.Constraints
{
    [MessagePackObject()]
    public class HumanoidControlRigConstraint : ComponentConstraint<HumanoidComponent>
    {
        /// <summary>
        /// Built from the first humanoid Run receives and reused on every later call.
        /// </summary>
        [IgnoreMember]
        private IKbody ikBody;
        [IgnoreMember]
        private readonly ILogger _logger;

        [IgnoreMember]
        public override string FriendlyName
        {
            get { return "Humanoid Control Rig"; }
        }

        [IgnoreMember]
        public override int componentCount
        {
            get { return 1; }
        }

        public HumanoidControlRigConstraint()
        {
            _logger = Abstractions.Helper.Logger.GetLogger<HumanoidControlRigConstraint>();
        }
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> actionObjects, ExecutionOptions options)
        {
            // forceExecute runs the rig even while the constraint is inactive; null options count
            // as not forced.
            if (options?.forceExecute != true && !this.isConstraintActive)
                return;

            HumanoidComponent humanoid = this.constrainedComponent.GetReferencedComponent(actionObjects);

            if (humanoid != null)
            {
                Run(humanoid);
                return;
            }

            _logger.Verbose($"ControlRigConstraint.constrainedComponent: Could not find component " +
                            $"{constrainedComponent.fullPath} for Constraint.");
        }

        private void Run(HumanoidComponent humanoid)
        {
            if (ikBody == null)
            {
                ikBody = new IKbody(humanoid);
            }

            HumanoidControlRigComponent humanoidControlRig = humanoid.entity.GetComponent<HumanoidControlRigComponent>();
            if (humanoidControlRig == null)
                return;

            var parent = humanoid.hip.entity.transform.parent;

            // Targets are stored relative to the hip's parent, so they move with it.
            var wLeft = parent.TransformPoint(humanoidControlRig.leftFootIKTarget);
            var wRight = parent.TransformPoint(humanoidControlRig.rightFootIKTarget);

            humanoid.hip.entity.transform.position = parent.TransformPoint(humanoidControlRig.hipIKTraget);

            ApplyKinematics(ikBody,
                wLeft,
                wRight,
                humanoid.hip.entity.transform.position);
        }

        private void ApplyKinematics(IKbody filteredActorKinematic, Vector3 leftfootTarget, Vector3 rightfootTarget, Vector3 hipPosition)
        {
            // Unit vector from the hip toward the midpoint of the two foot targets, passed to both
            // legs as the pose direction.
            var facingDir =
                Vector3.Normalize(
                    ((leftfootTarget + rightfootTarget) * 0.5f) - hipPosition);

            KinematicStatic.Pose(filteredActorKinematic.LeftLeg, leftfootTarget, facingDir);
            KinematicStatic.Pose(filteredActorKinematic.RightLeg, rightfootTarget, facingDir);

            // The left leg is posed once more using only its target.
            KinematicStatic.Pose(filteredActorKinematic.LeftLeg, leftfootTarget);
        }
    }
}
