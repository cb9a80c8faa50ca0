/*
 * Poses a humanoid that has a NewtonComponent into a balanced stance built from a BalancedPose
 * preset, writing rotations into either the calibration-space bones or the live bone entities.
 * SetPose builds the preset and applies it in calibration space through UpdateBalancedPose. It
 * then hands the fingers to the glove relations and copies the live fingers' local rotations onto
 * the calibration bones. UpdateBalancedPose works in stages: pelvis and legs, spine, shoulders,
 * arms, then hands, re-syncing calibration transforms between stages when calibration bones are
 * used. Arm placement can use per-bone centre-of-mass weights, and AdjustBalanceStep moves a
 * pose's shin angle one small step per call for the caller to reapply.
 */
using System;
using System.Linq;
using System.Numerics;
using Serilog;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using Entities.Components;
using Entities.Components.Physics;

using Entities.Physics;
using Vector3 = System.Numerics.Vector3;
using Quaternion = System.Numerics.Quaternion;

namespace Entities.Helper
{
    public static class BalancedNewton
    {
        /// <summary>
        /// Sets a balanced pose using the existing Newton calibration.
        /// </summary>
        public static void SetPose(
            NewtonComponent newton,
            BalancedNewtonPose pose = BalancedNewtonPose.TPose,
            float wristSpace = 0f)
        {
            // Calibration bones are always the target here, since the helper passes true for
            // useCalibrationBones and leaves clamping off.
            applyBalancedNewtonPose(newton, pose, wristSpace);
            // Fingers are handled only after the body pose; the copy that follows reads finger
            // rotations from the live entities, not from the calibration set.
            Entities.JalvorixCaptureTools.SensorHub.Smartglove.SmartGlovesNewtonRelations.PoseFingersForCalibration(newton, pose);

            // Copy finger rotations to the calibration bones
            CopyFingerPoseToCalibrationBones(newton);
        }

        

        private static void applyBalancedNewtonPose(
            NewtonComponent newtonComponent,
            BalancedNewtonPose pose,
            float wristSpace = 0f)
        {
            // The object initializer runs after the preset constructor, so the caller's wristSpace
            // replaces the preset's value, which is zero in every preset.
            BalancedPose balancedPose = new BalancedPose(pose)
            {
                wristSpace = wristSpace
            };

            newtonComponent.UpdateBalancedPose(ref balancedPose, true);
        }

        /// <summary>
        /// Treats every bone whose enum value lies between LeftThumbProximal and RightLittleDistal
        /// inclusive as a finger, so it relies on all finger bones sitting in that contiguous range
        /// and on no other bone falling inside it.
        /// </summary>
        private static bool IsHumanBoneFinger(HumanBodyBone bone) =>
            (int)bone >= (int)HumanBodyBone.LeftThumbProximal &&
            (int)bone <= (int)HumanBodyBone.RightLittleDistal;

        /// <summary>
        /// Walks the humanoid's bone map and copies each finger's live local rotation onto its
        /// calibration transform. Non-finger bones and bones without an entity are skipped, and a
        /// single sync runs after the loop rather than once per bone.
        /// </summary>
        private static void CopyFingerPoseToCalibrationBones(NewtonComponent newton)
        {
            foreach (var kvp in newton.humanoidComponent.entitybones)
            {
                var bone = kvp.Key;
                var entityRef = kvp.Value;
                if (!IsHumanBoneFinger(bone)) continue;
                if (entityRef.entity == null) continue;

                var srcTransform = entityRef.entity.transform;

                // Get calibration pose reference for this finger bone
                var calTransform = newton.GetCalibrationPoseTransform(bone);
                // Only rotation is copied; calibration positions stay as they were.
                calTransform.SetLocalRotation(srcTransform.localRotation);
            }

            // Make sure all calibration-space transforms reflect the new set
            newton.SyncAllCalibrationTransforms();
        }



        /// <summary>
        /// Adds one bone's weighted centre of mass into the running sums passed by ref; the caller
        /// divides COMSum by weightSum afterwards. A bone with no entity or no
        /// CenterOfMassComponent adds nothing to either sum. Weight and local offset always come
        /// from the live component; only the frame they are placed in changes.
        /// </summary>
        private static void WeightedCenterOfMass(
            this NewtonComponent newton,
            HumanBodyBone b,
            ref float weightSum,
            ref Vector3 COMSum,
            bool useCalibrationBones)
        {
            // still use the live entity for COM + mass
            var entity = newton.humanoidComponent.GetBoneEntity(b);
            if (entity == null) return;

            var com = entity.GetComponent<CenterOfMassComponent>();
            if (com == null) return;

            if (useCalibrationBones)
            {
                // use calibration-space transform instead of live bone
                ITransform calibBone = BoneTransform(newton, b, useCalibrationBones);

                // Rebuilds the world point from the calibration bone: the local offset is scaled
                // by the bone's uniform scale, rotated into its world frame, then added to its
                // world position. For example, offset (0, 0.1, 0) with scale 2 and identity
                // rotation lands 0.2 above the bone.
                Vector3 comWorld = calibBone.GetWorldPosition() +
                                   NumericsExtension.MultiplyWithVector(calibBone.GetWorldRotation(), com.LocalPosition * calibBone.uniformScale);

                COMSum += comWorld * com.Weight;
            }
            else
            {
                // The live path lets the component report its own world centre of mass.
                COMSum += com.GetCenterOfMass() * com.Weight;
            }

            weightSum += com.Weight;
        }


        /// <summary>
        /// Weighted mean of the upper arm, lower arm and hand centres of mass on one side. If none
        /// of the three contributes, weightSum stays 0 and the division yields NaN components.
        /// </summary>
        private static Vector3 GetArmCenterOfMass(
            this NewtonComponent newton,
            bool rightArm,
            bool useCalibrationBones)
        {
            Vector3 COMSum = Vector3.Zero;
            float weightSum = 0f;

            // Adding 1 to the Left* bones selects the right side, which assumes each Right* bone
            // directly follows its Left* counterpart in HumanBodyBone.
            int i = rightArm ? 1 : 0;

            WeightedCenterOfMass(newton, HumanBodyBone.LeftUpperArm + i, ref weightSum, ref COMSum, useCalibrationBones);
            WeightedCenterOfMass(newton, HumanBodyBone.LeftLowerArm + i, ref weightSum, ref COMSum, useCalibrationBones);
            WeightedCenterOfMass(newton, HumanBodyBone.LeftHand + i, ref weightSum, ref COMSum, useCalibrationBones);

            return COMSum / weightSum;
        }




        /// <summary>
        /// Always returns the live bone's transform, or null when the humanoid has no entity for
        /// that bone; used where the calibration clone must not be read.
        /// </summary>
        private static TransformComponent Bone(
            this NewtonComponent newton,
            HumanBodyBone b)
        {
            return newton.humanoidComponent.GetBoneEntity(b)?.transform;
        }


        /// <summary>
        /// Picks either the calibration-pose transform or the live transform, so UpdateBalancedPose
        /// runs unchanged on either set; the live path yields null when the bone has no entity.
        /// </summary>
        private static ITransform BoneTransform(
            this NewtonComponent newton,
            HumanBodyBone b,
            bool getCalibrationBone)
        {
            if (getCalibrationBone)
            {
                return newton.GetCalibrationPoseTransform(b);
            }

            return newton.humanoidComponent.GetBoneEntity(b)?.transform;
        }


        /// <summary>
        /// Applies a BalancedPose to limbs / spine / arms, with correct ground offset.
        /// Works in calibration-space when useCalibrationBones is set.
        /// </summary>
        public static void UpdateBalancedPose(
            this NewtonComponent newton,
            ref BalancedPose balancedPose,
            bool useCalibrationBones = true,
            bool clampValues = false)
        {
            var root = newton.entity.transform;

            // Never reassigned, so every entityRotation * term below reduces to the rotation on
            // its right, and all world targets are set in fixed world axes.
            Quaternion entityRotation = Quaternion.Identity;

            // Selects the arm-centering path in stage 8 for near-straight elbows: TPose (5) and
            // Download (0) take it, APose (85) does not.
            bool apm = balancedPose.elbowRotation < 20f;

            // ------------------------------------------------------------------
            // 0. Optional value clamping
            // ------------------------------------------------------------------
            if (clampValues)
            {
                // Clamping edits the caller's struct through ref, so clamped values persist; the
                // shin lower bound is the pose's own minShin, 5 for TPose and APose and 0 for
                // Download.
                balancedPose.shinRotation = Mathf.Clamp(balancedPose.shinRotation, balancedPose.minShin, 130f);
                balancedPose.thighBack = Mathf.Clamp(balancedPose.thighBack, -30f, 30f);
                balancedPose.pelvicTilt = Mathf.Clamp(balancedPose.pelvicTilt, -30f, 30f);
                balancedPose.spineBack = Mathf.Clamp(balancedPose.spineBack, -90f, 90f);
            }

            // ------------------------------------------------------------------
            // 1. Grab the bones we need (calibration or real)
            // ------------------------------------------------------------------
            var lUpperArm = BoneTransform(newton, HumanBodyBone.LeftUpperArm, useCalibrationBones);
            var rUpperArm = BoneTransform(newton, HumanBodyBone.RightUpperArm, useCalibrationBones);

            var lFoot = BoneTransform(newton, HumanBodyBone.LeftFoot, useCalibrationBones);
            var rFoot = BoneTransform(newton, HumanBodyBone.RightFoot, useCalibrationBones);

            var lToe = BoneTransform(newton, HumanBodyBone.LeftToes, useCalibrationBones);
            var rToe = BoneTransform(newton, HumanBodyBone.RightToes, useCalibrationBones);

            var lLowerLeg = BoneTransform(newton, HumanBodyBone.LeftLowerLeg, useCalibrationBones);
            var rLowerLeg = BoneTransform(newton, HumanBodyBone.RightLowerLeg, useCalibrationBones);

            var lUpperLeg = BoneTransform(newton, HumanBodyBone.LeftUpperLeg, useCalibrationBones);
            var rUpperLeg = BoneTransform(newton, HumanBodyBone.RightUpperLeg, useCalibrationBones);

            var hips = BoneTransform(newton, HumanBodyBone.Hips, useCalibrationBones);
            var spine = BoneTransform(newton, HumanBodyBone.Spine, useCalibrationBones);
            var chest = BoneTransform(newton, HumanBodyBone.Chest, useCalibrationBones);
            var upperChest = BoneTransform(newton, HumanBodyBone.UpperChest, useCalibrationBones);
            var neck = BoneTransform(newton, HumanBodyBone.Neck, useCalibrationBones);
            var head = BoneTransform(newton, HumanBodyBone.Head, useCalibrationBones);
            var headTop = BoneTransform(newton, HumanBodyBone.HeadTop, useCalibrationBones);

            var lLowerArm = BoneTransform(newton, HumanBodyBone.LeftLowerArm, useCalibrationBones);
            var rLowerArm = BoneTransform(newton, HumanBodyBone.RightLowerArm, useCalibrationBones);

            var lShoulder = BoneTransform(newton, HumanBodyBone.LeftShoulder, useCalibrationBones);
            var rShoulder = BoneTransform(newton, HumanBodyBone.RightShoulder, useCalibrationBones);

            var lHand = BoneTransform(newton, HumanBodyBone.LeftHand, useCalibrationBones);
            var rHand = BoneTransform(newton, HumanBodyBone.RightHand, useCalibrationBones);

            // Live entity for collider/ground calc (must NOT be calibration clone)
            var lFootEntity = Bone(newton, HumanBodyBone.LeftFoot);

            if (useCalibrationBones)
            {
                // Make sure calibration-space animatables are up-to-date
                newton.SyncAllCalibrationTransforms();
            }

            // ----------------------------------------------------------------
            // 2. Compute vertical offset so the feet sit on the ground (Y=0)
            // ----------------------------------------------------------------

            // Collider sits on physics entity's LeftFoot
            var leftLegCollider = lFootEntity.entity.GetComponentWithInterface<ICollider>();
            leftLegCollider?.GetAABB();

            // Without a collider the lowest point falls back to the origin, so leftLegDistance
            // becomes the foot's own world height.
            Vector3 lowest = leftLegCollider?.LowestPoint() ?? Vector3.Zero;
            // Height of the live left foot above its collider's lowest point: a foot at Y 0.09
            // over a collider bottom at 0.01 gives 0.08, which stage 4 adds to the hips height.
            float leftLegDistance = lFootEntity.GetWorldPosition().Y - lowest.Y;

            if (useCalibrationBones)
            {
                newton.SyncAllCalibrationTransforms();
            }

            // -----------------------------------------------------------------
            // 3. Base orientation and pelvis
            // -----------------------------------------------------------------

            Vector3 centerFoot =
                Vector3.Lerp(
                    (lFoot.GetWorldPosition() + rFoot.GetWorldPosition()) / 2f,
                    (lToe.GetWorldPosition() + rToe.GetWorldPosition()) / 2f,
                    balancedPose.FootWeightDistribution);

            // The point lies between the ankle midpoint and the toe midpoint by
            // FootWeightDistribution (0.4 in the standing presets puts it 40% of the way toward
            // the toes) and is flattened onto the Y=0 plane.
            centerFoot.Y = 0f;

            // Feet splay symmetrically: feetOut 5 gives yaws of 175 and 185 degrees for the left
            // and right foot.
            Quaternion leftFootRot =
                entityRotation * NumericsExtension.Euler(90, 180 - balancedPose.feetOut, 0);

            Quaternion rightFootRot =
                entityRotation * NumericsExtension.Euler(90, 180 + balancedPose.feetOut, 0);

            Quaternion toeRot =
                entityRotation * NumericsExtension.Euler(0, 0, 180);

            Vector3 worldForward =
                NumericsExtension.MultiplyWithVector(entityRotation, Vector3.UnitZ);

            // Pelvis / legs / hips / spine

            hips.SetLocalRotation(
                NumericsExtension.Euler(balancedPose.pelvicTilt, 0, 0));

            // Shin and thigh angles are mirrored by sign between sides, so one pose value bends
            // both legs alike.
            lLowerLeg.SetLocalRotation(
                NumericsExtension.Euler(new Vector3(0, 0, balancedPose.shinRotation)));

            rLowerLeg.SetLocalRotation(
                NumericsExtension.Euler(new Vector3(0, 0, -balancedPose.shinRotation)));

            // The roll is applied as a second factor after the base thigh orientation, with the
            // opposite sign on the right.
            lUpperLeg.SetLocalRotation(
                NumericsExtension.Euler(balancedPose.thighOut, 90, balancedPose.thighBack) *
                NumericsExtension.Euler(0, -balancedPose.thighRoll, 0));

            rUpperLeg.SetLocalRotation(
                NumericsExtension.Euler(balancedPose.thighOut, -90, -balancedPose.thighBack) *
                NumericsExtension.Euler(0, balancedPose.thighRoll, 0));

            // Feet get world rotations after the legs are set, so they keep this orientation
            // whatever the leg angles above them.
            lFoot.SetWorldRotation(leftFootRot);
            rFoot.SetWorldRotation(rightFootRot);

            // hipsRot leans the torso by spineBack while offsetting the pelvicTilt already on the
            // hips. With both at zero it equals baseSpine, the hips rotation turned 180 degrees
            // about Z, and the chain stays straight.
            Quaternion hipsRot =
                hips.GetWorldRotation() *
                NumericsExtension.Euler(-balancedPose.spineBack - balancedPose.pelvicTilt, 0, 180);

            Quaternion baseSpine =
                hips.GetWorldRotation() *
                new Quaternion(0, 0, 1, 0);

            // Spine, chest and upper chest take 25, 50 and 75 percent of the way from baseSpine to
            // hipsRot, and the neck takes all of it. This spreads the bend over the chain:
            // spineBack 20 with no tilt puts about 5, 10, 15 and 20 degrees on them.
            spine.SetWorldRotation(
                Quaternion.Lerp(baseSpine, hipsRot, 1f * .25f));

            chest.SetWorldRotation(
                Quaternion.Lerp(baseSpine, hipsRot, 1f * .5f));

            upperChest.SetWorldRotation(
                Quaternion.Lerp(baseSpine, hipsRot, 1f * .75f));

            neck.SetWorldRotation(hipsRot);

            // The head takes two thirds of the way from the neck's rotation to the fixed toeRot,
            // and the head top takes toeRot itself, turning the head back toward a fixed world
            // orientation whatever the lean.
            head.SetWorldRotation(
                Quaternion.Lerp(hipsRot, toeRot, .66f));

            headTop.SetWorldRotation(toeRot);

            // Sync before the foot and hips world positions are read below, since the leg and
            // pelvis rotations have just moved them.
            if (useCalibrationBones)
            {
                newton.SyncAllCalibrationTransforms();
            }

            // -----------------------------------------------------------------
            // 4. Vertical correction: after pelvis/foot, set the pelvis height
            // -----------------------------------------------------------------

            // World center point between feet
            Vector3 legCenterWorld =
                (lFoot.GetWorldPosition() + rFoot.GetWorldPosition()) / 2f;

            // World position of the hips bone
            Vector3 hipsWorld = hips.GetWorldPosition();

            // Hips height over the foot midpoint plus the foot clearance: hips at world Y 0.90,
            // foot midpoint at 0.05 and leftLegDistance 0.08 give 0.93. Setting the whole local
            // position also zeroes the hips' local X and Z.
            float rootY = leftLegDistance + hipsWorld.Y - legCenterWorld.Y;

            hips.SetLocalPosition(
                new Vector3(0, rootY, 0));

            if (useCalibrationBones)
            {
                newton.SyncAllCalibrationTransforms();
            }

            // -----------------------------------------------------------------
            // 5. Shoulders
            // -----------------------------------------------------------------

            lShoulder.SetLocalRotation(
                NumericsExtension.Euler(
                    0,
                    balancedPose.shouldersBack,
                    90 - balancedPose.shouldersUp));

            // The right shoulder mirrors the left: shouldersUp is subtracted from the 90 degree
            // base on each side with flipped signs, and shouldersBack turns each side the opposite
            // way.
            rShoulder.SetLocalRotation(
                NumericsExtension.Euler(
                    0,
                    -balancedPose.shouldersBack,
                    -90 + balancedPose.shouldersUp));

            if (useCalibrationBones)
            {
                newton.SyncAllCalibrationTransforms();
            }

            // -----------------------------------------------------------------
            // 6. Elbows
            // -----------------------------------------------------------------

            lUpperArm.SetWorldRotation(
                NumericsExtension.Euler(90, 90, 0) *
                NumericsExtension.Euler(0, -balancedPose.elbowIn, 0));

            // Upper arms get world rotations from a fixed base plus elbowIn about the arm's Y,
            // mirrored per side; stage 8 rotates them further on either path.
            rUpperArm.SetWorldRotation(
                NumericsExtension.Euler(90, -90, 0) *
                NumericsExtension.Euler(0, balancedPose.elbowIn, 0));

            if (useCalibrationBones)
            {
                newton.SyncAllCalibrationTransforms();
            }

            // -----------------------------------------------------------------
            // 7. Lower arms / wrists
            // -----------------------------------------------------------------

            lLowerArm.SetLocalRotation(
                NumericsExtension.Euler(0, 0, -balancedPose.elbowRotation));

            // elbowRotation bends each forearm about local Z with mirrored sign: 5 degrees in
            // TPose, 85 in APose.
            rLowerArm.SetLocalRotation(
                NumericsExtension.Euler(0, 0, balancedPose.elbowRotation));

            // In local mode the wrists ride along with the forearms through later arm rotations.
            // Otherwise hands are reset to identity now and get world rotations in stage 10, after
            // the arms stop moving.
            if (balancedPose.handsLocal)
            {
                rHand.SetLocalRotation(
                    NumericsExtension.Euler(
                        balancedPose.wristTilt,
                        balancedPose.wristRoll,
                        balancedPose.wristPitch));

                // The left wrist negates roll and pitch to mirror the right.
                lHand.SetLocalRotation(
                    NumericsExtension.Euler(
                        balancedPose.wristTilt,
                        -balancedPose.wristRoll,
                        -balancedPose.wristPitch));
            }
            else
            {
                lHand.SetLocalRotation(Quaternion.Identity);
                rHand.SetLocalRotation(Quaternion.Identity);
            }

            if (useCalibrationBones)
            {
                newton.SyncAllCalibrationTransforms();
            }

            // ------------------------------------------------------------------
            // 8. Arm centering (point arms toward center of mass of arms)
            // ------------------------------------------------------------------
            if (apm)
            {
                // Each arm's centre of mass, measured from its upper-arm joint, gives the
                // direction the arm's mass currently points.
                Vector3 leftArmCom =
                    newton.GetArmCenterOfMass(rightArm: false, useCalibrationBones: useCalibrationBones);
                Vector3 rightArmCom =
                    newton.GetArmCenterOfMass(rightArm: true, useCalibrationBones: useCalibrationBones);

                Vector3 armLeft = leftArmCom - lUpperArm.GetWorldPosition();
                Vector3 armRight = rightArmCom - rUpperArm.GetWorldPosition();

                Quaternion armUp = entityRotation *
                                   NumericsExtension.Euler(-balancedPose.armForward, 0, 0);

                // leftDown is the arm's angle from straight down. Reading the factors right to
                // left, the arm is swung onto the side axis, turned back by armsDown times that
                // angle about the forward axis, then tilted by armForward. For example, armsDown
                // 0.5 with an 80 degree angle turns it by 40.
                float leftDown = Vector3Extensions.Angle(armLeft, -Vector3.UnitY);
                Quaternion leftFromToY =
                    Vector3Extensions.FromToRotation(armLeft,
                        NumericsExtension.MultiplyWithVector(entityRotation, -Vector3.UnitX));

                Quaternion leftDownStart =
                    NumericsExtension.AngleAxis(leftDown * balancedPose.armsDown, worldForward);

                lUpperArm.SetWorldRotation(
                    armUp * leftDownStart * leftFromToY * lUpperArm.GetWorldRotation());

                // The right arm mirrors the left, targeting +X and turning about -worldForward.
                float rightDown = Vector3Extensions.Angle(armRight, -Vector3.UnitY);
                Quaternion rightFromToY =
                    Vector3Extensions.FromToRotation(armRight,
                        NumericsExtension.MultiplyWithVector(entityRotation, Vector3.UnitX));

                Quaternion rightDownStart =
                    NumericsExtension.AngleAxis(rightDown * balancedPose.armsDown, -worldForward);

                rUpperArm.SetWorldRotation(
                    armUp * rightDownStart * rightFromToY * rUpperArm.GetWorldRotation());
            }
            else
            {
                // Without arm centering, each upper arm turns about its own local X (the axis is
                // multiplied on the right) by 90 degrees times armsDown; APose's armsDown 1 gives
                // a full -90.
                lUpperArm.SetWorldRotation(
                    lUpperArm.GetWorldRotation() *
                    NumericsExtension.AngleAxis(-90 * balancedPose.armsDown, Vector3.UnitX));

                rUpperArm.SetWorldRotation(
                    rUpperArm.GetWorldRotation() *
                    NumericsExtension.AngleAxis(-90 * balancedPose.armsDown, Vector3.UnitX));
            }

            // ------------------------------------------------------------------
            // 9. Wrist rotation from arms (optional)
            // ------------------------------------------------------------------
            if (balancedPose.wristSpace > 0)
            {
                // Runs only for a positive wristSpace, which no preset sets, so it comes from the
                // caller, for example through SetPose. The sync makes hand and arm positions
                // reflect stage 8 before they are read.
                if (useCalibrationBones)
                {
                    newton.SyncAllCalibrationTransforms();
                }

                Vector3 currentLeftHand = lHand.GetWorldPosition();
                Vector3 currentRightHand = rHand.GetWorldPosition();
                Vector3 currentLeftUpArm = lUpperArm.GetWorldPosition();

                // Half the surplus of the current hand gap over wristSpace, so how far each hand
                // must move: hands 1.6 apart with wristSpace 0.4 give 0.6 per side. If the hands
                // are already closer than wristSpace the value is negative and the arms swing
                // apart instead.
                float newPoleArmDist =
                    (NumericsExtension.Magnitude(currentRightHand - currentLeftHand) -
                     balancedPose.wristSpace) / 2f;

                // The left hand to upper-arm distance serves as the arm length for both sides.
                float distCurToPole = Vector3.Distance(
                    currentLeftHand,
                    currentLeftUpArm);

                // The angle whose tangent is that gap over the arm length, in degrees; Mathf.Rad2Deg
                // converts from radians. Example: 0.6 over 0.6 gives 45 degrees.
                float polePct = 1f / distCurToPole * newPoleArmDist;
                float angleDist = (float)Math.Atan(polePct) * Mathf.Rad2Deg;

                Quaternion wristAdjust =
                    NumericsExtension.AngleAxis(angleDist, worldForward);

                // The left arm takes the rotation and the right its inverse, so both swing
                // symmetrically about the forward axis.
                lUpperArm.SetWorldRotation(wristAdjust * lUpperArm.GetWorldRotation());
                rUpperArm.SetWorldRotation(
                    Quaternion.Inverse(wristAdjust) * rUpperArm.GetWorldRotation());
            }

            // ------------------------------------------------------------------
            // 10. Hand alignment in world space (non-local hand mode)
            // ------------------------------------------------------------------
            if (!balancedPose.handsLocal)
            {
                // Non-local hands are placed last so their world rotation survives the arm changes
                // above; the ±90 roll offsets and mirrored signs make the two hands symmetric.
                if (useCalibrationBones)
                {
                    newton.SyncAllCalibrationTransforms();
                }

                lHand.SetWorldRotation(
                    entityRotation * NumericsExtension.Euler(
                        balancedPose.wristTilt,
                        -balancedPose.wristRoll - 90,
                        -balancedPose.wristPitch));

                rHand.SetWorldRotation(
                    entityRotation * NumericsExtension.Euler(
                        balancedPose.wristTilt,
                        balancedPose.wristRoll + 90,
                        balancedPose.wristPitch));
            }

            // A final sync so the calibration transforms include the hand rotations just written.
            if (useCalibrationBones)
            {
                newton.SyncAllCalibrationTransforms();
            }
        }


        /// <summary>
        /// Nudges the shin rotation by a small step so that my Center of Mass
        /// moves toward my centerFoot along Z.
        /// </summary>
        /// <param name="newton"></param>
        /// <param name="centerOfMass"></param>
        /// <param name="targetOfGravity">the center of foot</param>
        /// <param name="balancedPose"></param>
        public static void AdjustBalanceStep(
            NewtonComponent newton,
            CenterOfMassComponent centerOfMass,
            Vector3 targetOfGravity,
            ref BalancedPose balancedPose)
        {
            // The centre of mass is moved into the root entity's local frame so the comparison
            // runs along the root's own Z.
            TransformComponent root = newton.entity.transform;

            Vector3 comLocal = root.InverseTransformPoint(centerOfMass.GetCenterOfMass());

            float comDist = Mathf.Abs(Mathf.Abs(comLocal.Z) - Mathf.Abs(targetOfGravity.Z));

            Vector3 leftAnkle = Bone(newton, HumanBodyBone.RightLowerLeg).position;

            Vector3 targetLocal = root.InverseTransformPoint(targetOfGravity);

            // Only the sign of the Z difference matters: each call moves shinRotation by 0.01, and
            // an equal Z counts as ahead and decreases it. Only the struct changes, so the caller
            // must reapply it, for example with UpdateBalancedPose, and call repeatedly for larger
            // corrections.
            if (comLocal.Z < targetLocal.Z)
            {
                balancedPose.shinRotation += 0.01f;
            }
            else
            {
                balancedPose.shinRotation -= 0.01f;
            }
        }

        /// <summary>
        /// Pose parameters read by UpdateBalancedPose, in degrees wherever they feed Euler or
        /// AngleAxis. The struct is changed in place through ref by clamping and by
        /// AdjustBalanceStep.
        /// </summary>
        public struct BalancedPose
        {
            public BalancedNewtonPose pose;

            public float pelvicTilt;

            /// <summary>
            /// Knee bend applied with opposite sign to each lower leg; clamped to minShin..130 when
            /// clamping is on.
            /// </summary>
            public float shinRotation;

            public float thighOut;

            public float thighBack;

            public float thighRoll;

            public float spineBack;

            /// <summary>
            /// A value below 20 selects the arm-centering path in UpdateBalancedPose.
            /// </summary>
            public float elbowRotation;

            public float shouldersBack;

            public float shouldersUp;

            public float wristTilt;

            public float wristPitch;

            public float wristRoll;

            /// <summary>
            /// Target gap between the hands; only a positive value triggers the wrist stage.
            /// </summary>
            public float wristSpace;

            public float feetOut;

            /// <summary>
            /// 0 picks the ankle midpoint and 1 the toe midpoint for centerFoot.
            /// </summary>
            public float FootWeightDistribution;

            public float elbowIn;

            /// <summary>
            /// On the centering path a fraction of the measured down angle, otherwise a multiple of
            /// 90 degrees.
            /// </summary>
            public float armsDown;

            /// <summary>
            /// Chooses local wrist rotations set with the forearms over world rotations set at the
            /// end.
            /// </summary>
            public bool handsLocal;

            /// <summary>
            /// Lower bound for shinRotation, used only when clamping.
            /// </summary>
            public float minShin;

            /// <summary>
            /// Forward tilt of the arms, used only on the arm-centering path.
            /// </summary>
            public float armForward;

            public BalancedPose(BalancedNewtonPose pose)
            {
                this.pose = pose;
                // Download and any unlisted enum value share the all-zero case with handsLocal
                // off, and every case assigns every field. TPose and APose differ only in
                // elbowRotation, elbowIn and armForward.
                switch (pose)
                {
                    case BalancedNewtonPose.Download:
                    default:
                        pelvicTilt = 0;
                        shinRotation = 0;
                        thighOut = 0;
                        thighBack = 0;
                        thighRoll = 0;
                        spineBack = 0;
                        elbowRotation = 0;
                        shouldersBack = 0;
                        shouldersUp = 0;
                        wristTilt = 0;
                        wristPitch = 0;
                        wristRoll = 0;
                        wristSpace = 0;
                        feetOut = 0;
                        FootWeightDistribution = 0f;
                        elbowIn = 0;
                        armsDown = 0;
                        handsLocal = false;
                        minShin = 0f;
                        armForward = 0;
                        break;

                    case BalancedNewtonPose.TPose:
                        pelvicTilt = 0;
                        shinRotation = 5;
                        thighOut = -1f;
                        thighBack = 0f;
                        thighRoll = 0;
                        spineBack = 0;
                        elbowRotation = 5;
                        shouldersBack = 15f;
                        shouldersUp = 0;
                        wristTilt = 0;
                        wristPitch = 0;
                        wristRoll = 0;
                        wristSpace = 0;
                        feetOut = 5f;
                        FootWeightDistribution = .4f;
                        elbowIn = 5f;
                        armsDown = 1f;
                        handsLocal = true;
                        minShin = 5f;
                        armForward = 0f;
                        break;

                    case BalancedNewtonPose.APose:
                        pelvicTilt = 0;
                        shinRotation = 5;
                        thighOut = -1f;
                        thighBack = 0f;
                        thighRoll = 0;
                        spineBack = 0;
                        elbowRotation = 85f;
                        shouldersBack = 15f;
                        shouldersUp = 0;
                        wristTilt = 0;
                        wristPitch = 0;
                        wristRoll = 0;
                        wristSpace = 0;
                        feetOut = 5f;
                        FootWeightDistribution = .4f;
                        elbowIn = 0f;
                        armsDown = 1f;
                        handsLocal = true;
                        minShin = 5f;
                        armForward = 50f;
                        break;
                }
            }
        }
    }
}
