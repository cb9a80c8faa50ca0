/*
 * Holds an actor's body measurements and derives any that are missing or implausible from the ones
 * a user entered. Each value carries a sign: a positive value was entered by the user, while zero
 * or negative means autoset and holds the negated derived or default length, so readers take
 * Math.Abs. GetDefaultValue gives reference lengths, and Relate scales a reference length by the
 * ratio of an actual measurement to its reference. AutoScaleDimensions settles total height first,
 * then shoulders, hips, arms, hands, foot, knee and fingers, storing derived values negated
 * through SetDimension. GetDimensionsMinimumMaximum derives editing ranges from the same stored
 * values.
 */
#nullable enable

using EntityMathematics;
using Entities.Extensions;
using System;
using System.ComponentModel;

namespace Entities.Helper
{
    public static class ActorProfileHelper
    {
        /// <summary>
        /// Reference height behind the height-based defaults; AutoScaleDimensions divides the
        /// actor's height by it, so a 1.60 actor gets defaults scaled by 1.60/1.77 ≈ 0.904.
        /// </summary>
        internal const float NEWTON_MODEL_HEIGHT = 1.77f;
        internal const float NEWTON_MODEL_ARMSPAN = 1.9f;

        /// <summary>
        /// Reference lengths returned by GetDefaultValue. There are two hip pairs: HipHeight and
        /// HipWidth use the ...2 values, while the thigh-pivot dimensions use DEFAULT_HIP_HEIGHT
        /// and DEFAULT_HIP_WIDTH.
        /// </summary>
        internal const float DEFAULT_TOTAL_HEIGHT = 1.77f;
        internal const float DEFAULT_SHOULDER_HEIGHT = 1.47f;
        internal const float DEFAULT_HIP_HEIGHT = 0.94f;
        internal const float DEFAULT_HIP_WIDTH = 0.162f;
        internal const float DEFAULT_SHOULDER_WIDTH = 0.41f;
        internal const float DEFAULT_ARM_SPAN = 1.89f;
        internal const float DEFAULT_ANKLE_HEIGHT = 0.075f;
        internal const float DEFAULT_FOOT_LENGTH = 0.256f;
        internal const float DEFAULT_HEEL_OFFSET = 0.05f;
        internal const float DEFAULT_MANUS_LENGTH = 0.479f;
        internal const float DEFAULT_KNEE_HEIGHT = 0.508f;
        internal const float DEFAULT_HIP_WIDTH2 = 0.224f;
        internal const float DEFAULT_HIP_HEIGHT2 = 1.02f;
        internal const float DEFAULT_HAND_LENGTH = 0.19f;

        /// <summary>
        /// Share of manus length given to an autoset hand length, e.g. manus 0.433 gives hand
        /// 0.173.
        /// </summary>
        internal const float HAND_OF_MANUS_RATIO = 0.4f;
        internal const float HIP_RATIO = 1.0473948f;
        internal const float CHEST_OF_SPINE_RATIO = 0.68541f;
        internal const float HEAD_OF_NECK_RATIO = 0.39829114f;
        internal const float SUPRESTERNAL_RATIO = 0.922156f;

        /// <summary>
        /// Finger lengths and hand width as fractions of hand length; with hand 0.19 the index
        /// default is 0.19 × 0.9665 ≈ 0.184.
        /// </summary>
        internal const float THUMB_ASPECT = 0.7293f;
        internal const float INDEX_ASPECT = 0.9665f;
        internal const float RINGF_ASPECT = 0.9434f;
        internal const float PINKY_ASPECT = 0.811f;
        internal const float HAND_WIDTH_ASPECT = 0.4449175f;

        internal const float FOOT_HEIGHT = 0.075f;

        /// <summary>
        /// Dimensions offered for user entry, in this order. Only TotalHeight is required, matching
        /// AutoScaleDimensions, which resets everything when total height is not positive. The
        /// thigh-pivot, heel offset and single-finger dimensions are not listed.
        /// </summary>
        public static readonly ActorProfileMeasurement[] s_UserConfigurableProfileDimensions = new ActorProfileMeasurement[]
        {
            new ActorProfileMeasurement(Dimension.TotalHeight, true),
            new ActorProfileMeasurement(Dimension.ArmSpan),
            new ActorProfileMeasurement(Dimension.ShoulderWidth),
            new ActorProfileMeasurement(Dimension.ShoulderHeight),
            new ActorProfileMeasurement(Dimension.HipWidth),
            new ActorProfileMeasurement(Dimension.HipHeight),
            new ActorProfileMeasurement(Dimension.KneeHeight),
            new ActorProfileMeasurement(Dimension.ManusLength),
            new ActorProfileMeasurement(Dimension.HandLength),
            new ActorProfileMeasurement(Dimension.HandWidth),
            new ActorProfileMeasurement(Dimension.FootLength)
        };

        /// <summary>
        /// Reads the stored value and applies the sign rule below, so a stored -1.47 reports true.
        /// </summary>
        public static bool IsDimensionAutoset(this IHaveActorDimensions actorDimensions, ActorProfileHelper.Dimension dimension)
            => IsDimensionValueAutoset(actorDimensions.GetDimensionValue(dimension));

        /// <summary>
        /// Zero and negative both count as autoset; only a strictly positive value counts as
        /// user-entered.
        /// </summary>
        public static bool IsDimensionValueAutoset(float value) => value <= 0f;

        /// <summary>
        /// Maps each dimension to its reference length; hand width and finger defaults are hand
        /// length times their aspect, e.g. thumb 0.19 × 0.7293 ≈ 0.139. Every current Dimension
        /// member has a case. A member added without one makes this throw NotImplementedException,
        /// and that also stops ResetDimensionsToDefault.
        /// </summary>
        public static float GetDefaultValue(this Dimension dimension, bool asAutosetValue)
        {
            var positive = dimension switch
            {
                Dimension.TotalHeight => DEFAULT_TOTAL_HEIGHT,
                Dimension.ShoulderHeight => DEFAULT_SHOULDER_HEIGHT,
                Dimension.HipHeight => DEFAULT_HIP_HEIGHT2,
                Dimension.HipWidth => DEFAULT_HIP_WIDTH2,
                Dimension.HipHeight_ThighPivot => DEFAULT_HIP_HEIGHT,
                Dimension.HipWidth_ThighPivots => DEFAULT_HIP_WIDTH,
                Dimension.ArmSpan => DEFAULT_ARM_SPAN,
                Dimension.ShoulderWidth => DEFAULT_SHOULDER_WIDTH,
                Dimension.FootLength => DEFAULT_FOOT_LENGTH,
                Dimension.HeelOffset => DEFAULT_HEEL_OFFSET,
                Dimension.KneeHeight => DEFAULT_KNEE_HEIGHT,
                Dimension.ManusLength => DEFAULT_MANUS_LENGTH,
                Dimension.HandLength => DEFAULT_HAND_LENGTH,
                Dimension.HandWidth => DEFAULT_HAND_LENGTH * HAND_WIDTH_ASPECT,
                Dimension.IndexLength => DEFAULT_HAND_LENGTH * INDEX_ASPECT,
                Dimension.RingLength => DEFAULT_HAND_LENGTH * RINGF_ASPECT,
                Dimension.PinkyLength => DEFAULT_HAND_LENGTH * PINKY_ASPECT,
                Dimension.ThumbLength => DEFAULT_HAND_LENGTH * THUMB_ASPECT,
                _ => throw new NotImplementedException(dimension.ToString())
            };

            // Negating marks the value as autoset, so a reset profile reports no dimension as
            // user-entered.
            return asAutosetValue ? -positive : positive;
        }

        /// <summary>
        /// Goes through every Dimension member and overwrites user-entered values too, leaving all
        /// dimensions negative.
        /// </summary>
        public static void ResetDimensionsToDefault(this IHaveActorDimensions dimensions)
        {
            foreach (Dimension dim in Enum.GetValues(typeof(Dimension)))
                dimensions.ResetDimensionToDefault(dim);
        }

        public static void ResetDimensionToDefault(this IHaveActorDimensions profile, Dimension dimension)
        {
            profile.SetDimension(dimension, dimension.GetDefaultValue(asAutosetValue: true));
        }

        /// <summary>
        /// Scales DefaultValue by ActiveValue/RelatableValue using magnitudes only, so autoset
        /// (negative) inputs work and the result is never negative; e.g. Relate(-1.60, 1.77, 1.47)
        /// = 1.60/1.77 × 1.47 ≈ 1.329. A zero RelatableValue yields infinity or NaN by float
        /// division.
        /// </summary>
        internal static float Relate(float ActiveValue, float RelatableValue, float DefaultValue)
        {
            return Math.Abs(Math.Abs(ActiveValue) / Math.Abs(RelatableValue) * Math.Abs(DefaultValue));
        }

        /// <summary>
        /// Each section reads a stored value and keeps it if it is positive and plausible against
        /// values already settled; otherwise it derives a replacement and stores it negated. Later
        /// sections use earlier locals, so the section order matters. The comments below trace a
        /// total height of 1.60 with nothing else entered.
        /// </summary>
        public static void AutoScaleDimensions(this IHaveActorDimensions profile)
        {
            if (profile is null)
                throw new ArgumentNullException(nameof(profile));

            var totalHeight = profile.GetDimensionValue(Dimension.TotalHeight, out _);

            // With no positive height there is nothing to scale from, so every dimension falls
            // back to its default and the method stops.
            if (totalHeight <= 0)
            {
                profile.ResetDimensionsToDefault();
                return;
            }

            var shoulderHeight = profile.GetDimensionValue(Dimension.ShoulderHeight, out _);
            // Shoulder height is kept only when user-entered and between 50 % and 95 % of total
            // height; an autoset value is never positive, so it is always rederived. For 1.60:
            // 1.60/1.77 × 1.47 ≈ 1.329.
            if (shoulderHeight <= Math.Abs(totalHeight * .5f) || shoulderHeight > Math.Abs(totalHeight) * .95f)
            {
                shoulderHeight = -Relate(totalHeight, NEWTON_MODEL_HEIGHT, DEFAULT_SHOULDER_HEIGHT);
                profile.SetDimension(Dimension.ShoulderHeight, shoulderHeight);
            }

            float hipHeightTP = 0;
            float hipHeight = profile.GetDimensionValue(Dimension.HipHeight);
            // hipHeightTP starts at zero, so this branch runs whenever hip height is not
            // user-entered or exceeds 90 % of shoulder height. It derives both hip heights from
            // the shoulder: 1.329/1.47 × 0.94 ≈ 0.850 for the thigh pivot and × 1.02 ≈ 0.922 for
            // the hip.
            if ((hipHeightTP <= 0 && hipHeight <= 0) || Math.Abs(hipHeight) > Math.Abs(shoulderHeight) * .9f)
            {
                hipHeightTP = -Relate(shoulderHeight, DEFAULT_SHOULDER_HEIGHT, DEFAULT_HIP_HEIGHT);
                hipHeight = -Relate(shoulderHeight, DEFAULT_SHOULDER_HEIGHT, DEFAULT_HIP_HEIGHT2);
                profile.SetDimension(Dimension.HipHeight, hipHeight);
                profile.SetDimension(Dimension.HipHeight_ThighPivot, hipHeightTP);
            }

            // A kept user hip height sets the thigh-pivot height in the same 0.94 : 1.02
            // proportion, e.g. 1.00 gives -0.922.
            if (hipHeight > 0)
            {
                hipHeightTP = -Relate(hipHeight, DEFAULT_HIP_HEIGHT2, DEFAULT_HIP_HEIGHT);
                profile.SetDimension(Dimension.HipHeight_ThighPivot, hipHeightTP);
            }
            else if (hipHeightTP > 0)
            {
                hipHeight = -Relate(hipHeightTP, DEFAULT_HIP_HEIGHT, DEFAULT_HIP_HEIGHT2);
                profile.SetDimension(Dimension.HipHeight, hipHeight);
            }

            // The thigh-pivot hip width is derived from total height on every run, e.g. 1.60/1.77
            // × 0.162 ≈ 0.146, and is replaced below when a user hip width exists.
            float hipWidthTP = 0;
            if (hipWidthTP <= 0.01f)
            {
                hipWidthTP = -Relate(totalHeight, NEWTON_MODEL_HEIGHT, DEFAULT_HIP_WIDTH);
                profile.SetDimension(Dimension.HipWidth_ThighPivots, hipWidthTP);
            }

            // An unset hip width follows the pivot width in the 0.162 : 0.224 proportion, so 0.146
            // gives about -0.202. A user hip width instead overwrites the pivot width in the
            // reverse proportion.
            float hipWidth = profile.GetDimensionValue(Dimension.HipWidth);
            if (hipWidth <= 0)
            {
                hipWidth = -Relate(hipWidthTP, DEFAULT_HIP_WIDTH, DEFAULT_HIP_WIDTH2);
                profile.SetDimension(Dimension.HipWidth, hipWidth);
            }

            if (hipWidth > 0)
            {
                hipWidthTP = -Relate(hipWidth, DEFAULT_HIP_WIDTH2, DEFAULT_HIP_WIDTH);
                profile.SetDimension(Dimension.HipWidth_ThighPivots, hipWidthTP);
            }
            else if (hipWidthTP > 0)
            {
                hipWidth = -Relate(hipWidthTP, DEFAULT_HIP_WIDTH, DEFAULT_HIP_WIDTH2);
                profile.SetDimension(Dimension.HipWidth, hipWidth);
            }

            // Hips and Shoulders are done, now Arms
            float armSpan = profile.GetDimensionValue(Dimension.ArmSpan);
            float manusLength = profile.GetDimensionValue(Dimension.ManusLength);
            float shoulderWidth = profile.GetDimensionValue(Dimension.ShoulderWidth);

            // If a user arm span is too short to hold two manus lengths plus the shoulder width,
            // both locals are set to -1 so the sections below rederive and store them.
            if (armSpan > 0 && Math.Abs(manusLength * 2) + Math.Abs(shoulderWidth) >= Math.Abs(armSpan))
            {
                manusLength = -1f;
                shoulderWidth = -1f;
            }

            if (armSpan <= 0)
            {
                // 1.60/1.77 × 1.89 ≈ 1.709.
                armSpan = -Relate(totalHeight, NEWTON_MODEL_HEIGHT, DEFAULT_ARM_SPAN);
                profile.SetDimension(Dimension.ArmSpan, armSpan);
            }

            // A user shoulder width below 38 % of the gap between shoulder and hip height is
            // discarded. The test only runs when all three values are user-entered.
            if (shoulderWidth > 0 && shoulderHeight > 0 && hipHeight > 0 && shoulderWidth < (shoulderHeight - hipHeight) * .38f)
            {
                shoulderWidth = -1f;
            }

            if (shoulderWidth <= 0)
            {
                // Derived from arm span: 1.709/1.89 × 0.41 ≈ 0.371.
                shoulderWidth = -Relate(armSpan, DEFAULT_ARM_SPAN, DEFAULT_SHOULDER_WIDTH);
                profile.SetDimension(Dimension.ShoulderWidth, shoulderWidth);
            }

            // Two manus lengths must fit within the arm span minus the shoulder width; otherwise
            // the manus is rederived below.
            if (Math.Abs(manusLength) * 2 > Math.Abs(armSpan) - Math.Abs(shoulderWidth))
            {
                manusLength = -1f;
            }

            // Length of both arms without the shoulders, e.g. 1.709 − 0.371 = 1.338.
            float armSpanlessShoulderSpan = Math.Abs(armSpan) - Math.Abs(shoulderWidth);

            // Upper limit for hand length, 0.19/1.338 × 1.48 × 1.75 ≈ 0.368 in the example. Any
            // stored hand length beyond it, of either sign, is discarded as -1.
            var maxHand = Relate(DEFAULT_HAND_LENGTH, armSpanlessShoulderSpan, 1.48f) * 1.75f;
            var handLength = profile.GetDimensionValue(Dimension.HandLength);
            if (Math.Abs(handLength) > maxHand)
            {
                handLength = -1f;
            }

            // With neither manus nor hand known, the manus scales from arm length: 1.338/1.48 ×
            // 0.479 ≈ 0.433. If the manus is user-entered but the hand is not, neither branch runs
            // and the manus is kept.
            if (manusLength <= 0 && handLength <= 0)
            {
                float MANUS_DEFAULT_DIV = 1.48f;
                manusLength = -Relate(armSpanlessShoulderSpan, MANUS_DEFAULT_DIV, DEFAULT_MANUS_LENGTH);
                profile.SetDimension(Dimension.ManusLength, manusLength);
            }
            else if (manusLength <= 0)
            {
                // A user hand with no manus: half the arm length minus the hand gives a remainder.
                // The manus is the hand plus (1 − relationMod) of that remainder, with relationMod
                // = 0.261/0.55 ≈ 0.475. For hand 0.18: (0.669 − 0.18) × 0.525 + 0.18 ≈ 0.437.
                var armSpanlessShoulderSpan2 = (Math.Abs(armSpan) - Math.Abs(shoulderWidth)) * .5f - handLength;
                float maxRelationMax = 0.74f;
                float relationMod = ((maxRelationMax - DEFAULT_MANUS_LENGTH) / (maxRelationMax - DEFAULT_HAND_LENGTH));
                manusLength = -((armSpanlessShoulderSpan2 * (1 - relationMod)) + handLength);
                profile.SetDimension(Dimension.ManusLength, manusLength);
            }

            // Hand length becomes 40 % of the manus when it is not user-entered or exceeds 80 % of
            // the manus: 0.433 × 0.4 ≈ 0.173.
            if (handLength <= 0 || Math.Abs(handLength) > Math.Abs(manusLength) * .8f)
            {
                handLength = -Math.Abs(manusLength * HAND_OF_MANUS_RATIO);
                profile.SetDimension(Dimension.HandLength, handLength);
            }

            // 1.60/1.77 × 0.256 ≈ 0.231.
            float footLength = profile.GetDimensionValue(Dimension.FootLength);
            if (footLength <= 0)
            {
                footLength = -Relate(totalHeight, NEWTON_MODEL_HEIGHT, DEFAULT_FOOT_LENGTH);
                profile.SetDimension(Dimension.FootLength, footLength);
            }

            // Knee height scales from the thigh-pivot height rather than the hip height and is
            // rederived above 90 % of it: 0.850/0.94 × 0.508 ≈ 0.459.
            var kneeHeight = profile.GetDimensionValue(Dimension.KneeHeight);
            if (kneeHeight <= 0 || Math.Abs(kneeHeight) > Math.Abs(hipHeightTP) * .9f)
            {
                kneeHeight = -Relate(hipHeightTP, DEFAULT_HIP_HEIGHT, DEFAULT_KNEE_HEIGHT);
                profile.SetDimension(Dimension.KneeHeight, kneeHeight);
            }

            // Fingers may not exceed the hand length; a missing or longer index becomes hand ×
            // 0.9665 ≈ 0.167.
            var indexLength = profile.GetDimensionValue(Dimension.IndexLength);
            if (indexLength <= 0 || indexLength > Math.Abs(handLength))
            {
                indexLength = -Math.Abs(handLength * INDEX_ASPECT);
                profile.SetDimension(Dimension.IndexLength, indexLength);
            }

            // The pinky is read before the ring section so a user-entered pinky can shape the ring
            // finger; the pinky itself is settled later.
            var ringLength = profile.GetDimensionValue(Dimension.RingLength);
            var pinkyLength = profile.GetDimensionValue(Dimension.PinkyLength);

            if (ringLength <= 0 || ringLength > Math.Abs(handLength))
            {
                if (pinkyLength > 0)
                {
                    // Places the ring finger between the user pinky and the hand length at the
                    // fraction where RINGF_ASPECT lies between PINKY_ASPECT and 1, about (0.9434 −
                    // 0.811)/0.189 ≈ 0.70.
                    float t = Mathf.InverseLerp(PINKY_ASPECT, 1f, RINGF_ASPECT);
                    ringLength = -Math.Abs(Mathf.Lerp(Math.Abs(pinkyLength), Math.Abs(handLength), t));
                }
                else
                {
                    ringLength = -Math.Abs(handLength * RINGF_ASPECT);
                }

                profile.SetDimension(Dimension.RingLength, ringLength);
            }

            var thumbLength = profile.GetDimensionValue(Dimension.ThumbLength);
            if (thumbLength <= 0 || thumbLength > Math.Abs(handLength))
            {
                thumbLength = -Math.Abs(handLength * THUMB_ASPECT);
                profile.SetDimension(Dimension.ThumbLength, thumbLength);
            }

            if (pinkyLength <= 0 || pinkyLength > Math.Abs(handLength))
            {
                // A kept user ring length sets the pinky to ring × 0.811/0.9434 ≈ 0.86 of it. A
                // ring derived above is negative here, so the pinky then falls back to hand ×
                // 0.811.
                if (ringLength > 0)
                    pinkyLength = -Math.Abs(ringLength * (PINKY_ASPECT / RINGF_ASPECT));
                else
                    pinkyLength = -Math.Abs(handLength * PINKY_ASPECT);

                profile.SetDimension(Dimension.PinkyLength, pinkyLength);
            }

            var handWidth = profile.GetDimensionValue(Dimension.HandWidth);
            if (handWidth <= 0 || handWidth > Math.Abs(handLength))
            {
                // Hand × 0.4449, e.g. 0.173 gives 0.077.
                handWidth = -Math.Abs(handLength * HAND_WIDTH_ASPECT);
                profile.SetDimension(Dimension.HandWidth, handWidth);
            }
        }

        public enum BodyType
        {
            Neutral,
            Female,
            Male
        }

        public enum Dimension
        {
            [Description("Total height")]
            TotalHeight,
            [Description("Shoulder height")]
            ShoulderHeight,
            [Description("Hip height")]
            HipHeight,
            [Description("Hip width")]
            HipWidth,
            [Description("Hip height (thigh pivot)")]
            HipHeight_ThighPivot,
            [Description("Hip width (thigh pivot)")]
            HipWidth_ThighPivots,
            [Description("Arm span")]
            ArmSpan,
            [Description("Shoulder width")]
            ShoulderWidth,
            [Description("Foot length")]
            FootLength,
            [Description("Heel offset")]
            HeelOffset,
            [Description("Knee height")]
            KneeHeight,
            [Description("Manus length")]
            ManusLength,
            [Description("Hand length")]
            HandLength,
            [Description("Hand width")]
            HandWidth,
            [Description("Index finger length")]
            IndexLength,
            [Description("Ring finger length")]
            RingLength,
            [Description("Pinky finger length")]
            PinkyLength,
            [Description("Thumb length")]
            ThumbLength
        }

        /// <summary>
        /// Returns the editing range for a dimension from values already stored on the profile.
        /// Inputs pass through Abs or Relate, so autoset values work too. Ranges follow the scaled
        /// default, e.g. height 1.60 gives a foot range of 0.231 × 0.666 to × 1.666, about 0.154 to
        /// 0.386.
        /// </summary>
        public static void GetDimensionsMinimumMaximum(this IHaveActorDimensions profile, ActorProfileHelper.Dimension dimension, out float min, out float max)
        {
            switch (dimension)
            {
                case ActorProfileHelper.Dimension.TotalHeight:
                    min = .5f;
                    max = 3f;
                    return;
                // Arm span may be 75 % to 125 % of total height, e.g. 1.20 to 2.00 for 1.60.
                case ActorProfileHelper.Dimension.ArmSpan:
                    {
                        float totalHeight = profile.GetDimensionValue(ActorProfileHelper.Dimension.TotalHeight);
                        min = Mathf.Abs(totalHeight) * .75f;
                        max = Mathf.Abs(totalHeight) * 1.25f;

                        return;
                    }
                case ActorProfileHelper.Dimension.FootLength:
                    {
                        float footLength = ActorProfileHelper.Relate(profile.GetDimensionValue(ActorProfileHelper.Dimension.TotalHeight), Helper.ActorProfileHelper.DEFAULT_TOTAL_HEIGHT, Helper.ActorProfileHelper.DEFAULT_FOOT_LENGTH);
                        min = footLength * .666f;
                        max = footLength * 1.666f;

                        return;
                    }
                case ActorProfileHelper.Dimension.ShoulderWidth:
                    {
                        float shoulderWidth = ActorProfileHelper.Relate(profile.GetDimensionValue(ActorProfileHelper.Dimension.ArmSpan), Helper.ActorProfileHelper.DEFAULT_ARM_SPAN, Helper.ActorProfileHelper.DEFAULT_SHOULDER_WIDTH);
                        min = shoulderWidth * .666f;
                        max = shoulderWidth * 1.333f;

                        return;
                    }
                // Shoulder height may be 75 % to 85 % of total height, a narrower band than the 50
                // % to 95 % that AutoScaleDimensions keeps.
                case ActorProfileHelper.Dimension.ShoulderHeight:
                    {
                        float totalHeight = profile.GetDimensionValue(ActorProfileHelper.Dimension.TotalHeight);
                        min = Mathf.Abs(totalHeight) * .75f;
                        max = Mathf.Abs(totalHeight) * .85f;
                        return;
                    }
                case ActorProfileHelper.Dimension.ManusLength:
                    {
                        // Half of arm span minus shoulder width is one arm; the manus may be 50 %
                        // to 75 % of it, e.g. 0.669 gives 0.334 to 0.502.
                        float manusLength = (Math.Abs(profile.GetDimensionValue(ActorProfileHelper.Dimension.ArmSpan)) - Math.Abs(profile.GetDimensionValue(ActorProfileHelper.Dimension.ShoulderWidth))) * .5f;
                        min = manusLength * .5f;
                        max = manusLength * .75f;
                        return;
                    }
                case ActorProfileHelper.Dimension.HandLength:
                    {
                        // Hand length may be 30 % to 50 % of the stored manus length.
                        var maxLength = profile.GetDimensionValue(ActorProfileHelper.Dimension.ManusLength);
                        min = Math.Abs(maxLength) * .3f;
                        max = Math.Abs(maxLength) * .5f;
                        return;
                    }
                case ActorProfileHelper.Dimension.HipWidth:
                    {
                        float hipWidth = ActorProfileHelper.Relate(profile.GetDimensionValue(ActorProfileHelper.Dimension.TotalHeight), Helper.ActorProfileHelper.DEFAULT_TOTAL_HEIGHT, Helper.ActorProfileHelper.DEFAULT_HIP_WIDTH2);
                        min = hipWidth * .866f;
                        max = hipWidth * 1.333f;
                        return;
                    }
                case ActorProfileHelper.Dimension.HipHeight:
                    {
                        float hipHeight = ActorProfileHelper.Relate(profile.GetDimensionValue(ActorProfileHelper.Dimension.TotalHeight), Helper.ActorProfileHelper.DEFAULT_TOTAL_HEIGHT, Helper.ActorProfileHelper.DEFAULT_HIP_HEIGHT2);
                        min = hipHeight * .66f;
                        max = hipHeight * 1.05f;
                        return;
                    }
                case ActorProfileHelper.Dimension.KneeHeight:
                    {
                        // The knee range follows hip height, not the thigh pivot used in
                        // AutoScaleDimensions, and spans 85 % to 125 % of the scaled default.
                        float kneeHeight = ActorProfileHelper.Relate(profile.GetDimensionValue(ActorProfileHelper.Dimension.HipHeight), Helper.ActorProfileHelper.DEFAULT_HIP_HEIGHT2, Helper.ActorProfileHelper.DEFAULT_KNEE_HEIGHT);
                        min = kneeHeight * .85f;
                        max = kneeHeight * 1.25f;
                        return;
                    }
                default:
                    {
                        // Any dimension without its own case gets a fixed range of 0 to 3.
                        min = 0;
                        max = 3;
                        return;
                    }
            }
        }
    }

    /// <summary>
    /// Describes one user-enterable dimension; its display name is taken once, at construction,
    /// from the dimension's GetDescription extension.
    /// </summary>
    [Serializable]
    public class ActorProfileMeasurement
    {
        public ActorProfileHelper.Dimension Dimension { get; }
        public string DisplayName { get; }
        public bool IsRequired { get; }

        public ActorProfileMeasurement(ActorProfileHelper.Dimension dimension, bool isRequired = false)
        {
            this.Dimension = dimension;
            this.DisplayName = dimension.GetDescription();
            this.IsRequired = isRequired;
        }
    }
}
