/*
 * Poses a humanoid skeleton from tracked body landmarks held in a dots component. Execute resolves
 * the skeleton (reference slot 0) and the dots source (slot 1), stops if either is missing, and
 * hands both to Run with a per-axis lock multiplier. Run derives the hip orientation from the hip
 * and shoulder landmarks and writes the hip rotation and position. It then poses chest and head,
 * legs and arms in that order, with each solver reading landmark positions from the same
 * component. The remaining static methods provide further solvers for legs, arms and fingers,
 * namely an iterative two-bone IK, a spherical-angle leg rig and a length-based finger bend,
 * together with the vector and quaternion helpers they share.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using EntityTypes.Animation;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Components.LiveInput;
using EntityMathematics.Extensions;
using EntityMathematics;
using EntityTypes;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;
using MessagePack;
using Entities.Persistence;

namespace Entities.Animation.Constraints
{
    
    /// <summary>
    /// Only mediaPipeDotsSource carries a MessagePack Key. The toggles are marked IgnoreMember, so
    /// they are left out of the serialized form.
    /// </summary>
    [MessagePackObject]
    public class MediaPipeDotsToSkeletonConstraint : ComponentConstraint<MediaPipeSkeletonComponent>
    {

        /// <summary>
        /// Gates the gizmo lines drawn by SolveSpineAndHead and the other solvers that take a
        /// debugDraw argument.
        /// </summary>
        [IgnoreMember, ExposedProperty("Debug Draw")] public bool debugDraw = false;
        /// <summary>
        /// Each lock flag becomes a 0 component of the lock multiplier built in Execute; an
        /// unlocked axis becomes 1.
        /// </summary>
        [IgnoreMember, ExposedProperty("Lock X")] public bool lockX = false;
        [IgnoreMember, ExposedProperty("Lock Y")] public bool lockY = false;
        [IgnoreMember, ExposedProperty("Lock Z")] public bool lockZ = false;
        /// <summary>
        /// Forwarded through Run to SolveSpineAndHead as its doSolveAdvanced argument.
        /// </summary>
        [IgnoreMember, ExposedProperty("Solve Head Advanced")] public bool doSolveHeadAdvanced = false;
        /// <summary>
        /// Forwarded to Run together with the head flag.
        /// </summary>
        [IgnoreMember, ExposedProperty("Solve Hands Advanced")] public bool doSolveHandsAdvanced = false;
        /// <summary>
        /// Reference slot 1, read and written by GetComponentReference and SetComponentReference.
        /// It is the one member persisted, under the key mediaPipeDotsSource.
        /// </summary>
        [Key("mediaPipeDotsSource"), ExposedProperty("MediaPipeDotsSource")] public ConstraintComponentReference<MediaPipeDotsComponent> mediaPipeDotsSource { get; set; } = new ConstraintComponentReference<MediaPipeDotsComponent>();

        /// <summary>
        /// Reports out-of-range slot indices from the component reference accessors.
        /// </summary>
        [IgnoreMember]
        private readonly ILogger _logger = Entities.Abstractions.Helper.Logger.GetLogger<MediaPipeDotsToSkeletonConstraint>();

        /// <summary>
        /// Two reference slots: 0 is the constrained skeleton handled by the base class, and 1 is
        /// the dots source.
        /// </summary>
        [IgnoreMember] public override int componentCount => 2;

        [IgnoreMember] public override string FriendlyName => "MediaPipeDotsToSkeleton";


        /// <summary>
        /// Both references are resolved from the animatables span passed in, so they must point
        /// into it for any pose to be written.
        /// </summary>
        [SuppressMessage("Style", "IDE1006:Naming Styles", Justification = "No OOP")]
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables,
            BaseConstraint.ExecutionOptions options = null)
        {
            // Without a skeleton there is nothing to pose, so the method returns before looking up
            // the dots source.
            var skeletonComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (skeletonComponent == null)
                return;
            var dotsComponent = mediaPipeDotsSource.GetReferencedComponent(animatables);
            if (dotsComponent == null)
                return;
          
            // Each locked axis maps to 0 and each free axis to 1; with only lockY set the
            // multiplier is (1, 0, 1).
            Run(dotsComponent, skeletonComponent, new Vector3( lockX ?0f:1f,  lockY ?0:1f,  lockZ ?0:1f), doSolveHeadAdvanced, doSolveHandsAdvanced, debugDraw);
        }

        /// <summary>
        /// Writes the hip first, then chest and head, legs and arms. KlokArms later reads the
        /// rotation of the upper arms' parent, so this order decides whether that rotation already
        /// carries the hip and chest changes made in this call. Hip and shoulder landmarks must not
        /// coincide, or the normalizations below divide by zero.
        /// </summary>
        public static void Run(MediaPipeDotsComponent src,MediaPipeSkeletonComponent mediaPipeSkeletonComponent, Vector3 lockMult, bool doSolveHeadAdvanced, bool doSolveHandsAdvanced, bool debugDraw)
        {
            var humanoid = mediaPipeSkeletonComponent.humanoidComponent;
            
            // Hip
            Vector3 hipCenter = Vector3.Lerp(src.right_hip, src.left_hip,0.5f);
            // Unit vector from the hip midpoint up to the shoulder midpoint, used as the hip's up
            // axis.
            var shoulderDir = Vector3.Normalize(Vector3.Lerp(src.left_shoulder, src.right_shoulder,0.5f) - hipCenter);
            // Forward is the cross of the spine direction with the right-to-left hip line, so it
            // is perpendicular to both. With shoulderDir (0,1,0) and a hip line of (1,0,0), the
            // forward is (0,0,-1).
            var hipRotation = QuaternionExtensions.LookRotation(
                Vector3.Cross(shoulderDir,  Vector3.Normalize( src.left_hip - src.right_hip)), shoulderDir);
             // Multiplying by the hip's reference-pose rotation on the right applies that rest
             // rotation first and the tracked orientation after it. A rig whose rest hip isn't
             // identity still follows the landmarks.
             hipRotation = hipRotation *humanoid.referencePose.GetRotation(HumanBodyBone.Hips);
                
                humanoid.hip.entity.transform.SetModelRotation(hipRotation);
                // Negating Z mirrors the global hip position across the XY plane; (0.1, 0.9, 2)
                // becomes (0.1, 0.9, -2). Run writes it as the local position, while Run2 goes
                // through SetModelPosition.
                humanoid.hip.entity.transform.localPosition = new Vector3(src.global_hip.X,src.global_hip.Y,-src.global_hip.Z);
                // Spine and head are posed before the limbs; the lock multiplier and head flag
                // travel with this call.
                SolveSpineAndHead(humanoid, src, lockMult, doSolveHeadAdvanced, debugDraw);
                // Legs receive the full hip rotation, which KlokLegs uses for the side axis it
                // blends toward when a leg is nearly straight.
                KlokLegs(humanoid, src, hipRotation);
                KlokArms(humanoid, src);
        }
        
        /// <summary>
        /// Runs the same hip solve as Run, followed by KlokSpine for chest and head. KlokLegs then
        /// gets an identity hip rotation, so its straight-leg correction blends toward the
        /// unrotated X axis rather than the hip's side axis.
        /// </summary>
        public static void Run2(MediaPipeDotsComponent src,MediaPipeSkeletonComponent mediaPipeSkeletonComponent, Vector3 lockMult, bool doSolveHeadAdvanced, bool doSolveHandsAdvanced, bool debugDraw)
        {
            var humanoid = mediaPipeSkeletonComponent.humanoidComponent;
            
            // Hip
            Vector3 hipCenter = Vector3.Lerp(src.right_hip, src.left_hip,0.5f);
            var shoulderDir = Vector3.Normalize(Vector3.Lerp(src.left_shoulder, src.right_shoulder,0.5f) - hipCenter);
            var hipRotation = QuaternionExtensions.LookRotation(
                Vector3.Cross(shoulderDir,  Vector3.Normalize( src.left_hip - src.right_hip)), shoulderDir);
             hipRotation = hipRotation *humanoid.referencePose.GetRotation(HumanBodyBone.Hips);
                
                humanoid.hip.entity.transform.SetModelRotation(hipRotation);
                // Sets the mirrored hip position in model space instead of as a local position.
                humanoid.hip.entity.transform.SetModelPosition(new Vector3(src.global_hip.X,src.global_hip.Y,-src.global_hip.Z));
                KlokSpine(humanoid, src);
                KlokLegs(humanoid, src, Quaternion.Identity);
                KlokArms(humanoid, src);
        }

        /// <summary>
        /// Builds the chest orientation from the spine and shoulder line and takes the head
        /// orientation straight from the source's headRotation. It can also draw the vectors
        /// involved. Both rotations are combined with the matching reference-pose rotations before
        /// being written in model space.
        /// </summary>
        private static void SolveSpineAndHead(HumanoidComponent humanoid, MediaPipeDotsComponent src, Vector3 lockMult, bool doSolveAdvanced, bool debugDraw)
        {
            Vector3 hipCenter = Vector3.Lerp(src.left_hip,src.right_hip ,0.5f);
            Vector3 chestCenter = Vector3.Lerp(src.left_shoulder, src.right_shoulder,0.5f);
            
            // Distance from the hip bone to the midpoint of the two upper-arm bones on the rig; it
            // is read only inside the debug branch further down.
            float spineToArmScale = (Vector3.Lerp(humanoid.rightupperarm.entity.transform.position, humanoid.leftupperarm.entity.transform.position, 0.5f) - humanoid.hip.entity.transform.position).Length();
            
            // Landmark-space distance between the hip and shoulder midpoints, also used only for
            // the debug scale.
            float spineLength = (chestCenter - hipCenter).Length();
            Vector3 spineDir = Vector3.Normalize(chestCenter - hipCenter);
            // Crossing the spine direction with the right-to-left shoulder line gives the chest's
            // facing axis. With spine (0,1,0) and a shoulder line of (1,0,0) it is (0,0,-1),
            // matching the forward produced for the hip.
            Vector3 spineSideDir = Vector3.Cross(Vector3.Normalize(chestCenter - hipCenter),Vector3.Normalize( src.left_shoulder  - src.right_shoulder));
            var chestRotation = QuaternionExtensions.LookRotation(spineSideDir, spineDir);
             // Right-multiplying by the chest reference rotation applies the rest pose first, as
             // for the hip.
             chestRotation = chestRotation * humanoid.referencePose.GetRotation(HumanBodyBone.Chest);
            humanoid.chest.entity.transform.SetModelRotation(chestRotation);
            // Holds the midpoint between the ears, a position rather than a direction; only the
            // debug line below uses it.
            var headDir = Vector3.Lerp(src.left_ear,src.right_ear, 0.5f);
            // Green runs from the chest midpoint to the ear midpoint, blue along the chest facing
            // axis, and red down the spine to the hip midpoint. All three lines share the id
            // headUP.
            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("headUP",chestCenter, headDir, color:Color.green);
                EntitiesGizmo.DrawLine("headUP", chestCenter, chestCenter + spineSideDir, color:Color.blue);
                EntitiesGizmo.DrawLine("headUP", chestCenter, hipCenter, color: Color.red);
            }

            // The head orientation is not derived from landmarks here. The source component
            // supplies headRotation ready-made, and only the reference rotation is composed onto
            // it.
            var headRotation = src.headRotation * humanoid.referencePose.GetRotation(HumanBodyBone.Head);
            humanoid.head.entity.transform.SetModelRotation(headRotation);
            if (debugDraw)
            {
                // The line starts at the rig's hip bone and runs along the landmark spine vector,
                // at landmark scale.
                float scale = spineLength / spineToArmScale;
                Vector3 spinePos = humanoid.hip.entity.transform.position;
                EntitiesGizmo.DrawLine("spine",spinePos, chestCenter - hipCenter + spinePos);
            }
            
        }

        /// <summary>
        /// Projects q onto the infinite line through p1 and p2. b is the part of p1→q perpendicular
        /// to the line, so q − b is the foot of the perpendicular. Example: p1 (0,0,0), p2 (0,2,0)
        /// and q (1,1,0) give b (1,0,0) and point (0,1,0). If p1 equals p2 the division is 0/0 and
        /// the point becomes NaN.
        /// </summary>
        private static void PointOnLine(ref Vector3 point, Vector3 p1, Vector3 p2, Vector3 q){
            Vector3 d = p2 - p1;
            Vector3 e = q - p1;
            Vector3 b = e - Vector3.Multiply(d, Vector3.Dot(e, d) / d.LengthSquared());
            Vector3 projLine = q - b;
            point = projLine;
        }
        
        /// <summary>
        /// Solves each leg in stages. Landmarks are rescaled to the rig's leg length and anchored
        /// at the upper-leg bones, and a roll angle is measured about the thigh. Both leg bones are
        /// then reset to hip rotation times reference pose, and IKSolve2 runs ten passes toward the
        /// foot target. Finally each foot is aimed from heel to toe with the shin as up.
        /// </summary>
        private static void SolveLegs(HumanoidComponent humanoid, MediaPipeDotsComponent src, Vector3 hipsForward, Quaternion hipsRotation, Vector3 hipsUp, bool debugDraw)
        {
            // Left-side landmarks are rotated by hipsRotation before any measurement; the right
            // side below works from the raw landmarks.
            Vector3 leftUpperLeg = hipsRotation.MultiplyWithVector(src.left_hip);
            Vector3 leftLowerLeg = hipsRotation.MultiplyWithVector(src.left_knee);
            Vector3 leftFoot = hipsRotation.MultiplyWithVector(src.left_ankle);
            Vector3 leftHeel = hipsRotation.MultiplyWithVector(src.left_heel);
            
            Vector3 rightUpperLeg = hipsRotation.MultiplyWithVector(src.right_hip);
            Vector3 rightLowerLeg = hipsRotation.MultiplyWithVector(src.right_knee);
            Vector3 rightFoot = hipsRotation.MultiplyWithVector(src.right_ankle);
            Vector3 rightHeel = hipsRotation.MultiplyWithVector(src.right_heel);
            
            // Rig leg length taken from the left leg's local bone offsets, knee offset plus foot
            // offset. The same value scales both legs.
            float orginalLegDirLength = humanoid.leftlowerleg.entity.transform.localPosition.Length() + humanoid.leftfoot.entity.transform.localPosition.Length();
            float projLeftLegLength = (leftLowerLeg - leftUpperLeg).Length() + (leftHeel - leftLowerLeg).Length();
            float projRightLegLength = (src.right_knee - src.right_hip).Length() + (src.right_heel - src.right_knee).Length();
            
            // Scale from landmark units to rig units. A rig leg of 0.8 and a tracked leg of 0.4
            // give 2, so every tracked offset is doubled. A tracked leg of zero length makes the
            // ratio infinite.
            float rescaleLeftRatio = orginalLegDirLength / projLeftLegLength;
            float rescaleRightRatio = orginalLegDirLength / projRightLegLength;

            // Targets are anchored at the rig's upper-leg bone positions, so only the direction
            // and scaled length of the tracked leg carry over.
            Vector3 rootLeft = humanoid.leftupperleg.entity.transform.position;
            Vector3 rootRight = humanoid.rightupperleg.entity.transform.position;
            Vector3 lL = ((leftLowerLeg - leftUpperLeg) * rescaleLeftRatio ) + rootLeft;
            Vector3 rL = ((src.right_knee - src.right_hip) * rescaleRightRatio) + rootRight;
            // Foot targets are the tracked hip-to-ankle vectors, scaled and placed at the rig hip;
            // IKSolve2 pulls each foot toward one of them.
            Vector3 lF = ((leftFoot - leftUpperLeg) * rescaleLeftRatio) + rootLeft;
            Vector3 rF = ((src.right_ankle - src.right_hip ) * rescaleRightRatio) + rootRight;
            
            
            // Solve Left Leg
            var leftUpperLegRotation = QuaternionExtensions.LookRotation(leftLowerLeg - leftUpperLeg, hipsForward) * Quaternion.CreateFromAxisAngle(Vector3.UnitY, Mathf.PI / 2f) * humanoid.referencePose.GetRotation(HumanBodyBone.LeftUpperLeg);
            
            // v1 points from the rig foot up to the knee, v2 from the rig knee to the foot target,
            // and fwd from the knee up to the thigh root. ang is the signed angle in degrees that
            // turns the current shin (−v1) onto the wanted shin around the thigh axis.
            var v1 = Vector3.Normalize(humanoid.leftlowerleg.entity.transform.position - humanoid.leftfoot.entity.transform.position);
            var v2 = Vector3.Normalize(lF - humanoid.leftlowerleg.entity.transform.position);
            var fwd = Vector3.Normalize(humanoid.leftupperleg.entity.transform.position - humanoid.leftlowerleg.entity.transform.position);
            float ang = (-v1).SignedAngle(v2, fwd);
            // Premultiplying applies that roll after the look-based rotation.
            leftUpperLegRotation = Quaternion.CreateFromAxisAngle(fwd, Mathf.Deg2Rad * ang) * leftUpperLegRotation;
            // pp becomes the point on the hip–ankle line closest to the knee, so ldir points from
            // that line out toward the knee, the side the leg bends to.
            Vector3 pp = new Vector3();
            PointOnLine(ref pp, leftUpperLeg, leftFoot, leftLowerLeg);
            Vector3 ldir = Vector3.Normalize(leftLowerLeg - pp);
            // Rolls hipsForward by the same angle about the thigh axis; the left leg passes this
            // as IKSolve2's bend direction.
            Vector3 hinFwd = Quaternion.CreateFromAxisAngle(fwd, Mathf.Deg2Rad * ang).MultiplyWithVector(hipsForward);
            hinFwd = Vector3.Normalize(hinFwd);
            
            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("", leftLowerLeg, leftLowerLeg + ldir, color:Color.white);
                EntitiesGizmo.DrawLine("", leftLowerLeg, leftLowerLeg + hinFwd, color:Color.red);
            }
            
            // Both leg bones are reset to hip rotation times reference pose before the IK passes.
            // Each call therefore starts from the same rest orientation instead of building on the
            // previous frame's result.
            humanoid.leftupperleg.entity.transform.SetWorldRotation(hipsRotation * humanoid.referencePose.GetRotation(HumanBodyBone.LeftUpperLeg));
            humanoid.leftlowerleg.entity.transform.SetWorldRotation(hipsRotation * humanoid.referencePose.GetRotation(HumanBodyBone.LeftLowerLeg));

            // Each IKSolve2 pass with weight 0.85 aims at the point 85% of the way from the
            // current foot to lF. If every pass reached its aim, the remaining gap would shrink to
            // 15% per pass, about 6e-9 of the first after ten passes.
            for (int i = 0; i < 10; i++)
            {
                IKSolve2(humanoid, HumanBodyBone.LeftUpperLeg, HumanBodyBone.LeftLowerLeg, HumanBodyBone.LeftFoot, lF, hinFwd, ang, 0.85f);
            }
            
            // Solve Right Leg
            var rightUpperLegRotation = QuaternionExtensions.LookRotation(src.right_knee - src.right_hip, hipsForward) * Quaternion.CreateFromAxisAngle(Vector3.UnitY, Mathf.PI / 2f) * humanoid.referencePose.GetRotation(HumanBodyBone.RightUpperLeg);
            
            v1 = Vector3.Normalize(humanoid.rightlowerleg.entity.transform.position - humanoid.rightfoot.entity.transform.position);
            v2 = Vector3.Normalize(rF - humanoid.rightlowerleg.entity.transform.position);
            fwd = Vector3.Normalize(humanoid.rightupperleg.entity.transform.position - humanoid.rightlowerleg.entity.transform.position);
            ang = (-v1).SignedAngle(v2, fwd);
            var pp2 = new Vector3();
            PointOnLine(ref pp2, src.right_hip, src.right_ankle, src.right_knee);
            ldir = Vector3.Normalize(src.right_knee - pp2);
            hinFwd = Quaternion.CreateFromAxisAngle(fwd, Mathf.Deg2Rad * ang).MultiplyWithVector(hipsForward);
            hinFwd = Vector3.Normalize(hinFwd);
            
            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("", src.right_knee, src.right_knee + ldir, color:Color.white);
                EntitiesGizmo.DrawLine("", src.right_knee, src.right_knee + hinFwd, color:Color.red);
            }
            
            humanoid.rightupperleg.entity.transform.SetWorldRotation(hipsRotation * humanoid.referencePose.GetRotation(HumanBodyBone.RightUpperLeg));
            humanoid.rightlowerleg.entity.transform.SetWorldRotation(hipsRotation * humanoid.referencePose.GetRotation(HumanBodyBone.RightLowerLeg));
           
            for (int i = 0; i < 10; i++)
            {
               IKSolve2(humanoid, HumanBodyBone.RightUpperLeg, HumanBodyBone.RightLowerLeg, HumanBodyBone.RightFoot , rF, ldir, ang, 0.85f);
            }

            // The foot is aimed from the heel to the toe landmark raised by 0.03 in Y, with the
            // knee-minus-ankle vector as up. The foot reference rotation is applied first.
            var RtargetRotation = QuaternionExtensions.LookRotation(new Vector3 (src.right_foot_index.X, src.right_foot_index.Y +0.03f , src.right_foot_index.Z ) - src.right_heel, src.right_knee - src.right_ankle);
            RtargetRotation *= humanoid.referencePose.GetRotation(HumanBodyBone.RightFoot);
            humanoid.rightfoot.entity.transform.SetModelRotation(RtargetRotation);

            var LtargetRotation = QuaternionExtensions.LookRotation(new Vector3 (src.left_foot_index.X, src.left_foot_index.Y +0.03f , src.left_foot_index.Z ) - leftHeel, leftLowerLeg - leftFoot);
            LtargetRotation *= humanoid.referencePose.GetRotation(HumanBodyBone.LeftFoot);
            humanoid.leftfoot.entity.transform.SetModelRotation(LtargetRotation);
            
            // Draws the source's stored lastLeftKneeDir, starting at the scaled left knee target.
            if(debugDraw)
            {
                EntitiesGizmo.DrawLine("leftUpperLeg", lL, lL + src.lastLeftKneeDir);
            }
        }

        /// <summary>
        /// Rigs the legs through spherical angles. Landmarks are carried into the hip's frame and
        /// turned into normalized angles in units of π. RigLeg scales these back to radians, and
        /// GetQinXYZ converts them to quaternions, which are written as local rotations of the
        /// upper and lower leg bones.
        /// </summary>
        private static void SolveLegsKalido(HumanoidComponent humanoid, MediaPipeDotsComponent src, Quaternion hipsRotation, bool debugDraw)
        {
            // The inverse hip rotation takes landmark positions into the hip's orientation frame,
            // so the leg angles below are measured relative to the pelvis.
            Quaternion invHips = hipsRotation.Invert();
            Vector3 customRHip = invHips.MultiplyWithVector(src.right_hip);
            Vector3 customRKnee = invHips.MultiplyWithVector(src.right_knee);
            Vector3 customRAnkle = invHips.MultiplyWithVector(src.right_ankle);
            // Negating Y and Z is a 180° turn about X. Applied to all three points, it keeps their
            // distances and the triangle's handedness.
            customRHip = new Vector3(customRHip.X, -customRHip.Y, -customRHip.Z);
            customRKnee = new Vector3(customRKnee.X, -customRKnee.Y, -customRKnee.Z);
            customRAnkle = new Vector3(customRAnkle.X, -customRAnkle.Y, -customRAnkle.Z);

            Vector3 customLHip = invHips.MultiplyWithVector(src.left_hip);
            Vector3 customLKnee = invHips.MultiplyWithVector(src.left_knee);
            Vector3 customLAnkle = invHips.MultiplyWithVector(src.left_ankle);
            customLHip = new Vector3(customLHip.X, -customLHip.Y, -customLHip.Z);
            customLKnee = new Vector3(customLKnee.X, -customLKnee.Y, -customLKnee.Z);
            customLAnkle = new Vector3(customLAnkle.X, -customLAnkle.Y, -customLAnkle.Z);

            var rUpLeg = humanoid.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform;
            var rLowLeg = humanoid.GetBoneEntity(HumanBodyBone.RightLowerLeg).transform;

            // The first call measures the upper-leg direction angles from hip to knee; the second
            // measures the knee bend as the difference between thigh and shin angles.
            var rangles = GetSphericalCoords(customRHip, customRKnee);
            var rrangles = GetRelativeSphericalCoords(customRHip, customRKnee, customRAnkle);
            // Packs the upper-leg Euler triple: X from the thigh's X angle, Y from the negated
            // relative Y angle, and Z from the thigh's Y angle.
            var rPosition = new Vector3(rangles.xRotation, -rrangles.yRotation, rangles.yRotation);
            // The knee gets only a negative X rotation, whatever the sign of the measured bend. A
            // relative xRotation of 0.3 or −0.3 both become −0.3, which is −0.3π radians after
            // RigLeg. Passing true selects the right-side offset.
            var rRotator = RigLeg(rPosition, new Vector3(-Math.Abs(rrangles.xRotation), 0f, 0f), true);
            var rUpperInverseKinematics = GetQinXYZ(rRotator.kneeVector);
            var rLowerInverseKinematics = GetQinXYZ(rRotator.rotVector);
            // These are written as local rotations, so they are relative to each bone's parent and
            // do not involve the reference pose.
            rUpLeg.SetLocalRotation(rUpperInverseKinematics);
            rLowLeg.SetLocalRotation(rLowerInverseKinematics);

            var langles = GetSphericalCoords(customLHip, customLKnee);
            var lrangles = GetRelativeSphericalCoords(customLHip, customLKnee, customLAnkle);
            var lPosition = new Vector3(langles.xRotation, -lrangles.yRotation, langles.yRotation);
            var lRotator = RigLeg(lPosition, new Vector3(-Math.Abs(lrangles.xRotation), 0f, 0f), false);
            var lUpperInverseKinematics = GetQinXYZ(lRotator.kneeVector);
            var lLowerInverseKinematics = GetQinXYZ(lRotator.rotVector);
            var lUpLeg = humanoid.GetBoneEntity(HumanBodyBone.LeftUpperLeg).transform;
            var lLowLeg = humanoid.GetBoneEntity(HumanBodyBone.LeftLowerLeg).transform;
            lUpLeg.SetLocalRotation(lUpperInverseKinematics);
            lLowLeg.SetLocalRotation(lLowerInverseKinematics);
        }

        /// <summary>
        /// Derives head and chest orientation from the ear, nose, shoulder and hip landmarks alone.
        /// Both are assigned through the transforms' rotation property, with no reference-pose
        /// term.
        /// </summary>
        private static void KlokSpine(HumanoidComponent humanoid, MediaPipeDotsComponent src)
        {
            Vector3[] hips = { src.left_hip, src.right_hip };
            Vector3[] shoulders = { src.left_shoulder, src.right_shoulder };
            Vector3[] ears = { src.left_ear, src.right_ear };
            Vector3 nose = src.nose;

            // Vector from the nose to the ear midpoint.
            Vector3 headUp = (ears[0] + ears[1]) / 2f - nose;
            // Normal of the triangle spanned by the nose and both ears; its sign depends on the
            // order of the two ear vectors.
            Vector3 headForward = Vector3.Cross(ears[0] - nose, ears[1] - nose);
            Vector3 shoulderLine = shoulders[1] - shoulders[0];
            Vector3 hipLine = hips[1] - hips[0];

            // Both axes are negated before building the head rotation, so the head looks along
            // −headUp with −headForward as up.
            var headRotation = QuaternionExtensions.LookRotation(-headUp, -headForward);
            // Shoulder midpoint minus hip midpoint, written out without Lerp. Hips at (±0.1,0,0)
            // and shoulders at (±0.2,0.5,0) give (0,0.5,0).
            Vector3 spineDir = shoulders[0] + shoulderLine / 2f - hips[0] - hipLine / 2f;
            Vector3 chestNormal = Vector3.Cross(shoulderLine, spineDir);
            // Aims along the shoulder line with the chest normal as up. A fixed Euler(−90, −90, 0)
            // is applied first.
            var chestRotation = QuaternionExtensions.LookRotation(shoulderLine, chestNormal) * NumericsExtension.Euler(-90f, -90f, 0f);

            var headTransform = humanoid.head.entity.transform;
            var chestTransform = humanoid.chest.entity.transform;
            // The head is written before the chest; both go through the rotation property rather
            // than the model or local setters used elsewhere.
            headTransform.rotation = headRotation;
            chestTransform.rotation = chestRotation;
        }

        /// <summary>
        /// Poses the thigh and shin of each side from the hip, knee and ankle landmarks. Each bone
        /// is aimed down its segment, with the bend-plane normal fixing the roll. As the knee nears
        /// straight, the result is rotated toward the hip's side axis. A fixed 15° twist about the
        /// leg line is added, mirrored between sides.
        /// </summary>
        private static void KlokLegs(HumanoidComponent humanoid, MediaPipeDotsComponent src, Quaternion hipRot)
        {
            Vector3[] hips = { src.left_hip, src.right_hip };
            Vector3[] knees = { src.left_knee, src.right_knee };
            Vector3[] ankles = { src.left_ankle, src.right_ankle };
            TransformComponent[] upperLegs = { humanoid.leftupperleg.entity.transform, humanoid.rightupperleg.entity.transform };
            TransformComponent[] lowerLegs = { humanoid.leftlowerleg.entity.transform, humanoid.rightlowerleg.entity.transform };

            for (int side = 0; side < 2; side++)
            {
                Vector3 hip = hips[side];
                Vector3 knee = knees[side];
                Vector3 ankle = ankles[side];

                // Knee angle in degrees, about 180 for a straight leg.
                float kneeAngle = Between3Points(hip, knee, ankle);
                // Maps 160° to 0 and 175° to 1; a knee at 167.5° gives 0.5.
                float straightness = Mathf.InverseLerp(160f, 175f, kneeAngle);

                Vector3 thighDir = knees[side] - hips[side];
                Vector3 shinDir = ankles[side] - knees[side];
                // Normal of the thigh–shin plane; its direction sets each bone's roll below.
                Vector3 legNormal = Vector3.Cross(thighDir, shinDir);

                // Each bone is aimed at Cross(normal, −segment) with the reversed segment as up,
                // so the bone's up axis runs back toward its parent joint.
                var upperRotation = QuaternionExtensions.LookRotation(Vector3.Cross(legNormal, -thighDir), -thighDir);
                var lowerRotation = QuaternionExtensions.LookRotation(Vector3.Cross(legNormal, -shinDir), -shinDir);

                // When the leg is nearly straight its bend plane is unreliable, so blend towards the hip's side axis
                Vector3 bendAxis = Vector3.Normalize(Vector3.Cross(legNormal, hip - ankle));
                // hipRot turns the X axis into the hip's side direction. Crossed with the
                // ankle-to-hip line, it gives the axis a straight leg is corrected toward.
                Vector3 hipAxis = Vector3.Normalize(Vector3.Cross(hipRot.MultiplyWithVector(Vector3.UnitX), hip - ankle));
                var correction = Vector3Extensions.FromToRotation(bendAxis, hipAxis);
                // At straightness 0 the correction is identity and the bend plane rules; at 1 the
                // full rotation from bendAxis onto hipAxis applies.
                var straightCorrection = Quaternion.Lerp(Quaternion.Identity, correction, straightness);
                // The left side (side 0) twists +15° and the right side (side 1) −15° about the
                // hip-to-ankle line.
                var twist = NumericsExtension.AngleAxis(side == 1 ? -15f : 15f, ankle - hip);

                // Quaternion products apply right to left: the aim rotation first, then the
                // straight-leg correction, then the twist. Thigh and shin share the same
                // correction and twist.
                upperLegs[side].rotation = twist * straightCorrection * upperRotation;
                lowerLegs[side].rotation = twist * straightCorrection * lowerRotation;
            }
        }

        /// <summary>
        /// Poses the upper arm, forearm and hand of both sides. The bend-plane normal of shoulder,
        /// elbow and wrist sets the arm's roll. When the elbow is almost straight, that normal is
        /// blended toward a rest normal taken from the parent's orientation. The hand is aimed
        /// along wrist-to-index, with a palm normal built from the index and pinky landmarks.
        /// </summary>
        private static void KlokArms(HumanoidComponent humanoid, MediaPipeDotsComponent src)
        {
            Vector3[] shoulders = { src.left_shoulder, src.right_shoulder };
            Vector3[] elbows = { src.left_elbow, src.right_elbow };
            Vector3[] wrists = { src.left_wrist, src.right_wrist };
            Vector3[] pinkies = { src.left_pinky, src.right_pinky };
            Vector3[] indices = { src.left_index, src.right_index };
            TransformComponent[] upperArms = { humanoid.leftupperarm.entity.transform, humanoid.rightupperarm.entity.transform };
            TransformComponent[] lowerArms = { humanoid.leftlowerarm.entity.transform, humanoid.rightlowerarm.entity.transform };
            TransformComponent[] hands = { humanoid.lefthand.entity.transform, humanoid.righthand.entity.transform };
            // Parents are collected once before the loop; their rotations are read inside it.
            TransformComponent[] armParents = { upperArms[0].parent, upperArms[1].parent };
            // −1 for left and +1 for right mirror the axis signs and fixed offsets between the
            // sides.
            float[] sides = { -1f, 1f };

            for (int side = 0; side < 2; side++)
            {
                Vector3 upperDir = Vector3.Normalize(elbows[side] - shoulders[side]);
                Vector3 lowerDir = Vector3.Normalize(wrists[side] - elbows[side]);
                Vector3 armDir = Vector3.Normalize(wrists[side] - shoulders[side]);
                Vector3 handDir = Vector3.Normalize(indices[side] - wrists[side]);
                // The palm normal is the pinky-to-index direction crossed with the hand direction,
                // multiplied by −1 on the left so the sign is mirrored between hands.
                Vector3 handNormal = Vector3.Cross(Vector3.Normalize(indices[side] - pinkies[side]), handDir) * sides[side];
                Vector3 elbowNormal = Vector3.Cross(upperDir, lowerDir);

                float elbowAngle = Vector3Extensions.Angle(upperDir, lowerDir);
                // Maps elbow angles of 5° to 0 and 25° to 1, so an elbow bent 15° gives 0.5.
                float bend = Mathf.InverseLerp(5f, 25f, elbowAngle);

                // For a nearly straight arm fall back to a normal derived from the parent's orientation
                Vector3 restNormal = Vector3Extensions.FromToRotation(armParents[side].rotation.MultiplyWithVector(new Vector3(sides[side], 0f, 0f)), armDir)
                    .MultiplyWithVector(armParents[side].rotation.MultiplyWithVector(new Vector3(0f, -sides[side], 0f)));
                // Blends from the rest normal at bend 0 to the measured elbow normal at bend 1.
                Vector3 armNormal = Vector3.Lerp(restNormal, elbowNormal, bend);

                // Fixed Euler(180, 0, ±90) offsets are applied first, and the Z sign follows the
                // side.
                var upperRotation = QuaternionExtensions.LookRotation(Vector3.Cross(armNormal, -upperDir), -upperDir) * NumericsExtension.Euler(180f, 0f, 90f * sides[side]);
                var lowerRotation = QuaternionExtensions.LookRotation(Vector3.Cross(armNormal, -lowerDir), -lowerDir) * NumericsExtension.Euler(180f, 0f, 90f * sides[side]);
                // The hand offset turns +90° about Y on the left and −90° on the right.
                var handRotation = QuaternionExtensions.LookRotation(handDir, handNormal) * NumericsExtension.Euler(0f, 90f * -sides[side], 0f);

                // The upper arm is written before the forearm and hand, all through the rotation
                // property.
                upperArms[side].rotation = upperRotation;
                lowerArms[side].rotation = lowerRotation;
                hands[side].rotation = handRotation;
            }
        }

        /// <summary>
        /// Poses both arms. Scaled elbow and wrist targets are built from the rig's arm length, and
        /// the upper arm is aimed at the elbow landmark with the spine as up. The forearm gets a
        /// local Z rotation equal to the elbow angle. The upper arm is then rolled so the rig
        /// forearm points at the scaled wrist.
        /// </summary>
        private static void SolveHands(HumanoidComponent humanoid, MediaPipeDotsComponent src, bool doSolveAdvanced, bool debugDraw)
        {
            Vector3 hipCenter = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
            Vector3 chestDirection = Vector3.Normalize(Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f) - hipCenter);

            // Rig arm length from the left forearm and hand local offsets, applied to both arms.
            float orginalArmDirLength = humanoid.leftlowerarm.entity.transform.localPosition.Length() + humanoid.lefthand.entity.transform.localPosition.Length();
            float projLeftArmLength = (src.left_elbow - src.left_shoulder).Length() + (src.left_wrist - src.left_elbow).Length();
            float projRightArmLength = (src.right_elbow - src.right_shoulder).Length() + (src.right_wrist - src.right_elbow).Length();

            // Rig-to-landmark ratio; an arm of 0.6 on the rig and 0.3 tracked gives 2.
            float rescaleLeftRatio = orginalArmDirLength / projLeftArmLength;
            float rescaleRightRatio = orginalArmDirLength / projRightArmLength;

            Vector3 rootLeft = humanoid.leftupperarm.entity.transform.position;
            Vector3 rootRight = humanoid.rightupperarm.entity.transform.position;
            // Elbow and wrist targets are the tracked offsets from the shoulder, scaled and placed
            // at the rig's upper-arm bones.
            Vector3 lE = (src.left_elbow - src.left_shoulder) * rescaleLeftRatio + rootLeft;
            Vector3 rE = (src.right_elbow - src.right_shoulder) * rescaleRightRatio + rootRight;
            Vector3 lW = (src.left_wrist - src.left_shoulder) * rescaleLeftRatio + rootLeft;
            Vector3 rW = (src.right_wrist - src.right_shoulder) * rescaleRightRatio + rootRight;

            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("leftUpperArm", rootLeft, lE);
                EntitiesGizmo.DrawLine("rightUpperArm", rootRight, rE);
                EntitiesGizmo.DrawLine("leftLowerArm", lE, lW);
                EntitiesGizmo.DrawLine("rightLowerArm", rE, rW);
            }

            // Left arm
            var upperArmRotation = QuaternionExtensions.LookRotation(src.left_elbow - src.left_shoulder, chestDirection);
            // The left side turns +90° about Y and the right side −90° at the matching step; both
            // apply after the reference rotation.
            humanoid.leftupperarm.entity.transform.SetModelRotation(upperArmRotation * Quaternion.CreateFromAxisAngle(Vector3.UnitY, Mathf.PI / 2f) * humanoid.referencePose.GetRotation(HumanBodyBone.LeftUpperArm));

            Vector3 armDir = -Vector3.Normalize(src.left_shoulder - src.left_elbow);
            Vector3 forearmDir = Vector3.Normalize(src.left_wrist - src.left_elbow);
            // The elbow angle between upper arm and forearm, in degrees, becomes a local rotation
            // about Z, negated on the left and positive on the right. A straight arm gives 0.
            var elbowRotation = AngleAxis(-Vector3Extensions.Angle(armDir, forearmDir), Vector3.UnitZ);
            humanoid.leftlowerarm.entity.transform.SetLocalRotation(elbowRotation);

            // Same roll correction as the legs. The signed angle from the rig forearm to the
            // direction of the wrist target, about the shoulder-to-elbow axis, is premultiplied
            // onto the upper arm's model rotation.
            var v1 = Vector3.Normalize(humanoid.leftlowerarm.entity.transform.position - humanoid.lefthand.entity.transform.position);
            var v2 = Vector3.Normalize(lW - humanoid.leftlowerarm.entity.transform.position);
            var fwd = Vector3.Normalize(humanoid.leftupperarm.entity.transform.position - humanoid.leftlowerarm.entity.transform.position);
            float ang = (-v1).SignedAngle(v2, fwd);
            humanoid.leftupperarm.entity.transform.SetModelRotation(Quaternion.CreateFromAxisAngle(fwd, Mathf.Deg2Rad * ang) * humanoid.leftupperarm.entity.transform.modelRotation);

            // Right arm
            upperArmRotation = QuaternionExtensions.LookRotation(src.right_elbow - src.right_shoulder, chestDirection);
            humanoid.rightupperarm.entity.transform.SetModelRotation(upperArmRotation * Quaternion.CreateFromAxisAngle(Vector3.UnitY, -Mathf.PI / 2f) * humanoid.referencePose.GetRotation(HumanBodyBone.RightUpperArm));

            armDir = -Vector3.Normalize(src.right_shoulder - src.right_elbow);
            forearmDir = Vector3.Normalize(src.right_wrist - src.right_elbow);
            elbowRotation = AngleAxis(Vector3Extensions.Angle(armDir, forearmDir), Vector3.UnitZ);
            humanoid.rightlowerarm.entity.transform.SetLocalRotation(elbowRotation);

            v1 = Vector3.Normalize(humanoid.rightlowerarm.entity.transform.position - humanoid.righthand.entity.transform.position);
            v2 = Vector3.Normalize(rW - humanoid.rightlowerarm.entity.transform.position);
            fwd = Vector3.Normalize(humanoid.rightupperarm.entity.transform.position - humanoid.rightlowerarm.entity.transform.position);
            ang = (-v1).SignedAngle(v2, fwd);
            humanoid.rightupperarm.entity.transform.SetModelRotation(Quaternion.CreateFromAxisAngle(fwd, Mathf.Deg2Rad * ang) * humanoid.rightupperarm.entity.transform.modelRotation);
        }

        /// <summary>
        /// CreateLookAt builds a view matrix from the origin along dir with the given up vector.
        /// Its decomposed rotation is therefore the inverse of a camera orientation looking along
        /// dir. Only the X and Y Euler angles, in radians, are returned.
        /// </summary>
        private static Vector2 SphereCoords(Vector3 dir, Vector3 up)
        {
            Matrix4x4.Decompose(Matrix4x4.CreateLookAt(Vector3.Zero, Vector3.Normalize(dir), up), out _, out var rotation, out _);
            Vector3 euler = rotation.ToEulerRad();
            return new Vector2(euler.X, euler.Y);
        }

        /// <summary>
        /// For each hand whose flag is set, finger landmarks are brought into the hand's space by
        /// inverting its stored matrix. Each finger is curled by BendFinger from its tip-to-base
        /// length, and each proximal bone is then splayed by SpreadFinger. BendFinger gets the
        /// original landmarks, since it only measures their distance. It must run first, because
        /// SpreadFinger builds on the local rotation BendFinger writes.
        /// </summary>
        private static void SolveFingers(HumanoidComponent humanoid, MediaPipeComponent src)
        {
            if (src.doSolveLeftFingers) {
                
                // Inverting the hand matrix maps landmarks into hand space; when the matrix has no
                // inverse, targetSpace comes back filled with NaN.
                Matrix4x4.Invert(src._leftHandTM,  out  var targetSpace);
                Vector3 leftIndexTip =  targetSpace.MultiplyPoint(src.left_hand_index_TIP);
                Vector3 leftMiddleTip =  targetSpace.MultiplyPoint(src.left_hand_middle_TIP);
                Vector3 leftRingTip =  targetSpace.MultiplyPoint(src.left_hand_ring_TIP);
                Vector3 leftPinkyTip =  targetSpace.MultiplyPoint(src.left_hand_pinky_TIP);
                Vector3 leftIndexBase =  targetSpace.MultiplyPoint(src.left_hand_index_CMC);
                Vector3 leftMiddleBase =  targetSpace.MultiplyPoint(src.left_hand_middle_CMC);
                Vector3 leftRingBase =  targetSpace.MultiplyPoint(src.left_hand_ring_CMC);
                Vector3 leftPinkyBase =  targetSpace.MultiplyPoint(src.left_hand_pinky_CMC);

                // The ref length lives on src, so the longest length seen for each finger persists
                // between calls.
                float leftIndexVal = BendFinger(humanoid, HumanBodyBone.LeftIndexProximal, HumanBodyBone.LeftIndexIntermediate, HumanBodyBone.LeftIndexDistal, src.left_hand_index_TIP,  src.left_hand_index_CMC, ref src._refLeftIndexLength);
                BendFinger(humanoid, HumanBodyBone.LeftMiddleProximal, HumanBodyBone.LeftMiddleIntermediate, HumanBodyBone.LeftMiddleDistal, src.left_hand_middle_TIP, src.left_hand_middle_CMC, ref src._refLeftMiddleLength);
                BendFinger(humanoid, HumanBodyBone.LeftRingProximal, HumanBodyBone.LeftRingIntermediate, HumanBodyBone.LeftRingDistal, src.left_hand_ring_TIP,  src.left_hand_ring_CMC, ref src._refLeftRingLength);
                BendFinger(humanoid, HumanBodyBone.LeftLittleProximal, HumanBodyBone.LeftLittleIntermediate, HumanBodyBone.LeftLittleDistal, src.left_hand_pinky_TIP,  src.left_hand_pinky_CMC, ref src._refLeftPinkyLength);

                // All four spread calls receive the index finger's bend value.
                SpreadFinger(humanoid, HumanBodyBone.LeftIndexProximal, leftIndexBase,  leftIndexTip, leftIndexVal);
                SpreadFinger(humanoid, HumanBodyBone.LeftMiddleProximal, leftMiddleBase,  leftMiddleTip, leftIndexVal);
                SpreadFinger(humanoid, HumanBodyBone.LeftRingProximal, leftRingBase,  leftRingTip, leftIndexVal);
                SpreadFinger(humanoid, HumanBodyBone.LeftLittleProximal, leftPinkyBase,  leftPinkyTip, leftIndexVal);
            }
            if (src.doSolveRightFingers) {
                Matrix4x4.Invert(src._rightHandTM, out var targetSpace);
                var rightIndexTip =  targetSpace.MultiplyPoint(src.right_hand_index_TIP);
                var rightMiddleTip =  targetSpace.MultiplyPoint(src.right_hand_middle_TIP);
                var rightRingTip =  targetSpace.MultiplyPoint(src.right_hand_ring_TIP);
                var rightPinkyTip =  targetSpace.MultiplyPoint(src.right_hand_pinky_TIP);
                var rightIndexBase =  targetSpace.MultiplyPoint(src.right_hand_index_CMC);
                var rightMiddleBase =  targetSpace.MultiplyPoint(src.right_hand_middle_CMC);
                var rightRingBase =  targetSpace.MultiplyPoint(src.right_hand_ring_CMC);
                var rightPinkyBase =  targetSpace.MultiplyPoint(src.right_hand_pinky_CMC);

                var rightIndexVal = BendFinger(humanoid, HumanBodyBone.RightIndexProximal, HumanBodyBone.RightIndexIntermediate, HumanBodyBone.RightIndexDistal, src.right_hand_index_TIP, src.right_hand_index_CMC, ref src._refRightIndexLength);
                BendFinger(humanoid, HumanBodyBone.RightMiddleProximal, HumanBodyBone.RightMiddleIntermediate, HumanBodyBone.RightMiddleDistal, src.right_hand_middle_TIP, src.right_hand_middle_CMC, ref src._refRightMiddleLength);
                BendFinger(humanoid, HumanBodyBone.RightRingProximal, HumanBodyBone.RightRingIntermediate, HumanBodyBone.RightRingDistal, src.right_hand_ring_TIP, src.right_hand_ring_CMC, ref src._refRightRingLength);
                BendFinger(humanoid, HumanBodyBone.RightLittleProximal, HumanBodyBone.RightLittleIntermediate, HumanBodyBone.RightLittleDistal, src.right_hand_pinky_TIP, src.right_hand_pinky_CMC, ref src._refRightPinkyLength);
                
                SpreadFinger(humanoid, HumanBodyBone.RightIndexProximal, rightIndexBase, rightIndexTip, rightIndexVal);
                SpreadFinger(humanoid, HumanBodyBone.RightMiddleProximal, rightMiddleBase, rightMiddleTip, rightIndexVal);
                SpreadFinger(humanoid, HumanBodyBone.RightRingProximal, rightRingBase, rightRingTip, rightIndexVal);
                SpreadFinger(humanoid, HumanBodyBone.RightLittleProximal, rightPinkyBase, rightPinkyTip, rightIndexVal);
            }
        }

        /// <summary>
        /// Splays a proximal bone about local Z by the X offset of the tip from the base in hand
        /// space. Offsets of 0 to 0.2 map to 0 to 70 degrees, so a tip 0.1 to the +X side gives
        /// −35°, and equal X gives 0. The rotation is premultiplied onto the current local
        /// rotation, so the bone must have been reset first, as BendFinger does.
        /// </summary>
        private static void SpreadFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone, Vector3 basePos, Vector3 tipPos, float bendValue)
        {
            float angle = 0;
            if (tipPos.X > basePos.X) {
                angle = -Mathf.Rescalef(tipPos.X - basePos.X, 0, 0.2f, 0, 70);
            } else if (tipPos.X < basePos.X) {
                angle = Mathf.Rescalef(basePos.X - tipPos.X, 0, 0.2f, 0, 70);
            }
            
            Quaternion rot = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Mathf.Deg2Rad * angle);
            var finger = humanoid.GetBoneEntity(fingerBone).transform;
            finger.SetLocalRotation(rot * finger.localRotation);
        }
        
        /// <summary>
        /// Curls all three phalanges of a finger by the same angle about local X, replacing their
        /// local rotations, and returns that angle in degrees. refFingerLength keeps the largest
        /// tip-to-base length seen, and a finger shorter than half of it bends. Example: a stored
        /// 0.1 makes straight 0.05, and a current 0.025 gives −90 × 0.5 = −45°. At 0.05 or longer
        /// the angle is 0.
        /// </summary>
        private static float BendFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone1, HumanBodyBone fingerBone2, HumanBodyBone fingerBone3, Vector3 fingerTip, Vector3 fingerBase, ref float? refFingerLength)
        {
            var fingerLength = (fingerTip - fingerBase).Length();
            // The first call stores the current length, and later calls only ever raise it. With a
            // stored length of 0 the threshold is 0 and nothing bends, so the division is never
            // reached.
            if (!refFingerLength.HasValue || refFingerLength < fingerLength) {
                refFingerLength = fingerLength;
            }
            
            var straight = 0.5f * (refFingerLength ?? 1);

            float angle = 0;
            if (fingerLength < straight) {
                angle = -90f * Mathf.Clamp01((straight - fingerLength) / straight);
            }
            Quaternion rot = Quaternion.CreateFromAxisAngle(Vector3.UnitX, Mathf.Deg2Rad * angle);
            humanoid.GetBoneEntity(fingerBone1).transform.SetLocalRotation(rot);
            humanoid.GetBoneEntity(fingerBone2).transform.SetLocalRotation(rot);
            humanoid.GetBoneEntity(fingerBone3).transform.SetLocalRotation(rot);
            return angle;
        }
        
        /// <summary>
        /// Analytic two-bone IK on bare transforms. bone1 is turned so bone1→bone2 points at the
        /// bend point from GetDirectionToBendPoint, then bone2 so bone2→bone3 points at the target.
        /// bendNormal is crossed with the aim to give the bend side. A weight below 1 shortens the
        /// target and scales both rotations toward identity.
        /// </summary>
        public static void IKSolve(TransformComponent bone1 , TransformComponent bone2 , TransformComponent bone3 , Vector3 targetPosition, Vector3 bendNormal, float weight)
        {
            if(weight <= 0) return;
 
            // A weight of 1 keeps the target; 0.5 aims halfway from the current end bone.
            targetPosition = Vector3.Lerp(bone3.position, targetPosition, weight);
            
            Vector3 aimDir = targetPosition - bone1.position;
            float aimLength = aimDir.Length();
            // A zero aim length would make GetDirectionToBendPoint divide by zero, so the bones
            // are left unchanged.
            if(aimLength == 0) return;
            
            float sqrMag1 = (bone2.position - bone1.position).LengthSquared();
            float sqrMag2 = (bone3.position - bone2.position).LengthSquared();
            
            Vector3 bendDir = Vector3.Cross(aimDir, bendNormal);
            Vector3 toBendPoint = GetDirectionToBendPoint(aimDir, aimLength, bendDir, sqrMag1, sqrMag2);
            Quaternion fromTo1 = FromToRotation(bone2.position - bone1.position, toBendPoint);
            
            if(weight < 1) fromTo1 = Quaternion.Lerp(Quaternion.Identity, fromTo1, weight);
            bone1.SetModelRotation(fromTo1 * bone1.rotation);
            
            // Measured after bone1 has been turned, so this rotation starts from the middle
            // joint's new position.
            Quaternion fromTo2 = FromToRotation(bone3.position - bone2.position, targetPosition - bone2.position);
            
            if(weight < 1) fromTo2 = Quaternion.Lerp(Quaternion.Identity, fromTo2, weight);
            bone2.SetModelRotation(fromTo2 * bone2.rotation);
        }
        
        /// <summary>
        /// Same two-bone solve as IKSolve, but addressed by humanoid bone ids and composed with
        /// model rotations; bendDir is used directly as the bend side. A sphere is drawn at
        /// toBendPoint on every call, whatever debug flag the caller holds.
        /// </summary>
        public static void IKSolve2(HumanoidComponent humanoid, HumanBodyBone bone1 , HumanBodyBone bone2, HumanBodyBone bone3, Vector3 targetPosition, Vector3 bendDir, float rollAngle, float weight)
        {
            if(weight <= 0) return;
            
            TransformComponent transform1 = humanoid.GetBoneEntity(bone1).transform;
            TransformComponent transform2= humanoid.GetBoneEntity(bone2).transform;
            TransformComponent transform3= humanoid.GetBoneEntity(bone3).transform;
            
            // Blends the target toward the current end bone; SolveLegs' weight of 0.85 aims 85% of
            // the way.
            targetPosition = Vector3.Lerp(transform3.position, targetPosition, weight);
            
            Vector3 aimDir = targetPosition - transform1.position;
            float aimLength = aimDir.Length();
            if(aimLength == 0) return;
            
            float sqrMag1 = (transform2.position - transform1.position).LengthSquared();
            float sqrMag2 = (transform3.position - transform2.position).LengthSquared();
            
            Vector3 toBendPoint = GetDirectionToBendPoint(aimDir, aimLength, bendDir, sqrMag1, sqrMag2);

            EntitiesGizmo.DrawSphere("toBendPoint", toBendPoint, 0.05f);
            
            Quaternion hipRot = humanoid.hip.entity.transform.localRotation;
            Quaternion fromTo1 = FromToRotation(transform2.position - transform1.position, toBendPoint);
            var eulers = fromTo1.ToEuler();
            if(weight < 1) fromTo1 = Quaternion.Lerp(Quaternion.Identity, fromTo1, weight);

            var eulers2 = fromTo1.ToEuler();
            
            // The first rotation is applied before the second is measured, so fromTo2 sees the
            // middle joint where the first turn left it.
            transform1.SetModelRotation(fromTo1 * transform1.modelRotation);

            Quaternion fromTo2 = FromToRotation(transform3.position - transform2.position, targetPosition - transform2.position);
            var eulers3 = fromTo2.ToEuler();
            if(weight < 1) fromTo2 = Quaternion.Lerp(Quaternion.Identity, fromTo2, weight);
            var eulers4 = fromTo2.ToEuler();
            transform2.SetModelRotation(fromTo2 * transform2.modelRotation);
        }
        
        // Get direction from the start point towards the bend point
        private static Vector3 GetDirectionToBendPoint(Vector3 direction, float directionMag, Vector3 bendDirection, float sqrMag1, float sqrMag2)
        {
            // law of cosines
            float projectDirLength = (directionMag * directionMag + (sqrMag1 - sqrMag2) ) / 2 / directionMag;
            
            // law of pythagoras
            float sqrtArg = (sqrMag1 - projectDirLength * projectDirLength);
            // By the law of cosines, the bend point's distance along the aim is (d² + a² − b²) /
            // 2d, where a and b are the bone lengths; the height then follows from Pythagoras.
            // With a = b = 1 and d = 1 this gives 0.5 and about 0.866. Out of reach, d = 3 gives
            // 1.5 and a negative square-root argument, which the clamp turns into height 0, a
            // straight limb.
            float triangleHeight = (float) Math.Sqrt(Mathf.Clamp(sqrtArg, 0f, float.PositiveInfinity));
            
            // Checked after the division by directionMag; both IK callers return earlier when the
            // aim length is 0.
            if(direction == Vector3.Zero) return Vector3.Zero;
            
            // In the frame looking along direction with bendDirection as up, the bend point sits
            // projectDirLength forward and triangleHeight up. Transforming returns it to the
            // caller's space as an offset from the limb root.
            return Vector3.Transform(new Vector3(0, triangleHeight, projectDirLength),QuaternionExtensions.LookRotation(direction, bendDirection));
        }
        
       
        /// <summary>
        /// Rotates aFrom onto aTo about their cross product by the angle between them. Example:
        /// (1,0,0) to (0,1,0) gives axis (0,0,1) and 90°, the quaternion (0, 0, 0.707, 0.707).
        /// </summary>
        public static Quaternion FromToRotation(Vector3 aFrom, Vector3 aTo)
        { 
            Vector3 axis = Vector3.Cross(aFrom, aTo);
            float angle = Vector3Extensions.Angle(aFrom, aTo);
            // Parallel vectors have no cross product to turn about; MediaPipeDotsConstraint's
            // version handles them.
            if (axis.LengthSquared() == 0f)
                return MediaPipeDotsConstraint.FromToRotation(aFrom, aTo);
            return AngleAxis(angle, Vector3.Normalize(axis));
        }
        
        /// <summary>
        /// Takes the angle in degrees and needs a unit axis. The axis is scaled by the sine of half
        /// the angle, and w is the cosine of half; 180° about Z gives (0, 0, 1, ~0).
        /// </summary>
        public static Quaternion AngleAxis(float aAngle, Vector3 aAxis) {

            float rad = aAngle * Mathf.Deg2Rad * 0.5f;
            aAxis *= (float)Math.Sin(rad);
            return new Quaternion(aAxis.X, aAxis.Y, aAxis.Z, (float) Math.Cos(rad));
        }
        
        /// <summary>
        /// Angle at center between the rays to start and end, in degrees. Start (1,0,0), center at
        /// the origin and end (0,1,0) give 90. A ray of zero length divides by zero and yields NaN.
        /// </summary>
        public static  float Between3Points(Vector3 start, Vector3 center, Vector3 end)
        {
            var from = start - center;
            var to_from = end  - center;
            var d1 = from / from.Magnitude();
            var d2 = to_from / to_from.Magnitude();
            // Rad2Deg converts radians to degrees. The dot product is not clamped, so rounding
            // slightly past 1 makes Acos return NaN.
            return (float)(Math.Acos(Vector3.Dot(d1, d2)) * Mathf.Rad2Deg);
        }
        

        /// <summary>
        /// Resolves the references but writes no transform.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            if(constrainedComponent.GetReferencedComponent(animatables) == null)
                return;
            var dotsComponent = mediaPipeDotsSource.GetReferencedComponent(animatables);
            
            
        }

        /// <summary>
        /// Slot 0 is delegated to the base class, and slot 1 stores the path and animatable key on
        /// mediaPipeDotsSource. Any other index is logged and rejected with false.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    mediaPipeDotsSource.componentPath = componentpath;
                    mediaPipeDotsSource.animatableKey = animatablekey;
                    return true;
                default:
                    _logger.Information($@"Index '{index}' is out of bounds");
                    return false;
            }
        }

        /// <summary>
        /// Mirror of SetComponentReference; for an unknown index both outputs are null and false is
        /// returned.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = mediaPipeDotsSource.componentPath;
                    animatablekey = mediaPipeDotsSource.animatableKey;
                    return true;
                default:
                    _logger.Information($@"Index '{index}' is out of bounds");
                    componentpath = null;
                    animatablekey = null;
                    return false;
            }
        }
        

        /// <summary>
        /// Euler-to-quaternion conversion in XYZ order, computed in double precision, with the X
        /// angle negated. Zero angles give identity; (π, 0, 0) gives (−1, 0, 0, 0), a half turn
        /// about X.
        /// </summary>
        private static Quaternion GetQinXYZ(Vector3 vector)
        {
            double w, x, y, z;
            double c1 = System.Math.Cos(-vector.X / 2);
            double c2 = System.Math.Cos(vector.Y / 2);
            double c3 = System.Math.Cos(vector.Z / 2);
            double s1 = Math.Sin(-vector.X / 2);
            double s2 = Math.Sin(vector.Y / 2);
            double s3 = Math.Sin(vector.Z / 2);
            w = c1 * c2 * c3 - s1 * s2 * s3;
            x = s1 * c2 * c3 + c1 * s2 * s3;
            y = c1 * s2 * c3 - s1 * c2 * s3;
            z = c1 * c2 * s3 + s1 * s2 * c3;

            return new Quaternion( (float) x, (float) y, (float) z,  (float) w);
        }

        /// <summary>
        /// Turns angles expressed in units of π into radians and adds 0.07 rad to the upper leg's
        /// Z, positive for the right leg and negative for the left. An upper-leg X of 0.5 becomes
        /// π/2.
        /// </summary>
        private static (Vector3 kneeVector, Vector3 rotVector) RigLeg(Vector3 upperLeg, Vector3 lowerLeg,
            bool isRight)
        {
            var s = isRight ? 1 : -1;
            
            var kneeVector = new Vector3(upperLeg.X * Mathf.PI, upperLeg.Y * Mathf.PI,
                upperLeg.Z * Mathf.PI + s * 0.07f);
            var rotVector = new Vector3(lowerLeg.X * Mathf.PI, lowerLeg.Y * Mathf.PI, lowerLeg.Z * Mathf.PI);

            return (kneeVector, rotVector);
        }

        /// <summary>
        /// Each component is the planar angle of b − a in one coordinate plane (Z–X, Z–Y and X–Y in
        /// turn), normalized by NormalizeRadians.
        /// </summary>
        private static Vector3 FindRotation(Vector3 a, Vector3 b)
        {
            return new Vector3(
                NormalizeRadians(Find2DAngle( a.Z , a.X, b.Z, b.X)),
                NormalizeRadians(Find2DAngle( a.Z, a.Y, b.Z, b.Y)),
                NormalizeRadians(Find2DAngle( a.X, a.Y, b.X, b.Y))
            );
        }

        /// <summary>
        /// Atan2 of the rise over the run between two 2D points, in radians within −π to π.
        /// </summary>
        private static float Find2DAngle(float a1, float a2, float b1, float b2)
        {
            var yDiff = b2 - a2;
            var xDiff = b1 - a1;
            return (float) Math.Atan2(yDiff, xDiff);
        }
        

        /// <summary>
        /// Folds an angle and divides by π. Small angles pass through, so 0.3 gives about 0.095.
        /// Angles from π/2 up are first reduced by 2π. Results at or below −π/2 are lifted by 2π
        /// and reflected about π, so 3π/4 ends as 0.25.
        /// </summary>
        private static float NormalizeRadians(float radian)
        {
            if (radian >= Math.PI / 2) radian = (float) (radian - 2 * Math.PI);
            if (radian <= -Math.PI / 2)
            {
                radian = (float) (radian + 2 * Math.PI);
                radian = (float) Math.PI - radian;
            }

            return radian / (float) Math.PI;
        }
        
        /// <summary>
        /// Normalized angles of the direction from a to b. xRotation comes from the negated
        /// rotation about X, and yRotation from π/2 minus the angle to the X axis. If a equals b,
        /// the direction is 0/0 and both values are NaN.
        /// </summary>
        private static (float xRotation, float yRotation) GetSphericalCoords(Vector3 a, Vector3 b)
        {
            var xDiff = b.X - a.X;
            var yDiff = b.Y - a.Y;
            var zDiff = b.Z - a.Z;
            var diffVector = new Vector3(xDiff, yDiff, zDiff);

            var scaledSphericalCoordinates = ToSphericalCoords(diffVector / diffVector.Magnitude());
            var xRotation = NormalizeAngle(-scaledSphericalCoordinates.thetaX);
            var yRotation = NormalizeAngle(Mathf.PI / 2 - scaledSphericalCoordinates.phiZY);

            return (xRotation, yRotation);
        }

        /// <summary>
        /// Relative bend between the segments a→b and b→c: the difference of their spherical
        /// angles, normalized to units of π.
        /// </summary>
        private static (float xRotation, float yRotation) GetRelativeSphericalCoords(Vector3 a, Vector3 b, Vector3 c)
        {
            var xDiff = b.X - a.X;
            var yDiff = b.Y - a.Y;
            var zDiff = b.Z - a.Z;
            var diffVector = new Vector3(xDiff, yDiff, zDiff);

            var xDiff2 = c.X - b.X;
            var yDiff2 = c.Y - b.Y;
            var zDiff2 = c.Z - b.Z;
            var diffVector2 = new Vector3(xDiff2, yDiff2, zDiff2);

            var scaledSphericalCoordinate =  diffVector / diffVector.Magnitude();
            var scaledSphericalCoordinate2 =  diffVector2 / diffVector2.Magnitude();
            
            var scaledSphericalCoordinates = ToSphericalCoords(scaledSphericalCoordinate);
            var scaledSphericalCoordinates2 = ToSphericalCoords(scaledSphericalCoordinate2);

            var xDifference = scaledSphericalCoordinates.thetaX - scaledSphericalCoordinates2.thetaX;
            var yDifference = scaledSphericalCoordinates.phiZY - scaledSphericalCoordinates2.phiZY;
            
            var xRotation = NormalizeAngle(xDifference);
            var yRotation = NormalizeAngle(yDifference);

            return (xRotation, yRotation);
        }

        /// <summary>
        /// thetaX is the vector's angle around the X axis, measured in the Y–Z plane from +Y toward
        /// +Z; phiZY is its angle from +X. (0,1,0) gives thetaX 0 and phiZY π/2.
        /// </summary>
        private static (float thetaX, float phiZY) ToSphericalCoords(Vector3 vector)
        {
            var thetaX = (float) Math.Atan2(vector.Z, vector.Y);
            var phiZY = (float) Math.Acos(vector.X / vector.Length());
            return (thetaX, phiZY);
        }
        
        /// <summary>
        /// Wraps into −π..π, then divides by π. C#'s % keeps the sign, so negative inputs wrap
        /// separately: 3π/2 becomes −π/2, then −0.5.
        /// </summary>
        private static float NormalizeAngle(float angleToNormalize)
        {
            var angle = angleToNormalize % (Mathf.PI * 2);
            angle = angle > Mathf.PI ? angle - Mathf.PI * 2 : angle < -Mathf.PI ? Mathf.PI * 2 + angle : angle;
            return angle / Mathf.PI;
        }
        
        /// <summary>
        /// Picks a knee-facing direction for a limb aiming at targetPos. The normal of the current
        /// bend, optionally flipped, is blended with limbAxis as carried by the rotation from the
        /// current end toward the target. The blend favours limbAxis when the limb is near
        /// straight. The result is made perpendicular to the aim and returned as a unit vector.
        /// </summary>
        private static Vector3 CalculateKneeDir(Vector3 defaultKneeDir, Vector3 upperPos, Vector3 lowerPos, Vector3 endPos, 
            Vector3 targetPos, bool flipAxis, Vector3 limbAxis)
            {
                float flipAxisFloat = flipAxis ? -1.0f : 1.0f;
                
                Vector3 kneeLimbDir = upperPos - lowerPos;
                Vector3 endLimbDir = lowerPos - endPos;
                
                Vector3 upperToTarget = (targetPos - upperPos);
                Vector3 upperToEnd = (endPos - upperPos);
               
                // A NaN target, or one closer than about 0.032 to the limb root (squared 0.001),
                // falls back to defaultKneeDir.
                if (float.IsNaN(upperToTarget.X) || upperToTarget.SqrMagnitude() < 0.001f)
                {
                    return defaultKneeDir;
                }
                
                var limbAngle = Vector3Extensions.Angle(kneeLimbDir, endLimbDir);
                // A bend of 15° maps to 0 and 30° to 1; 22.5° gives 0.5.
                var mapped = Mathf.InverseLerp(15, 30, limbAngle);
                // Calculate Knee forward direction
                Vector3 normalizedWithFlip = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(endLimbDir), Vector3.Normalize(kneeLimbDir))) * flipAxisFloat;
                Vector3 appliedLimbAxis = upperToEnd.FromToRotation(upperToTarget).MultiplyWithVector(limbAxis);
                TrianglesFromLengths(upperToTarget.Magnitude(), kneeLimbDir.Magnitude(), endLimbDir.Magnitude());
                
                // If the bend normal points against the limb axis, reflecting it in the plane
                // perpendicular to that axis flips its component along the axis so the two agree.
                if ( Vector3.Dot(normalizedWithFlip, appliedLimbAxis) < 0.0f) normalizedWithFlip = Vector3.Reflect(normalizedWithFlip, appliedLimbAxis);
                
                var kneeDir = Vector3.Normalize(Vector3.Lerp(appliedLimbAxis, normalizedWithFlip, mapped));
                var crossProduct = Vector3.Cross(upperToTarget, kneeDir);
                // OrthoNormalize normalizes upperToTarget and makes crossProduct a unit vector
                // perpendicular to it; the returned vector is the adjusted crossProduct.
                Vector3Extensions.OrthoNormalize(ref upperToTarget, ref crossProduct);
                return crossProduct;
            }
            
        /// <summary>
        /// Interior angles in degrees of a triangle with sides dA, dB and dC, each angle opposite
        /// its side; an input of 5, 3, 4 gives (90, 36.87, 53.13). When the sides can't close, one
        /// angle is set to 180. That is the angle opposite dA if dA is too long, otherwise the one
        /// opposite the longer of dB and dC.
        /// </summary>
        public static Vector3 TrianglesFromLengths(float dA, float dB, float dC)
        {
            if( dB + dC < dA)
            {
                return new Vector3(180.0f, 0.0f, 0.0f);
            }
            if( Mathf.Abs( dC - dB ) > dA)
            {
                if ( dC < dB ) return new Vector3(0.0f, 180.0f, 0.0f);
                return new Vector3(0.0f, 0.0f, 180.0f);
            }
            var angleA =  Angleof(dA, dB, dC);
            var angleB = Angleof(dB, dA, dC);
            return new Vector3(angleA, angleB, 180.0f - angleA - angleB);
        }
        
        /// <summary>
        /// Law of cosines for the angle opposite side A; the clamp keeps rounding just past ±1 from
        /// producing NaN in Acos.
        /// </summary>
        private static float Angleof(float A, float B, float C)
        {
            var result = Mathf.Clamp((B * B + C * C - A * A) / (2 * B * C), -1.0f, 1.0f);
            return (float) (Mathf.Rad2Deg * System.Math.Acos(result));
        }
        
        /// <summary>
        /// Keeps only the Y component and w of the local rotation, a pure twist about Y, and
        /// divides it out to leave the swing. The reference pose's own Y twist is put in its place,
        /// so the bone ends with the rest twist and the current swing. A local rotation with zero Y
        /// and w, such as a half turn about X, normalizes to NaN.
        /// </summary>
        private static void DecomposeRotation(TransformComponent transformComponent, HumanoidComponent humanoid, HumanBodyBone bodyBone)
        {
            var mrot = transformComponent.localRotation;
            mrot.X = 0;
            mrot.Z = 0; 
            mrot = Quaternion.Normalize(mrot);
            var swing = mrot.Invert() * transformComponent.localRotation;
            var refr = humanoid.referencePose.GetRotation(bodyBone); 
            refr.X = 0;
            refr.Z = 0;
            refr = Quaternion.Normalize(refr);
            swing = refr * swing;
            transformComponent.localRotation = swing;
        }
    }
}
