/*
 * Classifies one foot's gait phase on each call from the foot and shin inertial sensors, and
 * derives from that phase whether the foot is locked. Update projects each sensor's angular
 * velocity onto horizontal axes. DetectFootPhaseOnWalk scores those projections and the
 * acceleration magnitude with exp(-|distance|) terms against fixed thresholds, and a state machine
 * with countdown timers moves footPhase between phases. UpdateIsLocked then maps the phase to
 * isLocked. The other foot's phase arrives through otherFootPhase, and the state can be saved to
 * MessagePack bytes, restored, or reset to Unknown.
 */
using System;
using System.Numerics;
using Entities;
using Entities.Abstractions.Helper;
using Entities.Components.LiveInput;
using Entities.Physics;
using Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.Animation.Attributes;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;
using Serilog;
using ILogger = Serilog.ILogger;

namespace Entities.Components.Locomotion
{
    [MessagePackObject]

    public class BipedGaitFootAnalyzerComponent : EntityComponent, IDeserializerHandler
    {
        /// <summary>
        /// Foot velocities are clamped to [LAND_TH, TAKE_OFF_TH] = [-4, 3] and shin velocities to
        /// [-0.8, 1.5]. The shin range is reversed against the foot: its take-off level is the
        /// lower bound and its land level the upper one.
        /// </summary>
        private static class FootGaitStatePhaseThreshold
        {
            public static readonly float PRE_SWING_TH = 1.0f;
            public static readonly float SHIN_PRE_SWING_TH = 1.0f;
            public static readonly float TAKE_OFF_TH = 3.0f;
            public static readonly float SHINE_TAKE_OFF_TH = -0.8f;
            public static readonly float LAND_TH = -4.0f;
            public static readonly float SHIN_LAND_TH = 1.5f;
        }

        /// <summary>
        /// Snapshot of the runtime fields with both phases held as ints; MessagePackObject(true)
        /// keys members by property name, and only the constructor sets them.
        /// </summary>
        [MessagePackObject(true)]
        public class BipedGaitFootAnalyzerRuntimeData
        {
            public int footPhase { get; private set; }
            public int refractoryTimeJump { get; private set; }
            public int refractoryTimeWalk { get; private set; }
            public int loadingTime { get; private set; }
            public int swingCounter { get; private set; }
            public int otherFootPhase { get; private set; }
            public float prevAcceleration { get; private set; }
            public bool crossZero { get; private set; }
            public bool isLocked { get; private set; }
            public BipedGaitFootAnalyzerRuntimeData(int footPhase,
                int refractoryTimeJump,
                int refractoryTimeWalk,
                int loadingTime,
                int swingCounter,
                int otherFootPhase,
                float prevAcceleration,
                bool crossZero,
                bool isLocked)
            {
                this.footPhase = footPhase;
                this.refractoryTimeJump = refractoryTimeJump;
                this.refractoryTimeWalk = refractoryTimeWalk;
                this.loadingTime = loadingTime;
                this.swingCounter = swingCounter;
                this.otherFootPhase = otherFootPhase;
                this.prevAcceleration = prevAcceleration;
                this.crossZero = crossZero;
                this.isLocked = isLocked;
            }
        }
        public enum FootGaitStatePhase
        {
            /// <summary>
            /// Unknown has no case in the phase switch, so the foot leaves it only through the
            /// toe-off branch or the take-off check.
            /// </summary>
            Unknown,
            FootFlat,
            PreSwing,
            TakeOff,
            Swing,
            PreLanding,
            LandOnToe,
            Loading,
            SoftLoading
        }
        [IgnoreMember]
        public FootGaitStatePhase footPhase { get; private set; }

        /// <summary>
        /// Set to 20 on take-off; while nonzero, only the toe-off branch can change state.
        /// </summary>
        [IgnoreMember]
        private int refractoryTimeJump;
        /// <summary>
        /// Set to 20 on entering Swing; while nonzero the phase switch is skipped, though the
        /// take-off check still runs.
        /// </summary>
        [IgnoreMember]
        private int refractoryTimeWalk;
        [IgnoreMember]
        private int loadingTime;
        /// <summary>
        /// Counts Swing calls while the walk countdown runs, so it reaches at most 20 per swing;
        /// above 15 it blocks take-off unless the other foot is in TakeOff.
        /// </summary>
        [IgnoreMember]
        private int swingCounter;
        /// <summary>
        /// Read by the take-off and Swing landing rules; Update never writes it, only Reset,
        /// RestoreRuntimeState and outside callers.
        /// </summary>
        [IgnoreMember]
        public FootGaitStatePhase otherFootPhase { get; set; }

        [IgnoreMember]
        private float prevAcceleration;
        /// <summary>
        /// Armed during Swing and required for a soft landing; cleared by toe-off to FootFlat, by
        /// TakeOff, and when Swing ends in Loading or SoftLoading.
        /// </summary>
        [IgnoreMember]
        private bool crossZero;
        [IgnoreMember]
        private bool isRightFoot;
        /// <summary>
        /// Looked up on first use and cached; while none is found, the lookup repeats on every
        /// call.
        /// </summary>
        [IgnoreMember]
        private ICollider collider;

        [IgnoreMember]
        private readonly ILogger _logger;
        public BipedGaitFootAnalyzerComponent()
        {
            _logger = Logger.GetLogger<BipedGaitFootAnalyzerComponent>();
        }

        /// <summary>
        /// Without a collider this logs a warning on each call and returns the entity position.
        /// </summary>
        public Vector3 LowestWorldPoint()
        {
            if (collider == null)
            {
                collider = entity.GetComponentWithInterface<ICollider>();
            }

            if (collider != null)
            {
                return collider.LowestPoint();
            }
            _logger.Warning("BipedGaitFootAnalyzer is missing Collider.");
            return entity.transform.position;
        }

        /// <summary>
        /// Without a collider, the result comes from transforms and nothing is logged. With exactly
        /// one child it is the midpoint of entity and child: for example, (0,0,0) and (0,0,0.2)
        /// give (0,0,0.1). Any other child count gives the entity position.
        /// </summary>
        public Vector3 FootCenterWorldPoint()
        {
            if (collider == null)
            {
                collider = entity.GetComponentWithInterface<ICollider>();
            }

            if (collider != null)
            {
                return collider.GetAABB().Center;
            }

            Vector3 centroid = entity.transform.position;
            if (entity.childCount == 1)
            {
                centroid += entity.GetChild(0).transform.position;
                centroid /= 2f;
            }
            return centroid;
        }

        [IgnoreMember]
        public override string FriendlyName => "Biped Gait Foot Analyzer";

        [IgnoreMember]
        [ExposedProperty("Is Locked", false, false)]
        [AnimationTarget("isLocked", true, false, true)]
        public bool isLocked { get; private set; }

        [IgnoreMember]
        [AnimationTarget("isLockedCopy", true, false, false)]
        public bool isLockedCopy { get; private set; }

        [IgnoreMember]
        [AnimationTarget("isLockedBackup", true, false, false)]
        public bool isLockedBackup { get; private set; }

        public string GetDebugText()
        {
            switch (footPhase)
            {
                case FootGaitStatePhase.FootFlat:
                    return "phase Foot Flat";
                case FootGaitStatePhase.PreSwing:
                    return "phase PreSwing";
                case FootGaitStatePhase.TakeOff:
                    return "phase TakeOff";
                case FootGaitStatePhase.Swing:
                    return "phase Swing";
                case FootGaitStatePhase.PreLanding:
                    return "phase PreLanding";
                case FootGaitStatePhase.LandOnToe:
                    return "phase Land On Toe";
                case FootGaitStatePhase.Loading:
                    return "phase Loading";
                case FootGaitStatePhase.SoftLoading:
                    return "phase Soft Loading";
                default:
                    return "phase Unknown";
            }
        }



        /// <summary>
        /// Works out the side from the foot sensor type, turns both angular velocities into 2D
        /// horizontal components, runs the detector and refreshes isLocked. isFootBelowOther gates
        /// every move into FootFlat, Loading and SoftLoading.
        /// </summary>
        public void Update(MCUSensorComponent foot, MCUSensorComponent shin, bool isFootBelowOther)
        {
            isRightFoot = foot.smartsuitSensorType == SmartsuitMCUSensorType.RightFoot;
            float sideFactor = isRightFoot ? 1.0f : -1.0f;

            // The calibrated rotation carries local axes into the entity frame; zeroing Y and
            // normalizing keeps only their horizontal direction. The shin axes are scaled by the
            // side factor, so they mirror between legs.
            var right_vector = foot.entityCalibratedRotation.MultiplyWithVector(Vector3Extensions.Right);
            right_vector.Y = 0;
            right_vector = Vector3.Normalize(right_vector);
            var forward_vector = foot.entityCalibratedRotation.MultiplyWithVector(Vector3Extensions.Down);
            forward_vector.Y = 0;
            forward_vector = Vector3.Normalize(forward_vector);

            var shin_right_vector = shin.entityCalibratedRotation.MultiplyWithVector(sideFactor * Vector3Extensions.Left);
            shin_right_vector.Y = 0;
            shin_right_vector = Vector3.Normalize(shin_right_vector);
            var shin_forward_vector = shin.entityCalibratedRotation.MultiplyWithVector(sideFactor * Vector3Extensions.Forward);
            shin_forward_vector.Y = 0;
            shin_forward_vector = Vector3.Normalize(shin_forward_vector);

            // For the foot, X is the rate about the horizontal right axis and Y the rate about the
            // forward axis times the side factor.
            var foot_side = Vector3.Dot(foot.entityGyro, forward_vector) * sideFactor;
            var foot_up = Vector3.Dot(foot.entityGyro, right_vector);
            var foot_hj_vel = new Vector2(foot_up, foot_side);

            // For the shin, the side factor scales both the axis and the product, so it cancels in
            // shin_side, while shin_up flips sign between legs.
            var shin_side = Vector3.Dot(shin.entityGyro, shin_right_vector) * sideFactor;
            var shin_up = Vector3.Dot(shin.entityGyro, shin_forward_vector);
            var shin_hj_vel = new Vector2(shin_up, shin_side);
            DetectFootPhaseOnWalk(foot_hj_vel, shin_hj_vel, (foot.acceleration).Magnitude(), (foot.gyro).Magnitude(), isFootBelowOther);

            UpdateIsLocked();
        }

        /// <summary>
        /// Priority order: a resting toe-off snaps to FootFlat, a running jump countdown blocks
        /// everything else, then the take-off check runs, a running walk countdown blocks the
        /// switch, and only then does the current phase's case run. prevAcceleration is stored on
        /// both exits.
        /// </summary>
        private void DetectFootPhaseOnWalk(Vector2 foot_hj_vel, Vector2 shin_hj_vel, float accel, float norm_ang_vel, bool isFootBelowOther)
        {
            Vector2 d_foot_hj_vel = Vector2Extensions.Clamp(foot_hj_vel, FootGaitStatePhaseThreshold.LAND_TH, FootGaitStatePhaseThreshold.TAKE_OFF_TH);
            Vector2 d_shin_hj_vel = Vector2Extensions.Clamp(shin_hj_vel, FootGaitStatePhaseThreshold.SHINE_TAKE_OFF_TH, FootGaitStatePhaseThreshold.SHIN_LAND_TH);

            // thresholds
            float foot_front_is_take_off_element = (float)Math.Exp(-Math.Abs(d_foot_hj_vel.X - FootGaitStatePhaseThreshold.TAKE_OFF_TH));
            // Each element is exp(-|clamped value - threshold|): a foot X of 2.5 gives exp(-0.5) ≈
            // 0.61 against 3, while 5 clamps to 3 and scores 1.
            float shin_front_is_take_off_element = (float)Math.Exp(-Math.Abs(d_shin_hj_vel.X - FootGaitStatePhaseThreshold.SHINE_TAKE_OFF_TH));

            float foot_up_is_take_off_element = (float)Math.Exp(-Math.Abs(d_foot_hj_vel.Y - FootGaitStatePhaseThreshold.TAKE_OFF_TH));
            float shin_up_is_take_off_element = (float)Math.Exp(-Math.Abs(d_shin_hj_vel.Y - FootGaitStatePhaseThreshold.SHINE_TAKE_OFF_TH));

            // Foot and shin terms multiply per axis, so passing 0.98 later needs their combined
            // distance from the thresholds under about 0.02.
            var is_take_off = new Vector2(foot_front_is_take_off_element * shin_front_is_take_off_element, foot_up_is_take_off_element * shin_up_is_take_off_element);

            float foot_front_is_land_element = (float)Math.Exp(-Math.Abs(d_foot_hj_vel.X - FootGaitStatePhaseThreshold.LAND_TH));
            float shin_front_is_land_element = (float)Math.Exp(-Math.Abs(d_shin_hj_vel.X - FootGaitStatePhaseThreshold.SHIN_LAND_TH));

            float foot_up_is_land_element = (float)Math.Exp(-Math.Abs(d_foot_hj_vel.Y - FootGaitStatePhaseThreshold.LAND_TH));
            float shin_up_is_land_element = (float)Math.Exp(-Math.Abs(d_shin_hj_vel.Y - FootGaitStatePhaseThreshold.SHIN_LAND_TH));

            var is_land = new Vector2(foot_front_is_land_element * shin_front_is_land_element, foot_up_is_land_element * shin_up_is_land_element);

            var is_periodic = (float)Math.Exp(-0.4f * norm_ang_vel);

            var is_not_acceleratin_up = (float)Math.Exp(-Math.Abs(accel - 1f));

            // Rest score: exceeding 0.7 needs 0.4·gyro + |accel - 1| below about 0.36. For
            // example, gyro 0.5 and accel 1.1 give 0.82 × 0.90 ≈ 0.74.
            var is_toe_off = (is_not_acceleratin_up * is_periodic);

            // Each term is 1 when the clamped acceleration equals its cap (3.5 or 1.5); for
            // example, accel 3.0 gives exp(-0.5) ≈ 0.61 on the first.
            var is_acceleraing_up_element = (float)Math.Exp(-Math.Abs(Mathf.ClampFromAbove(accel, 3.5f) - 3.5f));
            var is_soft_landing_element = (float)Math.Exp(-Math.Abs(Mathf.ClampFromAbove(accel, 1.5f) - 1.5f));

            // The speed scores below reach 1 only when the clamped magnitude equals the 1.0 cap.
            var foot_speed = Mathf.ClampFromAbove(foot_hj_vel.Magnitude(), FootGaitStatePhaseThreshold.PRE_SWING_TH);
            var shin_speed = Mathf.ClampFromAbove(shin_hj_vel.Magnitude(), FootGaitStatePhaseThreshold.SHIN_PRE_SWING_TH);
            var is_foot_takeoff = (float)Math.Exp(-Math.Abs(foot_speed - FootGaitStatePhaseThreshold.PRE_SWING_TH));
            var is_sinn_takeoff = (float)Math.Exp(-Math.Abs(shin_speed - FootGaitStatePhaseThreshold.SHIN_PRE_SWING_TH));

            // Only the lower foot moves to FootFlat; counters and crossZero clear whenever the
            // phase is FootFlat afterwards. An upper resting foot keeps its phase, and its
            // countdowns pause because this branch decrements neither.
            if (is_toe_off > 0.7f)
            {
                footPhase = isFootBelowOther ? FootGaitStatePhase.FootFlat : footPhase;
                if (footPhase == FootGaitStatePhase.FootFlat)
                {
                    refractoryTimeJump = 0;
                    refractoryTimeWalk = 0;
                    loadingTime = 0;
                    crossZero = false;
                    swingCounter = 0;
                }
            }
            else if (refractoryTimeJump != 0)
            {
                refractoryTimeJump -= 1;
            }
            else
            {
                // Take-off needs either axis above 0.98, an upward-acceleration score above 0.4,
                // and a phase other than TakeOff, PreLanding or Loading.
                if (is_take_off.X > 0.98f || is_take_off.Y > 0.98f)
                {
                    if (is_acceleraing_up_element > 0.4f && footPhase != FootGaitStatePhase.TakeOff && footPhase != FootGaitStatePhase.PreLanding && footPhase != FootGaitStatePhase.Loading)
                    {
                        // && binds tighter than ||: the foot must be outside SoftLoading with
                        // swingCounter at most 15, or the other foot must already be in TakeOff.
                        // An other foot in FootFlat or PreSwing still refuses take-off below.
                        if (footPhase != FootGaitStatePhase.SoftLoading && swingCounter <= 15 || otherFootPhase == FootGaitStatePhase.TakeOff)
                        {
                            if (otherFootPhase != FootGaitStatePhase.FootFlat && otherFootPhase != FootGaitStatePhase.PreSwing)
                            {
                                footPhase = FootGaitStatePhase.TakeOff;
                                refractoryTimeJump = 20;
                                refractoryTimeWalk = 0;
                                loadingTime = 0;
                                crossZero = false;
                                // Stored here because the return skips the update at the end of
                                // the method.
                                prevAcceleration = accel;
                                return;
                            }
                        }
                    }
                }

                // From the 16th counted Swing call, swingCounter exceeds 15.
                if (refractoryTimeWalk != 0)
                {
                    refractoryTimeWalk -= 1;
                    if (footPhase == FootGaitStatePhase.Swing)
                    {
                        swingCounter += 1;
                    }
                }
                else
                {
                    var is_not_accel_up_element = (float)Math.Exp(-Math.Abs(accel - 1f));

                    switch (footPhase)
                    {
                        // Moves on when either clamped speed is within about 0.02 of the 1.0 cap.
                        case FootGaitStatePhase.FootFlat:
                            if (is_sinn_takeoff > 0.98f || is_foot_takeoff > 0.98f)
                            {
                                footPhase = FootGaitStatePhase.PreSwing;
                            }
                            break;
                        // Swing needs the foot speed score plus acceleration above 1.25, and
                        // starts the 20-call walk countdown.
                        case FootGaitStatePhase.PreSwing:
                            if (is_foot_takeoff > 0.98f && accel > 1.25f)
                            {
                                footPhase = FootGaitStatePhase.Swing;
                                refractoryTimeWalk = 20;
                            }
                            break;
                        case FootGaitStatePhase.Swing:
                            // && binds tighter than ||: X alone decides, while Y also needs |accel
                            // - 1| above about 2.3 so that its score falls below 0.1.
                            if (is_land.X > 0.98f || is_land.Y > 0.98f && is_not_accel_up_element < 0.1f)
                            {
                                // A hard landing needs the other foot in TakeOff or Swing, and
                                // then ends the switch even for the upper foot. Otherwise the
                                // soft-landing test runs.
                                if (otherFootPhase == FootGaitStatePhase.TakeOff || otherFootPhase == FootGaitStatePhase.Swing)
                                {
                                    footPhase = isFootBelowOther ? FootGaitStatePhase.Loading : footPhase;
                                    if (footPhase == FootGaitStatePhase.Loading)
                                    {
                                        crossZero = false;
                                        swingCounter = 0;
                                    }
                                    break;
                                }
                            }

                            // For example, with crossZero armed, prevAcceleration 1.0 and accel
                            // 1.5 give a rise of 0.5 and a capped score of 1.
                            if (is_soft_landing_element > 0.98f && accel - prevAcceleration > 0.4f && crossZero)
                            {
                                footPhase = isFootBelowOther ? FootGaitStatePhase.SoftLoading : footPhase;
                                if (footPhase == FootGaitStatePhase.SoftLoading)
                                {
                                    crossZero = false;
                                    swingCounter = 0;
                                }
                                break;
                            }

                            // Arming happens after the soft test, so it takes effect from the next
                            // call.
                            if (crossZero == false && accel > 1.3f && (shin_speed < 1f || foot_speed < 1f))
                            {
                                crossZero = true;
                            }

                            break;
                        case FootGaitStatePhase.TakeOff:
                            // From TakeOff, the landing test ignores the other foot.
                            if (is_land.X > 0.98f || is_land.Y > 0.98f && is_not_accel_up_element < 0.1f)
                            {
                                footPhase = isFootBelowOther ? FootGaitStatePhase.Loading : footPhase;
                            }
                            else if (is_acceleraing_up_element > 0.98f)
                            {
                                footPhase = FootGaitStatePhase.PreLanding;
                            }
                            break;
                        case FootGaitStatePhase.PreLanding:
                            if (foot_front_is_land_element > 0.98)
                            {
                                footPhase = isFootBelowOther ? FootGaitStatePhase.Loading : footPhase;
                            }
                            break;
                        case FootGaitStatePhase.Loading:
                            // The call that finds 15 moves to PreSwing, so from 0 Loading lasts 16
                            // counted calls; SoftLoading below lasts 21.
                            if (loadingTime == 15)
                            {
                                footPhase = FootGaitStatePhase.PreSwing;
                                loadingTime = 0;
                            }
                            else
                            {
                                loadingTime++;
                            }
                            break;
                        case FootGaitStatePhase.SoftLoading:
                            if (loadingTime == 20)
                            {
                                footPhase = FootGaitStatePhase.PreSwing;
                                loadingTime = 0;
                            }
                            else
                            {
                                loadingTime++;
                            }
                            break;
                        default:
                            footPhase = FootGaitStatePhase.Unknown;
                            break;
                    }
                }
            }
            prevAcceleration = accel;
        }


        /// <summary>
        /// Unlocked only in TakeOff, Swing and PreLanding; every other phase, Unknown included,
        /// locks. Reset leaves isLocked at its last value until the next Update.
        /// </summary>
        private void UpdateIsLocked()
        {
            if (footPhase == FootGaitStatePhase.TakeOff ||
                footPhase == FootGaitStatePhase.Swing ||
                footPhase == FootGaitStatePhase.PreLanding)
            {
                isLocked = false;
            }
            else
            {
                isLocked = true;
            }
        }

        /// <summary>
        /// Clears the phase, counters, crossZero and otherFootPhase; isLocked and isRightFoot keep
        /// their values.
        /// </summary>
        public void Reset()
        {
            footPhase = FootGaitStatePhase.Unknown;
            refractoryTimeJump = 0;
            refractoryTimeWalk = 0;
            loadingTime = 0;
            swingCounter = 0;
            otherFootPhase = FootGaitStatePhase.Unknown;
            prevAcceleration = 0;
            crossZero = false;
        }

        /// <summary>
        /// Phases are packed as ints with the contractless resolver; isRightFoot and the cached
        /// collider are not included.
        /// </summary>
        public byte[] StoreRuntimeState()
        {
            return MessagePackSerializer.Serialize(new BipedGaitFootAnalyzerRuntimeData((int)footPhase,
                refractoryTimeJump,
                refractoryTimeWalk,
                loadingTime,
                swingCounter,
                (int)otherFootPhase,
                prevAcceleration,
                crossZero,
                isLocked
            ), MessagePackSerializerOptions.Standard.WithResolver(MessagePack.Resolvers.ContractlessStandardResolver.Instance));
        }

        public void RestoreRuntimeState(byte[] data)
        {
            var storedData = MessagePackSerializer.Deserialize<BipedGaitFootAnalyzerRuntimeData>(data);
            // A null result leaves the state as it is; otherwise isLocked is copied back directly,
            // without running UpdateIsLocked.
            if (storedData != null)
            {
                footPhase = (FootGaitStatePhase)storedData.footPhase;
                refractoryTimeJump = storedData.refractoryTimeJump;
                refractoryTimeWalk = storedData.refractoryTimeWalk;
                loadingTime = storedData.loadingTime;
                swingCounter = storedData.swingCounter;
                otherFootPhase = (FootGaitStatePhase)storedData.otherFootPhase;
                prevAcceleration = storedData.prevAcceleration;
                crossZero = storedData.crossZero;
                isLocked = storedData.isLocked;
            }
        }

        /// <summary>
        /// The gait fields carry IgnoreMember, so this clears them through Reset instead of reading
        /// them from data.
        /// </summary>
        public void OnDeserialize()
        {
            Reset();
        }
    }
}
