/*
 * Poses a humanoid skeleton from a set of 3D body landmarks. Execute resolves the constrained
 * VisionSkeletonComponent and the VisionLandmarksComponent source, then passes both to Run. Run
 * sets the hip rotation and position, then solves the spine and head, the legs and the arms, in
 * that order. Each stage builds bone frames from landmark differences with cross products and
 * LookRotation, and several stages multiply in the humanoid's reference-pose rotations. The other
 * static helpers compute triangle angles, point projection, rescaling and finger bending from the
 * same kind of landmark data.
 */
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using Serilog;
using Entities.Components;
using MessagePack;
using Entities.Persistence;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Component reference index 0 is the inherited constrainedComponent (the skeleton) and index 1
    /// is visionLandmarksSource, which matches componentCount and the switches in
    /// SetComponentReference and GetComponentReference.
    /// </summary>
    [MessagePackObject(false)]
    public class VisionLandmarksToSkeletonConstraint : ComponentConstraint<VisionSkeletonComponent>
    {
        /// <summary>
        /// This flag is not serialized, so a loaded constraint starts with it false.
        /// </summary>
        [IgnoreMember][ExposedProperty("Debug Draw", false, false)]
        public bool debugDraw = false;

        /// <summary>
        /// The serialized key is "visionDotsSource", not the property name, so renaming the key
        /// would stop existing data from filling this reference.
        /// </summary>
        [Key("visionDotsSource")]
        [ExposedProperty("VisionLandmarksSource", false, false)]
        public ConstraintComponentReference<VisionLandmarksComponent> visionLandmarksSource { get; set; } = new ConstraintComponentReference<VisionLandmarksComponent>();

        [IgnoreMember]
        private readonly ILogger _logger;
        
        [IgnoreMember]
        public override int componentCount => 2; //reference to component(inherited from component constraint) and VisionLandmarksComponent
 
        [IgnoreMember]
        public override string FriendlyName => "VisionLandmarksToSkeleton";
        
        public VisionLandmarksToSkeletonConstraint()
        {
            _logger = Entities.Abstractions.Helper.Logger.GetLogger<VisionLandmarksToSkeletonConstraint>();
        }

        /// <summary>
        /// If either reference fails to resolve, the method returns before changing any transform,
        /// so the skeleton keeps its previous pose.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {
            var targetComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (targetComponent == null){ return;}
            var visionLandmarks = visionLandmarksSource.GetReferencedComponent(animatables);
            if (visionLandmarks == null){ return;}

            Run(visionLandmarks, targetComponent, debugDraw);
        }
        
        /// <summary>
        /// This static flag is shared by every instance and only controls the gizmo lines and text
        /// drawn in KlokLegs.
        /// </summary>
        private static bool DRAW_LEGS_DEBUG = false;

        public static void Run(VisionLandmarksComponent src, VisionSkeletonComponent visionSkeletonComponent, bool debugDraw)
        {
            var humanoid = visionSkeletonComponent.humanoidComponent;
            // Lerp at 0.5 gives the midpoint between the two hips.
            var hip = Vector3.Lerp(src.right_hip, src.left_hip, 0.5f);
            var spine = Vector3.Normalize(Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f) - hip);
            // This is a unit axis pointing from the right hip toward the left hip.
            var rh = Vector3.Normalize(src.left_hip - src.right_hip);
            // Crossing the spine with the hip axis gives a facing direction, and LookRotation
            // turns it into a frame with the spine as the second axis; the reference-pose hip
            // rotation is then composed on top.
            var hRot = Vector3.Cross(spine, rh).LookRotation(spine);
            hRot *= humanoid.referencePose.GetRotation(HumanBodyBone.Hip);
            humanoid.hip.entity.transform.SetModelRotation(hRot);
            // The hip is placed at global_hip with Z negated, which mirrors the landmark depth
            // axis into the model's space.
            humanoid.hip.entity.transform.localPosition = new Vector3(src.global_hip.X, src.global_hip.Y, -src.global_hip.Z);
            SolveSpineAndHead(humanoid, src, debugDraw);
            KlokLegs(humanoid, src, hRot);
            KlokArms(humanoid, src);
        }

        private static void SolveSpineAndHead(HumanoidComponent humanoid, VisionLandmarksComponent src, bool debugDraw)
        {
            var hip = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
            var shoulder = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);
            var spine = Vector3.Normalize(shoulder - hip);
            // The chest frame comes from the spine and the shoulder axis, and it is composed with
            // the reference rotation of the Neck bone.
            var chestRot = Vector3.Cross(Vector3.Normalize(shoulder - hip), Vector3.Normalize(src.left_shoulder - src.right_shoulder)).LookRotation(spine);
            chestRot *= humanoid.referencePose.GetRotation(HumanBodyBone.Neck);
            humanoid.chest.entity.transform.SetModelRotation(chestRot);
            
            // Multiplying by the inverse chest rotation expresses the landmark head rotation
            // relative to the chest.
            var headLocalRotation = Quaternion.Inverse(chestRot) * src.headRotation;
            // The head takes 60% of the relative rotation, and the neck then takes 40% of the
            // head's resulting local rotation, which is roughly 0.6 × 0.4 = 24% of the full turn.
            // The head must be set first because the neck reads it back.
            var h0 = Quaternion.Lerp(Quaternion.Identity, headLocalRotation, 0.6f);
            humanoid.head.entity.transform.SetLocalRotation(h0);
            var rot0 = Quaternion.Lerp(Quaternion.Identity, humanoid.head.entity.transform.localRotation, 0.4f);
            humanoid.neck.entity.transform.localRotation = rot0;
        }
        
        /// <summary>
        /// Projects q onto the line through p1 and p2 by removing the part of v that is
        /// perpendicular to dir. For example, p1=(0,0,0), p2=(2,0,0) and q=(1,3,0) give w2=(0,3,0)
        /// and point=(1,0,0). p1 and p2 must differ, because equal points make the divisor zero.
        /// </summary>
        private static void PointOnLine(ref Vector3 point, Vector3 p1, Vector3 p2, Vector3 q)
        {
            var dir = p2 - p1;
            var v = q - p1;
            var w2 = v - Vector3.Multiply(dir, Vector3.Dot(v, dir) / dir.LengthSquared());
            point = q - w2;
        }

        /// <summary>
        /// Index 0 of each array is the left side and index 1 is the right side.
        /// </summary>
        private static void KlokLegs(HumanoidComponent humanoid, VisionLandmarksComponent src, Quaternion hipRot)
        {
            var arrHip = new[] {src.left_hip, src.right_hip};
            var arrKnee = new[] {src.left_knee, src.right_knee};
            var arrAnkle = new[] {src.left_ankle, src.right_ankle};
            var arrHeel = new[] {src.left_heel, src.right_heel};
            var arrFoot = new[] {src.left_foot_index, src.right_foot_index};
            var arrUpperleg = new[] {humanoid.leftupperleg.entity.transform, humanoid.rightupperleg.entity.transform};
            var arrLowerleg = new[] {humanoid.leftlowerleg.entity.transform, humanoid.rightlowerleg.entity.transform};
            var arrFootRot = new[] {humanoid.leftfoot.entity.transform, humanoid.rightfoot.entity.transform};
            for (var i = 0; i < 2; ++i)
            {
                var hip = arrHip[i];
                var knee = arrKnee[i];
                var ankle = arrAnkle[i];
                var angle = Between3Points(hip, knee, ankle);
                // Maps the knee angle so that 140° gives 0 and 175° gives 1, so the twist
                // correction below applies mainly to nearly straight legs.
                var weight = Mathf.InverseLerpSmoothf(140f, 175f, angle);
                var kh = arrKnee[i] - arrHip[i];
                var ka = arrAnkle[i] - arrKnee[i];
                var faDir = arrFoot[i] - arrHeel[i];
                var hkUpper = arrHeel[i] - arrKnee[i];
                // bn is the normal of the plane through hip, knee and ankle. qr0 and qr1 build the
                // upper and lower leg frames from each bone's reversed direction and that normal.
                var bn = Vector3.Cross(kh, ka);
                var qr0 = Vector3.Cross(bn, -kh).LookRotation(-kh);
                var qr1 = Vector3.Cross(bn, -ka).LookRotation(-ka);
                // The foot frame is built from the heel-to-toe direction and the reversed
                // heel-to-knee direction.
                var qr2 = faDir.LookRotation(-hkUpper);
                var aDir = Vector3.Normalize(Vector3.Cross(bn, hip - ankle));
                var flRot = Quaternion.Identity;
                // The plane contains bn and aDir, and aDir is perpendicular to hip−ankle, so the
                // plane's normal lies along the hip–ankle axis. fa is therefore how far the toe
                // direction turns about that axis away from aDir.
                var plane = Plane.CreateFromVertices(hip, hip + bn, hip + aDir);
                var projected0 = plane.Project(hip + Vector3.Normalize(faDir));
                var projected1 = plane.Project(hip + Vector3.Normalize(aDir));
                var projected2 = plane.Project(hip);
                var fa = Vector3Extensions.SignedAngle(Vector3.Normalize(projected0 - projected2),
                    Vector3.Normalize(projected1 - projected2),
                    plane.Normal);
                
                
                if (DRAW_LEGS_DEBUG)
                {
                    EntitiesGizmo.DrawLine("", projected2, projected0, Color.red);
                    EntitiesGizmo.DrawLine("", projected2, projected1, Color.blue);
                    EntitiesGizmo.DrawText("", hip, $"{fa}");
                }

                // The rotation of fa degrees about the ankle-to-hip axis is scaled by the
                // straightness weight, then applied equally to the upper and lower leg.
                var delta = (fa).AngleAxis(ankle - hip);
                delta = Quaternion.Lerp(Quaternion.Identity, delta, weight);
                arrUpperleg[i].rotation = delta * flRot * qr0;
                arrLowerleg[i].rotation = delta * flRot * qr1;
                // Each upper leg gets an extra 2.5° about its Z axis: −2.5° on the left and +2.5°
                // on the right.
                arrUpperleg[i].Rotate(0f, 0f,i == 1 ? 2.5f : -2.5f);
                // The foot uses qr2 alone, without the twist delta.
                arrFootRot[i].rotation = qr2;
            }
        }
        private static void KlokArms(HumanoidComponent humanoid, VisionLandmarksComponent src)
        {
            // Arms
            var arrShoulder = new[] {src.left_shoulder, src.right_shoulder};
            var arrElbow = new[] {src.left_elbow, src.right_elbow};
            var arrWrist = new[] {src.left_wrist, src.right_wrist};
            var arrPinky = new[] {src.left_pinky, src.right_pinky};
            var arrIndex = new[] {src.left_index, src.right_index};
            var arrShoulderBone = new[] {HumanBodyBone.LeftShoulder, HumanBodyBone.RightShoulder};
            var arrShoulderRot = new[] {humanoid.leftshoulder.entity.transform, humanoid.rightshoulder.entity.transform};
            var arrUpperarmRot = new[]
                {humanoid.leftupperarm.entity.transform, humanoid.rightupperarm.entity.transform};
            var arrLowerarmRot = new[]
                {humanoid.leftlowerarm.entity.transform, humanoid.rightlowerarm.entity.transform};
            var arrHandRot = new[]
                {humanoid.lefthand.entity.transform, humanoid.righthand.entity.transform};
            // −1 for the left side and +1 for the right side, which mirrors the X-axis and Z-axis
            // constants below so that one loop serves both arms.
            var arrHandDir = new[] {-1f, 1f};
            for (var i = 0; i < 2; ++i)
            {
                var refRot = humanoid.referencePose.GetRotation(arrShoulderBone[i]);
                // The shoulder is reset to its reference rotation on each call, so the
                // shoulder-to-arm rotation and the 10% blend below start from the same base
                // instead of building on the previous frame.
                arrShoulderRot[i].localRotation = refRot;
                var upperArm = Vector3.Normalize(arrElbow[i] - arrShoulder[i]);
                var lowerArm = Vector3.Normalize(arrWrist[i] - arrElbow[i]);
                var fullArm = Vector3.Normalize(arrWrist[i] - arrShoulder[i]);
                var handDir = Vector3.Normalize(arrIndex[i] - arrElbow[i]);
                var wristDir = Vector3.Cross(Vector3.Normalize(arrIndex[i] - arrPinky[i]), handDir) * arrHandDir[i];
                var bNormal = Vector3.Cross(upperArm, lowerArm);
                var twistAngle = upperArm.Angle(lowerArm);
                // An elbow angle of 5 maps to 0 and 25 maps to 1; for example, 15 gives 0.5.
                var twisttNorm = Mathf.InverseLerp(5f, 25f, twistAngle);
                // Rotates the shoulder's outward axis onto the shoulder-to-wrist direction.
                // sideDir is the shoulder's downward axis carried by that same rotation.
                var shoulderToArm = arrShoulderRot[i].rotation.MultiplyWithVector(new Vector3(arrHandDir[i], 0f, 0f)).FromToRotation(fullArm);
                var sideDir = shoulderToArm.MultiplyWithVector(arrShoulderRot[i].rotation.MultiplyWithVector(new Vector3(0f, -arrHandDir[i], 0f)));
                // For a nearly straight arm, bNormal is the cross of almost parallel vectors and
                // comes out close to zero, so the side direction is blended toward bNormal only as
                // the elbow bends.
                var rArmDir = Vector3.Lerp(sideDir, bNormal, twisttNorm);
                var upperArmSideRot =
                    (Vector3.Cross(rArmDir, -upperArm).LookRotation(-upperArm)) *
                    NumericsExtension.Euler(180f, 0f, 90f * arrHandDir[i]);
                var lowerArmSideRot =
                    (Vector3.Cross(rArmDir, -lowerArm).LookRotation(-lowerArm)) *
                    NumericsExtension.Euler(180f, 0f, 90f * arrHandDir[i]);

                var lowerArmFrontRot = handDir.LookRotation(wristDir) *
                                       NumericsExtension.Euler(0f, 90f * -arrHandDir[i], 0f);
                
                // The shoulder moves only 10% of the way from its reference rotation toward the
                // upper arm's rotation.
                arrShoulderRot[i].rotation = Quaternion.Lerp(arrShoulderRot[i].rotation, upperArmSideRot, 0.1f);
                arrUpperarmRot[i].rotation = upperArmSideRot;
                arrLowerarmRot[i].rotation = lowerArmSideRot;
                arrHandRot[i].rotation = lowerArmFrontRot;
            }
        }

        /// <summary>
        /// Returns the interior angles in degrees opposite dA, dB and dC. Sides 3, 4 and 5 give
        /// about (36.87, 53.13, 90). Lengths that cannot close a triangle return 180° for the angle
        /// opposite the over-long side.
        /// </summary>
        public static Vector3 TrianglesFromLengths(float dA, float dB, float dC)
        {
            // Reference: http://mathworld.wolfram.com/LawofCosines.html

            if (dB + dC < dA)
            {
                return new Vector3(180f, 0f, 0f);
            }
            if (Mathf.Abs(dC - dB) > dA)
            {
                if (dC < dB)
                {
                    return new Vector3(0f, 180f, 0f);
                }
                return new Vector3(0f, 0f, 180f);
            }
            var angle1 = Angleof(dA, dB, dC);
            var angle2 = Angleof(dB, dA, dC);
            var angle3 = 180f - angle1 - angle2;
            return new Vector3(angle1, angle2, angle3);
        }

        private static float Angleof(float A, float B, float C)
        {
            // The clamp keeps Acos in its domain when rounding pushes the law-of-cosines ratio
            // slightly past ±1.
            var cos = Mathf.Clamp((B * B + C * C - A * A) / (2f * B * C), -1f, 1f);
            // Rad2Deg is 180/π, converting radians to degrees.
            return Mathf.Rad2Deg * (float) Math.Acos(cos);
        }

        /// <summary>
        /// Maps value from the input range to the output range, clamped at both ends. For example,
        /// 5 in 0..10 mapped to 100..200 gives 150, and 15 gives 200.
        /// </summary>
        private static float Rescalef(float value, float minValue, float maxValue, float outMinValue,
            float outMaxValue)
        {
            var norm = Mathf.Clamp01((value - minValue) / (maxValue - minValue));
            return Mathf.Lerp(outMinValue, outMaxValue, norm);
        }

        private static float BendFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone1, HumanBodyBone fingerBone2,
            HumanBodyBone fingerBone3, Vector3 fingerTip, Vector3 fingerBase, ref float? refFingerLength)
        {
            var len = (fingerTip - fingerBase).Length();
            // refFingerLength keeps the longest length seen so far across calls, and bending is
            // measured against it.
            if (!refFingerLength.HasValue || refFingerLength.Value < len) refFingerLength = len;
            var contraction = 0.5f;
            var startThreshold = contraction * refFingerLength ?? 1f;
            var angle = 0f;

            // With a reference of 4 and len 1, the threshold is 2 and the angle is −90 × (1/2) =
            // −45°. A length at or above the threshold leaves the finger straight at 0°.
            if (len < startThreshold)
                angle = -90f * Mathf.Clamp01((startThreshold - len) / startThreshold);

            // All three finger bones get the same local rotation about X.
            var quat = Quaternion.CreateFromAxisAngle(Vector3.UnitX, Mathf.Deg2Rad * angle);
            humanoid.GetBoneEntity(fingerBone1).transform.SetLocalRotation(quat);
            humanoid.GetBoneEntity(fingerBone2).transform.SetLocalRotation(quat);
            humanoid.GetBoneEntity(fingerBone3).transform.SetLocalRotation(quat);
            return angle;
        }

        /// <summary>
        /// Returns the angle at center in degrees, so 180 means the three points lie in a straight
        /// line. Both start and end must differ from center, because each offset is divided by its
        /// length.
        /// </summary>
        public static float Between3Points(Vector3 start, Vector3 center, Vector3 end)
        {
            var p0 = start - center;
            var p1 = end - center;

            var d1 = p1.Magnitude();
            var d0 = p0.Magnitude();

            var v2 = p1 / d1;
            var v1 = p0 / d0;
            // The dot product is clamped to −0.99999..0.9999 before Acos.
            return (float) (Math.Acos(Mathf.Clamp(Vector3.Dot(v1, v2), -0.99999f, 0.9999f)) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// The method returns early if the skeleton does not resolve, and it changes no transform
        /// in either case.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var targetComponent = constrainedComponent.GetReferencedComponent(animatables);
            if (targetComponent == null) return;
            visionLandmarksSource.GetReferencedComponent(animatables);
        }

        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    visionLandmarksSource.componentPath = componentpath;
                    visionLandmarksSource.animatableKey = animatablekey;
                    return true;
                default:
                    // Any index other than 0 or 1 is logged and reported as failure, with nothing
                    // changed.
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = visionLandmarksSource.componentPath;
                    animatablekey = visionLandmarksSource.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    // On failure, both outputs are set to null (the string default) because out
                    // parameters must be assigned.
                    componentpath = default;
                    animatablekey = default;
                    return false;
            }
        }
    }
}
