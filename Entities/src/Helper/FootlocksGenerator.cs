/*
 * Tracks, one call per tick, whether a single foot is locked to the ground, reading bone
 * transforms through HumanoidComponent. Each CalculateFootstep call first checks whether any foot
 * or toe bone of either foot is within 1mm of the given ground level, which GetGroundLevel can
 * supply. Without contact, all state is cleared. With contact, the tracked foot's per-tick
 * movement and rotation change drive a planted/lifted state, using separate height thresholds for
 * planting and lifting, plus linear and angular slide flags. The counters persist between calls,
 * so calls must arrive in tick order; Reset starts over.
 */
using EntityMathematics.Extensions;
using System;
using System.Numerics;
using EntityTypes.Animation;
using Entities.Components;

namespace Entities.Helper
{
    /// <summary>
    /// Heights are compared against the foot's model-space Y plus customBoneOffset. Speeds are
    /// compared against per-call displacement divided by DT. Frame counts are compared against
    /// counters that advance once per contact call.
    /// </summary>
    internal struct FootlocksGeneratorConfig
    {
        public float thresholdFootUp;
        public float thresholdFootDown;
        public float thresholdSlideSpeed;
        public float thresholdAngularSlide;
        public float customBoneOffset;
        public int liftToPlantFrames;
        public int plantToLiftFrames;
        public int plantedFramesBeforeSlide;
        public int triggerCooldown;
        public HumanBodyBone footBoneId;

        /// <summary>
        /// thresholdFootDown (0.03) sits below thresholdFootUp (0.05). A foot at an adjusted height
        /// of 0.04 therefore neither plants nor lifts, and keeps its current state.
        /// </summary>
        public static void ApplyDefault(ref FootlocksGeneratorConfig config, float customBoneOffset, bool isLeft)
        {
            config.thresholdFootUp = 0.05f;
            config.thresholdFootDown = 0.03f;
            config.thresholdSlideSpeed = 3.4f;
            config.thresholdAngularSlide = 30;
            config.customBoneOffset = customBoneOffset;
            config.liftToPlantFrames = 3;
            config.plantToLiftFrames = 2;
            config.plantedFramesBeforeSlide = 3;
            config.triggerCooldown = 2;
            config.footBoneId = isLeft ? HumanBodyBone.LeftFoot : HumanBodyBone.RightFoot;
        }
    }

    public class FootlocksGenerator
    {
        /// <summary>
        /// Velocities are displacement divided by this value, so a move of 0.08 units in one call
        /// reads as 4.0, above the default slide threshold of 3.4.
        /// </summary>
        private const float DT = 1f / 50f; // 20ms interval

        private FootlocksGeneratorConfig config;

        private int cooldownTimer;
        private bool isPlanted;
        /// <summary>
        /// Reset to 0 on planting and compared with plantToLiftFrames and plantedFramesBeforeSlide.
        /// </summary>
        private int plantedFor;
        /// <summary>
        /// Reset to 0 on lifting. It is only read when the foot plants, to decide whether the
        /// landing already counts as sliding.
        /// </summary>
        private int liftedFor;
        private bool isSliding;
        private bool isAngularSliding;
        /// <summary>
        /// Foot pose from the previous contact call. It is only updated while there is contact, so
        /// after a stretch without contact the next speed covers the whole gap divided by a single
        /// DT.
        /// </summary>
        private Vector3 prevPos;
        private Quaternion prevRot;
        /// <summary>
        /// Angular sliding does not affect this result; only linear sliding unlocks a planted foot.
        /// </summary>
        public bool isFootLocked => isPlanted && !isSliding;

        public FootlocksGenerator()
        {
            FootlocksGeneratorConfig.ApplyDefault(ref config, 0f, true);
        }

        public FootlocksGenerator(float customBoneOffset, bool isLeft)
        {
            FootlocksGeneratorConfig.ApplyDefault(ref config, customBoneOffset, isLeft);
        }

        public void Reset()
        {
            cooldownTimer = 0;
            isPlanted = false;
            plantedFor = 0;
            liftedFor = 0;
            isSliding = false;
            isAngularSliding = false;
            prevPos = Vector3.Zero;
            prevRot = Quaternion.Identity;
        }

        /// <summary>
        /// Returns true if foot level is above threshold lift (used to determine when a sliding foot should lift).
        /// </summary>
        private bool IsAboveListThreshold(HumanoidComponent humanoid, HumanBodyBone boneId)
        {
            var foot = humanoid.GetBoneEntity(boneId)?.transform;
            if (foot == null)
                return false;

            // Uses model-space height, unlike the world-space contact test. A height exactly equal
            // to thresholdFootUp counts as above.
            if (foot.modelPosition.Y + config.customBoneOffset < config.thresholdFootUp)
                return false;

            return true;
        }

        /// <summary>
        /// Returns true if foot level is below the threshold plant (used to determine when a foot should plant i.e. make a footstep).
        /// </summary>
        private bool IsBelowPlantThreshold(HumanoidComponent humanoid, HumanBodyBone boneId)
        {
            var foot = humanoid.GetBoneEntity(boneId)?.transform;
            if (foot == null)
                return false;

            if (foot.modelPosition.Y + config.customBoneOffset <= config.thresholdFootDown)
                return true;

            return false;
        }

        /// <summary>
        /// Returns the lowest world Y among both feet and both toe bones, skipping bones without an
        /// entity.
        /// </summary>
        internal static float GetGroundLevel(HumanoidComponent humanoid)
        {
            ReadOnlySpan<HumanBodyBone> feetIds = stackalloc[] {
            HumanBodyBone.LeftFoot, HumanBodyBone.LeftToes,
            HumanBodyBone.RightFoot, HumanBodyBone.RightToes
        };

            //find the foot bone lowest to the ground
            float groundLevel = humanoid.GetBoneEntity(feetIds[0])?.transform.position.Y ?? 0;
            // The search starts from LeftFoot's height, or from 0 when that bone is missing. In
            // that case, with the other bones at 0.2 and 0.25, the result stays 0.
            foreach (var id in feetIds)
            {
                var foot = humanoid.GetBoneEntity(id)?.transform;
                if (foot != null && foot.position.Y < groundLevel)
                    groundLevel = foot.position.Y;
            }

            return groundLevel;
        }

        /// <summary>
        /// True if any foot or toe bone of either foot is less than thres above groundLevel. Bones
        /// below groundLevel give a negative height and also count.
        /// </summary>
        private bool HasGroundContact(HumanoidComponent humanoid, float groundLevel, float thres)
        {
            ReadOnlySpan<HumanBodyBone> feetIds = stackalloc[] {
            HumanBodyBone.LeftFoot, HumanBodyBone.LeftToes,
            HumanBodyBone.RightFoot, HumanBodyBone.RightToes
        };

            foreach (var id in feetIds)
            {
                var foot = humanoid.GetBoneEntity(id)?.transform;
                if (foot != null)
                {
                    float height = foot.position.Y - groundLevel;
                    if (height < thres)
                        return true;
                }
            }
            return false;
        }

        /// <param name="worldSpeed">Speed of the ground in world-space (ie. player_speed - ground_speed)</param>
        public void CalculateFootstep(HumanoidComponent humanoid, float worldSpeed, float groundLevel)
        {
            // If the configured foot bone is missing, nothing changes, not even the counters.
            var feetTfm = humanoid.GetBoneEntity(config.footBoneId)?.transform;
            if (feetTfm == null)
                return;

            cooldownTimer++;
            //get lowest height and check ground contact.  We use 1mm as threshold for ground contact to cover for floating point errors and to avoid floating feet.
            if (HasGroundContact(humanoid, groundLevel, 0.001f))
            {
                //get velocity magnitude
                var vel = feetTfm.position - prevPos;
                var velMags = vel.Length() / DT;

                var rot = feetTfm.rotation;
                // Rotation change since the last contact call, as returned by the Angle extension,
                // compared directly with thresholdAngularSlide.
                var angularVel = rot.Angle(prevRot);

                // Stored before the state checks, so every contact call, including those that
                // return early, advances the reference pose.
                prevPos = feetTfm.position;
                prevRot = rot;

                // A planted foot lifts only after at least plantToLiftFrames planted calls and
                // with its height at or above thresholdFootUp. Otherwise the slide flags are
                // updated and plantedFor grows.
                if (isPlanted)
                {
                    //if foot is lifted for at or above limit, mark as lifted
                    if (plantedFor >= config.plantToLiftFrames && IsAboveListThreshold(humanoid, config.footBoneId))
                    {
                        isPlanted = false;
                        liftedFor = 0;
                        isSliding = false;
                        return;
                    }

                    //if is sliding check if we need to reset
                    if (!isSliding)
                    {
                        // Starting a slide needs speed above both thresholdSlideSpeed and
                        // worldSpeed after plantedFramesBeforeSlide calls. For example, 4.0
                        // against 3.4 and a worldSpeed of 1.0, after 3 planted calls, sets it.
                        if (velMags > config.thresholdSlideSpeed && velMags > worldSpeed && plantedFor >= config.plantedFramesBeforeSlide)
                        {
                            isSliding = true;
                        }
                    }
                    else if (isSliding && velMags < config.thresholdSlideSpeed)
                    {
                        // Ending a slide ignores worldSpeed and the frame count. A speed exactly
                        // equal to the threshold keeps whichever flag is already set.
                        isSliding = false;
                    }

                    if (!isAngularSliding)
                    {
                        // Uses >= where the linear check uses >, so an angle exactly at the
                        // threshold starts an angular slide.
                        if (angularVel >= config.thresholdAngularSlide && plantedFor >= config.plantedFramesBeforeSlide)
                        {
                            isAngularSliding = true;
                        }
                    }
                    else if (isAngularSliding && angularVel < config.thresholdAngularSlide)
                    {
                        isAngularSliding = false;
                    }

                    // Returning here skips liftedFor++, so liftedFor does not grow while the foot
                    // is planted.
                    plantedFor++;
                    return;
                }

                //if the foot is below level, we mark as planted 
                if (IsBelowPlantThreshold(humanoid, config.footBoneId))
                {
                    // A foot that was up for at least liftToPlantFrames calls and lands faster
                    // than both thresholds starts out sliding, without waiting for
                    // plantedFramesBeforeSlide.
                    isPlanted = true;
                    plantedFor = 0;

                    //Only mark isSliding if the foot is slipping.
                    if (liftedFor >= config.liftToPlantFrames && velMags > config.thresholdSlideSpeed && velMags > worldSpeed)
                    {
                        isSliding = true;
                    }
                }

                liftedFor++;
            }
            else
            {
                // Losing contact on every foot and toe bone drops the planted and both slide flags
                // at once, without the plantToLiftFrames delay.
                isPlanted = false;
                liftedFor++;
                isSliding = false;
                isAngularSliding = false;
            }
        }
    }
}
