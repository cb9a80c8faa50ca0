/*
 * Relates glove sensors to the humanoid hand bones of a Newton avatar. It poses the avatar's
 * fingers and rotates or moves the glove entity onto the hand, then stores per-sensor rotation and
 * position offsets for the calibrated result. It also derives hand pose and forward direction from
 * the arm sensor's EMF (Coil Pro) reading and sets the flip and yaw flags that reading depends on.
 * Finally it draws debug gizmos and toggles glove constraint flags. Methods take left-side bone
 * enums and convert them with SIDE, and sensors are looked up by byte address (0–4 fingers, 5 arm
 * IMU, 6 hand hub, 7 arm EMF sensor).
 */
using Entities.Abstractions.Helper;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Animation.Constraints;
using Entities.Animation.Layers;
using Entities.Components;
using Entities.Components.LiveInput;
using Entities.Helper;
using Entities.Physics;
using Entities.Persistence;
using Entities.Persistence.IWorld;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes.Animation;
using EntityTypes.Color;
using EntityTypes.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using static Entities.Animation.Constraints.SmartglovesConstraint;
using Math = System.Math;


namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
    /// <summary>
    /// Everything is static. State lives in the glove, sensor and humanoid components passed in, or
    /// in instances of the nested SmartglovesCalibration class.
    /// </summary>
    public static class SmartGlovesNewtonRelations
    {
        /// <summary>
        /// Shared logger. SetSmartgloveConstraintHorizontalAlignment reports through it; most
        /// calibration paths create their own logger per call.
        /// </summary>
        public static readonly Serilog.ILogger _logger = Logger.GetLogger().ForContext(typeof(SmartGlovesNewtonRelations));
        /// <summary>
        /// Default sensor offsets in bone-local space, indexed by sensor address 0–6. Address 7 has
        /// no entry, so GetDefaultPositionOffset returns zero for it.
        /// </summary>
        static readonly Vector3[] s_fingerBoneOffset = new Vector3[] {
            new(0, -0.0160f, -0.0125f),
            new(0, -0.0150f, -0.0120f),
            new(0, -0.0160f, -0.0120f),
            new(0, -0.0160f, -0.0120f),
            new(0, -0.0150f, -0.0120f),
            new(0, -0.24f, -0.0230f), //arm bone offset
            new(0.0070f, -0.05f, -0.020f) //hand bone offset
        };

        /// <summary>
        /// Half-turn about Y. GetEMFPositionAndRotation pre-multiplies it onto an arm reading when
        /// the sensor's spaceflip flag is set.
        /// </summary>
        static readonly Quaternion s_oneEighty = NumericsExtension.Euler(0, 180, 0);

        #region Bone stuff
        /// <summary>
        /// Bone driven by each sensor address: index 0–4 are fingers, 5 is the lower arm, 6 is the
        /// hand. Index 7 (the arm EMF sensor) maps to Unknown because it drives no bone.
        /// </summary>
        public static readonly HumanBodyBone[] LeftHandDrivenBones = new HumanBodyBone[]
        {
            HumanBodyBone.LeftThumbIntermediate,
            HumanBodyBone.LeftIndexIntermediate,
            HumanBodyBone.LeftMiddleIntermediate,
            HumanBodyBone.LeftRingIntermediate,
            HumanBodyBone.LeftLittleIntermediate,
            HumanBodyBone.LeftLowerArm,
            HumanBodyBone.LeftHand,
            HumanBodyBone.Unknown
        };

        /// <summary>
        /// Finger root bones indexed by finger id 0–4, thumb first. Callers that aim fingers loop
        /// from 1 to skip the thumb.
        /// </summary>
        public static readonly HumanBodyBone[] LeftHandRootBones = new HumanBodyBone[]
        {
            HumanBodyBone.LeftThumbProximal,
            HumanBodyBone.LeftIndexProximal,
            HumanBodyBone.LeftMiddleProximal,
            HumanBodyBone.LeftRingProximal,
            HumanBodyBone.LeftLittleProximal
        };

        /// <summary>
        /// Indices at or past the table length, such as address 7, fall back to Vector3.Zero.
        /// Mirroring only negates X. For example, the hand entry (0.007, -0.05, -0.02) becomes
        /// (-0.007, -0.05, -0.02) on the right glove.
        /// </summary>
        public static Vector3 GetDefaultPositionOffset(int fingerIndex, bool IsRight)
        {
            if (fingerIndex < s_fingerBoneOffset.Length)
            {
                var vector = s_fingerBoneOffset[fingerIndex];
                if (IsRight)
                    vector.X = -vector.X;
                return vector;
            }
            return Vector3.Zero;
        }

        /// <summary>
        /// Left returns (0, 5, -15). Right mirrors the last two components, giving (0, -5, 15).
        /// </summary>
        public static Vector3 GetDefaultHubRotationOffset(bool IsRight)
        {
            var offset = new Vector3(0, 5, -15);
            return IsRight ? new Vector3(offset.X, -offset.Y, -offset.Z) : offset;
        }

        /// <summary>
        /// Runs the single-hand version for the right hand and then for the left.
        /// </summary>
        public static void PoseFingersForCalibration(NewtonComponent newton, BalancedNewtonPose pose = BalancedNewtonPose.fingersApart)
        {
            PoseFingersForCalibration(newton, true);
            PoseFingersForCalibration(newton, false);
        }

        /// <summary>
        /// Skipped when the Newton has no humanoid component. Otherwise the hand is reset to the
        /// default spread, then each non-thumb finger is re-aimed.
        /// </summary>
        public static void PoseFingersForCalibration(NewtonComponent newton, bool IsRight)
        {
            var humanoid = newton.humanoidComponent;
            if (humanoid != null)
            {
                PoseFingersInHand(humanoid, IsRight);
                // Read after PoseFingersInHand has zeroed the hand's local rotation. The hand's -Y
                // axis is the finger-forward convention (see FINGERFORWARD).
                var palmForward = GetBone(HumanBodyBone.LeftHand, newton, IsRight).rotation.MultiplyWithVector(-Vector3.UnitY);
                // Starts at 1, so the thumb root keeps the pose PoseFingersInHand gave it.
                for (int i = 1; i < 5; i++)
                {
                    var rootbone = GetBone(LeftHandRootBones[i], newton, IsRight);
                    rootbone.rotation = AimFinger(palmForward, rootbone.right);
                }
            }
        }

        /// <summary>
        /// Local axis fingers point along. AimFinger and FingerPose.direction both use -Y.
        /// </summary>
        static Vector3 FINGERFORWARD => new Vector3(0, -1, 0);

        /// <summary>
        /// Unwraps the humanoid and does nothing if it is missing.
        /// </summary>
        public static void PoseFingersInHand(NewtonComponent newton, bool IsRight, float width = 0, bool onlymetacarpals = false)
        {
            var humanoid = newton.humanoidComponent;
            if (humanoid != null)
            {
                PoseFingersInHand(humanoid, IsRight, width, onlymetacarpals);
            }
        }

        /// <summary>
        /// Width 0 keeps the default spread of 10. A measured width scales the spread against a
        /// reference of 0.0565 and the hand bone's scale. For example, width 0.0678 at scale 1
        /// gives 0.0678/0.0565 × 1 × 10 = 12, and the little finger then spreads by −24.
        /// </summary>
        internal static void PoseFingersInHand(HumanoidComponent humanoid, bool IsRight, float width = 0, bool onlymetacarpals = false)
        {
            if (humanoid != null)
            {
                float wideness = 10;
                if (width > 0)
                {
                    float howBigHandIs = BoneScale(humanoid, HumanBodyBone.LeftHand, IsRight);
                    wideness = (width / 0.0565f) * howBigHandIs * wideness;
                }
                // The hand is zeroed before the metacarpals are set because those are local
                // rotations relative to it.
                ZeroRotatation(humanoid, HumanBodyBone.LeftHand, IsRight);
                SetSidedRotation(humanoid, HumanBodyBone.LeftThumbProximal, IsRight, new Vector3(30, 30, -90));
                SetSidedRotation(humanoid, HumanBodyBone.LeftIndexMetacarpal, IsRight, new Vector3(0, wideness, -1.25f));
                SetSidedRotation(humanoid, HumanBodyBone.LeftMiddleMetacarpal, IsRight, new Vector3(0, 0, 0));
                SetSidedRotation(humanoid, HumanBodyBone.LeftRingMetacarpal, IsRight, new Vector3(3, -wideness, +2.5f));
                SetSidedRotation(humanoid, HumanBodyBone.LeftLittleMetacarpal, IsRight, new Vector3(7, -wideness * 2, +5f));
                // With onlymetacarpals the finger phalanges keep their current rotations.
                if (onlymetacarpals) return;
                ZeroRotatation(humanoid, HumanBodyBone.LeftThumbIntermediate, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftIndexProximal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftMiddleProximal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftRingProximal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftLittleProximal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftIndexIntermediate, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftMiddleIntermediate, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftRingIntermediate, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftLittleIntermediate, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftThumbDistal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftIndexDistal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftMiddleDistal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftRingDistal, IsRight);
                ZeroRotatation(humanoid, HumanBodyBone.LeftLittleDistal, IsRight);
            }
        }

        /// <summary>
        /// Values are written for the left side. For the right hand the Y and Z components are
        /// negated to mirror them, so the ring metacarpal's (3, -w, 2.5) becomes (3, w, -2.5).
        /// </summary>
        internal static void SetSidedRotation(HumanoidComponent humanoid, HumanBodyBone leftbone, bool IsRight, Vector3 azimuthvectorRotation)
        {
            if (IsRight)
            {
                azimuthvectorRotation.Y *= -1;
                azimuthvectorRotation.Z *= -1;
            }
            // Assigns a local rotation and overwrites whatever pose the bone had.
            humanoid.GetBoneEntity(SIDE(leftbone, IsRight)).transform.localRotation = AzimuthRotation.AzimuthVectorToRotation(azimuthvectorRotation);
        }

        /// <summary>
        /// Reads only the X component of lossy scale as the hand's size factor.
        /// </summary>
        static float BoneScale(HumanoidComponent humanoid, HumanBodyBone leftbone, bool IsRight)
        {
            return humanoid.GetBoneEntity(SIDE(leftbone, IsRight)).transform.lossyScale.X;
        }

        static void ZeroRotatation(HumanoidComponent humanoid, HumanBodyBone leftbone, bool IsRight)
        {
            humanoid.GetBoneEntity(SIDE(leftbone, IsRight)).transform.localRotation = Quaternion.Identity;
        }

        /// <summary>
        /// Null-propagating lookup. It returns null if the Newton, its humanoid or the sided bone
        /// entity is missing.
        /// </summary>
        static TransformComponent GetBone(this SmartglovesComponent smartgloves, HumanBodyBone leftbone, NewtonComponent newton)
        {
            return newton?.humanoidComponent?.GetBoneEntity(SIDE(leftbone, smartgloves.IsRight))?.transform;
        }

        /// <summary>
        /// Calculates the expected sensor location on the bone using the calibration rotation and positional offsets.
        /// This method is intended for use during or after calibration before AlignCalibratedToNewton
        /// </summary>
        /// <param name="smartgloves"></param>
        /// <param name="fingerIndex"></param>
        /// <returns></returns>
        public static Vector3 GetSensorPositionOnBone(this SmartglovesComponent smartgloves, byte fingerIndex, NewtonComponent newton, bool calibrated = true)
        {
            // fingerIndex indexes LeftHandDrivenBones, so 0–6 select a bone. Index 7 selects
            // Unknown.
            var bone = GetBone(smartgloves, LeftHandDrivenBones[fingerIndex], newton);
            // Calibrated lookups use the sensor's stored positionOffset. Uncalibrated ones use the
            // per-address defaults, so the glove component's MCU list is not consulted.
            var meczSensor = calibrated ? smartgloves.GetMCUComponentForSensorType(fingerIndex) : null;
            var positionOffset = calibrated ? meczSensor.positionOffset : GetDefaultPositionOffset(fingerIndex, smartgloves.IsRight);
            if (bone != null)
            {
                // Offset is applied in the bone's local frame. Without a bone the result is
                // Vector3.Zero.
                return bone.TransformPoint(positionOffset);
            }
            return Vector3.Zero;
        }

        /// <summary>
        /// Gets the Humanoid bone transfrom from the Newton's Humanoid component
        /// </summary>
        /// <param name="leftbone"></param>
        /// <param name="newton"></param>
        /// <returns></returns>
        static TransformComponent GetBone(HumanBodyBone leftbone, NewtonComponent newton, bool IsRight)
        {
            // Same null-propagating lookup as the extension overload, with the side passed
            // explicitly.
            return newton?.humanoidComponent?.GetBoneEntity(SIDE(leftbone, IsRight))?.transform;
        }

        #endregion

        #region Gloves stuff

        /// <summary>
        /// Inverse of LeftHandDrivenBones for indices 0–6. Any other bone throws, including
        /// right-side enums, so callers must pass left-side bones.
        /// </summary>
        static byte HumanBodyBoneToSmartglovesAddress(HumanBodyBone humanBodyBone)
        {
            switch(humanBodyBone)
            {
                case HumanBodyBone.LeftThumbIntermediate:
                    return 0;
                case HumanBodyBone.LeftIndexIntermediate:
                    return 1;
                case HumanBodyBone.LeftMiddleIntermediate:
                    return 2;
                case HumanBodyBone.LeftRingIntermediate:
                    return 3;
                case HumanBodyBone.LeftLittleIntermediate:
                    return 4;
                case HumanBodyBone.LeftLowerArm:
                    return 5;
                case HumanBodyBone.LeftHand:
                    return 6;
                default: throw new Exception(humanBodyBone + " is not supported by Smartgloves");
            }
        }


        /// <summary>
        /// returns the sensor transfrom by human body bone
        /// </summary>
        /// <param name="smartgloves"></param>
        /// <param name="humanBodyBone"></param>
        /// <returns></returns>
        static TransformComponent GetSensor(this SmartglovesComponent smartgloves, HumanBodyBone humanBodyBone)
        {
            // Only bones with a sensor address resolve; any other bone makes
            // HumanBodyBoneToSmartglovesAddress throw.
            return GetSensor(smartgloves, HumanBodyBoneToSmartglovesAddress(humanBodyBone));
        }

        /// <summary>
        /// Returns the sensor by smartgloves sensortype
        /// </summary>
        /// <param name="smartgloves"></param>
        /// <param name="addr"></param>
        /// <returns></returns>
        static TransformComponent GetSensor(this SmartglovesComponent smartgloves, byte addr)
        {
            // Returns null if the glove is null or has no MCU at that address.
            return smartgloves?.GetMCUComponentForSensorType(addr)?.entity.transform;
        }

        /// <summary>
        /// Returns the Sensor's Worldspace position by its address
        /// </summary>
        /// <param name="smartgloves"></param>
        /// <param name="addr"></param>
        /// <returns></returns>
        static Vector3 GetSensorWorldPosition(this SmartglovesComponent smartgloves, byte addr, Vector3 ModelWristPosition)
        {
            // The hand hub anchors every sensor position. Its offset is rotated by the bone
            // rotation, while other sensors are placed from the hub using the mesh rotation and
            // their local positions.
            MCUSensorComponent handHubMcu = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            //Assuming that the hand looks where the hand forward is orientated
            var worldmeshrotation = handHubMcu.entityWorldRotation;
            var worldhandrotation = handHubMcu.GetWorldBoneTransformRotation();
            var wrotpos = ModelWristPosition + worldhandrotation.MultiplyWithVector(handHubMcu.positionOffset);
            // The hub itself returns the anchor without adding its own local position.
            if (addr == HAND_BONE_ID) return wrotpos;
            MCUSensorComponent sensor = smartgloves.GetMCUComponentForSensorType(addr);
            return wrotpos + worldmeshrotation.MultiplyWithVector(sensor.entityLocalPosition);
        }

        /// <summary>
        /// returns the sideversion of the humanboneBody which specifies if the body bone is supported by the sensor
        /// </summary>
        /// <param name="leftbone"></param>
        /// <param name="IsRight"></param>
        /// <returns></returns>
        static HumanBodyBone SIDE(HumanBodyBone leftbone, bool IsRight)
        {
            // Relies on each right-side HumanBodyBone value directly following its left
            // counterpart. Passing a right-side bone with IsRight true would step one value past
            // it.
            return IsRight ? leftbone + 1 : leftbone;
        }

        /// <summary>
        /// Returns the sideversion of the humanBoneTransfrom beloging to the IsRight hand or not.
        /// </summary>
        /// <param name="leftsidebone"></param>
        /// <param name="rightHand"></param>
        /// <returns></returns>
        public static TransformComponent GetBoneTransform(HumanoidComponent Humanoid, HumanBodyBone leftsidebone, bool rightHand)
        {
            // Unlike GetBone, this dereferences directly, so the humanoid and the sided bone
            // entity must both exist.
            var humanBodyBoneSide = SIDE(leftsidebone, rightHand);
            return Humanoid.GetBoneEntity(humanBodyBoneSide).transform;
        }


        #endregion
        #region SET - Smartsuit and Gloves relations

        /// <summary>
        /// Calibrates two smartgloves that are known to be a pair together.
        /// Compares the thumbs to each hand to determine if the devices need to be space calibrated.
        /// </summary>
        /// <param name="smartgloves"></param>
        static void CalibrateSmartglovesEMFPair(this SmartglovesComponent smartgloves, SmartglovesComponent pairedSmartglove)
        {
            // Each guard logs and returns, leaving every sensor flag untouched.
            if (smartgloves == null || pairedSmartglove == null)
            {
                Logger.GetLogger<NewtonComponent>().Error("Smartgloves are null.");
                return;
            }
            if (!smartgloves.IsCoilProAvailable() || !pairedSmartglove.IsCoilProAvailable())
            {
                Logger.GetLogger<NewtonComponent>().Error("One or both Smartgloves does not have position enabled.");
                return;
            }
            if (smartgloves.IsRight == pairedSmartglove.IsRight)
            {
                Logger.GetLogger<NewtonComponent>().Error("Smartgloves have to be paired left with right.");
                return;
            }
            // The sides differ once past the previous guard, so each selection returns the other
            // glove for the other side.
            var rightSmartGlove = smartgloves.IsRight ? smartgloves : pairedSmartglove;
            var leftSmartGlove = pairedSmartglove.IsRight ? smartgloves : pairedSmartglove;
            // TryGet leaves the out value null when the sensor is absent; the next check relies on
            // that.
            leftSmartGlove.TryGetMCUComponentForSensorType(ARM_SENSOR_ID, out MCUSensorComponent leftArmSensor);
            rightSmartGlove.TryGetMCUComponentForSensorType(ARM_SENSOR_ID, out MCUSensorComponent rightArmSensor);
            if (leftArmSensor == null || rightArmSensor == null)
            {
                string leftState = leftArmSensor == null ? "not present" : "ok";
                string rightState = rightArmSensor == null ? "not present" : "ok";
                Logger.GetLogger<NewtonComponent>().Error("[EMFPair Calibration] Left arm sensor: " + leftState + ", Right arm sensor: " + rightState);
                return;
            }

            // Both arm sensors must be online. Otherwise only an error is logged.
            if (!leftArmSensor.isOffline && !rightArmSensor.isOffline)
            {
                //left arm is a reference, right arm is not flipped relative left.

                //reset raw and stabilize
                leftArmSensor.SetRawForwardDirection(Vector3.Zero);
                rightArmSensor.SetRawForwardDirection(Vector3.Zero);
                leftArmSensor.spaceflip = false;
                rightArmSensor.spaceflip = false;

                // Axes are read after raw forward and spaceflip are cleared, so the flip decisions
                // below start from an unflipped reading.
                GetHandSpaceAxi(leftSmartGlove, out var leftPos, out var leftForward, out var leftInwards);
                GetHandSpaceAxi(rightSmartGlove, out var rightPos, out var rightForward, out var rightInwards);

                //check for too wide flip between left and right
                //capping direction to horisontal
                leftForward.Y = 0;
                // Everything is flattened to the horizontal plane, including positions, so the
                // side test below compares directions around the coil in XZ only.
                rightForward.Y = 0;
                leftInwards.Y = 0;
                rightInwards.Y = 0;
                rightPos.Y = 0;
                leftPos.Y = 0;
                // Hands on opposite sides of the coil origin point in opposing horizontal
                // directions. The right glove's spaceRotation is toggled, and its vectors are
                // negated locally so later tests see the rotated frame.
                if (Vector3.Dot(Vector3.Normalize(rightPos), Vector3.Normalize(leftPos)) < 0)
                {
                    Logger.GetLogger<NewtonComponent>().Information("[EMF Pair] Rotates Right SmartGlove 180deg.");
                    rightArmSensor.spaceRotation = !rightArmSensor.spaceRotation;
                    rightPos = -rightPos;
                    rightForward = -rightForward;
                    rightInwards = -rightInwards;
                }

                //double calibration guess
                if (leftArmSensor.IsEmfFlipDecided && rightArmSensor.IsEmfFlipDecided)
                    return;
                //dot forward with to left and right to tell in and out direction :
                var resLeftForward = (rightPos - leftPos);
                //inwards left dot inwards;
                bool inInwardLeft = Vector3.Dot(leftInwards, resLeftForward) > 0;
                //inwards right dot inwards right;
                bool inInwardRight = Vector3.Dot(rightInwards, -resLeftForward) > 0;
                //forward left dot forward
                bool flippedLeft = Vector3.Dot(leftForward, leftPos) < 0;
                //forward right dot forward
                bool flippedRight = Vector3.Dot(rightForward, rightPos) < 0;
                // The side test has already run when flips are already decided, so spaceRotation
                // may have toggled while spaceflip stays at the false reset. Later, inInward tests
                // whether each hand's inward axis points toward the other hand along the
                // left-to-right hand vector.
                bool bothInward = inInwardLeft && inInwardRight;
                bool forwardLeftRightAgree = Vector3.Dot(leftForward, rightForward) > 0;
                float distance = resLeftForward.Magnitude();

                //all facing the right way but two might be in twisted
                if (forwardLeftRightAgree && !bothInward)
                {
                    //both facing forward but toothpick too flat to tell inward/outward
                    Logger.GetLogger<NewtonComponent>().Information("[EMF Pair] Flipping all SmartGloves.");
                    // Forwards agree but at least one inward axis points away, so both spaceflip
                    // flags are inverted. Since they were just reset, both end true.
                    leftArmSensor.spaceflip = !leftArmSensor.spaceflip;
                    rightArmSensor.spaceflip = !rightArmSensor.spaceflip;
                    //all flips
                    return;
                }
                // Forwards disagree: each glove whose inward axis does not face the other hand is
                // flipped on its own. Forwards that agree with both inward leave spaceflip false.
                if (!forwardLeftRightAgree)
                {
                    //left side is not aligned with the right hand, it must be coilzep flipped.
                    if (!inInwardLeft) //if pointing inward we expect left forward is pointing away from left arm sensor.
                    {
                        Logger.GetLogger<NewtonComponent>().Information("[EMF Pair] Flipping Left SmartGlove.");
                        leftArmSensor.spaceflip = !leftArmSensor.spaceflip;
                    }
                    //assuming right is the victim as usual
                    if (!inInwardRight)
                    {
                        Logger.GetLogger<NewtonComponent>().Information("[EMF Pair] Flipping Right SmartGlove.");
                        rightArmSensor.spaceflip = !rightArmSensor.spaceflip;
                    }

                }


            }
            else
            {
                Logger.GetLogger<NewtonComponent>().Error("Smartgloves are missing signal from Coil Pro, no calibration.");
            }
        }

        /// <summary>
        /// Estimates the world space position & orientation of the finger ray to align with the newton
        /// </summary>
        /// <param name="newton"></param>
        /// <param name="glove"></param>
        /// <param name="emf"></param>
        /// <param name="position"></param>
        /// <param name="rotation"></param>
        /// <param name="rootbone"></param>
        /// <returns></returns>
        static bool TryGetPositionAndOrientationFor(NewtonComponent newton, SmartglovesComponent glove, CoilProComponent emf, out Vector3 position, out Quaternion rotation, HumanBodyBone rootbone = default)
        {
            // Bones are looked up directly, so the humanoid and the hand, lower arm and root bones
            // must exist.
            var humanoid = newton.humanoidComponent;
            TransformComponent root = humanoid.GetBoneEntity(rootbone).transform;
            TransformComponent hand = humanoid.GetBoneEntity(glove.IsRight ? HumanBodyBone.RightHand : HumanBodyBone.LeftHand).transform;
            TransformComponent elbow = humanoid.GetBoneEntity(glove.IsRight ? HumanBodyBone.RightLowerArm : HumanBodyBone.LeftLowerArm).transform;
            // Without Coil Pro the root's current pose is returned unchanged with false.
            if (!glove.IsCoilProAvailable())
            {
                position = root.position;
                rotation = root.rotation;
                return false;
            }
            Vector3 newtonRootPosition = root.position;
            Quaternion newtonRootRotation = root.rotation; //should really be a world space / body space based..
            // Hand position comes from the arm EMF sensor chain in GetHandPosition, then is mapped
            // into the coil's space.
            GetHandPosition(glove, out var position2, out _, out _);
            GetEMFPositionAndRotation(glove.GetMCUComponentForSensorType(ARM_SENSOR_ID), out _, out var armRotation);

            position2 = emf.TransformPosition(position2);
            //need some kind of better conpensator
            Quaternion armrot2 = emf.TransformRotation(armRotation);
            // Rotation delta between the elbow bone and the coil-space arm reading. Projecting it
            // about Y reduces it to a yaw-only correction.
            Quaternion armrotationdelta = AzimuthRotation.WorldRotation(elbow.rotation, armrot2);
            armrotationdelta = AzimuthRotation.Project(armrotationdelta, Vector3.UnitY);
            // Vector from the avatar's hand to the root bone. It is rotated by the yaw delta and
            // added to the measured hand position, so the returned root position keeps the
            // avatar's hand-to-root offset.
            Vector3 normalizedHipOffset = newtonRootPosition - hand.position;
            rotation = armrotationdelta * newtonRootRotation;
            position = position2 + armrotationdelta.MultiplyWithVector(normalizedHipOffset);
            return true;
        }

        #endregion

        #region Calibrate - Smartsuite and Gloves 
        /// <summary>
        /// Sensor addresses. 0–6 match the indices of LeftHandDrivenBones and s_fingerBoneOffset.
        /// ARM_BONE_ID is the lower-arm IMU; ARM_SENSOR_ID is the EMF arm sensor read by
        /// GetEMFPositionAndRotation.
        /// </summary>
        const byte THUMB_FINGER_ID = 0;
        const byte INDEX_FINGER_ID = 1;
        const byte MIDDLE_FINGER_ID = 2;
        const byte RING_FINGER_ID = 3;
        const byte LITTLE_FINGER_ID = 4;
        const byte ARM_BONE_ID = 5;
        const byte HAND_BONE_ID = 6;
        const byte ARM_SENSOR_ID = 7;

        /// <summary>
        /// Attempts estimating the newton's Ground Position & Direction by averageing the gloves
        /// </summary>
        /// <param name="newton"></param>
        /// <param name="gloves"></param>
        /// <param name="emf"></param>
        /// <param name="groundPosition"></param>
        /// <param name="groundDirection"></param>
        public static void GetGroundPositionForNewton(NewtonComponent newton, SmartglovesComponent[] gloves, CoilProComponent emf, out Vector3 groundPosition, out Vector3 groundDirection)
        {
            // The hip only seeds the averages. The first glove uses weight 1/1 and replaces them,
            // so the hip pose matters only when the array is empty.
            int nOfUsed = 0;
            TransformComponent root = newton.humanoidComponent.hip.entity?.transform;
            if (root != null)
            {
                var centerPoint = root.position;
                Vector3 direction = root.forward;
                for (int gloveindex = 0; gloveindex < gloves.Length; gloveindex++)
                {
                    // Lerp with weight 1/n keeps a running mean. For hands at x = 0.2 and x =
                    // −0.4, the first pass gives 0.2 and the second gives 0.2 + (−0.6)/2 = −0.1.
                    float counter = 1f / ++nOfUsed;
                    GetHandSpaceAxi(gloves[gloveindex], out var handpos, out var forward, out _, emf);
                    centerPoint = Vector3.Lerp(centerPoint, handpos, counter);
                    direction = Vector3.Lerp(direction, forward, counter);
                }
                // The direction is flattened before normalizing. A zero-length result, such as two
                // opposite forwards, falls back to +Z.
                direction.Y = 0;
                if (!direction.NormalizeSafe())
                    direction = Vector3.UnitZ;
                // Ground outputs always have Y = 0.
                groundPosition = new Vector3(centerPoint.X, 0, centerPoint.Z);
                groundDirection = new Vector3(direction.X, 0, direction.Z);
            }
            else
            {
                // No hip entity: origin and +Z.
                groundPosition = Vector3.Zero;
                groundDirection = Vector3.UnitZ;
            }
        }

        /// <summary>
        /// Blend factor passed to SetSmartForwardDirection when smoothing.
        /// </summary>
        const float HANDSYNC_IMU_TO_COIL_SMOOTH = 1 / 3f;

        /// <summary>
        /// Rewrites only the yaw of the hand hub's raw forward direction, so its IMU hand heading
        /// matches the hand heading derived from the arm EMF sensor. Other components of the raw
        /// forward are kept as read.
        /// </summary>
        public static void AlignImuHandToCoilHand(this SmartglovesComponent smartglove, CoilProComponent coilPro = null, bool smooth = false)
        {
            MCUSensorComponent mcuHandSensor = smartglove.GetMCUComponentForSensorType(HAND_BONE_ID);
            Quaternion handRotation, armRotation;
            Vector3 forwardRotation;
            GetHandPosition(smartglove, out _, out handRotation, out _);
            // IMU-side hand orientation: the hub's entity rotation with its bone rotation offset
            // applied.
            armRotation = mcuHandSensor.entityRotation * mcuHandSensor.boneRotatioOffset;
            if (coilPro != null)
                handRotation = coilPro.TransformRotation(handRotation);

            //what the arm thinks is the forward rotation
            Vector3 worldForward = Vector3.UnitX;

            //forward in hand space
            Vector3 localForward = handRotation.MultiplyWithVector(Quaternion.Inverse(armRotation).MultiplyWithVector(worldForward));
            localForward.Y = 0;
            localForward = Vector3.Normalize(localForward);

            //rotation offset by the IMU.
            forwardRotation = mcuHandSensor.GetRawForwardDirection();
            // The new yaw goes through Mathf.NearestAngle together with the current raw yaw before
            // being stored.
            float angle = localForward.SignedAngle(worldForward, Vector3.UnitY);
            forwardRotation.Y = Mathf.NearestAngle(forwardRotation.Y, angle);

            // Non-smooth writes the raw direction at once. Smooth hands the target and the 1/3
            // factor to SetSmoothForwardDirection.
            if (!smooth)
                mcuHandSensor.SetRawForwardDirection(forwardRotation);
            else
                mcuHandSensor.SetSmoothForwardDirection(forwardRotation, HANDSYNC_IMU_TO_COIL_SMOOTH);
        }


        /// <summary>
        /// Calibrates smartgloves against an direction caused by fingers apart.
        /// </summary>
        /// <param name="leftsmartglove"></param>
        /// <param name="rightsmartglove"></param>
        /// <param name="desiredForward"> In space direction that the hands fingers point when calibrating</param>
        /// <param name="coilpro"></param>
        static void CalibrateCoilProGlovesForward(SmartglovesComponent leftglove, SmartglovesComponent rightglove, Vector3 desiredForward, CoilProComponent coilpro)
        {
            // Only the left glove's forward is measured, and the same yaw change goes to both arm
            // sensors so they stay consistent with each other.
            GetHandSpaceAxi(leftglove, out _, out Vector3 forward, out _);
            forward.Y = 0;
            // Yaw correction is binary. Any forward within 90° of desiredForward adds 0, otherwise
            // 180.
            float signedangle = Vector3.Dot(forward, desiredForward) > 0 ? 0 : 180;
            //post calibration flip of the axis by up - unfortunately default might be converted to UpsideDown already.
            float upsideDown = coilpro.IsUpsideDown() ? 180 : 0;

            // Yaw is added to the existing raw value, while X is cleared and Z is set to 0 or 180.
            // An upside-down coil with a forward already agreeing gives Y += 180 and Z = 180.
            if (leftglove.TryGetMCUComponentForSensorType(ARM_SENSOR_ID, out MCUSensorComponent leftArmSensor))
            {
                var rot = leftArmSensor.GetRawForwardDirection();
                rot.Y += signedangle + upsideDown;
                rot.X = 0;
                rot.Z = upsideDown; //needed to transfrom up direction axis
                leftArmSensor.SetRawForwardDirection(rot);
            }

            if (rightglove.TryGetMCUComponentForSensorType(ARM_SENSOR_ID, out MCUSensorComponent rightArmSensor))
            {
                var rot = rightArmSensor.GetRawForwardDirection();
                rot.Y += signedangle + upsideDown;
                rot.X = 0;
                rot.Z = upsideDown; //needed to transfrom up direction axis
                rightArmSensor.SetRawForwardDirection(rot);
            }
        }

        /// <summary>
        /// Calibrates a pair of gloves, then applies forward direction given all sensors are online and coilpro enabled.
        /// </summary>
        /// <param name="leftsmartglove"></param>
        /// <param name="rightsmartglove"></param>
        /// <param name="forwardDirection"></param>
        /// <param name="coilpro"></param>
        public static void CalibrateEMF_ForwardDirection(SmartglovesComponent leftsmartglove, SmartglovesComponent rightsmartglove, Vector3 forwardDirection, CoilProComponent coilpro)
        {
            // Runs only when both gloves have Coil Pro. Pair calibration goes first because it
            // zeroes the arm sensors' raw forward and sets spaceflip; the forward pass then adds
            // its yaw on top of that reset.
            if (leftsmartglove.IsCoilProAvailable() && rightsmartglove.IsCoilProAvailable())
            {

                //calibrateforward
                CalibrateSmartglovesEMFPair(leftsmartglove, rightsmartglove);
                //forward
                CalibrateCoilProGlovesForward(leftsmartglove, rightsmartglove, forwardDirection, coilpro);
            }
        }

        /// <summary>
        /// Null gloves log a warning. A glove without a hand hub MCU is skipped silently.
        /// </summary>
        public static void CalibrateForwardDirection(this SmartglovesComponent smartgloves)
        {
            if (smartgloves == null)
            {
                Logger.GetLogger<NewtonComponent>().Warning("CalibrateForwardDirection failed : Smartgloves is null");
                return;
            }
            if (smartgloves.TryGetMCUComponentForSensorType(HAND_BONE_ID, out MCUSensorComponent mcu))
            {
                // The hub's raw forward is zeroed before axes are read, then only its Y is set to
                // the measured angle.
                mcu.SetRawForwardDirection(Vector3.Zero);
                GetHandSpaceAxi(smartgloves, out _, out var front, out _);
                front.Y = 0;
                // Heading of the flattened hand forward against +Z around the up axis.
                float angle = Vector3.UnitZ.SignedAngle(Vector3.Normalize(front), Vector3.UnitY);
                var hands = mcu.GetRawForwardDirection();
                hands.Y = angle;
                mcu.SetRawForwardDirection(hands);
            }
        }

        /// <summary>
        /// returns 3 vectors that represent the output of hand space
        /// </summary>
        /// <param name="smartgloves"></param>
        /// <param name="position"></param>
        /// <param name="forward"></param>
        /// <param name="inwards"></param>
        public static void GetHandSpaceAxi(this SmartglovesComponent smartgloves, out Vector3 position, out Vector3 forward, out Vector3 inwards, CoilProComponent emf = null)
        {
            // Position is the Coil Pro hand position when available, otherwise the origin.
            // Rotation falls back to the hub's calibrated rotation, or identity when there is no
            // hub.
            Quaternion handRotation;
            //may miss the manual calibration offset.
            //this is because we don't want to know the individual sensor axis
            if (smartgloves.IsCoilProAvailable())
            {
                GetHandPosition(smartgloves, out position, out handRotation, out _);

            }
            else
            {
                position = Vector3.Zero;
                smartgloves.TryGetMCUComponentForSensorType(HAND_BONE_ID, out MCUSensorComponent mcu);
                handRotation = mcu == null ? Quaternion.Identity : mcu.entityCalibratedRotation;
            }
            // Hand frame axes: Z for in/out, X times the glove's sign for the sideways axis, and
            // −Y for finger forward.
            Vector3 inout = handRotation.MultiplyWithVector(Vector3.UnitZ);
            Vector3 inwardstowards = handRotation.MultiplyWithVector(Vector3.UnitX * smartgloves.sign);
            Vector3 forwards = handRotation.MultiplyWithVector(-Vector3.UnitY);
            // 0.7 on the Y component is roughly 44° from horizontal. A steeper finger direction
            // gives little horizontal heading, so the sideways axis is used instead, with its sign
            // picked by whether the fingers point up or down.
            if (Mathf.Abs(forwards.Y) < 0.7f)
            {
                forward = forwards;
            }
            else
            {
                // Fingers pointing straight down, (0,−1,0), take the else branch and use the
                // sideways axis unchanged.
                if (forwards.Y > 0)
                {
                    forward = -inwardstowards;
                }
                else
                {
                    forward = inwardstowards;
                }
            }

            // Same fallback for the in/out axis when the palm faces nearly straight up or down.
            if (Mathf.Abs(inout.Y) < 0.7f)
            {
                inwards = inout;
            }
            else
            {
                if (inout.Y > 0)
                {
                    inwards = -inwardstowards;
                }
                else
                {
                    inwards = inwardstowards;
                }
            }
            // With a coil supplied, the position is transformed as a point and both axes as
            // directions.
            if (emf != null)
            {
                position = emf.TransformPosition(position);
                forward = emf.TransformVector(forward);
                inwards = emf.TransformVector(inwards);
            }

        }

        /// <summary>
        /// estimates hand space position and orientation delta between pair of devices
        /// </summary>
        /// <param name="Left"></param>
        /// <param name="Right"></param>
        /// <returns></returns>
        public static Vector3 EstimateHandSpaceForward(SmartglovesComponent Left, SmartglovesComponent Right)
        {
            // +Y is the neutral answer for a missing glove or for an arm sensor reporting exactly
            // the origin.
            if (Left == null || Right == null) return Vector3.UnitY;
            if (Left.TryGetArmSensorInWorld(out var sensor) && sensor.position == Vector3.Zero)
            {
                return Vector3.UnitY;
            }
            if (Right.TryGetArmSensorInWorld(out var rsensor) && rsensor.position == Vector3.Zero)
            {
                return Vector3.UnitY;
            }

            // Hand and elbow positions of both gloves come from their arm EMF sensors.
            GetHandPosition(Left, out Vector3 position, out Quaternion rotation, out Vector3 elbowL);
            GetHandPosition(Right, out Vector3 rightpos, out Quaternion rightrot, out Vector3 elbowR);

            Vector3 normalizedLeft = Vector3.Normalize(position - elbowL);
            Vector3 normalizedRight = Vector3.Normalize(rightpos - elbowR);
            float forwardDot = Vector3.Dot(normalizedLeft, normalizedRight);
            Vector3 leftt = normalizedLeft;
            Vector3 rightt = normalizedRight;
            Vector3 armForward = Vector3.Cross(leftt, rightt);

            //yaxis opinion
            var yleftfor = Vector3.Dot(Vector3.UnitY, normalizedLeft);
            var yrightfor = Vector3.Dot(Vector3.UnitY, normalizedRight);

            //width axis left to right
            Vector3 elbowAxis = elbowR - elbowL;
            // Left-to-right vectors between hands and between elbows. Only their horizontal parts
            // feed the result.
            Vector3 handAxis = rightpos - position;
            var widthmagnitude = elbowAxis.Magnitude();
            var widthmagnitude2 = handAxis.Magnitude();
            var wdot = Vector3.Dot(Vector3.Normalize(elbowAxis), Vector3.Normalize(handAxis));

            Vector3 flatplanarleftAxis = new Vector3(leftt.X, 0, leftt.Z);
            Vector3 flatplanarrightAxis = new Vector3(rightt.X, 0, rightt.Z);

            float andgleDiff = Vector3.Dot(flatplanarleftAxis, flatplanarrightAxis);

            float signedAngle = -flatplanarleftAxis.Angle(flatplanarrightAxis);
            // Quarter-turn direction depends on whether the left glove's Coil Pro calibration is
            // flipped.
            float signangle = Left.IsCoilProCalibrationFlipped() ? 90 : -90;
            // Both left-to-right vectors are flattened and turned 90° about Y so that they point
            // perpendicular to the line across the body.
            Vector3 matchedleftRotation = NumericsExtension.Euler(0, signangle, 0).MultiplyWithVector(new Vector3(handAxis.X, 0, handAxis.Z));
            Vector3 matchedRightRotation = NumericsExtension.Euler(0, signangle, 0).MultiplyWithVector(new Vector3(elbowAxis.X, 0, elbowAxis.Z));

            Vector3 backwardsThing = NumericsExtension.Euler(0, signedAngle / 2f, 0).MultiplyWithVector(flatplanarrightAxis);

            float directiveCorrectionLeft = Mathf.Max(0, -forwardDot);
            Vector3 correctionAxisLEFT = (1 - Mathf.Abs(forwardDot)) * backwardsThing;

            Vector3 throughbody = Vector3.Lerp(leftt, rightt, 1 / 2f);
            throughbody.Y = 0;
            throughbody = Vector3.Normalize(throughbody);

            // Sum of the two turned vectors, normalized. Hands and elbows both contribute,
            // weighted by how far apart each pair is.
            return Vector3.Normalize(matchedRightRotation + matchedleftRotation);
        }

        /// <summary>
        /// Every MCU gets its address's default position offset. The hand hub also gets the default
        /// rotation offset.
        /// </summary>
        public static void ResetDefaultCalibrationValues(this SmartglovesComponent smartgloves)
        {
            var children = smartgloves.GetAllMCUComponents();
            foreach (var sensor in children)
            {
                // Addresses without a table entry (7) get a zero offset.
                sensor.positionOffset = GetDefaultPositionOffset(sensor.byteAddr, smartgloves.IsRight);
                if (sensor.byteAddr == HAND_BONE_ID)
                    sensor.calibrationOffset = GetDefaultHubRotationOffset(smartgloves.IsRight);
            }
        }

        /// <summary>
        /// Full straight-hand calibration. The avatar hand is posed, the glove entity is aligned to
        /// it, per-sensor rotation offsets are stored, and optionally the arm IMU offset is
        /// recomputed.
        /// </summary>
        public static void CalibrateStraightHand(this SmartglovesComponent smartgloves, NewtonComponent newton, bool ReCalibrateSmartsuitArmSensor)
        {
            // The lower-arm bone rotation is captured before any posing or alignment and later
            // used as the arm sensor's target.
            Quaternion armBoneRotation = GetBone(smartgloves, LeftHandDrivenBones[ARM_BONE_ID], newton).rotation;
            smartgloves.SyncSensorTransforms();
            // HandWidth drives the metacarpal spread so the avatar hand matches the measured
            // glove.
            PoseFingersInHand(newton, smartgloves.IsRight, smartgloves.HandWidth);
            // Offsets are computed after alignment because they compare each sensor's world
            // rotation with its bone's.
            AlignUncalibrateSensorsAndNewtonhand(smartgloves, newton);
            CalculateSmartglovesSelectRotationOffsets(newton, smartgloves);
            if (ReCalibrateSmartsuitArmSensor)
            {
                CalculateSmartGlovesOffsetToBody(newton, smartgloves, armBoneRotation);
            }
        }

        /// <summary>
        /// Aligns the hub and arm IMU horizontally through SmartglovesConstraint, then stores the
        /// rotation taking the arm sensor's world rotation to the captured arm bone rotation.
        /// </summary>
        static void CalculateSmartGlovesOffsetToBody(NewtonComponent newton, SmartglovesComponent smartgloves, Quaternion armbonerotation)
        {
            MCUSensorComponent handSensor = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            TransformComponent armBone = GetBone(smartgloves, LeftHandDrivenBones[ARM_BONE_ID], newton);
            MCUSensorComponent armSensor = smartgloves.GetMCUComponentForSensorType(ARM_BONE_ID);
            SmartglovesConstraint.SetForwardHorizontallyAlign(handSensor, armSensor, armBone, 1f);
            Quaternion sensorWorldRotation = handSensor.entityWorldRotation * armSensor.entityLocalRotation;
            // The delta is computed in sensor space. Negating the quaternion describes the same
            // rotation before it is stored as Euler angles.
            Quaternion delta = Quaternion.Inverse(sensorWorldRotation) * armbonerotation;
            armSensor.calibrationOffset = (-delta).ToEuler();
        }

        /// <summary>
        /// Width axis sums the right vectors of the index, middle and ring sensors (addresses 1–3)
        /// and excludes the little finger. The length axis runs from the lower-arm sensor to the
        /// middle finger sensor and is not normalized.
        /// </summary>
        static void HandAxes(this SmartglovesComponent smartgloves, out Vector3 WidthAxis, out Vector3 LengthAxis, out Vector3 PalmAxis)
        {
            Vector3 widthSum = Vector3.Zero;
            for (byte i = 1; i < 4; i++)
            {
                widthSum += smartgloves.GetMCUComponentForSensorType(i).entity.transform.right;
            }
            WidthAxis = Vector3.Normalize(widthSum);
            LengthAxis = GetSensor(smartgloves, HumanBodyBone.LeftMiddleIntermediate).position - GetSensor(smartgloves, HumanBodyBone.LeftLowerArm).position;
            // Palm normal is perpendicular to length and width. Its sign follows the cross-product
            // order.
            PalmAxis = Vector3.Normalize(Vector3.Cross(LengthAxis, WidthAxis));
        }

        /// <summary>
        /// Hand width is the index-to-little sensor distance measured only along the width axis.
        /// Offsets along the finger or palm direction do not count.
        /// </summary>
        public static float DetermineHandWidth(this SmartglovesComponent smartgloves, bool debug = false)
        {
            HandAxes(smartgloves, out Vector3 widthAxis, out _, out _);
            TransformComponent indexSensor = GetSensor(smartgloves, INDEX_FINGER_ID);
            TransformComponent littleSensor = GetSensor(smartgloves, LITTLE_FINGER_ID);
            Vector3 width = Vector3Extensions.Project(indexSensor.position - littleSensor.position, widthAxis);
            if (debug)
            {
                // Debug ray from the little sensor along the projected width.
                EntitiesGizmo.DrawRay("_", littleSensor.position, width, new Vector4(0, 1, 1, 1));
            }
            return width.Length();
        }

        /// <summary>
        /// Align, conform the avatar hand to the sensors, then align again. Conforming changes bone
        /// poses, which moves the expected on-bone sensor points the first alignment used.
        /// </summary>
        static void AlignUncalibrateSensorsAndNewtonhand(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            AlignUncalibratedSensorsToNewton(smartgloves, newton);
            ConformNewtonhandToGlovesSensors(smartgloves, newton);
            AlignUncalibratedSensorsToNewton(smartgloves, newton);
        }

        /// <summary>
        /// Rigidly rotates and then translates the whole glove entity so four sensor positions
        /// match where the default offsets place them on the bones.
        /// </summary>
        static void AlignUncalibratedSensorsToNewton(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            Vector3[] bonePositions = new Vector3[4];
            Vector3[] sensorPositions = new Vector3[4];
            // Order matters for the frames below: [1]−[0] runs middle to arm and becomes forward,
            // and [2]−[3] runs little to index and becomes up.
            byte[] addresses = new byte[] { MIDDLE_FINGER_ID, ARM_BONE_ID, INDEX_FINGER_ID, LITTLE_FINGER_ID };
            for (int i = 0; i < 4; i++)
            {
                bonePositions[i] = GetSensorPositionOnBone(smartgloves, addresses[i], newton, false);
                sensorPositions[i] = GetSensor(smartgloves, addresses[i]).position;
            }
            Quaternion boneRotation = QuaternionExtensions.LookRotation(bonePositions[1] - bonePositions[0], bonePositions[2] - bonePositions[3]);
            Quaternion sensorRotation = QuaternionExtensions.LookRotation(sensorPositions[1] - sensorPositions[0], sensorPositions[2] - sensorPositions[3]);
            // Rotation taking the sensor frame onto the bone frame. It is pre-multiplied so it
            // acts in world space.
            Quaternion delta = boneRotation * Quaternion.Inverse(sensorRotation);
            smartgloves.entity.transform.rotation = delta * smartgloves.entity.transform.rotation;
            // Translation is measured after the rotation is applied, so the middle finger sensor
            // lands exactly on its on-bone point.
            Vector3 offset = GetSensor(smartgloves, MIDDLE_FINGER_ID).position - GetSensorPositionOnBone(smartgloves, MIDDLE_FINGER_ID, newton, false);
            smartgloves.entity.transform.position = smartgloves.entity.transform.position - offset;
        }

        /// <summary>
        /// Uses sensor positions local to the glove entity, so the delta is assigned as the glove's
        /// absolute rotation instead of composed with it. The hand hub entity is then placed at its
        /// on-bone point.
        /// </summary>
        public static void AlignUncalibratedSensorsToNewton_v2(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            Vector3[] bonePositions = new Vector3[4];
            Vector3[] sensorPositions = new Vector3[4];
            byte[] addresses = new byte[] { MIDDLE_FINGER_ID, ARM_BONE_ID, INDEX_FINGER_ID, LITTLE_FINGER_ID };
            for (int i = 0; i < 4; i++)
            {
                bonePositions[i] = GetSensorPositionOnBone(smartgloves, addresses[i], newton, false);
                sensorPositions[i] = smartgloves.GetMCUComponentForSensorType(addresses[i]).entityLocalPosition;
            }
            Quaternion boneRotation = QuaternionExtensions.LookRotation(bonePositions[1] - bonePositions[0], bonePositions[2] - bonePositions[3]);
            Quaternion sensorRotation = QuaternionExtensions.LookRotation(sensorPositions[1] - sensorPositions[0], sensorPositions[2] - sensorPositions[3]);
            Quaternion delta = boneRotation * Quaternion.Inverse(sensorRotation);
            smartgloves.entity.transform.rotation = delta;
            Vector3 handPosition = GetSensorPositionOnBone(smartgloves, HAND_BONE_ID, newton, false);
            smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).entity.transform.position = handPosition;
        }

        /// <summary>
        /// Elbow placement for a two-bone arm reaching toward target. The elbow is put one
        /// upper-arm length from the shoulder, rotated off the shoulder-to-target line by the
        /// triangle angle TrianglesFromLengths gives for the three lengths.
        /// </summary>
        public static Vector3 KinematicPull(Vector3 shoulder, Vector3 elbow, Vector3 wrist, Vector3 target)
        {
            Vector3 upperArm = elbow - shoulder;
            Vector3 lowerArm = wrist - elbow;
            Vector3 toTarget = target - shoulder;
            float upperLength = upperArm.Magnitude();
            float lowerLength = lowerArm.Magnitude();
            Vector3 angles = KinematicStatic.TrianglesFromLengths(toTarget.Magnitude(), upperLength, lowerLength);
            // The look frame uses the current upper arm as up, so the elbow bends in the plane
            // that holds the target and the existing upper arm.
            Vector3 elbowOffset = (QuaternionExtensions.LookRotation(toTarget, upperArm) * NumericsExtension.AngleAxis(-angles.Z, Vector3.UnitX)).MultiplyWithVector(new Vector3(0, 0, upperLength));
            return shoulder + elbowOffset;
        }

        /// <summary>
        /// Compares the arm-to-middle direction predicted on the bones with the one measured from
        /// sensors, rotates the hub offset by that correction, and draws both versions as gizmos.
        /// </summary>
        public static void AlignGlovesToPosedHand(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            MCUSensorComponent handSensor = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            TransformComponent handBone = GetBone(HumanBodyBone.LeftHand, newton, smartgloves.IsRight);
            Vector3 middleOnBone = GetSensorPositionOnBone(smartgloves, MIDDLE_FINGER_ID, newton, true);
            Vector3 armOnBone = GetSensorPositionOnBone(smartgloves, ARM_BONE_ID, newton, true);
            Vector3 middleSensor = GetSensorWorldPosition(smartgloves, MIDDLE_FINGER_ID, handBone.position);
            Vector3 armSensor = GetSensorWorldPosition(smartgloves, ARM_BONE_ID, handBone.position);
            EntitiesGizmo.DrawLine("", middleOnBone, armOnBone, Color.orange);
            EntitiesGizmo.DrawLine("", middleSensor, armSensor, Color.red);
            // Rotation from the predicted on-bone direction to the sensed direction. It is applied
            // about the middle sensor.
            Quaternion correction = Vector3Extensions.FromToRotation(armOnBone - middleOnBone, armSensor - middleSensor);
            Vector3 offsetOnBone = handBone.TransformPoint(handSensor.positionOffset);
            Vector3 toOffset = offsetOnBone - middleSensor;
            Vector3 correctedOffset = middleSensor + correction.MultiplyWithVector(toOffset);
            // Corrected point in hand-bone space, comparable with the stored positionOffset drawn
            // next to it.
            Vector3 localCorrectedOffset = handBone.InverseTransformPoint(correctedOffset);
            Vector3 currentOffset = handSensor.positionOffset;
            EntitiesGizmo.DrawLine("wror", handBone.TransformPoint(currentOffset), handBone.TransformPoint(localCorrectedOffset), Color.red);
            EntitiesGizmo.DrawLine("wwror", offsetOnBone, correctedOffset, Color.orange);
        }

        /// <summary>
        /// Rotates the avatar hand to the palm frame read from the sensors, re-aims the four
        /// fingers and turns the thumb root toward the thumb sensor.
        /// </summary>
        static void ConformNewtonhandToGlovesSensors(SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            TransformComponent hand = GetBone(smartgloves, HumanBodyBone.LeftHand, newton);
            // Captured before the hand is rotated, so the fingers are aimed along the hand's
            // previous forward.
            Vector3 palmForward = hand.rotation.MultiplyWithVector(-Vector3.UnitY);
            HandAxes(smartgloves, out Vector3 widthAxis, out _, out Vector3 palmAxis);
            // Palm normal is forward and its cross with the width axis is up.
            Quaternion sensorHandRotation = QuaternionExtensions.LookRotation(palmAxis, Vector3.Cross(palmAxis, widthAxis));
            Quaternion delta = sensorHandRotation * Quaternion.Inverse(hand.rotation);
            // delta·hand equals sensorHandRotation, so the hand takes the sensor-derived rotation
            // outright.
            hand.rotation = delta * hand.rotation;
            for (int i = 1; i < 5; i++)
            {
                TransformComponent rootbone = GetBone(smartgloves, LeftHandRootBones[i], newton);
                rootbone.rotation = AimFinger(palmForward, rootbone.right);
            }
            // Thumb root turns by the shortest rotation moving its expected sensor point onto the
            // real thumb sensor, both measured from the root position.
            TransformComponent thumbSensor = GetSensor(smartgloves, LeftHandDrivenBones[THUMB_FINGER_ID]);
            TransformComponent thumbRoot = GetBone(smartgloves, LeftHandRootBones[THUMB_FINGER_ID], newton);
            Quaternion thumbCorrection = Vector3Extensions.FromToRotation(GetSensorPositionOnBone(smartgloves, THUMB_FINGER_ID, newton, false) - thumbRoot.position, thumbSensor.position - thumbRoot.position);
            thumbRoot.rotation = thumbCorrection * thumbRoot.rotation;
        }

        /// <summary>
        /// Reads the stored Euler calibration offset of the sensor that drives leftbone.
        /// </summary>
        static Quaternion SensorRotationOffset(this SmartglovesComponent smartgloves, HumanBodyBone leftbone)
        {
            return NumericsExtension.Euler(smartgloves.GetMCUComponentForSensorType(HumanBodyBoneToSmartglovesAddress(leftbone)).calibrationOffset);
        }

        /// <summary>
        /// Translation only. The glove entity moves so the hand hub sensor sits at its calibrated
        /// point on the hand bone, and rotation is left unchanged.
        /// </summary>
        public static void AlignCalibratedToNewton(this SmartglovesComponent smartgloves, NewtonComponent newton)
        {
            Vector3 handOnBone = GetSensorPositionOnBone(smartgloves, HAND_BONE_ID, newton, true);
            Vector3 handSensor = GetSensor(smartgloves, HumanBodyBone.LeftHand).position;
            smartgloves.entity.transform.position += handOnBone - handSensor;
        }

        /// <summary>
        /// Up is −direction, so the bone's −Y (FINGERFORWARD) points along direction. Forward is
        /// perpendicular to both direction and rollhandle, which fixes the roll.
        /// </summary>
        public static Quaternion AimFinger(Vector3 direction, Vector3 rollhandle)
        {
            return QuaternionExtensions.LookRotation(Vector3.Cross(direction, rollhandle), -direction);
        }

        /// <summary>
        /// Finger pitch: the finger direction is flattened onto the YZ plane and its signed angle
        /// from +Z about X is offset by −90.
        /// </summary>
        public static float angleOf(Quaternion sensorlocalrotation)
        {
            Vector3 fingerDirection = sensorlocalrotation.MultiplyWithVector(-Vector3.UnitY);
            fingerDirection.X = 0;
            return Vector3.UnitZ.SignedAngle(fingerDirection, Vector3.UnitX) - 90;
        }

        /// <summary>
        /// Per-glove three-pose calibration. SetCalibrationPose records each pose and GetReady
        /// reports when all three exist. EstimateOriginsAndUpdateOffsets then solves each sensor's
        /// pivot and updates the hand hub offsets.
        /// </summary>
        public class SmartglovesCalibration
        {
            private readonly SmartglovesComponent _smartgloves;
            private bool _calibrationestimated;
            private readonly Serilog.ILogger _logger;
            private SmartglovePose[] _calibrationposes = new SmartglovePose[3];
            /// <summary>
            /// Resized to the glove's sensor count in the constructor. Origins start at zero and
            /// each estimate refines the previous value.
            /// </summary>
            internal readonly Vector3[] _calibratedOrigins = new Vector3[7];
            public readonly List<FingerPose>[] fingerposes = new List<FingerPose>[6];
            public SmartglovesCalibration(SmartglovesComponent sg)
            {
                _smartgloves = sg;
                _calibrationposes = new SmartglovePose[3];
                _calibratedOrigins = new Vector3[sg.GetSensorCount()];
                _calibrationestimated = false;
                _logger = Logger.GetLogger<SmartglovesCalibration>();
            }

            public void SetCalibrationPose(SmartglovesCalibrationPose pose)
            {
                if (_calibrationposes == null)
                {
                    _calibrationposes = new SmartglovePose[3];
                }
                // The pose enum value indexes the slot, and a repeated pose replaces the earlier
                // snapshot.
                _calibrationposes[(int)pose] = new SmartglovePose(_smartgloves);
            }

            /// <summary>
            /// Inverse of position and rotation only. Bone scale is ignored, so results are in
            /// unscaled bone space.
            /// </summary>
            static Vector3 InverseTransformPointNoScale(TransformComponent transform, Vector3 point)
            {
                return Quaternion.Inverse(transform.rotation).MultiplyWithVector(point - transform.position) ;
            }

            /// <summary>
            /// Builds one matrix per recorded pose for sensor index and solves for the point those
            /// poses share, starting from the previous origin. Every pose slot must be filled,
            /// which GetReady checks.
            /// </summary>
            void Estimate(int index)
            {
                var origin = _calibratedOrigins[index];
                var matricies = new Matrix4x4[_calibrationposes.Length];
                for (int i = 0; i < matricies.Length; i++)
                {
                    matricies[i] = NumericsExtension.ComposeMatrix(_calibrationposes[i].positions[index], _calibrationposes[i].rotations[index]);
                }

                _calibratedOrigins[index] = CommonPivotForMatricies(matricies, origin);

            }

            /// <summary>
            /// Ready only when the array holds exactly three non-null poses.
            /// </summary>
            public bool GetReady()
            {
                if (_calibrationposes == null || _calibrationposes.Length != 3) return false;
                bool a = _calibrationposes[0] != null;
                bool b = _calibrationposes[1] != null;
                bool c = _calibrationposes[2] != null;
                return a && b && c;

            }

            /// <summary>
            /// Requires pose 0 to exist, since its sensor count bounds the loop. The call should
            /// follow a true GetReady.
            /// </summary>
            public void EstimateOriginsAndUpdateOffsets(SmartglovesComponent smartgloves, HumanoidComponent humanoid)
            {

                for (int i = 0; i < _calibrationposes[0].Size; i++)
                {
                    Estimate(i);
                }
                bool isRight = smartgloves.IsRight;

                // The hand bone is the reference frame, so targets below are in unscaled hand-bone
                // space.
                var HumanoidArm = humanoid.GetBoneEntity(SIDE(HumanBodyBone.LeftHand, isRight)).transform;

                var indexM = GetBoneTransform(humanoid, HumanBodyBone.LeftIndexProximal, isRight);
                var littleM = GetBoneTransform(humanoid, HumanBodyBone.LeftLittleProximal, isRight);
                // Targets are the index root, the little root and the hand bone origin. They pair
                // by order with the pivots of sensors 1 (index), 4 (little) and 5 (arm IMU).
                Vector3[] targets = new Vector3[] {
                          InverseTransformPointNoScale(HumanoidArm,indexM.position),
                          InverseTransformPointNoScale(HumanoidArm,littleM.position),
                          Vector3.Zero,
                };

                Vector3[] origins = new Vector3[]{
                               _calibratedOrigins[1],_calibratedOrigins[4],_calibratedOrigins[5]
                   };

                Vector3 positionOffset = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).positionOffset;
                Vector3 calibrationOffset = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).calibrationOffset;
                // Offsets are written back to the hub only if the alignment succeeds. The
                // estimated flag is set either way.
                if (AlignCalibrationPoints(HumanoidArm, smartgloves.entity.transform, targets, origins, ref positionOffset, ref calibrationOffset))
                {
                    smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).calibrationOffset = calibrationOffset;
                    smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).positionOffset = positionOffset;
                }
                _calibrationestimated = true;
                // Logged width is the distance between the index and little pivots.
                float width = Vector3.Distance(_calibratedOrigins[1], _calibratedOrigins[4]);
                _logger.Information($"{smartgloves.entity.name} hand width is {width}");
            }


            /// <summary>
            /// Fixed-point search for a point rigidly attached to the sensor that maps to the same
            /// spot under every pose. The mean world position is mapped back into each sensor
            /// frame, those are averaged, and the loop runs 100 times.
            /// </summary>
            Vector3 CommonPivotForMatricies(Matrix4x4[] matricies, Vector3 start)
            {
                Vector3 v = matricies[0].Inverse().MultiplyPoint3x4(start);
                for (int iter = 0; iter < 100; iter++)
                {
                    Vector3 averageDerivedPos = Vector3.Zero;
                    for (int i = 0; i < matricies.Length; i++)
                    {
                        Vector3 derivedPos = matricies[i].MultiplyPoint3x4(v);
                        // Lerp with weight 1/(i+1) gives an exact mean. For three poses the
                        // weights 1, 1/2, 1/3 leave each sample at one third.
                        averageDerivedPos = Vector3.Lerp(averageDerivedPos, derivedPos, 1f / (i + 1));
                    }
                    v = Vector3.Zero;
                    for (int i = 0; i < matricies.Length; i++)
                    {
                        Vector3 derivedPos = matricies[i].Inverse().MultiplyPoint3x4(averageDerivedPos);
                        v = Vector3.Lerp(v, derivedPos, 1f / (i + 1));
                    }
                }
                // Result is expressed in the parent space, mapped through pose 0.
                return matricies[0].MultiplyPoint3x4(v);
            }

            /// <summary>
            /// Same pivot iteration as CommonPivotForMatricies, using each finger pose's local
            /// matrix.
            /// </summary>
            Vector3 CommonPivotForFingerPose(FingerPose[] poses, Vector3 start)
            {
                Vector3 v = poses[0].localMatrix.Inverse().MultiplyPoint3x4(start);
                for (int iter = 0; iter < 100; iter++)
                {
                    Vector3 averageDerivedPos = Vector3.Zero;
                    for (int i = 0; i < poses.Length; i++)
                    {
                        Vector3 derivedPos = poses[i].localMatrix.MultiplyPoint3x4(v);
                        averageDerivedPos = Vector3.Lerp(averageDerivedPos, derivedPos, 1f / (i + 1));
                    }
                    v = Vector3.Zero;
                    for (int i = 0; i < poses.Length; i++)
                    {
                        Vector3 derivedPos = poses[i].localMatrix.Inverse().MultiplyPoint3x4(averageDerivedPos);
                        v = Vector3.Lerp(v, derivedPos, 1f / (i + 1));
                    }
                }
                return poses[0].localMatrix.MultiplyPoint3x4(v);
            }

            /// <summary>
            /// Candidate step directions. Without sideways there are 7 entries: a zero vector, so a
            /// search can stay put, plus six unit vectors 60° apart in the YZ plane. With sideways,
            /// (−1,1,0), (0,1,0) and (1,1,0) replace the zero vector, for 9 entries.
            /// </summary>
            Vector3[] HexagonDirection(bool includeSideways)
            {
                List<Vector3> directions = new();
                if (includeSideways)
                    for (int x = -1; x < 2; x++)
                        directions.Add(new Vector3(x, 1, 0));
                else
                    directions.Add(new Vector3(0, 0, 0));
                for (int i = 0; i < 6; i++)
                    directions.Add(NumericsExtension.AngleAxis(60 * i, Vector3.UnitX).MultiplyWithVector(Vector3.UnitZ));
                return directions.ToArray();
            }

            /// <summary>
            /// Every integer offset from −2 to 2 on each axis, 5³ = 125 vectors.
            /// </summary>
            Vector3[] CubeDirection()
            {
                var returnlist = new List<Vector3>();
                for (int x = -2; x < 3; x++)
                    for (int y = -2; y < 3; y++)
                        for (int z = -2; z < 3; z++)
                            returnlist.Add(new Vector3(x, y, z));
                return returnlist.ToArray();
            }

            /// <summary>
            /// Estimates the pivot point of fingerplane - that is the rootBone & EndBone direction in the sensor frame
            /// </summary>
            /// <param name="postures"></param>
            /// <param name="rootPivot"></param>
            /// <param name="endPivot"></param>
            /// <param name="maxIterations"></param>
            public void RefineStartAndEndPivot(FingerPose[] poses, ref Vector3 rootPivot, ref Vector3 endPivot, int maxIterations = 10)
            {
                // Grid search with a 0.001 step. Each iteration tries 9 mid offsets by 7 end
                // offsets, 63 candidates. minerror is never reset, so a candidate is kept only if
                // it beats the best spread found so far in any iteration.
                Vector3 startPivot = endPivot;
                Vector3 pivot = rootPivot;
                Vector3 currentEnd = startPivot;
                Vector3 mid = pivot;
                float minerror = 100f;
                Vector3[] directions = HexagonDirection(false);
                Vector3[] offsetdirecitons = HexagonDirection(true);
                var step = 0.001f;
                for (int iteration = 0; iteration < maxIterations; iteration++)
                {
                    // Candidates in one iteration step from the positions held at its start, even
                    // after a better candidate is accepted mid-loop.
                    Vector3 refinelocation = currentEnd;
                    var refinelocationmid = mid;
                    for (int offset = 0; offset < offsetdirecitons.Length; offset++)
                    {
                        Vector3 offsetmid = refinelocationmid + (offsetdirecitons[offset] * step);
                        for (int segment = 0; segment < directions.Length; segment++)
                        {
                            float smallestError = float.MaxValue;
                            float largestError = 0;
                            Vector3 offsetEnd = refinelocation + (directions[segment] * step);
                            for (int pose = 0; pose < poses.Length; pose++)
                            {
                                Vector3 origin = poses[pose].position;
                                Quaternion currentrotation = poses[pose].rotation;
                                // End point taken into the pose's frame. The first error term is
                                // its distance from the candidate mid.
                                Vector3 worldStart = origin + currentrotation.MultiplyWithVector(offsetEnd);
                                float error = Vector3.Distance(offsetmid, worldStart);
                                Plane rotationPlane = poses[pose].plane;
                                // The second term adds the square root of the mid's distance from
                                // its projection onto the pose's plane, weighting small plane
                                // offsets more strongly.
                                Vector3 planarOffset = offsetmid.ProjectOnPlane(rotationPlane.Normal) + rotationPlane.Normal * rotationPlane.D;
                                error += (float)Math.Sqrt(Vector3.Distance(offsetmid, planarOffset));
                                // smallestError ends as the smallest error across poses and
                                // largestError as the largest, so minmax below is the spread of the
                                // error. A pivot that fits every pose equally well scores lowest.
                                if (error < smallestError) smallestError = error;
                                if (error > largestError) largestError = error;
                            }
                            float minmax = largestError - smallestError;
                            if (minmax < minerror)
                            {
                                minerror = (minmax);
                                currentEnd = offsetEnd;
                                mid = offsetmid;
                            }
                        }
                    }
                    // The end is constrained after each iteration. Z stays within [0.005, 0.03], Y
                    // is pinned to 0.03 by equal bounds, and X is zeroed.
                    currentEnd.Z = Mathf.Clamp(currentEnd.Z, 0.005f, 0.03f);
                    currentEnd.Y = Mathf.Clamp(currentEnd.Y, 0.03f, 0.03f);
                    currentEnd.X = 0;
                }

                endPivot = currentEnd;
                rootPivot = mid;

            }

            /// <summary>
            /// Calculates a position and rotation offset that aligns three points of one transform with three points of another.
            /// </summary>
            /// <returns>false if the transforms or points are missing</returns>
            internal static bool AlignCalibrationPoints(TransformComponent rootTarget, TransformComponent rootToAlign, Vector3[] localTargetpoints, Vector3[] localToAlignpoints, ref Vector3 positionOffset, ref Vector3 rotationOffset)
            {
                // Needs both transforms and at least three points per set. Only the first three
                // points are used. Otherwise it returns false and leaves the refs untouched.
                if (rootTarget != null && rootToAlign != null && localTargetpoints != null && localTargetpoints.Length >= 3 && localToAlignpoints.Length >= 3)
                {
                    //super special localto space
                    Vector3[] pointsTarget = new Vector3[localTargetpoints.Length];
                    Vector3[] pointsToALign = new Vector3[localToAlignpoints.Length];
                    for (int i = 0; i < 3; i++)
                    {
                        // Points are rotated by their root but not translated or scaled, so they
                        // are world-oriented offsets from each root.
                        pointsTarget[i] = rootTarget.rotation.MultiplyWithVector(localTargetpoints[i]);
                        pointsToALign[i] = rootToAlign.rotation.MultiplyWithVector(localToAlignpoints[i]);
                    }
                    // Frame from three points: forward is p1−p0 and up is p2−p0. The two frames
                    // give the rotation taking the align set onto the target set.
                    Quaternion fullparentRotation = QuaternionExtensions.LookRotation(pointsTarget[1] - pointsTarget[0], pointsTarget[2] - pointsTarget[0]);
                    Quaternion partialChildRotation = QuaternionExtensions.LookRotation(pointsToALign[1] - pointsToALign[0], pointsToALign[2] - pointsToALign[0]);
                    var rot = fullparentRotation * Quaternion.Inverse(partialChildRotation);
                    // The midpoint of the first two points anchors the translation.
                    var fullParentPosition = rootTarget.position + (pointsTarget[0] + pointsTarget[1]) / 2;
                    var partialChildPosition = rootToAlign.position + rot.MultiplyWithVector((pointsToALign[0] + pointsToALign[1]) / 2);
                    // World position the aligned root must move to, stored in the target root's
                    // local space.
                    positionOffset = rootTarget.InverseTransformPoint(rootToAlign.position + fullParentPosition - partialChildPosition);
                    // Rotation offset relative to the target root, returned as Euler angles.
                    rotationOffset = (Quaternion.Inverse(rootTarget.rotation) * rot * rootToAlign.rotation).ToEuler();
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Debug view of every recorded pose as grey boxes in the hand's world frame. After
            /// estimation it also draws cyan lines from sensors 1, 4 and 5 to their pivots and red
            /// lines from the index and little root bones to those pivots.
            /// </summary>
            public void DrawCalibrationPoses(SmartglovesComponent smartgloves, HumanoidComponent humanoid)
            {
                bool isRight = smartgloves.IsRight;

                var hand = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
                Vector3 offset = hand.positionOffset;


                var humanoidHand = GetBoneTransform(humanoid, HumanBodyBone.LeftHand, isRight);
                var handbone = GetBoneTransform(humanoid, HumanBodyBone.LeftLowerArm, isRight);
                Quaternion worldhandrotation = hand.GetWorldBoneTransformRotation();
                // Hand origin is rebuilt from the lower-arm bone and the hand's scaled local
                // position, plus the hub offset in the hand's world rotation.
                Vector3 handworldoffset = handbone.position + handbone.rotation.MultiplyWithVector(humanoidHand.localPosition * humanoidHand.lossyScale.X) + worldhandrotation.MultiplyWithVector(offset);
                foreach (var pose in _calibrationposes)
                {
                    if (pose != null)
                    {
                        for (int i = 0; i < pose.Size; i++)
                        {
                            Vector3 globalPose = handworldoffset + worldhandrotation.MultiplyWithVector(pose.positions[i]);
                            Quaternion globalRotation = Quaternion.Normalize(worldhandrotation * pose.rotations[i]);
                            Matrix4x4 matrix = NumericsExtension.ComposeMatrix(globalPose, globalRotation);
                            EntityGizmoShapes.DrawWireBox("", matrix, Vector3.Zero, new Vector3(0.01f, 0.01f, 0.01f), new Vector4(.6f, .6f, .6f, 1));
                            if (_calibrationestimated)
                            {
                                Vector3 calibrationoriginglobal = handworldoffset + worldhandrotation.MultiplyWithVector(_calibratedOrigins[i]);
                                switch (i)
                                {
                                    case 1:
                                    case 4:
                                    case 5:
                                        EntitiesGizmo.DrawLine("", globalPose, calibrationoriginglobal, new Vector4(0, 1, 1, 1));
                                        break;
                                }
                                if (i == 1)
                                {
                                    EntitiesGizmo.DrawLine("", GetBoneTransform(humanoid, HumanBodyBone.LeftIndexProximal, isRight).position, calibrationoriginglobal, new Vector4(1, 0, 0, 1));
                                }
                                if (i == 4)
                                {
                                    EntitiesGizmo.DrawLine("", GetBoneTransform(humanoid, HumanBodyBone.LeftLittleProximal, isRight).position, calibrationoriginglobal, new Vector4(1, 0, 0, 1));
                                }

                            }

                        }
                    }

                }
            }

            /// <summary>
            /// Snapshot of one finger sensor's local pose, sortable by bend angle.
            /// </summary>
            public struct FingerPose : IComparable
            {
                public Vector3 position;
                public Quaternion rotation;
                public Vector3 direction => rotation.MultiplyWithVector(FINGERFORWARD);
                /// <summary>
                /// Signed angle of the finger direction from −Z about X; CompareTo orders poses by
                /// it.
                /// </summary>
                public float angle => (-Vector3.UnitZ).SignedAngle(direction, Vector3.UnitX);

                /// <summary>
                /// Uses the component of position perpendicular to the finger's X axis, in the
                /// plane the finger bends in, as the plane normal and its length as D.
                /// </summary>
                public Plane plane
                {
                    get
                    {
                        Vector3 axis = rotation.MultiplyWithVector(Vector3.UnitX);
                        Vector3 projected = position.ProjectOnPlane(axis);
                        return new Plane(projected, projected.Magnitude());
                    }
                }


                public FingerPose(MCUSensorComponent mcu)
                {
                    position = mcu.entityLocalPosition;
                    rotation = mcu.entityLocalRotation;
                }

                public Matrix4x4 localMatrix => NumericsExtension.ComposeMatrix(position, rotation);

                public int CompareTo(object obj)
                {
                    if (obj is FingerPose pose2)
                    {
                        return angle.CompareTo(pose2.angle);
                    }
                    // Any object that is not a FingerPose compares as greater.
                    return 1;
                }
            }

            /// <summary>
            /// Local positions and rotations of every sensor, indexed by address, captured at
            /// construction.
            /// </summary>
            private class SmartglovePose
            {
                public Vector3[] positions;
                public Quaternion[] rotations;
                public int Size => positions == null ? 0 : positions.Length;
                public SmartglovePose(SmartglovesComponent smartgloves)
                {
                    int size = smartgloves.GetSensorCount();
                    positions = new Vector3[size];
                    rotations = new Quaternion[size];
                    for (int i = 0; i < size; i++)
                    {
                        MCUSensorComponent sensor = smartgloves.GetMCUComponentForSensorType((byte)i);
                        // Missing sensors leave default entries: a zero vector and
                        // default(Quaternion), which is all zeros rather than identity.
                        if (sensor != null)
                        {
                            positions[i] = sensor.entityLocalPosition;
                            rotations[i] = sensor.entityLocalRotation;
                        }
                    }
                }
            }
        }


        #endregion

        #region DRAW - Debug

        /// <summary>
        /// Wire-box sizes and centre offsets for the debug sensor shapes: arm IMU, finger sensors
        /// and hand hub.
        /// </summary>
        static readonly Vector3 s_armSensorSize = new(.01432f, 0.02452f, 0.00775f);
        //appears much longer but they al down to the same local length.
        static Vector3 s_fingerSensorSize = new(0.0124f, 0.0194f, 0.006f);
        static Vector3 s_handSensorSize = new(0.07198f, 0.03896f, 0.0150000f);

        static Vector3 s_armSensorOffset = new(0, -0.0042f, 0.000845f);
        static Vector3 s_fingerSensorOffset = new(0, 0.0040f, 0.000666f);
        static Vector3 s_handSensorOffset = new(0, 0, -0.002f);

        /// <summary>
        /// Draws the arm sensor box at the given matrix.
        /// </summary>
        internal static void DrawArmSensor(Matrix4x4 matrix, Color color)
        {
            EntityGizmoShapes.DrawWireBox("armBox", matrix, s_armSensorOffset, s_armSensorSize, color);
        }

        /// <summary>
        /// Draws the sensors using their OffsetRotation and HandPadOffset,
        /// use PoseFingersForCalibration to sync up - bone rotation is dependant on the HumanoidBuilder's Calibration Pose SO. 
        /// </summary>
        /// <param name="newton"></param>
        /// <param name="smartgloves"></param>
        public static void DrawSensors(this NewtonComponent newton, SmartglovesComponent smartgloves)
        {
            // Addresses 0–6 only. Each sensor is placed from its bone using the stored offsets, so
            // the boxes show where calibration expects the sensors to be.
            for (byte i = 0; i < 7; i++)
            {
                TransformComponent bone = GetBone(smartgloves, LeftHandDrivenBones[i], newton);
                MCUSensorComponent byteSensor = smartgloves.GetMCUComponentForSensorType(i);
                Vector3 sensorworldposition = bone.TransformPoint(byteSensor.positionOffset);
                // Inverse of the stored calibration offset, matching how
                // CalculateSmartglovesOffsets derived it from sensor-to-bone rotation.
                Quaternion sensorworldrotation = bone.rotation * Quaternion.Inverse(EntityMathematics.Extensions.NumericsExtension.Euler(byteSensor.calibrationOffset));
                Matrix4x4 sensorMatrix = NumericsExtension.ComposeMatrix(sensorworldposition, sensorworldrotation);
                switch (i)
                {
                    case ARM_BONE_ID:
                        EntityGizmoShapes.DrawWireBox("armBox", sensorMatrix, s_armSensorOffset, s_armSensorSize, new Vector4(0f, 1f, .1f, .6f));
                        break;
                    case HAND_BONE_ID:
                        EntityGizmoShapes.DrawWireBox("handBox", sensorMatrix, s_handSensorOffset, s_handSensorSize, new Vector4(0f, 1f, .1f, .6f));
                        break;
                    default:
                        EntityGizmoShapes.DrawWireBox("fingerBox", sensorMatrix, s_fingerSensorOffset, s_fingerSensorSize, new Vector4(0f, 1f, .1f, .6f));
                        break;
                }
            }
        }

        /// <summary>
        /// Draws the sensors belonging to the Smartgloves by their network addresses and parent propagation, do not use for calibration
        /// </summary>
        /// <param name="smartgloves"></param>
        /// <param name="ModelWristPosition"></param>
        /// <param name="newton"></param>

        public static void DrawSensors(this SmartglovesComponent smartgloves, Vector3 ModelWristPosition, NewtonComponent newton = null)
        {
            MCUSensorComponent handHubMcu = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            Quaternion worldmeshrotation = handHubMcu.entityWorldRotation;
            Quaternion worldhandrotation = handHubMcu.GetWorldBoneTransformRotation();
            var relOrigin = handHubMcu.positionOffset;
            // With a Newton, the hub offset is scaled by the left hand's lossy X scale, whichever
            // side the glove is.
            if (newton != null)
                relOrigin *= newton.humanoidComponent.lefthand.entity.transform.lossyScale.X;
            Vector3 handworldoffset = ModelWristPosition + worldhandrotation.MultiplyWithVector(relOrigin);

            foreach (var sensor in smartgloves.GetAllMCUComponents())
            {
                Vector3 WorldSensorPos = handworldoffset + worldmeshrotation.MultiplyWithVector(sensor.entityLocalPosition);
                Quaternion WorldSensorLocalRot = worldmeshrotation;

                // The hub uses the mesh rotation alone. Other sensors add their local rotation.
                if (sensor.byteAddr != HAND_BONE_ID)
                    WorldSensorLocalRot *= sensor.entityLocalRotation;
                // The arm EMF sensor ignores the wrist anchor and is placed by a fixed 90° X
                // rotation of its local pose. The switch below draws no box for it.
                if (sensor.byteAddr == ARM_SENSOR_ID)
                {
                    Quaternion armrotation = NumericsExtension.Euler(90, 0, 0);
                    WorldSensorPos = armrotation.MultiplyWithVector(sensor.entityLocalPosition);
                    WorldSensorLocalRot = armrotation * Quaternion.Normalize(sensor.entityLocalRotation);
                }
                Matrix4x4 WorldMatrix = NumericsExtension.ComposeMatrix(WorldSensorPos, WorldSensorLocalRot);

                // Point where the sensor's calibration offset places the bone origin. The cyan
                // line runs from the sensor to it.
                Vector3 world_rotpointoffset = NumericsExtension.MultiplyPoint(WorldMatrix, EntityMathematics.Extensions.NumericsExtension.Euler(sensor.calibrationOffset).MultiplyWithVector(-sensor.positionOffset));
                switch (sensor.byteAddr)
                {
                    case ARM_BONE_ID:
                        EntityGizmoShapes.DrawWireBox("armBox", WorldMatrix, s_armSensorOffset, s_armSensorSize, new Vector4(0f, .2f, 1f, 1f));
                        break;
                    case HAND_BONE_ID:
                        EntityGizmoShapes.DrawWireBox("handBox", WorldMatrix, s_handSensorOffset, s_handSensorSize, new Vector4(0f, 0f, 1f, 1f));
                        break;
                    case ARM_SENSOR_ID: break;
                    default:
                        EntityGizmoShapes.DrawWireBox("fingerBox", WorldMatrix, s_fingerSensorOffset, s_fingerSensorSize, new Vector4(.1f, .2f, .8f, 1f));
                        break;
                }
                EntitiesGizmo.DrawLine("offsetline", WorldSensorPos, world_rotpointoffset, new Vector4(0, 1, 1, 1));
            }

        }

        /// <summary>
        /// Draws the smartgloves sensors with optionally imu acceleration and residual vectors.
        /// </summary>
        /// <param name="smartgloves"></param>
        /// <param name="emf"></param>
        /// <param name="color"></param>
        /// <param name="imuvectors"></param>

        public static void DrawSensors(this SmartglovesComponent smartgloves, CoilProComponent emf, Color color, bool imuvectors = false)
        {
            smartgloves.TryGetArmSensorPosition(out Vector3 armSensorPosition, out Quaternion armSensorRotation);

            if (emf != null)
            {
                armSensorPosition = emf.TransformPosition(armSensorPosition);
                armSensorRotation = emf.TransformRotation(armSensorRotation);
            }

            MCUSensorComponent armMcu = smartgloves.GetMCUComponentForSensorType(ARM_BONE_ID);
            // Nothing is drawn unless the arm sensor has a world reading.
            if (!smartgloves.TryGetArmSensorInWorld(out MCUSensorComponent armSensorInWorld))
                return;

            // qrot removes the arm IMU's local rotation from the EMF rotation, giving the glove
            // entity's world rotation. eblow is the matching glove origin.
            var qrot = armSensorRotation * Quaternion.Inverse(armMcu.entityLocalRotation);
            Vector3 eblow = armSensorPosition + qrot.MultiplyWithVector(-armMcu.entityLocalPosition);
            // EMF residual is printed at the arm sensor with one decimal.
            EntitiesGizmo.DrawText("residual", armSensorPosition, armSensorInWorld.GetEmfResidual().ToString("0.0"), 2, 0);

            Quaternion handSensorWorldRotation = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID).entityWorldRotation;
            Matrix4x4 matrix = NumericsExtension.ComposeMatrix(eblow, handSensorWorldRotation);
            EntityGizmoShapes.DrawWireBox("handBox", matrix, s_handSensorOffset, s_handSensorSize, Color.blue);
            EntityGizmoShapes.Pivot("handpivot", matrix, s_handSensorSize.Y, Color.blue);
            foreach (var sensor in smartgloves.GetAllMCUComponents())
            {
                Vector3 WorldSensorPos = eblow + qrot.MultiplyWithVector(sensor.entityLocalPosition);
                Quaternion WorldSensorLocalRot = qrot;

                if (sensor.byteAddr != HAND_BONE_ID)
                    WorldSensorLocalRot *= sensor.entityLocalRotation;
                if (sensor.byteAddr != ARM_SENSOR_ID)
                {
                    // The parameter itself is reassigned, so once a saturated or overflowing
                    // sensor is met, it and every later sensor in the loop draw red.
                    if (sensor.IsEMFSaturated || sensor.magnetometerOverflow)
                        color = Color.red;
                    Matrix4x4 WorldMatrix = NumericsExtension.ComposeMatrix(WorldSensorPos, WorldSensorLocalRot);

                    Vector3 world_rotpointoffset = NumericsExtension.MultiplyPoint(WorldMatrix, EntityMathematics.Extensions.NumericsExtension.Euler(sensor.calibrationOffset).MultiplyWithVector(-sensor.positionOffset));
                    switch (sensor.byteAddr)
                    {
                        case ARM_BONE_ID:
                            EntityGizmoShapes.DrawWireBox("armBox", WorldMatrix, s_armSensorOffset, s_armSensorSize, color);
                            break;
                        case HAND_BONE_ID:
                            EntityGizmoShapes.DrawWireBox("handBox", WorldMatrix, s_handSensorOffset, s_handSensorSize, color);
                            EntityGizmoShapes.Pivot("handpivot", WorldMatrix, s_handSensorSize.Y, color);
                            break;
                        case ARM_SENSOR_ID: break;
                        default:
                            EntityGizmoShapes.DrawWireBox("fingerBox", WorldMatrix, s_fingerSensorOffset, s_fingerSensorSize, color);
                            break;
                    }

                    if (imuvectors)
                    {
                        // Acceleration is converted to this space's handedness, taken to world as
                        // a direction, and has one unit removed on world Y before being drawn.
                        var angle = WorldMatrix.MultiplyPointVector(sensor.acceleration.FlipHandedness());
                        angle.Y -= 1;
                        EntitiesGizmo.DrawRay("accl", WorldSensorPos, angle, (Vector4)Color.magenta);
                    }
                }
            }
        }

        #endregion

        #region smartsuit calibration and EMF

        /// <summary>
        /// Stores rotation and position offsets for addresses 5 and 6 from the current sensor and
        /// bone poses.
        /// </summary>
        static void CalculateSmartglovesOffsets(NewtonComponent newton, SmartglovesComponent smartgloves)
        {
            for (byte i = 5; i < 7; i++)
            {
                TransformComponent bone = GetBone(smartgloves, LeftHandDrivenBones[i], newton);
                MCUSensorComponent mcuSensorComponent = smartgloves.GetMCUComponentForSensorType(i);
                TransformComponent sBone = mcuSensorComponent.entity.transform;
                Quaternion sworldbone = bone.rotation;
                Quaternion q = Quaternion.Inverse(sBone.rotation) * sworldbone;
                Vector3 p = bone.InverseTransformPoint(sBone.position);
                mcuSensorComponent.calibrationOffset = q.ToEuler();
                // Arm offset drops its X component. The hand hub keeps all three.
                if (i != 6)
                    p.X = 0;
                mcuSensorComponent.positionOffset = p;
            }
        }


        /// <summary>
        /// Addresses 0–5: finger sensors get a zero rotation offset, and the arm IMU (5) gets the
        /// rotation taking its world rotation to its bone's. The hand hub (6) is not touched.
        /// </summary>
        static void CalculateSmartglovesSelectRotationOffsets(NewtonComponent newton, SmartglovesComponent smartgloves)
        {
            for (byte i = 0; i < 6; i++)
            {

                TransformComponent bone = GetBone(smartgloves, LeftHandDrivenBones[i], newton);
                MCUSensorComponent mcuSensorComponent = smartgloves.GetMCUComponentForSensorType(i);
                TransformComponent sBone = mcuSensorComponent.entity.transform;
                Quaternion sworldbone = bone.rotation;
                Quaternion q = Quaternion.Inverse(sBone.rotation) * sworldbone;
                if (i >= 5)
                {
                    if (i == THUMB_FINGER_ID)
                    {
                        q = AzimuthRotation.Project(q, Vector3.UnitZ);
                    }
                    mcuSensorComponent.calibrationOffset = q.ToEuler();
                }
                else
                {
                    mcuSensorComponent.calibrationOffset = Vector3.Zero;
                }
            }
        }

        /// <summary>
        /// Squared distance of the arm EMF sensor from the coil origin. Missing or offline sensors
        /// return float.MaxValue so they sort last when gloves are compared by proximity.
        /// </summary>
        public static float GetWorldSensorDistanceSquared(this SmartglovesComponent smartgloves)
        {
            if (smartgloves.TryGetArmSensorInWorld(out var component) && !component.isOffline)
            {
                return component.position.LengthSquared();
            }
            return float.MaxValue;
        }

        /// <summary>
        /// False with zero position and identity rotation when there is no arm EMF sensor.
        /// </summary>
        public static bool TryGetArmSensorPosition(this SmartglovesComponent smartgloves, out Vector3 Position, out Quaternion Rotation)
        {
            var mcu = smartgloves.GetMCUComponentForSensorType(ARM_SENSOR_ID);
            if (mcu != null)
            {
                GetEMFPositionAndRotation(mcu, out Position, out Rotation);
                return true;
            }
            Position = Vector3.Zero;
            Rotation = Quaternion.Identity;
            return false;
        }

        //need to get the NED mcu position into worldspace
        public static void GetEMFPositionAndRotation(this MCUSensorComponent roomArmSensor, out Vector3 Position, out Quaternion Rotation)
        {
            // The reading is converted from NED axes to the entity system's axes first.
            Vector3 position = roomArmSensor.position.FromNEDToEntities();
            Quaternion rotation = roomArmSensor.quaternion.FromNEDToEntities();

            // Spaceflip is applied before the forward yaw: a 180° turn about Y for rotation and a
            // negated Y for position.
            if (roomArmSensor.spaceflip)
            {
                rotation = s_oneEighty * rotation;
                position = new Vector3(position.X, -position.Y, position.Z);
            }
            // Raw forward direction, as Euler angles, turns position and rotation together about
            // the coil origin.
            Quaternion qarm = NumericsExtension.Euler(roomArmSensor.GetRawForwardDirection());
            position = qarm.MultiplyWithVector(position);
            rotation = qarm * rotation;

            Position = position;
            Rotation = Quaternion.Normalize(rotation);
        }

        /// <summary>
        /// Walks from the arm EMF reading to the hand. The arm IMU's local pose is removed to get
        /// the glove origin, the hub's bone rotation offset is applied, then its position offset is
        /// stepped back.
        /// </summary>
        internal static void GetHandPosition(this SmartglovesComponent smartgloves, out Vector3 handPosition, out Quaternion handRotation, out Vector3 elbowPosition, NewtonComponent newton = null)
        {

            var handSensor = smartgloves.GetMCUComponentForSensorType(HAND_BONE_ID);
            var armSensor = smartgloves.GetMCUComponentForSensorType(ARM_BONE_ID);
            GetEMFPositionAndRotation(smartgloves.GetMCUComponentForSensorType(ARM_SENSOR_ID), out Vector3 armPosition, out Quaternion armquaternion);

            Vector3 wrist = armPosition;
            Quaternion wristRotation = armquaternion;

            // Glove origin: the arm reading minus the arm IMU's local position in the glove's
            // rotation.
            wrist += (wristRotation * Quaternion.Inverse(armSensor.entityLocalRotation)).MultiplyWithVector(-armSensor.entityLocalPosition);

            wristRotation = wristRotation * Quaternion.Inverse(armSensor.entityLocalRotation) * handSensor.boneRotatioOffset;

            // The hub offset is rotated into the hand's rotation and subtracted, landing on the
            // wrist.
            wrist += (wristRotation).MultiplyWithVector(-handSensor.positionOffset);

            handPosition = wrist;
            handRotation = wristRotation;
            // Elbow comes from the raw arm reading minus the arm IMU's positionOffset, independent
            // of the hand chain.
            elbowPosition = (armPosition + armquaternion.MultiplyWithVector(-armSensor.positionOffset));
        }
        #endregion

        #region Animation Data and calibrating poses
        /// <summary>
        /// Both paired gloves get horizontal alignment and keep-lower-arm set to whether the Newton
        /// is paired to body capture.
        /// </summary>
        public static void SetSmartglovesHorizontalAlignment(this NewtonComponent newtonComponent, BaseClip clip, List<object> bundledCommands)
        {
            if (newtonComponent.TryGetPairedSmartgloveLeft(out var pairedglove, false))
            {
                SetSmartgloveConstraintHorizontalAlignment(pairedglove, newtonComponent.IsPairedToBodyCapture(false), clip, bundledCommands);
            }

            if (newtonComponent.TryGetPairedSmartgloveRight(out var otherpairedglove, false))
            {
                SetSmartgloveConstraintHorizontalAlignment(otherpairedglove, newtonComponent.IsPairedToBodyCapture(false), clip, bundledCommands);
            }
        }

        /// <summary>
        /// Only gloves whose live action has a SmartglovesConstraint are changed.
        /// </summary>
        static void SetSmartgloveConstraintHorizontalAlignment(PairedSensorhubDevice<SmartglovesComponent> pairedglove, bool setValue, BaseClip clip, List<object> bundledCommands)
        {
            if (pairedglove.liveAction.constraints.GetConstraintByType(typeof(SmartglovesConstraint)) is SmartglovesConstraint constraint)
            {
                BaseLayer layer = clip.GetFirstLayerUsingAction(pairedglove.liveAction);

                // Both values are bundled into the command list. The fields are assigned only if
                // both succeed; a failed first call skips the second and logs a warning.
                if (BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, pairedglove.liveAction, constraint, nameof(constraint.horizontallyAlign), string.Empty, setValue, bundledCommands) &&
                    BundleCommandsHelper.TrySetAndBundleConstraintValue(clip, layer, pairedglove.liveAction, constraint, nameof(constraint.keepLowerArm), string.Empty, setValue, bundledCommands))
                {
                    constraint.horizontallyAlign = setValue;
                    constraint.keepLowerArm = setValue;
                    _logger.Information("Smartglove constraint horizontal align for "+pairedglove.device.entity.name+" set to "+constraint.horizontallyAlign);
                }
                else 
                    _logger.Warning("Smartglove constraint horizontal align for " + pairedglove.device.entity.name + " failed.");
            }
        }

        /// <summary>
        /// Recorded Newtons follow the humanoid's body layer. Live ones follow the show-body
        /// setting.
        /// </summary>
        public static bool UseBodyPose(this NewtonComponent newton)
        {
            return IsRecordedNewton(newton) ?
                     //should be activated by event onBodyLayerChanged
                     newton.humanoidComponent.IsBodyLayerActive :
                     //can be checked before defined so it doesn't get worked around
                     newton.GetShowNewtonBody();
        }

        /// <summary>
        /// Recorded means the world has an active clip player.
        /// </summary>
        public static bool IsRecordedNewton(this NewtonComponent newton)
        {
            return newton.entity.world.TryGetActiveClip(out IClipPlayer player);
        }
        #endregion

        #region Miscellaneous
        /// <summary>
        /// The mesh is cast with as, so a mesh component of another type is passed on as null.
        /// </summary>
        public static void AddCollidersToNewton(NewtonComponent newton)
        {
            CreationTools.CreateCollidersOnMesh(newton.meshComponent as MeshComponent);
        }
        #endregion
    }
}
