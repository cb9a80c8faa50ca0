/*
 * Bends each toe bone of a humanoid so that the toe tip follows the floor or the foot's horizontal
 * heading. Execute reaches this through the constrained NewtonComponent's humanoid and hands the
 * humanoid, the locomotion component and enforcement to Run. The Foot struct caches the foot, toe
 * and toe-tip transforms for one side. ToeBend works out a target point for the tip and rotates
 * the toe toward it in the foot's frame, blended by its blend argument and a factor that fades
 * with foot tilt. DeExecute returns both toes to the identity local rotation.
 */
using System;
using System.Numerics;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Components.Physics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using MessagePack;
using Serilog;

// ReSharper disable ParameterHidesMember

namespace Entities.Animation.Constraints
{
    [MessagePackObject(false)]
    public partial class ToeBendConstraint : ComponentConstraint<NewtonComponent>
    {
        [IgnoreMember]
        private readonly ILogger _logger;
        
        public ToeBendConstraint()
        {
	        _logger = Logger.GetLogger<ToeBendConstraint>();
        }

        [IgnoreMember] public override string FriendlyName => "Toe Bend";
        [IgnoreMember] public override int componentCount => 1;

        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, BaseConstraint.ExecutionOptions options = null)
        {
            var newton = constrainedComponent.GetReferencedComponent(animatables);
            if (newton == null) return;
            var humanoid = newton.humanoidComponent;
            if (humanoid != null)
            {
                Run(humanoid, newton.locomotionComponent, enforcement);
            }
            else
            {
                // A newton without a humanoid is logged and the constraint does nothing; a missing
                // newton returns silently.
                _logger.Error("Humanoid not found for " + GetType());;
            }
        }

        /// <summary>
        /// The three transforms of one side's foot chain; tip is the toe's first child and marks
        /// the end of the toe.
        /// </summary>
        private struct Foot
        {
            public TransformComponent foot;
            public TransformComponent toe;
            public TransformComponent tip;
            public bool right;
            
            public Foot(HumanoidComponent humanoid, bool right)
            {
                this.right = right;
                foot = humanoid.GetBoneEntity(right ? HumanBodyBone.RightFoot : HumanBodyBone.LeftFoot).transform;
                toe = humanoid.GetBoneEntity(right ? HumanBodyBone.RightToes : HumanBodyBone.LeftToes).transform;
                // Requires the toe bone entity to have at least one child.
                tip = toe.entity.GetChild(0).transform;
            }
        }

        /// <summary>
        /// Right foot first, then left.
        /// </summary>
        private static Foot[] Feet(HumanoidComponent humanoid) => new[]
        {
            new Foot(humanoid, true),
            new Foot(humanoid, false),
        };

        /// <summary>
        /// Turns a local forward axis into a horizontal world heading that stays usable when the
        /// foot points steeply up or down. factor maps the world forward's Y through acos onto
        /// -1..1. Horizontal (Y=0) gives acos=π/2 and factor 0, so the forward is kept. Straight
        /// down (Y=-1) gives acos=π and factor 1, so the result is fully the up axis. Straight up
        /// gives factor -1 and uses the negated up axis. The result is flattened to Y=0 and
        /// normalized.
        /// </summary>
        private static Vector3 HeadingForward(Quaternion rotation, Vector3 fw, Vector3 up)
        {
            Vector3 globalFw = Vector3.Normalize(rotation.MultiplyWithVector(fw));
            Vector3 globalUp = Vector3.Normalize(rotation.MultiplyWithVector(up));

            var factor = ((float) Math.Acos(globalFw.Y) / Mathf.PI - 0.5f) * 2f;
            var sign = Math.Sign(factor);
            
            Vector3 tilted = Vector3.Lerp(globalFw, globalUp * sign, factor * sign);
            tilted.Y = 0;
            return Vector3.Normalize(tilted);
        }

        private const float POINT_ONE_SQUARED = 0.31622776f;

        /// <summary>
        /// Plane through inPoint with unit normal, so dot(normal, p) + d is 0 for points on it.
        /// </summary>
        private static Plane FootPlane(Vector3 inNormal, Vector3 inPoint)
        {
            var normal = Vector3.Normalize(inNormal);
            var d = -Vector3.Dot(normal, inPoint);
            return new Plane(normal, d);
        }

        private static void ToeBend(Foot foot, HumanoidComponent humanoid, float floorLevel = 0f, float blend = 1)
        {
            if (blend <= 0f) return;

            var footRot = foot.foot.rotation;
            if (!footRot.IsQuaternionValid()) return;

            var toeLocalRot = foot.toe.localRotation;
            if (!toeLocalRot.IsQuaternionValid()) return;

            Vector3 footForward = footRot.MultiplyWithVector(Vector3.UnitX);
            Vector3 footWorldUp = footRot.MultiplyWithVector(-Vector3.UnitZ);
            float planeness = footRot.MultiplyWithVector(Vector3.UnitY).Y;
            // Fades the bend out as the foot rolls over or pitches. The first term rises as the
            // foot's up axis (local -Z) turns skyward, and the second falls as |forward.Y| goes
            // from 0.5 to 0.7. For example, up.Y = 0 and |forward.Y| = 0.6 both sit midway, giving
            // 0.5 × 0.5 = 0.25.
            float footEnforcement = Mathf.InverseLerp(-0.2f, 0.2f, footWorldUp.Y) * Mathf.InverseLerp(0.7f, 0.5f, Mathf.Abs(footForward.Y));
	        if (footEnforcement <= 0 || planeness < 0f) return;

	        var tipPos = foot.toe.position;
            // Approximate world position of the toe tip: the tip's local offset, scaled by the
            // toe's Y scale, rotated by the foot and added to the toe position.
            var target1 = tipPos + footRot.MultiplyWithVector(foot.tip.localPosition * foot.toe.lossyScale.Y);

            // The tip offset's Z in the foot's local space, treated as the foot height.
            float footHeight = foot.foot.InverseTransformVector(target1 - tipPos).Z;
            Vector3 tipOffset = new Vector3(0, footHeight, 0);

            // The pivot is lowered by footHeight and endTarget is raised by the same amount, so
            // tipPos + endTarget still equals target1. length is therefore the distance from the
            // lowered pivot to the tip.
            Vector3 endTarget = target1 - tipPos + tipOffset;
            tipPos -= tipOffset;

            var length = (target1 - tipPos).Length();

            // headingForward has Y = 0, so headingTarget sits at the lowered pivot's height.
            var headingForward = HeadingForward(foot.foot.rotation, -Vector3.UnitY, -Vector3.UnitZ) * length;
            var headingTarget = tipPos + headingForward;

            // The first case uses the flat heading when it is below the floor but above the tip,
            // meaning the tip points below the pivot. The second case applies when the tip itself
            // is under the floor. It starts halfway between heading and tip, then alternates ten
            // times between clamping Y to the floor and rescaling to length from the pivot. This
            // moves the point toward where the sphere of that radius meets the floor. Otherwise
            // the tip is left unchanged.
            Vector3 FindTarget()
            {
                if (headingTarget.Y < floorLevel && headingTarget.Y > tipPos.Y + endTarget.Y)
                {
                    return tipPos + headingForward;
                }

                if (target1.Y < floorLevel)
                {
                    Vector3 target = tipPos + Vector3.Normalize((headingForward + endTarget) / 2) * length;
                    for (int i = 0; i < 10; i++)
                    {
                        target.Y = floorLevel;
                        target = tipPos + Vector3.Normalize(target - tipPos) * length;
                    }

                    return target;
                }

                return tipPos + endTarget;
            }

            Vector3 footNormal = footForward;

            target1 = FindTarget();

            // Normalizing a zero vector yields NaN, so a degenerate target leaves the toe
            // untouched.
            if (float.IsNaN(target1.X)) return;

            var footPlane = FootPlane(footNormal, tipPos);

            {
                // Slides the target horizontally along the foot's forward direction onto the plane
                // through the pivot, when the ray meets it.
                var ray = new Ray(target1, new Vector3(footNormal.X, 0f, footNormal.Z));
                if (footPlane.Raycast(ray, out var enter))
                {
                    target1 = ray.GetPoint(enter);
                }
            }

            Vector3 toeForward = Vector3.Normalize(target1 - tipPos) * length;
            toeForward = toeForward.ProjectOnPlane(footNormal);

            Vector3 calculatedToeUp = Vector3.Cross(toeForward, footNormal);
            calculatedToeUp = calculatedToeUp.ProjectOnPlane(footNormal);
            // A zero or NaN up vector means toeForward ran parallel to the foot normal, so no
            // rotation can be built.
            if (float.IsNaN(calculatedToeUp.X) || calculatedToeUp.Length() == 0) return;

            // The world look rotation is premultiplied by the inverse foot rotation to express it
            // relative to the foot. The toe then moves from its current local rotation toward it
            // by blend × footEnforcement.
            var rotation = footRot.Invert() * QuaternionExtensions.LookRotation(calculatedToeUp, -toeForward);
            foot.toe.localRotation = Quaternion.Lerp(toeLocalRot, rotation, blend * footEnforcement);
        }

        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var humanoid = constrainedComponent.GetReferencedComponent(animatables)?.humanoidComponent;
            if (humanoid == null) return;
            var toe = humanoid.GetBoneEntity(HumanBodyBone.LeftToes)?.transform;
            if (toe != null) toe.localRotation = Quaternion.Identity;
            var toeR = humanoid.GetBoneEntity(HumanBodyBone.RightToes)?.transform;
            if (toeR != null) toeR.localRotation = Quaternion.Identity;
        }
    }
}
