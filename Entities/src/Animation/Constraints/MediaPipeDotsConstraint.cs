/*
 * Drives a MediaPipeDotsComponent from a MediaPipeComponent's tracked landmarks each time the
 * constraint executes, and also holds static solvers that pose a HumanoidComponent's bones from
 * the same landmark data. Execute resolves both referenced components from the animatables span
 * and stops when either is missing. With freeMovement set it only asks the dots component to draw
 * its lines; otherwise Run copies landmark positions, the global hip and the head rotation, then
 * optionally draws foot-contact discs. The humanoid solvers keep per-source state on the
 * MediaPipeComponent, such as reference head and hand points, hand transforms, reference finger
 * lengths and last knee directions, which is captured on first use and reused on later calls.
 */
using System;
using System.Numerics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Abstractions.Helper;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Persistence;
using Serilog;
using MessagePack;
using EntityTypes.Animation;
using EntityTypes.Color;

namespace Entities.Animation.Constraints
{
    /// <summary>
    /// Keys are given explicitly with Key attributes. Members marked IgnoreMember are skipped by
    /// MessagePack, so only the source reference below is persisted.
    /// </summary>
    [MessagePackObject(false)]
    public class MediaPipeDotsConstraint : ComponentConstraint<MediaPipeDotsComponent>
    {
        /// <summary>
        /// These editor toggles carry IgnoreMember, so they are not serialized, and a freshly
        /// deserialized constraint starts with all of them false.
        /// </summary>
        [IgnoreMember] [ExposedProperty("Debug Draw")]
        public bool debugDraw;
        [IgnoreMember] [ExposedProperty("Lock X")]
        public bool lockX;
        [IgnoreMember] [ExposedProperty("Lock Y")]
        public bool lockY;
        [IgnoreMember] [ExposedProperty("Lock Z")]
        public bool lockZ;
        [IgnoreMember] [ExposedProperty("Solve Head Advanced")]
        public bool doSolveHeadAdvanced;
        [IgnoreMember] [ExposedProperty("Solve Hands Advanced")]
        public bool doSolveHandsAdvanced;
        [IgnoreMember] [ExposedProperty("Free Movement")]
        public bool freeMovement;
        
        /// <summary>
        /// Used only to report component-reference indexes outside the two supported slots.
        /// </summary>
        [IgnoreMember] private readonly ILogger _logger;

        /// <summary>
        /// Matches the two slots handled by Set/GetComponentReference: slot 0 is the constrained
        /// dots component held by the base class, and slot 1 is the MediaPipe source.
        /// </summary>
        [IgnoreMember]
        public override int componentCount => 2;
        
        [IgnoreMember]
        public override string FriendlyName => "MediaPipeDots";

        /// <summary>
        /// The one persisted member. It is initialized to a non-null reference so Execute and
        /// DeExecute can call GetReferencedComponent on it without a null check.
        /// </summary>
        [Key("mediaPipeDots")] [ExposedProperty("MediaPipeDots")]
        public ConstraintComponentReference<MediaPipeComponent> mediaPipeSource { get; set; } =
            new ConstraintComponentReference<MediaPipeComponent>();

        public MediaPipeDotsConstraint()
        {
            _logger = Logger.GetLogger<MediaPipeDotsConstraint>();
        }
        
        /// <summary>
        /// References are resolved again on every call rather than cached, so changing a component
        /// path takes effect on the next execution.
        /// </summary>
        public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
        {
            var constrained = constrainedComponent.GetReferencedComponent(animatables);
            if (constrained == null)
            {
                return;
            }

            var source = mediaPipeSource.GetReferencedComponent(animatables);
            if (source == null)
            {
                return;
            }

            // Free movement bypasses landmark application entirely; the dots component keeps
            // whatever positions it already had and only draws.
            if (freeMovement)
            {
                constrained.DrawLines();
                return;
            }

            // Each locked axis becomes 0 and each free axis 1. For example, only lockY set gives
            // (1, 0, 1).
            Run(source, constrained, new Vector3(lockX ? 0.0f : 1, lockY ? 0 : 1, lockZ ? 0 : 1), doSolveHeadAdvanced,
                doSolveHandsAdvanced, debugDraw);
        }

        /// <summary>
        /// Public and static, so it can be called without a constraint instance. The three Apply
        /// calls copy the source's landmarks, hip and head rotation onto the dots component in that
        /// order.
        /// </summary>
        public static void Run(MediaPipeComponent src, MediaPipeDotsComponent mediaPipeDotsComponent,
            Vector3 lockMult, bool doSolveHeadAdvanced, bool doSolveHandsAdvanced, bool debugDraw)
        {
            mediaPipeDotsComponent.ApplyLandMarksPositions(src.landmarks);
            mediaPipeDotsComponent.ApplyHipPosition(src.global_hip);
            mediaPipeDotsComponent.ApplyHeadRotation(src.headRotation);

            if (debugDraw)
            {
                // Reads the dots component's ankle positions, so it must come after
                // ApplyLandMarksPositions has updated them. The disc radius is 0.15 when the
                // source reports foot contact and 0.07 otherwise.
                EntitiesGizmo.DrawDisc("leftfoot", mediaPipeDotsComponent.left_ankle,
                    src.left_foot_contact ? 0.15f : 0.07f, Quaternion.Identity, Color.blue);
                EntitiesGizmo.DrawDisc("rightfoot", mediaPipeDotsComponent.right_ankle,
                    src.right_foot_contact ? 0.15f : 0.07f, Quaternion.Identity, Color.green);
            }
        }

        /// <summary>
        /// Poses chest, neck and head. The chest's up axis runs from the hip midpoint to the
        /// shoulder midpoint, and its look axis is perpendicular to that and to the shoulder line.
        /// Every solved rotation is post-multiplied by the reference pose of its bone, so results
        /// are relative to the rig's rest orientation. The head uses either a rigid fit of nose and
        /// ear points or a look rotation from the shoulder midpoint to the ear midpoint.
        /// </summary>
        private static void SolveSpineAndHead(HumanoidComponent humanoid, MediaPipeComponent src,
            Vector3 lockMult, bool doSolveAdvanced, bool debugDraw)
        {
            var hipCenter = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
            var shoulderCenter = Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f);
            
            // Hip-to-shoulder distance measured on the rig in world positions, to compare with the
            // landmark distance on the next line.
            var hipToShoulderM = (Vector3.Lerp(humanoid.rightshoulder.entity.transform.position, humanoid.leftshoulder.entity.transform.position, 0.5f) - humanoid.hip.entity.transform.position).Length();

            var hipToShoulderMP = (shoulderCenter - hipCenter).Length();
            
            var spineYDir = Vector3.Normalize(shoulderCenter - hipCenter);
            // Crossing the spine direction with the right-to-left shoulder vector gives an axis
            // perpendicular to both, which serves as the chest's look direction.
            var spineXDir = Vector3.Cross(Vector3.Normalize(shoulderCenter - hipCenter),
                Vector3.Normalize(src.left_shoulder - src.right_shoulder));
            var spineRotation = QuaternionExtensions.LookRotation(spineXDir, spineYDir);
            spineRotation *= humanoid.referencePose.GetRotation(HumanBodyBone.Chest);
            
            humanoid.chest.entity.transform.SetModelRotation(spineRotation);

            var headCenter = Vector3.Lerp(src.left_ear, src.right_ear, 0.5f);
            
            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("headUP", shoulderCenter, headCenter, Color.green);
                EntitiesGizmo.DrawLine("headUP", shoulderCenter, shoulderCenter + spineXDir, Color.blue);
                EntitiesGizmo.DrawLine("headUP", shoulderCenter, hipCenter, Color.red);
            }

            Quaternion tmpHeadRotation, tmpNeckRotation;
            Matrix4x4 modelMatrix = new Matrix4x4();
            if (doSolveAdvanced)
            {
                var paramNeckPoints = new[]
                    {src.face_nose, src.face_left_ear, src.face_right_ear};
                // The first nose/ear triple seen becomes the rest pose. Later head rotations are
                // measured relative to it until _refHeadPoints is set back to null.
                if (src._refHeadPoints == null)
                {
                    src._refHeadPoints = new Vector3[]
                        {src.face_nose, src.face_left_ear, src.face_right_ear};
                }

                Matrix4x4Extensions.ComputeRigidTransform(ref modelMatrix, src._refHeadPoints, paramNeckPoints);
                tmpHeadRotation = Quaternion.CreateFromRotationMatrix(modelMatrix);
            }
            else
            {
                tmpHeadRotation = QuaternionExtensions.LookRotation(
                    Vector3.Cross(headCenter - shoulderCenter,
                        Vector3.Normalize(src.left_shoulder - src.right_shoulder)), headCenter - shoulderCenter);
            }

            // The neck takes most of the head rotation by lerping from identity at 0.9. A 40° head
            // turn gives roughly 36° at the neck, approximately because Quaternion.Lerp is not a
            // slerp.
            tmpNeckRotation = Quaternion.Lerp(Quaternion.Identity, tmpHeadRotation, 0.9f) *
                              humanoid.referencePose.GetRotation(HumanBodyBone.Neck);
            humanoid.neck.entity.transform.SetModelRotation(tmpNeckRotation);

            // The head's reference rotation is applied only after the neck has used the raw head
            // rotation, so the neck factor does not include it.
            tmpHeadRotation *= humanoid.referencePose.GetRotation(HumanBodyBone.Head);
            humanoid.head.entity.transform.SetModelRotation(tmpHeadRotation);


            if (debugDraw)
            {
                var ratio = hipToShoulderMP / hipToShoulderM;
                var basePos = humanoid.hip.entity.transform.position;
                EntitiesGizmo.DrawLine("spine",
                    basePos, shoulderCenter - hipCenter + basePos);
            }
        }

        /// <summary>
        /// Returns the foot of the perpendicular from q onto the line through p1 and p2. Example:
        /// p1=(0,0,0), p2=(2,0,0), q=(1,1,0) gives divid=2/4=0.5, res=(1,0,0) and z=(0,1,0), so the
        /// result is (1,0,0). If p1 equals p2 the division is 0/0 and the result is NaN.
        /// </summary>
        private static Vector3 PointOnLine(Vector3 p1, Vector3 p2, Vector3 q)
        {
            var s = p2 - p1;
            var p1ToQ = q - p1;
            var divid = Vector3.Dot(p1ToQ, s) / s.LengthSquared();
            var res = Vector3.Multiply(s, divid);
            var z = p1ToQ - res;
            return q - z;
        }

        /// <summary>
        /// Scales each source leg to the rig leg length and re-bases it at the rig's thigh. It then
        /// runs two-bone IK toward the scaled ankle with a knee-direction hint, and finally turns
        /// each foot along the heel-to-toe line.
        /// </summary>
        private static void SolveLegs(HumanoidComponent humanoid, MediaPipeComponent src, bool debugDraw)
        {
            // The rig leg length is the lower-leg plus foot local offsets, taken from the left
            // side and used for both legs.
            var legLenth = humanoid.leftlowerleg.entity.transform.localPosition.Length() +
                           humanoid.leftfoot.entity.transform.localPosition.Length();
            var leftLegScale = legLenth / src.GetLeftLegLength();
            var rightLegScale = legLenth / src.GetRightLegLength();
            var leftThighBase = humanoid.leftupperleg.entity.transform.position;
            var rightThighBase = humanoid.rightupperleg.entity.transform.position;

            var leftKnee = (src.left_knee - src.left_hip) * leftLegScale + leftThighBase;
            var rightKnee = (src.right_knee - src.right_hip) * rightLegScale + rightThighBase;
            var leftAnkle = (src.left_ankle - src.left_hip) * leftLegScale + leftThighBase;
            var rightAnkle = (src.right_ankle - src.right_hip) * rightLegScale + rightThighBase;

            // The knee minus its projection on the hip-ankle line gives a unit vector pointing out
            // from that line to the knee, which is the side the knee should bend toward.
            var defaultKneeDir = PointOnLine(src.left_hip, src.left_ankle, src.left_knee);
            defaultKneeDir = Vector3.Normalize(src.left_knee - defaultKneeDir);

            // A dot product near 1 means thigh and shin are almost collinear. The perpendicular
            // then shrinks toward zero and its normalized direction becomes unreliable, so the
            // horizontal toe direction is used instead.
            if (Vector3.Dot(Vector3.Normalize(src.left_knee - src.left_hip),
                    Vector3.Normalize(src.left_heel - src.left_knee)) > 0.95f)
            {
                defaultKneeDir = Vector3.Normalize(new Vector3(
                    src.left_foot_index.X - src.left_ankle.X, 0,
                    src.left_foot_index.Z - src.left_ankle.Z));
                // Moves only 10% from last frame's stored direction toward the toe direction,
                // which smooths the hint while the leg stays straight.
                defaultKneeDir = Vector3.Normalize(Vector3.Lerp(src.lastLeftKneeDir, defaultKneeDir, 0.1f));
            }

            // Stored on every call, bent or straight, so the next straight-leg blend starts from
            // the latest direction.
            src.lastLeftKneeDir = defaultKneeDir;

            // A weight of 0.85 aims the IK at a point 85% of the way from the current foot
            // position to the scaled ankle.
            IKSolve2(humanoid, HumanBodyBone.LeftUpperLeg, HumanBodyBone.LeftLowerLeg, HumanBodyBone.LeftFoot,
                leftAnkle, defaultKneeDir, 0.85f);

            defaultKneeDir = PointOnLine(src.right_hip, src.right_ankle, src.right_knee);
            defaultKneeDir = Vector3.Normalize(src.right_knee - defaultKneeDir);


            if (Vector3.Dot(Vector3.Normalize(src.right_knee - src.right_hip),
                    Vector3.Normalize(src.right_heel - src.right_knee)) > 0.995f)
            {
                defaultKneeDir = Vector3.Normalize(new Vector3(
                    src.right_foot_index.X - src.right_ankle.X, 0,
                    src.right_foot_index.Z - src.right_ankle.Z));
                defaultKneeDir = Vector3.Normalize(Vector3.Lerp(src.lastRightKneeDir, defaultKneeDir, 0.1f));
            }

            src.lastRightKneeDir = defaultKneeDir;

            IKSolve2(humanoid, HumanBodyBone.RightUpperLeg, HumanBodyBone.RightLowerLeg, HumanBodyBone.RightFoot,
                rightAnkle, defaultKneeDir, 0.85f);

            // Looks from heel to toe, with the toe raised by 0.03, and uses ankle-to-knee as up.
            // The result is then composed with the foot's reference rotation.
            var rightFootRot =
                QuaternionExtensions.LookRotation(
                    new Vector3(src.right_foot_index.X, src.right_foot_index.Y + 0.03f, src.right_foot_index.Z) -
                    src.right_heel,
                    src.right_knee - src.right_ankle) *
                humanoid.referencePose.GetRotation(HumanBodyBone.RightFoot);
            humanoid.rightfoot.entity.transform.SetModelRotation(
                rightFootRot);

            var leftFootRot =
                QuaternionExtensions.LookRotation(
                    new Vector3(src.left_foot_index.X, src.left_foot_index.Y + 0.03f, src.left_foot_index.Z) -
                    src.left_heel,
                    src.left_knee - src.left_ankle) *
                humanoid.referencePose.GetRotation(HumanBodyBone.LeftFoot);
            humanoid.leftfoot.entity.transform.SetModelRotation(
                leftFootRot);

            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("leftUpperLeg", leftKnee, leftKnee + src.lastLeftKneeDir);
            }
        }

        /// <summary>
        /// Works on the right-side landmarks. It builds upper-leg angles from the hip-to-knee
        /// spherical coordinates, the hip-knee-ankle relative angles and the planar angle of the
        /// hip line, then writes the upper-leg local rotation as X, then Y, then Z axis-angle
        /// factors converted from radians to degrees.
        /// </summary>
        private static void SolveLegsKalido(HumanoidComponent humanoid, MediaPipeComponent src, bool debugDraw)
        {
            var (rotX, rotY) = GetSphericalCoords(src.right_hip, src.right_knee);
            var (rotY2, rotX2) = GetRelativeSphericalCoords(src.right_hip, src.right_knee, src.right_ankle);
            var twist = FindRotation(src.right_hip, src.left_hip);

            var upperLeg = new Vector3(rotX, rotX2 + (float) Math.PI, rotY + twist.Z);
            var lowerLeg = new Vector3(-Math.Abs(rotY2), 0.0f, 0.0f);
            RigLeg(upperLeg, lowerLeg, true);

            var upperLegTransform =
                humanoid.GetBoneEntity(HumanBodyBone.RightUpperLeg).transform;
            var lowerLegTransform =
                humanoid.GetBoneEntity(HumanBodyBone.RightLowerLeg).transform;
            var footTransform =
                humanoid.GetBoneEntity(HumanBodyBone.RightFoot).transform;

            var rot1 =
                EntityMathematics.Extensions.NumericsExtension.AngleAxis(-upperLeg.X * Mathf.Rad2Deg,
                    new Vector3(1, 0, 0))
                * EntityMathematics.Extensions.NumericsExtension.AngleAxis(upperLeg.Y * Mathf.Rad2Deg,
                    new Vector3(0, 1, 0))
                * EntityMathematics.Extensions.NumericsExtension.AngleAxis(upperLeg.Z * Mathf.Rad2Deg,
                    new Vector3(0, 0, 1)); 


            var rot2 = EntityMathematics.Extensions.NumericsExtension.AngleAxis(lowerLeg.X * Mathf.Rad2Deg,
                new Vector3(0, 0, 1));

            upperLegTransform.SetLocalRotation(rot1);
        }

        /// <summary>
        /// Treats components as fractions of π. It clamps the upper leg to X in [0, 0.5], Y in
        /// ±0.25 and Z in ±0.5, then converts to radians, adding ±0.1 to Z by side. Example:
        /// upperLeg.X=0.8 clamps to 0.5 and gives π/2 ≈ 1.571. The lower leg is scaled without
        /// clamping.
        /// </summary>
        private static (Vector3 upperLeg, Vector3 lowerLeg) RigLeg(Vector3 upperLeg, Vector3 lowerLeg, bool isRight)
        {
            
            var multiplier = isRight ? 1 : -1;

            var ulX = Mathf.Clamp(upperLeg.X, 0, 0.5f) * Mathf.PI;
            var ulY = Mathf.Clamp(upperLeg.Y, -0.25f, 0.25f) * Mathf.PI;
            var ulZ = Mathf.Clamp(upperLeg.Z, -0.5f, 0.5f) * Mathf.PI + multiplier * 0.1f;

            var adjUpperLeg = new Vector3(ulX, ulY, ulZ);
            
            var adjLowerLeg = new Vector3(lowerLeg.X * Mathf.PI, lowerLeg.Y * Mathf.PI,
                lowerLeg.Z * Mathf.PI);
            
            return (adjUpperLeg, adjLowerLeg);
        }

        /// <summary>
        /// Three planar angles from a to b, in the ZX, ZY and XY planes, each converted by
        /// NormalizeRadians into a fraction of π.
        /// </summary>
        private static Vector3 FindRotation(Vector3 a, Vector3 b)
        {
            return new Vector3(NormalizeRadians(Find2DAngle(a.Z, a.X, b.Z, b.X)),
                NormalizeRadians(Find2DAngle(a.Z, a.Y, b.Z, b.Y)),
                NormalizeRadians(Find2DAngle(a.X, a.Y, b.X, b.Y)));
        }

        /// <summary>
        /// Atan2 of the second-coordinate difference over the first, so the result lies in (-π, π].
        /// </summary>
        private static float Find2DAngle(float a1, float a2, float b1, float b2)
        {
            var yDiff = b2 - a2;
            var xDiff = b1 - a1;
            return (float) Math.Atan2(yDiff, xDiff);
        }

        /// <summary>
        /// Folds an angle and returns it as a fraction of π. Example: π/2 becomes -3π/2, then π/2,
        /// then π - π/2 = π/2, giving 0.5. π becomes -π, then π, then 0, giving 0. 0.3 gives about
        /// 0.0955.
        /// </summary>
        private static float NormalizeRadians(float radian)
        {
            if (radian >= Mathf.HalfPI)
                radian -= Mathf.PI * 2;
            if (radian <= -Mathf.HalfPI)
            {
                radian += Mathf.PI * 2;
                radian = Mathf.PI - radian;
            }

            return radian / Mathf.PI;
        }

        /// <summary>
        /// Normalizes both segments and takes the difference of their spherical coordinates. The
        /// second difference is offset by π/2 before wrapping. A zero-length segment divides by
        /// zero and yields NaN.
        /// </summary>
        private static (float, float) GetRelativeSphericalCoords(Vector3 a, Vector3 b, Vector3 c)
        {
            var rel1 = b - a;
            var rel2 = c - b;
            var rel1n = Vector3.Divide(rel1, rel1.Length());
            var rel2n = Vector3.Divide(rel2, rel2.Length());
            var (sc1X, sc1Y) = ToSphericalCoords(rel1n);
            var (sc2X, sc2Y) = ToSphericalCoords(rel2n);
            var rotX = sc1X - sc2X;
            var rotY = (sc1Y - sc2Y);
            var rotXa = NormalizeAngle(rotX);
            var rotYa = NormalizeAngle(rotY + Mathf.HalfPI);
            return (rotXa, rotYa);
        }


        /// <summary>
        /// Returns the negated, wrapped azimuth of a-to-b minus π/2, and the wrapped polar angle as
        /// a fraction of π.
        /// </summary>
        private static (float rotX, float rotY) GetSphericalCoords(Vector3 a, Vector3 b)
        {
            var rel1 = b - a;
            var (sc1X, sc1Y) = ToSphericalCoords(Vector3.Divide(rel1, rel1.Length()));
            var rotXa = NormalizeAngle(-sc1X);
            var rotYa = NormalizeAngle(sc1Y) / Mathf.PI;
            Console.WriteLine(sc1Y*Mathf.Rad2Deg);
            return (NormalizeAngle(-sc1X) - Mathf.HalfPI, rotYa);
        }

        /// <summary>
        /// Gives the azimuth in the XY plane from atan2(Y, X) and the polar angle from +Z via
        /// acos(Z/length). Example: (0,1,0) gives (π/2, π/2).
        /// </summary>
        private static (float, float) ToSphericalCoords(Vector3 vector)
        {
            return ((float) Math.Atan2(vector.Y, vector.X), (float) Math.Acos(vector.Z / vector.Length()));
        }

        /// <summary>
        /// Wraps into (-π, π], then applies % π. Example: 4 stays 4 after % 2π, exceeds π and
        /// becomes about -2.283, which % π leaves unchanged. 7 becomes about 0.717.
        /// </summary>
        private static float NormalizeAngle(float angleToNormalize)
        {
            var rads = angleToNormalize % (Mathf.PI * 2);
            rads = rads > Mathf.PI ? rads - Mathf.PI * 2 : rads < -Mathf.PI ? Mathf.PI * 2 + rads : rads;
            return rads % Mathf.PI;
        }

        /// <summary>
        /// Chooses a bend normal for a two-bone limb. It returns the default when the target is NaN
        /// or closer than about 0.0316 (the square root of 0.001) to the upper joint. Otherwise it
        /// blends between limbAxis rotated by the end-to-target rotation and the limb's current
        /// bend-plane normal, then makes the result perpendicular to the target direction.
        /// </summary>
        private static Vector3 CalculateKneeDir(Vector3 defaultKneeDir,
            Vector3 upperPos,
            Vector3 lowerPos,
            Vector3 endPos,
            Vector3 targetPos,
            bool flipAxis,
            Vector3 limbAxis)
        {
            var axis = flipAxis ? -1f : 1f;
            var aB = upperPos - lowerPos;
            var bC = lowerPos - endPos;
            var aC = targetPos - upperPos;
            var aE = endPos - upperPos;

            // Only the X component is tested for NaN.
            if (float.IsNaN(aC.X) || aC.SqrMagnitude() < 0.001f)
            {
                return defaultKneeDir;
            }

            var angleBCDelta = aB.Angle(bC);
            // With the bend angle between aB and bC, a value of 15 or less gives t=0 (rotated limb
            // axis only), 30 or more gives t=1 (current bend normal only), and 22.5 gives an even
            // blend.
            var t = Mathf.InverseLerp(15, 30, angleBCDelta);
            var cross = Vector3.Normalize(Vector3.Cross(Vector3.Normalize(bC), Vector3.Normalize(aB))) * axis;
            var aER = aE.FromToRotation(aC);
            var tempDir = aER.MultiplyWithVector(limbAxis);
            var unused = TrianglesFromLengths(aC.Magnitude(), aB.Magnitude(), bC.Magnitude());
            // Reflect mirrors cross through the plane perpendicular to tempDir, which flips the
            // sign of its dot with a unit tempDir. This keeps the lerp from passing through
            // opposing directions.
            if (Vector3.Dot(cross, tempDir) < 0f)
            {
                cross = Vector3.Reflect(cross, tempDir);
            }

            var dir = Vector3.Normalize(Vector3.Lerp(tempDir, cross, t));
            var n = Vector3.Cross(aC, dir);
            // OrthoNormalize makes n unit length and perpendicular to aC, and n is the value
            // returned.
            Vector3Extensions.OrthoNormalize(ref aC, ref n);
            return n;
        }

        /// <summary>
        /// Returns the interior angles in degrees opposite sides dA, dB and dC. Impossible
        /// triangles put 180 on the angle opposite the overlong side. Example: 3, 4, 5 gives
        /// acos(0.8)=36.87, acos(0.6)=53.13 and 90.
        /// </summary>
        public static Vector3 TrianglesFromLengths(float dA, float dB, float dC)
        {
            if (dB + dC < dA)
                return new Vector3(180f, 0f, 0f);
            if (Mathf.Abs(dC - dB) > dA)
            {
                return dC < dB ? new Vector3(0f, 180f, 0f) : new Vector3(0f, 0f, 180f);
            }

            var angle1 = Angleof(dA, dB, dC);
            var angle2 = Angleof(dB, dA, dC);
            var angle3 = 180f - angle1 - angle2;
            return new Vector3(angle1, angle2, angle3);
        }

        /// <summary>
        /// Law of cosines for the angle opposite side A. The clamp keeps rounding error from
        /// pushing the cosine outside [-1, 1] before Acos.
        /// </summary>
        private static float Angleof(float A, float B, float C)
        {
            float a = Mathf.Clamp((B * B + C * C - A * A) / (2f * B * C), -1f, 1f);
            return Mathf.Rad2Deg * (float) Math.Acos(a);
        }

        /// <summary>
        /// Keeps the Y-only part of the local rotation by zeroing X and Z and renormalizing, strips
        /// it off to leave the remaining swing, and puts the reference pose's Y-only part in its
        /// place. Example: a pure 30° Y turn leaves identity swing, so the result equals the
        /// reference's Y part. A rotation with zero Y and W normalizes a zero quaternion and gives
        /// NaN.
        /// </summary>
        private static void DecomposeRotation(TransformComponent transformComponent,
            HumanoidComponent humanoidComponent, HumanBodyBone bodyBone)
        {
            var q1 = transformComponent.localRotation;
            q1.X = 0;
            q1.Z = 0;
            q1 = Quaternion.Normalize(q1);
            var q2 = NumericsExtension.Invert(q1) * transformComponent.localRotation;

            var q3 = humanoidComponent.referencePose.GetRotation(bodyBone);
            q3.X = 0;
            q3.Z = 0;
            q3 = Quaternion.Normalize(q3);
            q2 = q3 * q2;

            transformComponent.localRotation = q2;
        }

        /// <summary>
        /// In advanced mode, first fits rigid transforms from each hand's wrist and index/pinky
        /// knuckle triple to the triple captured on first use. The results are stored on src, where
        /// SolveFingers reads them. This runs before the doSolveHands check, so the transforms are
        /// refreshed even when arm solving is off.
        /// </summary>
        private static void SolveHands(HumanoidComponent humanoid, MediaPipeComponent src, bool doSolveAdvanced,
            bool debugDraw)
        {
            if (doSolveAdvanced)
            {
                var paramLeftHandPoints = new Vector3[]
                    {src.right_hand_wrist, src.right_hand_index_CMC, src.right_hand_pinky_CMC};
                if (src._refRightHandPoints == null)
                {
                    src._refRightHandPoints = new Vector3[]
                        {src.right_hand_wrist, src.right_hand_index_CMC, src.right_hand_pinky_CMC};
                }

                Matrix4x4Extensions.ComputeRigidTransform(ref src._rightHandTM, src._refRightHandPoints,
                    paramLeftHandPoints);

                var paramRightHandPoints = new Vector3[]
                    {src.left_hand_wrist, src.left_hand_index_CMC, src.left_hand_pinky_CMC};
                if (src._refLeftHandPoints == null)
                {
                    src._refLeftHandPoints = new Vector3[]
                        {src.left_hand_wrist, src.left_hand_index_CMC, src.left_hand_pinky_CMC};
                }

                Matrix4x4Extensions.ComputeRigidTransform(ref src._leftHandTM, src._refLeftHandPoints,
                    paramRightHandPoints);
            }

            if (!src.doSolveHands)
            {
                return;
            }

            var hipCenter = Vector3.Lerp(src.left_hip, src.right_hip, 0.5f);
            var shoulderDir =
                Vector3.Normalize(Vector3.Lerp(src.left_shoulder, src.right_shoulder, 0.5f) - hipCenter);
            // The rig arm length is the lower-arm plus hand local offsets from the left side, used
            // to scale both arms.
            var armsLenth = humanoid.leftlowerarm.entity.transform.localPosition.Length() +
                            humanoid.lefthand.entity.transform.localPosition.Length();
            var leftArmScale = armsLenth / src.GetLeftHandLength();
            var rightArmScale = armsLenth / src.GetRightHandLength();
            var leftUpperArmBase = humanoid.leftupperarm.entity.transform.position;
            var rightUpperArmBase = humanoid.rightupperarm.entity.transform.position;

            var leftElbow = (src.left_elbow - src.left_shoulder) * leftArmScale + leftUpperArmBase;
            var rightElbow = (src.right_elbow - src.right_shoulder) * rightArmScale + rightUpperArmBase;
            var leftWrist = (src.left_wrist - src.left_shoulder) * leftArmScale + leftUpperArmBase;
            var rightWrist = (src.right_wrist - src.right_shoulder) * rightArmScale + rightUpperArmBase;

            if (debugDraw)
            {
                EntitiesGizmo.DrawLine("leftUpperArm", leftUpperArmBase, leftElbow);
                EntitiesGizmo.DrawLine("rightUpperArm", rightUpperArmBase, rightElbow);
                EntitiesGizmo.DrawLine("leftLowerArm", leftElbow, leftWrist);
                EntitiesGizmo.DrawLine("rightLowerArm", rightElbow, rightWrist);
            }

            // Aims the upper arm along shoulder-to-elbow with the spine direction as up. A quarter
            // turn about Y, positive on the left and negative on the right, is composed with a
            // reference rotation.
            var baseLeftRot = QuaternionExtensions.LookRotation(src.left_elbow - src.left_shoulder, shoulderDir);
            humanoid.leftupperarm.entity.transform.SetModelRotation(baseLeftRot *
                                                                    Quaternion.CreateFromAxisAngle(Vector3.UnitY,
                                                                        Mathf.HalfPI) *
                                                                    humanoid.referencePose.GetRotation(
                                                                        HumanBodyBone.LeftLowerArm));
            // The anchor continues the upper arm past the elbow, so a straight arm gives a zero
            // angle. The elbow is then bent about local Z by that angle, negative on the left and
            // positive on the right.
            var anchor = -Vector3.Normalize(src.left_shoulder - src.left_elbow);
            var dir = Vector3.Normalize(src.left_wrist - src.left_elbow);
            var rotTmp = AngleAxis(-Vector3Extensions.Angle(anchor, dir), Vector3.UnitZ);
            humanoid.leftlowerarm.entity.transform.SetLocalRotation(rotTmp);

            //FIX Upper arm reprojection
            var planeNormal = Vector3.Normalize(humanoid.leftlowerarm.entity.transform.position -
                                                humanoid.lefthand.entity.transform.position);
            // Reads the rig's hand position, so it must follow the lower-arm rotation just set.
            // The upper arm is then spun about its own axis by the signed angle between the rig
            // forearm and the direction to the scaled target wrist.
            dir = Vector3.Normalize(leftWrist - humanoid.leftlowerarm.entity.transform.position);
            var cross = Vector3.Normalize(humanoid.leftupperarm.entity.transform.position -
                                          humanoid.leftlowerarm.entity.transform.position);
            float angle = NumericsExtension.SignedAngle(-planeNormal, dir, cross);
            humanoid.leftupperarm.entity.transform.SetModelRotation(
                Quaternion.CreateFromAxisAngle(cross, Mathf.Deg2Rad * angle) *
                humanoid.leftupperarm.entity.transform.modelRotation);


            var rightBaseRot = QuaternionExtensions.LookRotation(src.right_elbow - src.right_shoulder, shoulderDir);
            humanoid.rightupperarm.entity.transform.SetModelRotation(
                rightBaseRot * Quaternion.CreateFromAxisAngle(Vector3.UnitY, -Mathf.HalfPI) *
                humanoid.referencePose.GetRotation(HumanBodyBone.RightLowerArm));
            anchor = -Vector3.Normalize(src.right_shoulder - src.right_elbow);
            dir = Vector3.Normalize(src.right_wrist - src.right_elbow);
            rotTmp = AngleAxis(Vector3Extensions.Angle(anchor, dir), Vector3.UnitZ);
            humanoid.rightlowerarm.entity.transform.SetLocalRotation(rotTmp);
            planeNormal = Vector3.Normalize(humanoid.rightlowerarm.entity.transform.position -
                                            humanoid.righthand.entity.transform.position);
            dir = Vector3.Normalize(rightWrist - humanoid.rightlowerarm.entity.transform.position);
            cross = Vector3.Normalize(humanoid.rightupperarm.entity.transform.position -
                                      humanoid.rightlowerarm.entity.transform.position);
            angle = NumericsExtension.SignedAngle(-planeNormal, dir, cross);
            humanoid.rightupperarm.entity.transform.SetModelRotation(
                Quaternion.CreateFromAxisAngle(cross, Mathf.Deg2Rad * angle) *
                humanoid.rightupperarm.entity.transform.modelRotation);

            // Basic hand orientation looks along the pinky-to-index knuckle line, with
            // elbow-to-wrist as up, plus a quarter turn about Z.
            var rightHandDir = src.right_index - src.right_pinky;
            var rightHandUp = rightWrist - rightElbow;
            var rightHandRot = QuaternionExtensions.LookRotation(rightHandDir, rightHandUp) *
                               Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Mathf.HalfPI);

            if (doSolveAdvanced)
            {
                // Advanced mode discards the basic rotation and uses the rigid hand transform. It
                // is corrected by the inverse upper-arm reference times the hand reference, with
                // an extra turn about Y.
                rightHandRot = Quaternion.CreateFromRotationMatrix(src._rightHandTM);
                var rightFix = NumericsExtension.Invert(humanoid.referencePose.GetRotation(HumanBodyBone.RightUpperArm)) *
                               humanoid.referencePose.GetRotation(HumanBodyBone.RightHand);
                rightFix = Quaternion.CreateFromAxisAngle(Vector3.UnitY, -90) * rightFix;
                rightHandRot *= rightFix;
            }
            else
            {
                rightHandRot *= humanoid.referencePose.GetRotation(HumanBodyBone.RightHand);
            }

            humanoid.righthand.entity.transform.SetModelRotation(rightHandRot);

            var leftHandDir = src.left_index - src.left_pinky;
            var leftHandUp = leftWrist - leftElbow;
            var leftHandRot = QuaternionExtensions.LookRotation(leftHandDir, leftHandUp) *
                              Quaternion.CreateFromAxisAngle(Vector3.UnitZ, -Mathf.HalfPI);

            if (doSolveAdvanced)
            {
                leftHandRot = Quaternion.CreateFromRotationMatrix(src._leftHandTM);
                var leftFix = NumericsExtension.Invert(humanoid.referencePose.GetRotation(HumanBodyBone.LeftUpperArm)) *
                              humanoid.referencePose.GetRotation(HumanBodyBone.LeftHand);
                leftFix = Quaternion.CreateFromAxisAngle(Vector3.UnitY, 90) * leftFix;
                leftHandRot *= leftFix;
            }
            else
            {
                leftHandRot *= humanoid.referencePose.GetRotation(HumanBodyBone.LeftHand);
            }

            humanoid.lefthand.entity.transform.SetModelRotation(leftHandRot);
        }

        /// <summary>
        /// Decomposes the look-at view matrix toward dir into a rotation and returns its first two
        /// Euler components from ToEulerRad.
        /// </summary>
        private static Vector2 SphereCoords(Vector3 dir, Vector3 up)
        {
            var orientation = QuaternionExtensions.LookRotation(dir, up);
            var orientEuler = NumericsExtension.ToEulerRad(orientation);

            Matrix4x4.Decompose(Matrix4x4.CreateLookAt(Vector3.Zero, Vector3.Normalize(dir), up),
                out var _, out orientation, out var _);

            orientEuler = NumericsExtension.ToEulerRad(orientation);
            return new Vector2(orientEuler.X, orientEuler.Y);
        }

        /// <summary>
        /// Maps landmarks into each hand's fitted frame through the inverse of the transform stored
        /// by SolveHands, so X offsets measure spread across the hand. Bend is computed from world
        /// distances between tip and knuckle. Matrix4x4.Invert fills the inverse with NaN when the
        /// hand transform is singular, so advanced SolveHands must have run first.
        /// </summary>
        private static void SolveFingers(HumanoidComponent humanoid, MediaPipeComponent src)
        {
            if (src.doSolveLeftFingers)
            {
                Matrix4x4.Invert(src._leftHandTM, out var refHandTMinv);

                Vector3 l_indexTip = NumericsExtension.MultiplyPoint(refHandTMinv, src.left_hand_index_TIP);
                Vector3 l_middleTip = NumericsExtension.MultiplyPoint(refHandTMinv, src.left_hand_middle_TIP);
                Vector3 l_ringTip = NumericsExtension.MultiplyPoint(refHandTMinv, src.left_hand_ring_TIP);
                Vector3 l_pinkyTip = NumericsExtension.MultiplyPoint(refHandTMinv, src.left_hand_pinky_TIP);

                Vector3 l_indexCMC = NumericsExtension.MultiplyPoint(refHandTMinv, src.left_hand_index_CMC);
                Vector3 l_middleCMC = NumericsExtension.MultiplyPoint(refHandTMinv, src.left_hand_middle_CMC);
                Vector3 l_ringCMC = NumericsExtension.MultiplyPoint(refHandTMinv, src.left_hand_ring_CMC);
                Vector3 l_pinkyCMC = NumericsExtension.MultiplyPoint(refHandTMinv, src.left_hand_pinky_CMC);

                // Each BendFinger call tracks its own reference length field on src, so the bend
                // scale adapts separately per finger chain and per side.
                var thumbScale = BendFinger(humanoid, HumanBodyBone.LeftThumbProximal, HumanBodyBone.LeftThumbIntermediate,
                    HumanBodyBone.LeftThumbDistal, src.left_hand_index_TIP, src.left_hand_index_CMC,
                    ref src._refLeftIndexLength);
                BendFinger(humanoid, HumanBodyBone.LeftIndexProximal, HumanBodyBone.LeftIndexIntermediate,
                    HumanBodyBone.LeftIndexDistal, src.left_hand_middle_TIP, src.left_hand_middle_CMC,
                    ref src._refLeftMiddleLength);
                BendFinger(humanoid, HumanBodyBone.LeftMiddleProximal, HumanBodyBone.LeftMiddleIntermediate,
                    HumanBodyBone.LeftMiddleDistal, src.left_hand_ring_TIP, src.left_hand_ring_CMC,
                    ref src._refLeftRingLength);
                BendFinger(humanoid, HumanBodyBone.LeftRingProximal, HumanBodyBone.LeftRingIntermediate,
                    HumanBodyBone.LeftRingDistal, src.left_hand_pinky_TIP, src.left_hand_pinky_CMC,
                    ref src._refLeftPinkyLength);

                // Spread rotations compose onto the local rotations BendFinger has just
                // overwritten, so calling BendFinger first keeps the spread from accumulating
                // across calls.
                SpreadFinger(humanoid, HumanBodyBone.LeftThumbProximal, l_indexCMC, l_indexTip, thumbScale);
                SpreadFinger(humanoid, HumanBodyBone.LeftIndexProximal, l_middleCMC, l_middleTip, thumbScale);
                SpreadFinger(humanoid, HumanBodyBone.LeftMiddleProximal, l_ringCMC, l_ringTip, thumbScale);
                SpreadFinger(humanoid, HumanBodyBone.LeftRingProximal, l_pinkyCMC, l_pinkyTip, thumbScale);
            }

            if (src.doSolveRightFingers)
            {
                Matrix4x4.Invert(src._rightHandTM, out var refHandTMinv);

                Vector3 r_indexTip = NumericsExtension.MultiplyPoint(refHandTMinv, src.right_hand_index_TIP);
                Vector3 r_middleTip = NumericsExtension.MultiplyPoint(refHandTMinv, src.right_hand_middle_TIP);
                Vector3 r_ringTip = NumericsExtension.MultiplyPoint(refHandTMinv, src.right_hand_ring_TIP);
                Vector3 r_pinkyTip = NumericsExtension.MultiplyPoint(refHandTMinv, src.right_hand_pinky_TIP);

                Vector3 r_indexCMC = NumericsExtension.MultiplyPoint(refHandTMinv, src.right_hand_index_CMC);
                Vector3 r_middleCMC = NumericsExtension.MultiplyPoint(refHandTMinv, src.right_hand_middle_CMC);
                Vector3 r_ringCMC = NumericsExtension.MultiplyPoint(refHandTMinv, src.right_hand_ring_CMC);
                Vector3 r_pinkyCMC = NumericsExtension.MultiplyPoint(refHandTMinv, src.right_hand_pinky_CMC);

                var thumbScale = BendFinger(humanoid, HumanBodyBone.RightThumbProximal, HumanBodyBone.RightThumbIntermediate,
                    HumanBodyBone.RightThumbDistal, src.right_hand_index_TIP, src.right_hand_index_CMC,
                    ref src._refRightIndexLength);
                BendFinger(humanoid, HumanBodyBone.RightIndexProximal, HumanBodyBone.RightIndexIntermediate,
                    HumanBodyBone.RightIndexDistal, src.right_hand_middle_TIP, src.right_hand_middle_CMC,
                    ref src._refRightMiddleLength);
                BendFinger(humanoid, HumanBodyBone.RightMiddleProximal, HumanBodyBone.RightMiddleIntermediate,
                    HumanBodyBone.RightMiddleDistal, src.right_hand_ring_TIP, src.right_hand_ring_CMC,
                    ref src._refRightRingLength);
                BendFinger(humanoid, HumanBodyBone.RightRingProximal, HumanBodyBone.RightRingIntermediate,
                    HumanBodyBone.RightRingDistal, src.right_hand_pinky_TIP, src.right_hand_pinky_CMC,
                    ref src._refRightPinkyLength);

                SpreadFinger(humanoid, HumanBodyBone.RightThumbProximal, r_indexCMC, r_indexTip, thumbScale);
                SpreadFinger(humanoid, HumanBodyBone.RightIndexProximal, r_middleCMC, r_middleTip, thumbScale);
                SpreadFinger(humanoid, HumanBodyBone.RightMiddleProximal, r_ringCMC, r_ringTip, thumbScale);
                SpreadFinger(humanoid, HumanBodyBone.RightRingProximal, r_pinkyCMC, r_pinkyTip, thumbScale);
            }
        }

        /// <summary>
        /// A tip-to-base X offset of up to 0.2 maps linearly to 0–70°, negative when the tip's X is
        /// greater. Example: an offset of 0.1 gives -35° about Z. The result is pre-multiplied onto
        /// the bone's current local rotation.
        /// </summary>
        private static void SpreadFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone, Vector3 basePos,
            Vector3 tipPos,
            float bendValue)
        {
            var stretchAngle = 0.0f;

            if (tipPos.X > basePos.X)
            {
                stretchAngle = -Rescalef(tipPos.X - basePos.X, 0.0f, 0.2f, 0.0f, 70.0f);
            }
            else if (tipPos.X < basePos.X)
            {
                stretchAngle = Rescalef(basePos.X - tipPos.X, 0.0f, 0.2f, 0.0f, 70.0f);
            }

            var rotationQuaternion =
                Quaternion.CreateFromAxisAngle(Vector3.UnitZ, Mathf.Deg2Rad * stretchAngle);
            var transformComponent =
                humanoid.GetBoneEntity(fingerBone).transform;
            transformComponent.SetLocalRotation( rotationQuaternion*transformComponent.localRotation);
        }

        /// <summary>
        /// Normalizes value into [minValue, maxValue], clamps it to [0, 1] and lerps between the
        /// output bounds. Equal min and max divide by zero.
        /// </summary>
        private static float Rescalef(float value, float minValue, float maxValue, float outMinValue, float outMaxValue)
        {
            var saturate = Mathf.Clamp01((value - minValue) / (maxValue - minValue));
            return Mathf.Lerp(outMinValue, outMaxValue, saturate);
        }

        /// <summary>
        /// The reference length only grows, keeping the longest tip-to-knuckle distance seen.
        /// Bending starts below half of it and reaches -90° at zero length. Example: reference 0.1
        /// and current 0.025 give a threshold of 0.05 and (0.05-0.025)/0.05=0.5, so -45°. All three
        /// joints get this same X rotation, replacing their local rotations.
        /// </summary>
        private static float BendFinger(HumanoidComponent humanoid, HumanBodyBone fingerBone1,
            HumanBodyBone fingerBone2, HumanBodyBone fingerBone3, Vector3 fingerTip, Vector3 fingerBase,
            ref float? refFingerLength)
        {
            var fingerLength = (fingerTip - fingerBase).Length();
            if (!refFingerLength.HasValue || refFingerLength < fingerLength)
                refFingerLength = fingerLength;

            var bendVal = 0.0f;
            var maxBendLength = 0.5f * refFingerLength ?? 1.0f;
            if (fingerLength < maxBendLength)
            {
                bendVal = -90.0f * Mathf.Clamp01((maxBendLength - fingerLength) / maxBendLength);
            }

            var rotationQuaternion =
                Quaternion.CreateFromAxisAngle(Vector3.UnitX, Mathf.Deg2Rad * bendVal);
            humanoid.GetBoneEntity(fingerBone1).transform
                .SetLocalRotation(rotationQuaternion);
            humanoid.GetBoneEntity(fingerBone2).transform
                .SetLocalRotation(rotationQuaternion);
            humanoid.GetBoneEntity(fingerBone3).transform
                .SetLocalRotation(rotationQuaternion);
            return bendVal;
        }

        /// <summary>
        /// Analytic two-bone IK on three transforms. It finds where the middle joint must sit,
        /// using the law of cosines and a bend plane spanned by the target direction and direction
        /// × bendNormal. It then rotates bone1 so bone2 lands there, and rotates bone2 so bone3
        /// points at the target.
        /// </summary>
        public static void IKSolve(TransformComponent bone1, TransformComponent bone2, TransformComponent bone3,
            Vector3 targetPosition, Vector3 bendNormal, float weight)
        {
            if (weight <= 0f)
            {
                return;
            }

            // The weight first blends the target from bone3's current position. For example, 0.5
            // aims halfway, and both rotations are also scaled from identity by the same weight.
            targetPosition = Vector3.Lerp(bone3.position, targetPosition, weight);

            var direction = targetPosition - bone1.position;
            var directionMag = direction.Length();
            // A target at the root gives a zero distance, which GetDirectionToBendPoint divides
            // by, so the call stops here.
            if (directionMag == 0f)
            {
                return;
            }

            var sqrMag1 = (bone2.position - bone1.position).LengthSquared();
            var sqrMag2 = (bone3.position - bone2.position).LengthSquared();

            var dir2 = Vector3.Cross(direction, bendNormal);

            var midpointRelative = GetDirectionToBendPoint(direction, directionMag, dir2, sqrMag1, sqrMag2);

            var bendRotation = FromToRotation(bone2.position - bone1.position, midpointRelative);
            if (weight < 1)
            {
                bendRotation = Quaternion.Lerp(Quaternion.Identity, bendRotation, weight);
            }

            bone1.SetModelRotation(bendRotation * bone1.rotation);

            var tailRotation = FromToRotation(bone3.position - bone2.position, targetPosition - bone2.position);
            if (weight < 1)
            {
                tailRotation = Quaternion.Lerp(Quaternion.Identity, tailRotation, weight);
            }

            bone2.SetModelRotation(tailRotation * bone2.rotation);
        }

        /// <summary>
        /// Same two-bone solve as IKSolve, but bones are looked up on the humanoid, bendDir is
        /// passed straight through as the look-rotation up vector, and model rotations are
        /// composed.
        /// </summary>
        public static void IKSolve2(HumanoidComponent humanoid, HumanBodyBone bone1, HumanBodyBone bone2,
            HumanBodyBone bone3,
            Vector3 targetPosition, Vector3 bendDir, float weight)
        {
            if (weight <= 0f)
            {
                return;
            }

            var transform1 = humanoid.GetBoneEntity(bone1).transform; //upperLeg 
            var transform2 = humanoid.GetBoneEntity(bone2).transform; //lowerLeg
            var transform3 = humanoid.GetBoneEntity(bone3).transform; //foot

            targetPosition = Vector3.Lerp(transform3.position, targetPosition, weight);

            var direction = targetPosition - transform1.position;
            var directionMag = direction.Length();
            if (directionMag == 0f)
            {
                return;
            }

            var sqrMag1 = (transform2.position - transform1.position).LengthSquared();
            var sqrMag2 = (transform3.position - transform2.position).LengthSquared();

            var midpointRelative = GetDirectionToBendPoint(direction, directionMag, bendDir, sqrMag1, sqrMag2);

            var bendRotation = FromToRotation(transform2.position - transform1.position, midpointRelative);
            var t = bendRotation.ToEuler();
            if (weight < 1)
            {
                bendRotation = Quaternion.Lerp(Quaternion.Identity, bendRotation, weight);
            }

            var t2 = bendRotation.ToEuler();
            transform1.SetModelRotation(bendRotation * transform1.modelRotation);

            var tailRotation = FromToRotation(transform3.position - transform2.position, targetPosition - transform2.position);
            var tt = tailRotation.ToEuler();
            if (weight < 1)
            {
                tailRotation = Quaternion.Lerp(Quaternion.Identity, tailRotation, weight);
            }

            var ttt = tailRotation.ToEuler();
            transform2.SetModelRotation(tailRotation * transform2.modelRotation);
        }

        private static Vector3 GetDirectionToBendPoint(Vector3 direction, float directionMag, Vector3 bendDirection,
            float sqrMag1, float sqrMag2)
        {
            // Distance along the root-to-target line to the middle joint's foot point, from the
            // law of cosines: x = (d² + a² - b²) / 2d, with y the perpendicular offset. Example:
            // a=b=1 and d≈1.414 give x≈0.707 and y≈0.707. An unreachable target clamps y to 0,
            // leaving the limb straight.
            var x = (directionMag * directionMag + (sqrMag1 - sqrMag2)) / 2f / directionMag;
            var y = (float) Math.Sqrt(Mathf.Clamp(sqrMag1 - x * x, 0, float.PositiveInfinity));

            if (direction == Vector3.Zero)
            {
                return Vector3.Zero;
            }

            // The local offset (0, y, x) is rotated by LookRotation(direction, bendDirection) into
            // the limb's world frame.
            return Vector3.Transform(new Vector3(0, y, x), QuaternionExtensions.LookRotation(direction, bendDirection));
        }

        /// <summary>
        /// Axis from the cross product and angle in degrees from Vector3Extensions.Angle, both fed
        /// to AngleAxis.
        /// </summary>
        public static Quaternion FromToRotation(Vector3 aFrom, Vector3 aTo)
        {
            Vector3 axis = Vector3.Cross(aFrom, aTo);
            float angle = Vector3Extensions.Angle(aFrom, aTo);
            if (axis.LengthSquared() == 0f)
            {
                // Parallel vectors: no rotation when aligned, otherwise a half turn about any
                // perpendicular axis.
                if (angle < 90f)
                {
                    return Quaternion.Identity;
                }

                // Fallback axis for opposite vectors. Example: aFrom=(1,0,0) and aTo=(-1,0,0) make
                // the cross with UnitX zero, so UnitY gives axis (0,0,1) and a 180° turn about Z.
                axis = Vector3.Cross(aFrom, Vector3.UnitX);
                if (axis.LengthSquared() == 0f)
                {
                    axis = Vector3.Cross(aFrom, Vector3.UnitY);
                }
            }

            return AngleAxis(angle, Vector3.Normalize(axis));
        }

        /// <summary>
        /// Takes degrees and builds the quaternion from half-angle sine and cosine. The axis must
        /// be unit length for a unit quaternion. Example: 90° about Z gives (0, 0, 0.707, 0.707).
        /// </summary>
        public static Quaternion AngleAxis(float aAngle, Vector3 aAxis)
        {
            float rad = aAngle * Mathf.Deg2Rad * 0.5f;
            aAxis *= (float) Math.Sin(rad);
            return new Quaternion(aAxis.X, aAxis.Y, aAxis.Z, (float)Math.Cos(rad));
        }

        /// <summary>
        /// Uses the same reference lookup as Execute and returns early when the constrained
        /// component cannot be resolved.
        /// </summary>
        public override void DeExecute(ReadOnlySpan<BaseAnimatableReference> animatables)
        {
            var constrained = constrainedComponent.GetReferencedComponent(animatables);
            if (constrained == null)
            {
                return;
            }

            mediaPipeSource.GetReferencedComponent(animatables);
        }

        /// <summary>
        /// Slot 0 is delegated to the base class, slot 1 overwrites the source path and key, and
        /// any other index is logged and rejected with false.
        /// </summary>
        public override bool SetComponentReference(int index, string componentpath, string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.SetComponentReference(index, componentpath, animatablekey);
                case 1:
                    mediaPipeSource.componentPath = componentpath;
                    mediaPipeSource.animatableKey = animatablekey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    return false;
            }
        }

        /// <summary>
        /// Every path assigns both out parameters, as C# requires, with null on the rejected-index
        /// path.
        /// </summary>
        public override bool GetComponentReference(int index, out string componentpath, out string animatablekey)
        {
            switch (index)
            {
                case 0:
                    return base.GetComponentReference(index, out componentpath, out animatablekey);
                case 1:
                    componentpath = mediaPipeSource.componentPath;
                    animatablekey = mediaPipeSource.animatableKey;
                    return true;
                default:
                    _logger.Information($"Index '{index}' is out of bounds");
                    componentpath = null;
                    animatablekey = null;
                    return false;
            }
        }
    }
}
