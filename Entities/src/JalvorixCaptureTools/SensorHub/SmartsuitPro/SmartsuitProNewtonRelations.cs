using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Entities.Animation.Constraints;
using Entities.Animation.Keys.RotationalKeys;
using Entities.Animation.Layers;
using Entities.Animation.Actions;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.LiveInput;
using Entities.Components.Physics;
using Entities.Components.Reference;
using Entities.Helper;
using Entities.Persistence;
using Entities.Physics;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.Deformation;
using Serilog;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{

    /// <summary>
    /// This function bundles pose driving the newton based on the smartsuit sensor data.
    /// </summary>
    public static class SmartsuitProNewtonRelations
    {
        // To describe the newton mesh usage for performance.
        public enum NewtonMode
        {
            UNDEFINED,
            FULLPERFORMANCE,
            LEFTHAND,
            RIGHTHAND,
        }

        private const int NEWTON_HUMAN_BONES = 21;

        public static readonly ILogger _logger = Abstractions.Helper.Logger.GetLogger().ForContext(typeof(SmartsuitProNewtonRelations));

        private static Quaternion s_zSpin180 = NumericsExtension.Euler(0, 0, 180); // Offset for hip in SmartsuitPro package

        public static bool IsFootSensor(SmartsuitMCUSensorType sensortype)
        {
            if (sensortype == SmartsuitMCUSensorType.LeftFoot ||
                sensortype == SmartsuitMCUSensorType.RightFoot)
                return true;
            return false;
        }

        public static readonly Dictionary<SmartsuitMCUSensorType, HumanBodyBone> SensorToBoneTypes = new()
        {
            { SmartsuitMCUSensorType.LeftHip, HumanBodyBone.Hips },
            { SmartsuitMCUSensorType.RightHip, HumanBodyBone.Hips },
            { SmartsuitMCUSensorType.LeftChest, HumanBodyBone.Chest },
            { SmartsuitMCUSensorType.RightChest, HumanBodyBone.Chest },
            { SmartsuitMCUSensorType.Head, HumanBodyBone.Head },
            { SmartsuitMCUSensorType.LeftUpperLeg, HumanBodyBone.LeftUpperLeg },
            { SmartsuitMCUSensorType.LeftLowerLeg, HumanBodyBone.LeftLowerLeg },
            { SmartsuitMCUSensorType.LeftFoot, HumanBodyBone.LeftFoot },
            { SmartsuitMCUSensorType.LeftShoulder, HumanBodyBone.LeftShoulder },
            { SmartsuitMCUSensorType.LeftUpperArm, HumanBodyBone.LeftUpperArm },
            { SmartsuitMCUSensorType.LeftLowerArm, HumanBodyBone.LeftLowerArm },
            { SmartsuitMCUSensorType.LeftHand, HumanBodyBone.LeftHand },
            { SmartsuitMCUSensorType.RightUpperLeg, HumanBodyBone.RightUpperLeg },
            { SmartsuitMCUSensorType.RightLowerLeg, HumanBodyBone.RightLowerLeg },
            { SmartsuitMCUSensorType.RightFoot, HumanBodyBone.RightFoot },
            { SmartsuitMCUSensorType.RightShoulder, HumanBodyBone.RightShoulder },
            { SmartsuitMCUSensorType.RightUpperArm, HumanBodyBone.RightUpperArm },
            { SmartsuitMCUSensorType.RightLowerArm, HumanBodyBone.RightLowerArm },
            { SmartsuitMCUSensorType.RightHand, HumanBodyBone.RightHand },
        };

        /// <summary>
        /// A world space pose of the update algorithm of Smartsuit Pro 2 hardware.
        /// </summary>
        /// <param name="smartsuit"></param>
        /// <param name="newton"></param>
        /// <param name="thigh2shinlock"></param>
        /// <param name="SpineUseShoulders"></param>
        public static void PoseNewtonWithSmartsuitProSensors(SmartsuitProComponent smartsuit, NewtonComponent newton, bool thigh2shinlock = false, bool SpineUseShoulders = false)
        {
            if (smartsuit == null || newton == null)
            {
                return;
            }

            HumanoidComponent humanoid = newton.humanoidComponent;
            Dictionary<HumanBodyBone, Quaternion> targetPoses = new();

            Quaternion invert = humanoid.GetBoneEntity(HumanBodyBone.Hips).parent.transform.rotation;

            int hipOverrideCount = 0, chestOverrideCount = 0;

            // Iterate through all sensors once and map sensor rotation to target pose quaternion.
            bool leftHandIsOffline = false;
            bool rightHandIsOffline = false;
            foreach (MCUSensorComponent mcuSensor in smartsuit.GetAllMCUComponents())
            {
                SmartsuitMCUSensorType type = (SmartsuitMCUSensorType)mcuSensor.byteAddr;
                // Every sensor's byte address must be a key of SensorToBoneTypes; an unmapped
                // address throws KeyNotFoundException here rather than being skipped.
                HumanBodyBone bone = SensorToBoneTypes[type];

                if (mcuSensor.isOffline)
                {
                    // we need to know which hand is offline to reset those.
                    if (type == SmartsuitMCUSensorType.LeftHand)
                        leftHandIsOffline = true;
                    if (type == SmartsuitMCUSensorType.RightHand)
                        rightHandIsOffline = true;
                }

                Quaternion pose = mcuSensor.GetWorldBoneTransformRotation();

                // two sensors mapped to hip
                if (bone == HumanBodyBone.Hips)
                {
                    hipOverrideCount++;
                    // Running mean of the two hip sensors: the second sample is blended with
                    // weight 1/2, so both end up weighted equally. A third sensor would get weight
                    // 1/3.
                    if (hipOverrideCount > 1)
                    {
                        // interpolate
                        pose = Quaternion.Lerp(targetPoses[bone], pose, 1f / hipOverrideCount);
                    }
                }

                // two sensors mapped to chest
                if (bone == HumanBodyBone.Chest)
                {
                    // Same running mean as the hips, for the two chest sensors.
                    chestOverrideCount++;
                    if (chestOverrideCount > 1)
                    {
                        // interpolate
                        pose = Quaternion.Lerp(targetPoses[bone], pose, 1f / chestOverrideCount);
                    }
                }
                // Later sensors overwrite earlier ones for the same bone; only hips and chest are
                // blended, every other bone keeps the last sensor seen.
                targetPoses[bone] = pose;
            }

            // if no hip sensors are present we work around it simply
            if (hipOverrideCount == 0 && chestOverrideCount > 0)
            {
                // The 180 degree Z spin matches the hip offset of this suit, so the chest reading
                // is turned into hip space before its axes are read.
                Quaternion inversedChest = targetPoses[HumanBodyBone.Chest] * s_zSpin180;
                Vector3 forward = inversedChest.MultiplyWithVector(Vector3.UnitX).ProjectOnPlane(Vector3.UnitY);
                Vector3 up = inversedChest.MultiplyWithVector(Vector3.UnitZ);
                // pretty bad, had to awkwardly correct a little because shoulder calibration fixes it one way and sensor set the other way.
                // this might be a necessary step in the root Calibration maybe this is the best place for now.
                // the difference needed is 11 degrees.
                up.Y *= 0.5f;
                targetPoses[HumanBodyBone.Hips] = QuaternionExtensions.LookRotation(
                    up, // same way for all intents and purposes pointed right
                    Vector3.Lerp(Vector3.UnitY, Vector3.Cross(up, forward), 0.5f)); // roughly in between the angle between up and f.orward projection on y is where it should be. best thing is to modify the calibration to the way itl be so less of the correcting calculations we want to avoid.
                // hips are set now set upper legs
                HumanBodyBone[] overrides = { HumanBodyBone.LeftUpperLeg, HumanBodyBone.RightUpperLeg };
                // Flattening up to the horizontal plane makes the legs face the torso's heading
                // without taking on its pitch.
                up.Y = 0;
                for (int i = 0; i < overrides.Length; i++)
                {
                    Entities.Entity entity = humanoid.GetBoneEntity(overrides[i]);
                    if (entity != null)
                    {
                        // assume relaxed and use its orientation to set it to that direction properly.
                        targetPoses[overrides[i]] = QuaternionExtensions.LookRotation(up, Vector3.UnitY) *
                                                    entity.transform.rotation;
                    }
                }
            }

            // Requires both shoulder and chest entries in targetPoses; a suit missing any of those
            // three sensors throws here.
            if (SpineUseShoulders)
            {
                Vector3 leftShoulderRoot = targetPoses[HumanBodyBone.LeftShoulder].MultiplyWithVector(new Vector3(0, 1, 0));
                Vector3 rightShoulderRoot = targetPoses[HumanBodyBone.RightShoulder].MultiplyWithVector(new Vector3(0, 1, 0));
                Vector3 chestRoot = targetPoses[HumanBodyBone.Chest].MultiplyWithVector(new Vector3(0, 1, 0));

                // The chest forward is the cross product of chest up and the shoulder-to-shoulder
                // line, so the chest yaw follows the shoulders rather than the chest sensors
                // alone.
                Quaternion targetChestPose = QuaternionExtensions.LookRotation(Vector3.Normalize(Vector3.Cross(chestRoot, leftShoulderRoot - rightShoulderRoot)),
                    chestRoot);
                targetPoses[HumanBodyBone.Chest] = targetChestPose;
                // Each shoulder is rebuilt from the new chest, turned so its side axis points
                // along the shoulder sensor's up, plus a fixed 90 degree roll (negative on the
                // right) to match the bone's rest axes.
                targetPoses[HumanBodyBone.LeftShoulder] =
                    Vector3Extensions.FromToRotation(targetChestPose.MultiplyWithVector(-Vector3.UnitX), leftShoulderRoot) * targetChestPose * NumericsExtension.Euler(0, 0, 90);
                targetPoses[HumanBodyBone.RightShoulder] =
                    Vector3Extensions.FromToRotation(targetChestPose.MultiplyWithVector(Vector3.UnitX), rightShoulderRoot) * targetChestPose * NumericsExtension.Euler(0, 0, -90);
            }

            // Needs upper and lower leg entries on both sides, otherwise throws
            // KeyNotFoundException.
            if (thigh2shinlock)
            {
                // The thigh is turned so its Z axis lines up with the shin's Z, which removes
                // twist between the two and leaves them acting as a hinge.
                targetPoses[HumanBodyBone.LeftUpperLeg] = HingeOn(targetPoses[HumanBodyBone.LeftUpperLeg],
                    targetPoses[HumanBodyBone.LeftLowerLeg]);
                targetPoses[HumanBodyBone.RightUpperLeg] = HingeOn(targetPoses[HumanBodyBone.RightUpperLeg],
                    targetPoses[HumanBodyBone.RightLowerLeg]);
            }

            // Map target pose to humanoid bones
            foreach (KeyValuePair<HumanBodyBone, Quaternion> kvp in targetPoses)
            {
                Entity newtonEntity = humanoid.GetBoneEntity(kvp.Key);
                if (newtonEntity != null)
                {
                    // The chest case also drives the three spine bones between hips and chest;
                    // they are set before the chest itself is written below.
                    if (kvp.Key == HumanBodyBone.Chest)
                    {
                        // Hip pose with the same 180 degree Z offset used for the chest, so both
                        // ends of the blend are in the same frame.
                        Quaternion inversedChest = targetPoses[HumanBodyBone.Hips] * s_zSpin180;
                        Quaternion chest = targetPoses[HumanBodyBone.Chest];

                        // spine spreading manipulation, until withheld proper calibration
                        Entity spine1 = humanoid.GetBoneEntity(HumanBodyBone.Spine);
                        Entity spine2 = humanoid.GetBoneEntity(HumanBodyBone.Spine1);
                        Entity spine3 = humanoid.GetBoneEntity(HumanBodyBone.Spine2);
                        // All three spine bones must exist, otherwise the spine is left untouched
                        // and only the chest moves.
                        if (spine1 != null && spine2 != null && spine3 != null)
                        {
                            // Spine gets 1/3 and 2/3 of the hip-to-chest turn, so the bend spreads
                            // evenly over the spine bones instead of all at the chest.
                            spine1.transform.rotation = invert * Quaternion.Lerp(inversedChest, chest, 0.333f);
                            spine2.transform.rotation = invert * Quaternion.Lerp(inversedChest, chest, 0.666f);
                            // The top spine bone gets exactly the chest rotation.
                            spine3.transform.rotation = invert * kvp.Value;
                        }
                    }

                    // The neck takes half the turn from chest to head. This reads targetPoses of
                    // Chest, so a head sensor without a chest sensor throws.
                    if (kvp.Key == HumanBodyBone.Head)
                    {
                        Entity neckEntity = humanoid.GetBoneEntity(HumanBodyBone.Neck);
                        if (neckEntity != null)
                        {
                            neckEntity.transform.rotation = invert *
                                                            Quaternion.Lerp(targetPoses[HumanBodyBone.Chest],
                                                                targetPoses[HumanBodyBone.Head], 0.5f);
                        }
                    }

                    // All target poses are in the world space of the hip's parent; multiplying by
                    // that parent rotation puts them into the humanoid's frame.
                    newtonEntity.transform.rotation = invert * kvp.Value;
                }
            }

            // reset toes and offline hands to their rest pose
            humanoid.GetBoneEntity(HumanBodyBone.LeftToes).transform.localRotation = Quaternion.Identity;
            // Toes have no sensors, so they are held at their rest pose every frame. Both toe
            // bones must exist or this throws.
            humanoid.GetBoneEntity(HumanBodyBone.RightToes).transform.localRotation = Quaternion.Identity;

            // An offline hand sensor still wrote its last rotation above, so the hand is reset
            // afterwards to drop that stale value.
            if (leftHandIsOffline)
            {
                humanoid.GetBoneEntity(HumanBodyBone.LeftHand).transform.localRotation = Quaternion.Identity;
            }

            if (rightHandIsOffline)
            {
                humanoid.GetBoneEntity(HumanBodyBone.RightHand).transform.localRotation = Quaternion.Identity;
            }
        }

        // this deformation has the clamping capabilities that we need.
        private static FreeFormDeformationBox s_sharedSmartsuitProArmDeformation;
        private static Vector3 SharedDeformArmSpace(Vector3 localSpaceLeftHand)
        {
            // Built once on first use and then shared by both arms. IsInitialized is checked on
            // the default value, so the type must report false until constructed.
            if (!s_sharedSmartsuitProArmDeformation.IsInitialized)
            {
                s_sharedSmartsuitProArmDeformation =
                    new FreeFormDeformationBox(Vector3.One * 1.2f, 3, 3, 3);

                // always a bit near the body because IRL it goes along the crotch instead of finding a natural position
                s_sharedSmartsuitProArmDeformation.AddValue(14, new Vector3(0.08f, -0.25f, 0f));
                s_sharedSmartsuitProArmDeformation.AddValue(23, new Vector3(0, -0.25f, 0f));

                // this is due to hand root position difference if you stand.
                // this might even better fixed with a goal position
                s_sharedSmartsuitProArmDeformation.AddValue(22, new Vector3(0, -0.125f, 0.08f));
                // ramp up to a top that is pretty free
                s_sharedSmartsuitProArmDeformation.AddValue(10,
                    new Vector3(-0.33f, 0f, -0.33f)); // this top is very imprecise 
            }

            // Input must be relative to the left shoulder in chest space; the right arm is
            // mirrored before it gets here.
            return s_sharedSmartsuitProArmDeformation.DeformExtended(localSpaceLeftHand);
        }

        /// <summary>
        /// Rough left shoulder root in chest local space. The right arm reuses it after its X is
        /// mirrored.
        /// </summary>
        private static Vector3 s_leftShoulderPosition = new Vector3(0.19f, -0.14f, 0f);

        /// <summary>
        /// Visualizes arm position and flips the Positioning using deformation boxes.
        /// </summary>
        /// <param name="smartsuit"></param>
        /// <param name="newton"></param>
        /// <param name="debug"></param>
        public static void PoseCorrectionOnNewtonWithSmartsuit(SmartsuitProComponent smartsuit, NewtonComponent newton,
            bool debug)
        {
            // Needs both hand bones and the chest bone; a missing one throws here.
            HumanoidComponent humanoid = newton.humanoidComponent;
            // the hands are the ones we currently check
            ITransform leftHand = humanoid.GetBoneEntity(HumanBodyBone.LeftHand).transform;
            ITransform rightHand = humanoid.GetBoneEntity(HumanBodyBone.RightHand).transform;

            TransformComponent chest = humanoid.GetBoneEntity(HumanBodyBone.Chest).transform;
            Vector3 chest_worldspace = ((ITransform)chest).GetWorldPosition();
            Quaternion chest_worldspace_rot = ((ITransform)chest).GetWorldRotation();
            Quaternion chest_worldspace_rotinverse = Quaternion.Inverse(chest_worldspace_rot);

            Vector3 leftHandBasePoseWorldPosition = leftHand.GetWorldPosition();
            Vector3 rightHandBasePoseWorldPosition = rightHand.GetWorldPosition();

            Vector3 localSpaceLeftHand =
                chest_worldspace_rotinverse.MultiplyWithVector(leftHandBasePoseWorldPosition - chest_worldspace);
            Vector3 localSpaceRightHand =
                chest_worldspace_rotinverse.MultiplyWithVector(rightHandBasePoseWorldPosition - chest_worldspace);
            // Mirroring X turns the right hand into a left hand, so one shared deformation can
            // clamp both arms.
            localSpaceRightHand.X = -localSpaceRightHand.X;

            // for clamping values we need a shoulder root in local space
            // right arm can be clamped the same way when mirrored ofc
            // this is a rough estimation of the shoulder root/driven bone position which has to be deformed if a pose is not natural 
            localSpaceLeftHand = SharedDeformArmSpace(localSpaceLeftHand - s_leftShoulderPosition) +
                                 s_leftShoulderPosition;
            localSpaceRightHand = SharedDeformArmSpace(localSpaceRightHand - s_leftShoulderPosition) +
                                  s_leftShoulderPosition;
            // Undo the mirror so the right hand is back on its own side.
            localSpaceRightHand.X = -localSpaceRightHand.X;

            // new hand world position applied to the transforms space positions.
            Vector3 leftHandWorldSpace = chest_worldspace +
                                         chest_worldspace_rot.MultiplyWithVector(localSpaceLeftHand);
            Vector3 rightHandWorldSpace = chest_worldspace +
                                          chest_worldspace_rot.MultiplyWithVector(localSpaceRightHand);

            // Two levels up from the hand, this turns the upper arm so the hand lands on the
            // clamped position while the hand keeps its world rotation.
            PreAimChain((TransformComponent)leftHand,
                leftHandWorldSpace, 2);
            PreAimChain((TransformComponent)rightHand,
                rightHandWorldSpace, 2);

            // Z on chest rotated on chest position
            if (debug)
            {
                // Frame placed at the left shoulder root, so the lattice gizmo is drawn where the
                // left arm is deformed.
                var chestMatrix = NumericsExtension.ComposeMatrix(
                    chest_worldspace + chest_worldspace_rot.MultiplyWithVector(s_leftShoulderPosition),
                    chest_worldspace_rot);
                // The chest frame and the hand positions are captured now, so the gizmo shows this
                // frame's values even if drawn later.
                newton.AddDrawAction(() =>
                {
                    s_sharedSmartsuitProArmDeformation.Draw(chestMatrix, Color.yellow);

                    EntitiesGizmo.DrawLine("L", leftHandBasePoseWorldPosition, leftHandWorldSpace,
                        Color.cyan);
                    EntitiesGizmo.DrawLine("R", rightHandBasePoseWorldPosition, rightHandWorldSpace,
                        Color.green);

                }, 9081247L, 0.05f);
            }
        }


        /// <summary>
        /// Turns the ancestor parentDepth levels up so the chain points at target, then puts back
        /// the original world rotation of transform. There must be at least parentDepth ancestors
        /// or this throws.
        /// </summary>
        public static void PreAimChain(TransformComponent transform, Vector3 target, int parentDepth = 2)
        {
            TransformComponent parent = transform;
            Quaternion remember = transform.rotation;

            // With parentDepth 0 the transform itself is turned and then reset, so the call has no
            // effect.
            for (int i = 0; i < parentDepth; i++)
            {
                parent = parent.parent;
            }

            Vector3 parentPosition = parent.position;
            // Only the direction is matched; the distance between the ancestor and the target is
            // not reached.
            var fromToRotation = Vector3Extensions.FromToRotation(transform.position - parentPosition, target - parentPosition);

            // Applied on top of the current world rotation, so a repeated call converges on the
            // target rather than resetting the pose.
            parent.rotation = fromToRotation * parent.rotation;
            transform.rotation = remember;
        }

        public static float HandDistanceToCalibrationPose(NewtonComponent newton, bool rightHand)
        {
            HumanoidComponent humanoid = newton.humanoidComponent;
            var hip = humanoid.hip.entity.transform;

            var hand = rightHand
                ? humanoid.righthand.entity.transform
                : humanoid.lefthand.entity.transform;
            // Expected hand spot in the calibration pose: half the shoulder height out to the side
            // of the hip. A shoulder height of 1.4 puts it 0.7 to the side, negative X for the
            // left hand.
            float distance = Math.Abs(newton.actorProfileComponent.shoulderHeight / 2f);
            var calibhandpos = new Vector3(rightHand ? distance : -distance, 0, 0);
            // The result is in world units, and it is 0 when the hand is exactly at the expected
            // spot.
            return Vector3.Distance(hip.position + hip.rotation.MultiplyWithVector(calibhandpos),
                hand.position);
        }

        /// <summary>
        /// Assumes the newton is in calibration pose.
        /// For each set of calibration rotations of bones in the newton and respective imu digital-twins of the humans SmartsuitProComponent,
        /// createa the calibration fix so that you get newton bones into the calibration pose.
        /// </summary>
        /// <param name="smartsuitProComponent"></param>
        /// <param name="newtonComponent"></param>
        public static void CalibrateSmartsuitProToNewton(SmartsuitProComponent smartsuitProComponent,
            NewtonComponent newtonComponent)
        {
            // Every mapped pair is recalibrated. Hips and chest each appear twice, once per
            // sensor, against the same bone pose.
            if (newtonComponent != null && smartsuitProComponent != null)
            {
                foreach (var (sensorType, modelBoneType) in SensorToBoneTypes)
                {
                    CalibrateSensorOffsetForBone(newtonComponent, smartsuitProComponent, modelBoneType, sensorType);
                }
            }
            else
            {
                _logger.Information("Newton(" + newtonComponent + ") or SmartsuitPro (" + smartsuitProComponent +
                                    ") was not found for calibration");
            }
        }

        /// <summary>
        /// Can be used to inherit calibration between newtons and suit.
        ///
        /// This is limited to suits having the same component addressess. if the MCU identities are different this transfer may fuck up.
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public static void SyncSmartsuitProComponentCalibrations(SmartsuitProComponent from,
            SmartsuitProComponent to)
        {
            // Sensors are matched by sensor type, not by byte address; a type missing from the
            // target is skipped.
            foreach (MCUSensorComponent mcuSensorComponent in from.GetAllMCUComponents())
            {
                var toComp = to.GetMCUComponentForSensorType(mcuSensorComponent.smartsuitSensorType);
                if (toComp != null)
                {
                    toComp.calibrationOffset = mcuSensorComponent.calibrationOffset;
                    // The forward direction is copied together with the offset because the offset
                    // is only valid with the forward it was measured against.
                    toComp.SetRawForwardDirection(mcuSensorComponent.GetRawForwardDirection());
                }
            }

            // this is only half of this sync operation this is global kind of. and should affect everything smartsuitpro related
            to.imuForwardPolynomial = from.imuForwardPolynomial;
        }

        /// <summary>
        /// For the sensor use the direction that should embody its Z.
        /// For the bone use the direction that should embody its Z.
        /// take the rotation offset they are in relation to each other.
        /// for the sensor use the direction its Z should point to.
        /// </summary>
        /// <param name="newton"></param>
        /// <param name="smartsuitProComponent"></param>
        /// <param name="boneType"></param>
        /// <param name="sensorType"></param>
        private static void CalibrateSensorOffsetForBone(NewtonComponent newton,
            SmartsuitProComponent smartsuitProComponent, HumanBodyBone boneType, SmartsuitMCUSensorType sensorType)
        {
            // Reads the bone in the stored calibration pose, not the bone's current pose.
            Quaternion boneRotation = newton.GetCalibrationPoseTransform(boneType).rotation;
            MCUSensorComponent sensorComponent = smartsuitProComponent.GetMCUComponentForSensorType(sensorType);

            // A sensor missing from the suit leaves its old offset untouched.
            if (sensorComponent != null)
            {
                // as euler so we can easily manipulate the offset. try to better understand this later
                Vector3 calibrationOffsetEuler =
                    (sensorComponent.entityRotation.Invert() *
                     NumericsExtension.Euler(sensorComponent.GetRawForwardDirection()) * boneRotation)
                    .ToEuler();
                // Stored as Euler angles; converting back can give a different but equal set of
                // angles near gimbal limits.
                sensorComponent.calibrationOffset = calibrationOffsetEuler;
            }
        }

        #region DebuggingTools
        
        #region Environmental acceptance

        // SubTest for UI features that are for debugging
        
        internal static void InitializePairingSmartsuitProConstraint(TimeAction action, string pairedNewtonKey, string liveNewtonKey, string smartsuitKey)
        {
            string newtonPath = AnimatableComponent.GetPathForComponentOfType(typeof(NewtonComponent));
            string SmartsuitProPath = AnimatableComponent.GetPathForComponentOfType(typeof(SmartsuitProComponent));

            // maintaining SmartsuitProConstraint on the action.
            // Maybe indexing them to Keys is necessary if > 2 Newtons and smartsuits are in use.
            var constraint = action.GetFirstConstraintByType(typeof(SmartsuitProConstraint)) as SmartsuitProConstraint;
            if (constraint == null)
            {
                constraint = new SmartsuitProConstraint() { ApplyInLayerImmediately = true };
                action.AddConstraint(constraint);
            }

            // The pose constraint and locomotion drive the live newton, while the treadmill and
            // toe bend constraints below follow the paired newton.
            constraint.SetComponentReference(newtonPath, liveNewtonKey);
            // Slot 1 holds the suit; slot 0 is set by the call above for the newton.
            constraint.SetComponentReference(1, SmartsuitProPath, smartsuitKey);

            var constraint2 = action.GetFirstConstraintByType(typeof(LocomotionConstraint)) as LocomotionConstraint;
            if (constraint2 == null)
            {
                constraint2 = new LocomotionConstraint() { ApplyInLayerImmediately = true, EngineVersion = 2 };
                action.AddConstraint(constraint2);
            }

            constraint2.SetComponentReference(newtonPath, liveNewtonKey);

            var constraint3 = action.GetFirstConstraintByType(typeof(TreadmillConstraint)) as TreadmillConstraint;
            if (constraint3 == null)
            {
                // The treadmill constraint is added switched off; something else has to turn it
                // on.
                constraint3 = new TreadmillConstraint { isConstraintActive = false };
                action.AddConstraint(constraint3);
            }

            constraint3.SetComponentReference(newtonPath, pairedNewtonKey);

            var constraint4 = action.GetFirstConstraintByType(typeof(ToeBendConstraint)) as ToeBendConstraint;
            if (constraint4 == null)
            {
                constraint4 = new ToeBendConstraint();
                action.AddConstraint(constraint4);
            }

            constraint4.SetComponentReference(newtonPath, pairedNewtonKey);
        }

        // Functions below are for finding if the calibration was measured in the same environment as the measurement
        // is executed under.

        // returns the average of the left and right sensor rotation of a vector in world space.
        private static Vector3 averageVectorOfSensors(SmartsuitProComponent smartsuit, SmartsuitMCUSensorType left,
            SmartsuitMCUSensorType right, Vector3 vector, bool flipright = false)
        {
            // The TryGet results are ignored; a missing sensor leaves a null component and the
            // next line throws.
            smartsuit.TryGetMCUComponentForSensorType(left, out var leftcomp);
            smartsuit.TryGetMCUComponentForSensorType(right, out var rightcomp);

            var Lq = leftcomp.entityWorldRotation;
            var Rq = rightcomp.entityWorldRotation;

            Vector3 Lv = Lq.MultiplyWithVector(vector);
            Vector3 Rv = Rq.MultiplyWithVector(vector);


            // flipright negates the right vector for sensors mounted mirrored on the two sides, so
            // both point the same way before they are summed.
            if (flipright) Rv = -Rv;

            // If the two vectors cancel out, the normalize divides by zero and gives NaN.
            return Vector3.Normalize(Lv + Rv);
        }

        /// <summary>
        /// Checks how much out of the virtual 3D space of the user its smartsuitpro sensors are looking at where gravity
        /// would be.
        /// </summary>
        /// <param name="smartsuit"></param>
        /// <returns></returns>
        public static float CalibrationScore(SmartsuitProComponent smartsuit)
        {
            Vector3 upvector = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftShoulder,
                SmartsuitMCUSensorType.RightShoulder,
                Vector3.UnitZ, false);

            Vector3 chestUp = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftChest,
                SmartsuitMCUSensorType.RightChest,
                Vector3.UnitZ, false);

            Vector3 hipsUp = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftHip,
                SmartsuitMCUSensorType.RightHip,
                Vector3.UnitZ, false);

            Vector3 frontvector = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftUpperLeg,
                SmartsuitMCUSensorType.RightUpperLeg,
                Vector3.UnitX, true);

            Vector3 hipsdown = averageVectorOfSensors(smartsuit, SmartsuitMCUSensorType.LeftFoot,
                SmartsuitMCUSensorType.RightFoot,
                -Vector3.UnitY, false);

            // Dropping Y compares headings in the horizontal plane only. Without it, differences
            // in tilt would count as heading error.
            upvector.Y = 0;
            chestUp.Y = 0;
            hipsUp.Y = 0;
            frontvector.Y = 0;
            hipsdown.Y = 0;
            float chestAngle = upvector.Angle(chestUp);
            float hipAngle = upvector.Angle(hipsUp);
            float frontAngle = upvector.Angle(frontvector);
            float feetAngle = upvector.Angle(hipsdown);
            // Only the feet angle is returned; the chest, hip and front angles are computed but
            // not used in the result. Angles are in degrees, 0 when the feet agree with the
            // shoulders.
            return feetAngle;
        }

        // assumes the user is on a horizontal plane
        public static void UndoInterferenceInArmsSensors(SmartsuitProComponent smartsuit, NewtonComponent newton)
        {
            // find what in the world is interfering the magnetometers.
            // a sensor connection is outwards in x.

            if (!smartsuit.TryGetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftLowerArm, out var left)
                || !smartsuit.TryGetMCUComponentForSensorType(SmartsuitMCUSensorType.RightLowerArm, out var right))
            {
                return;
            }

            // Absolute Y of the lower arm's Y axis. Above 0.707, which is about 45 degrees off
            // horizontal, the forearm counts as not level and nothing is changed.
            float yup = Mathf.Abs(left.entityRotation.MultiplyWithVector(Vector3.UnitY).Y);
            if (yup > 0.707f)
            {
                _logger.Information(left.entity.name + " is not horizontal, did not do undo. " + yup);
                return;
            }

            Vector3 off1 = left.calibrationOffset;
            Vector3 off2 = right.calibrationOffset;


            Vector3 fwd1 = left.forwardDirection;
            Vector3 fwd2 = right.forwardDirection;
            _logger.Information($"Calibrations: {off1} {off2}");
            // Both arms get the mean X offset, and the left arm's share of the difference is moved
            // into the forward Y of both arms. For offsets 10 and 4: the mean is 7, diff0 is 3,
            // both X become 7 and both forward Y gain 3.
            float avgX = (off1.X + off2.X) * 0.5f;

            // how to integrate the z value, could just be a pure subtraction.
            float diff0 = off1.X - avgX;


            off1.X = avgX;
            off2.X = avgX;
            
            fwd1.Y += diff0;
            fwd2.Y += diff0;
            _logger.Information($"Calibrations: {off1.X}~{diff0} {off2.X}~{"null"}");
            left.calibrationOffset = off1;
            right.calibrationOffset = off2;
            left.SetRawForwardDirection(fwd1);
            right.SetRawForwardDirection(fwd2);
        }

        public static void DrawGraphVertical(List<Vector2> points, Vector3 position, Color color, float minrange = 0,
            float maxrange = 2, int segments = 20, bool sorted = false)
        {
            // Sorts descending by Y in place, so the caller's list is reordered.
            if (!sorted)
                points.Sort((x, y) => y.Y.CompareTo(x.Y));

            // A cubic fit needs at least four points to be well defined; with fewer, what comes
            // back depends on LineMath.
            var p = LineMath.PolynomialFit(points.ToArray(), 3);

            for (int i = 1; i < points.Count; i++)
            {
                Vector3 a = position + new Vector3(points[i - 1].X, points[i - 1].Y, 0);
                Vector3 b = position + new Vector3(points[i].X, points[i].Y, 0);
                EntitiesGizmo.DrawLine("", a, b, Color.grey);
            }

            // then the the lines for the entire poly
            DrawPolynomialVertical(p, position, color, 1, minrange, maxrange, segments);
        }

        public static void DrawPolynomialVertical(double[] polynomial, Vector3 position, Color color, float scale = 1,
            float minrange = 0, float maxrange = 2, int segments = 20)
        {
            // The loop starts at 1 and stops before segments, so it draws segments minus 1 pieces.
            // Sampling starts at 0 rather than minrange, so a nonzero minrange shifts the drawn
            // range.
            float seg = (maxrange - minrange) / segments;
            for (int seg1 = 1; seg1 < segments; seg1++)
            {
                float i1 = seg1 * seg;
                float seg2 = (seg1 - 1);
                float i2 = seg2 * seg;
                // The graph is vertical: height is the input and the polynomial value is drawn
                // along X.
                Vector3 a = position + new Vector3((float)LineMath.PolynomialEvaluate(polynomial, i2) * scale, i2, (0));
                Vector3 b = position + new Vector3((float)LineMath.PolynomialEvaluate(polynomial, i1) * scale, i1, (0));
                EntitiesGizmo.DrawLine("", a, b, color);
            }
        }

        // value 1 is a particular axis. but when the suit is over the head it should be the Y axis that matters a lot.
        // we might be able to deduce lever vector by plotting this graph.
        public static void DistortionEstimation(SmartsuitProComponent smartsuit, NewtonComponent newton)
        {
            List<Vector2> bakedPointsX = new List<Vector2>();
            List<Vector2> bakedPointsY = new List<Vector2>();
            List<Vector2> bakedPointsAngle = new List<Vector2>();

            foreach (MCUSensorComponent mcu in smartsuit.GetAllMCUComponents())
            {
                if (!mcu.isOffline)
                {
                    // Every online sensor type needs an entry in imuTransformMap, otherwise this
                    // throws.
                    var localImu = newton.imuTransformMap[mcu.smartsuitSensorType].component;
                    // this is the worldspace if the sensor is currently in it.
                    Vector3 pos = localImu.GetWorldPosition();

                    var mag = mcu.entityMagnetometer;
                    float angle = mag.Angle(Vector3.UnitY);

                    bakedPointsX.Add(new Vector2(mag.X, pos.Y));
                    bakedPointsY.Add(new Vector2(mag.Y, pos.Y));
                    // Dividing by 360 keeps the angle (0 to 180 degrees) inside 0 to 0.5, so it
                    // plots on the same scale as the magnetometer parts.
                    bakedPointsAngle.Add(new Vector2(angle / 360f, pos.Y));
                }
            }

            Vector3 baseposition = new Vector3(1, 0, 0);
            EntitiesGizmo.DrawRay("", baseposition, Vector3.UnitY * 2, Color.grey);
            DrawGraphVertical(bakedPointsX, baseposition, Color.red, 0, 2);
            DrawGraphVertical(bakedPointsY, baseposition, Color.green, 0, 2);
            DrawGraphVertical(bakedPointsAngle, baseposition, Color.cyan, 0, 2);
        }

        // we may want a multi polynomial interpolation that knows where to be and remember to be there? this is not modeling the true distortion
        // as the sensors are all rotated relative to the world at different degrees it very notable as a term instability but instead its a lack of neutral normalized value for its position
        // and it increases the chance of instability and freaking out IRL.
        // the range of possible values are lets say clamped
        // if 0.15,z or -0.15,z

        // is a good start

        // then there are some more to do
        // one is x left right mag change
        // one is y up down mag change

        // And last is NORTH
        // as well as anything above horiontal + mag = y up down better
        // its anything horizontal + mag = x right left positioning.
        public static float EnvironmentScore(SmartsuitProComponent smartsuit)
        {
            // Starts at the extreme ends of the 0 to 180 degree range, so the first online sensor
            // sets both bounds.
            float min = 180;
            float MAX = 0;
            // now find out the distance of the mean there is no rotatin on a sphere
            foreach (MCUSensorComponent mcu in smartsuit.GetAllMCUComponents())
            {
                if (!mcu.isOffline)
                {
                    Vector3 acel = mcu.entityAcceleration;
                    Vector3 mag = mcu.entityMagnetometer;
                    float magnitude = mag.Length();
                    float angle = Vector3.UnitY.Angle(mag);
                    // A magnetometer exactly along world up, or a zero vector, gives angle 0; this
                    // only logs it and still counts the value.
                    if (angle == 0)
                    {
                        _logger.Information("ehat");
                    }

                    if (angle < min)
                    {
                        min = angle;
                    }

                    if (angle > MAX)
                    {
                        MAX = angle;
                    }
                }
            }

            // Spread of magnetometer angles across the sensors in degrees; 0 means they all agree.
            // If no sensor is online, this returns -180.
            return MAX - min;
        }

        #endregion    

        public static void CalibrateCorrectivePose(NewtonComponent newton, BaseLayer layer,
            NewtonComponent.CalibrationPose pose, List<object> bundledCommands)
        {
            HumanoidComponent humanoid = newton.humanoidComponent;

            // this want to be undone due to a few reasons
            Quaternion azimuthLimiterInverse = AzimuthRotation.Project(humanoid.GetBoneEntity(HumanBodyBone.Hips).transform.rotation, Vector3.UnitY);
            HumanBodyBone[] boneTypes = { HumanBodyBone.LeftUpperArm, HumanBodyBone.RightUpperArm };
            foreach (HumanBodyBone boneType in boneTypes)
            {
                Entity neededboneEntity = humanoid.GetBoneEntity(boneType);
                // this component references the the (c) transform (b) transform is found as a reference by the PoseCorrectionConstraint's PoseKey.(pre/post)GeneratedLocalPose in the call to TryPoseKey
                TransformComponent boneTransformComponent = neededboneEntity.transform;
                // Adds the constraint only once per bone entity; later calibrations append keys to
                // the same curve.
                PoseCorrectionConstraint corrective = layer.AddConstraintIfNotExist<PoseCorrectionConstraint>(neededboneEntity, bundledCommands);
                // snapshot calibration pose relation (a) to its bones parent. these would be calibration respective
                if (newton.TryGetPose(pose, boneType, out var aposeRotation))
                {
                    Quaternion aPosetoBoneTypethis = azimuthLimiterInverse * boneTransformComponent.rotation;
                    Quaternion aPosetoBoneTypethisparent = azimuthLimiterInverse * boneTransformComponent.parent.rotation;
                    Quaternion localPosition = azimuthLimiterInverse * aposeRotation;
                    // The world rotations of the parent and the bone, plus the target pose, all go
                    // in with the heading removed, so the pre and post local poses come out
                    // heading-free.
                    PoseCorrectionConstraint.GenerateLocalPoses(aPosetoBoneTypethisparent, aPosetoBoneTypethis, localPosition, out var preGeneratedLocalPose, out var postGeneratedLocalPose);
                    RotationalQuaternionKey key = PoseCorrectionConstraint.PoseKey(preGeneratedLocalPose, postGeneratedLocalPose);
                    corrective.offsetCurve.AddKey(key);
                }
                else
                {
                    _logger.Warning(pose + " for " + boneType + " is undefined in Newton.");
                }
            }
        }

        /// <summary>
        /// Clears every pose correction constraint on the layer, not only those for the given
        /// newton.
        /// </summary>
        public static void ClearCorrectivePoses(NewtonComponent a, BaseLayer layer, List<object> bundlecommands)
        {
            foreach (PoseCorrectionConstraint correctionConstraint in layer.GetConstraints<PoseCorrectionConstraint>())
            {
                correctionConstraint.ClearPoses();
            }
        }

        #region Gizmo drawing

        /// <summary>
        /// Some tools to see how to sensor mapping is acting towards a given newton.
        /// </summary>
        /// <param name="smartsuit"></param>
        /// <param name="newton"></param>
        /// <param name="includeRaw"></param>
        /// <param name="includeMag"></param>
        /// <param name="includeGyro"></param>
        /// <param name="includeAccel"></param>
        /// <param name="includeSpace"></param>
        public static void DrawSensorsGizmos(SmartsuitProComponent smartsuit, NewtonComponent newton,
            bool includeRaw = false,
            bool includeMag = true, bool includeGyro = true,
            bool includeAccel = true, bool includeSpace = true)
        {
            if (smartsuit == null)
                return;
            if (newton == null)
                return;
            int i = 0;
            // The left chest forward direction is the reference: each sensor's arc shows its
            // forward direction relative to the chest. It stays 0 if that sensor is missing or
            // offline.
            float correction = 0;
            var forwards = smartsuit.GetMCUComponentForSensorType(SmartsuitMCUSensorType.LeftChest);
            if (forwards != null && !forwards.isOffline)
            {
                correction = forwards.forwardDirection.Y;
            }

            // Same hip parent rotation that posing uses, so the gizmos line up with the posed
            // body.
            Quaternion inverse = newton.humanoidComponent.hip.entity.parent.transform.rotation;
            var gMagnetometer = smartsuit.WorldMagnetometerMean;
            if (includeMag)
                EntitiesGizmo.DrawRay("magnetometer mean", newton.GetCenterOfMass(),
                    gMagnetometer * 0.4f, Color.orange);

            foreach (MCUSensorComponent sensor in smartsuit.GetAllMCUComponents())
            {
                SmartsuitMCUSensorType type = (SmartsuitMCUSensorType)sensor.byteAddr;
                HumanBodyBone bone = SensorToBoneTypes[type];
                // Leftover placeholder spot; it is overwritten by the IMU world position two lines
                // below.
                Vector3 vector3 = new Vector3(++i * 0.25f, 2, 0);

                // if its not moving just point at the same way as its resting position its pointing
                var sensorRotation = sensor.entityWorldRotation;
                Vector3 position = vector3;
                var imuoffset = newton.imuTransformMap[type].component;
                position = imuoffset.GetWorldPosition();
                if (sensor.isOffline)
                    sensorRotation = imuoffset.GetWorldRotation();

                var sensorMatrix = NumericsExtension.ComposeMatrix(position, inverse * sensorRotation);

                var sensorColor = (Color)(sensor.isOffline
                    ? new Vector4(0.5f, 0.5f, 0.5f, 1)
                    : new Vector4(1, 1, 0, 1));

                // needs to be adjusted.
                EntityGizmoShapes.DrawWireBox("imu" + type, sensorMatrix,
                    new Vector3(0.0f, 0f, 0.0f),
                    new Vector3(0.04f, 0.05f, 0.01f), sensorColor
                );
                if (includeRaw && !sensor.isOffline)
                {
                    Vector3 rayOrigin = position;
                    // matrix entity space 3x3
                    Vector3 localGyroOfSensor = inverse.MultiplyWithVector(sensor.entityWorldGyro);
                    Vector3 localAccelOfSensor = inverse.MultiplyWithVector(sensor.entityWorldAcceleration);
                    Vector3 localMagOfSensor = inverse.MultiplyWithVector(sensor.entityWorldMagnetometer);

                    float forward = sensor.forwardDirection.Y;
                    // being able to compare accuracy of separate ways here would be nice to be able to highlight low accuracy instances to the user
                    // so they must calibrate their sensor in the Symmetry pane.

                    if (includeMag)
                    {
                        var diff = Vector3.Distance(gMagnetometer, localMagOfSensor);
                        // map the sense to it 
                        float howgood = Mathf.InverseLerp(0.05f, 0.25f, diff);
                        EntitiesGizmo.DrawRay("mag,", rayOrigin,
                            localMagOfSensor * 0.4f, Color.LerpHSL(Color.green, Color.red, howgood));
                    }


                    if (includeGyro)
                        EntitiesGizmo.DrawRay("gyro,",
                            rayOrigin,
                            localGyroOfSensor * 0.1f, Color.cyan);

                    if (includeAccel)
                        EntitiesGizmo.DrawRay("accel,",
                            rayOrigin,
                            localAccelOfSensor * 0.1f, Color.magenta);

                    if (includeSpace)
                        EntityGizmoShapes.Arc("space", rayOrigin, -Vector3.UnitY,
                            inverse.MultiplyWithVector(Vector3.UnitZ),
                            0.1f, 0f,
                            forward - correction,
                            Color.orange, 12, true);

                    bool overflow = sensor.gyrometerOverflow;

                    // Scaling the gyro to a small rotation for display. The quaternion built from
                    // it is never used.
                    localGyroOfSensor *= 0.005f;
                    Quaternion axisAngle = new Quaternion(localGyroOfSensor,
                        localGyroOfSensor.Magnitude());
                    if (overflow)
                    {
                        EntitiesGizmo.DrawRay("overflow", rayOrigin,
                            Vector3.UnitX, new Vector4(1, 0, 0, 1));
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Optimize away meshes we dont use to boost performance.
        /// The elegance is that we just mark components for removal and they will be removed at beginning of next frame worked into the EntityRemoveQue-EntityAddQue.
        /// </summary>
        /// <param name="component"></param>
        private static void Remove(EntityComponent component)
        {
            Entity entity = component.entity;
            // The component is taken off first, then the whole entity is queued for removal from
            // the world.
            entity.RemoveComponent(component);
            entity.world.Remove(entity);
        }

        /// <summary>
        /// Paired with a layer, is supposed to be connected to a component that is kept reliable.
        /// Checks all meshes and discard those which hasn't a mesh connected to it
        /// turned out that removal ended up with more performance than unparenting.
        /// </summary>
        /// <param name="newton"></param>
        /// <param name="mode"></param>
        public static void PrepareNewtonMeshes(NewtonComponent newton, NewtonMode mode = NewtonMode.FULLPERFORMANCE)
        {
            MeshBaseComponent[] meshes = newton.entity.GetComponentsInChildren<MeshBaseComponent>();
            for (int i = 0; i < meshes.Length; i++)
            {
                // Full mode keeps the headless body and the faceless head, hides the head mesh,
                // and removes every other mesh type.
                if (mode == NewtonMode.FULLPERFORMANCE)
                {
                    switch (meshes[i])
                    {
                        case NewtonHeadlessMeshComponent headless:
                            // The headless body mesh becomes the newton's main mesh reference.
                            newton.meshComponentReference.component = headless;
                            headless.Visible = true;
                            break;
                        case NewtonHeadFacelessMeshComponent headFaceless:
                            headFaceless.Visible = true;
                            break;
                        case NewtonHeadMeshComponent head:
                            head.Visible = false; // now using shader instead.
                            break;
                        default:
                            Remove(meshes[i]);
                            break;
                    }
                }
                else
                {
                    // Hand modes keep only the matching hand mesh, make it the main mesh, and
                    // remove everything else.
                    if (mode == NewtonMode.LEFTHAND)
                    {
                        if (meshes[i] is NewtonLeftHandMeshComponent left)
                        {
                            newton.meshComponentReference.component = left;
                            left.Visible = true;
                            continue;
                        }
                    }

                    if (mode == NewtonMode.RIGHTHAND)
                    {
                        if (meshes[i] is NewtonRightHandMeshComponent right)
                        {
                            newton.meshComponentReference.component = right;
                            right.Visible = true;
                            continue;
                        }
                    }

                    Remove(meshes[i]);
                }
            }

            // The face mesh reference is cleared in hand modes because the face mesh was removed
            // above.
            if (mode != NewtonMode.FULLPERFORMANCE)
                newton.faceMeshComponentReference.component = null;
        }

        public static void PrepareNewtonMeshes(NewtonComponent newton, Type[] TypesToKeep)
        {
            MeshBaseComponent[] meshes = newton.entity.GetComponentsInChildren<MeshBaseComponent>();
            for (int i = 0; i < meshes.Length; i++)
            {
                bool discard = true;
                for (int t = 0; t < TypesToKeep.Length; t++)
                {
                    // Exact type match only; subclasses of a kept type are removed.
                    if (meshes[i].GetType() == TypesToKeep[t])
                    {
                        meshes[i].Visible = true;
                        discard = false;
                    }
                }

                if (discard) Remove(meshes[i]);
            }
        }

        /// <summary>
        /// Removes mesh colliders if all bones in them are out of influence
        /// </summary>
        /// <param name="newton"></param>
        public static void RemoveUncoveredColliders(NewtonComponent newton)
        {
            MeshBaseComponent[] meshes = newton.entity.GetComponentsInChildren<MeshBaseComponent>();
            // Bounds for every bone of every mesh, used to find bones that carry no skin weight.
            Bounds[][] allMeshBones = new Bounds[meshes.Length][];
            for (int i = 0; i < meshes.Length; i++)
            {
                // since all meshes in the array contain the same set of bones we can clamp them by the sum of their weights.
                allMeshBones[i] = CreationTools.GetBoundsFromSkin(meshes[i]);
            }

            foreach (KeyValuePair<HumanBodyBone, ComponentReference<MeshColliderComponent>> kvp in newton
                .boneMeshColliders)
            {
                // Every collider reference must still point to a component; a null from an earlier
                // call throws here.
                TransformComponent transform = kvp.Value.component.entity.transform;
                bool cleanup = true;
                for (int i = 0; i < meshes.Length; i++)
                {
                    int indexOfMeshFromBone = Array.IndexOf(meshes[i].bones, transform);
                    // A bone keeps its collider if any mesh skins it with a non-empty bounds; a
                    // zero-size bounds means no vertex uses that bone.
                    if (indexOfMeshFromBone != -1 &&
                        allMeshBones[i][indexOfMeshFromBone].Size.Magnitude() > float.Epsilon)
                        cleanup = false;
                }

                if (cleanup)
                {
                    // Only the collider component is taken off; the bone entity stays.
                    kvp.Value.component.entity.RemoveComponent(kvp.Value.component);
                    kvp.Value.component = null;
                }
            }
        }


        // it can never hinge on its own footprint only the world degree of freedom
        private static Vector3 Axis(int axis)
        {
            // Unit vector for axis 0, 1 or 2; any other value gives the zero vector.
            return new Vector3(
                axis == 0 ? 1 : 0,
                axis == 1 ? 1 : 0,
                axis == 2 ? 1 : 0);
        }

        // the footprint of that is the Z direction, it turns into the space between
        // so basically the hinge keeps the origin axis while changing a value that expresses its hinging of its rotation
        // depending on which way they are in relation to eachother
        // it always turns outwards unless bent further and then it turns the other way.
        /// <summary>
        /// The quaternion passed is the thigh or upper bone and the hinge works on the lower bone passed rigid will be used
        /// it ignores the axis we dont want to have twist.
        /// </summary>
        /// <param name="quaternion"></param>
        /// <param name="rigid"></param>
        /// <returns></returns>
        private static Quaternion HingeOn(Quaternion quaternion, Quaternion rigid, int axis = 2)
        {
            Vector3 forward = Axis(axis);
            Vector3 targetForward = rigid.MultiplyWithVector(forward);
            // Turns the upper bone the shortest way so its chosen axis lines up with that axis of
            // the lower bone; twist about that axis is kept from the upper bone.
            return Vector3Extensions.FromToRotation(quaternion.MultiplyWithVector(forward), targetForward) * quaternion;
        }
        #endregion
    }
}
