/*
 * Numbers the bones of a humanoid skeleton with contiguous values from HIPS = 0 to 68, so a bone
 * value can serve as a zero-based index. NONE and LAST lie outside that range as markers. Pose and
 * IHumanoidComponent key their dictionaries by this enum.
 */
namespace Jalvorix.MotionEngine.StudioModel;

public enum HumanBodyBone
{
    /// <summary>
    /// Negative, so it lies below every real bone value.
    /// </summary>
    NONE = -1,
    HIPS = 0,
    SPINE = 1,
    SPINE2 = 2,
    SPINE3 = 3,
    CHEST = 4,
    NECK = 5,
    HEAD = 6,
    /// <summary>
    /// From here through the little fingers, paired bones alternate left then right: each left
    /// value is odd and its right partner is one higher.
    /// </summary>
    LEFT_UPPER_LEG = 7,
    RIGHT_UPPER_LEG = 8,
    LEFT_LOWER_LEG = 9,
    RIGHT_LOWER_LEG = 10,
    LEFT_FOOT = 11,
    RIGHT_FOOT = 12,
    LEFT_TOE = 13,
    RIGHT_TOE = 14,
    LEFT_SHOULDER = 15,
    RIGHT_SHOULDER = 16,
    LEFT_UPPER_ARM = 17,
    RIGHT_UPPER_ARM = 18,
    LEFT_LOWER_ARM = 19,
    RIGHT_LOWER_ARM = 20,
    LEFT_HAND = 21,
    RIGHT_HAND = 22,
    /// <summary>
    /// The thumb has no medial bone, so it spans six values while each other finger spans eight.
    /// </summary>
    LEFT_THUMB_METACARPAL = 23,
    RIGHT_THUMB_METACARPAL = 24,
    LEFT_THUMB_PROXIMAL = 25,
    RIGHT_THUMB_PROXIMAL = 26,
    LEFT_THUMB_DISTAL = 27,
    RIGHT_THUMB_DISTAL = 28,
    LEFT_INDEX_METACARPAL = 29,
    RIGHT_INDEX_METACARPAL = 30,
    LEFT_INDEX_PROXIMAL = 31,
    RIGHT_INDEX_PROXIMAL = 32,
    LEFT_INDEX_MEDIAL = 33,
    RIGHT_INDEX_MEDIAL = 34,
    LEFT_INDEX_DISTAL = 35,
    RIGHT_INDEX_DISTAL = 36,
    LEFT_MIDDLE_METACARPAL = 37,
    RIGHT_MIDDLE_METACARPAL = 38,
    LEFT_MIDDLE_PROXIMAL = 39,
    RIGHT_MIDDLE_PROXIMAL = 40,
    LEFT_MIDDLE_MEDIAL = 41,
    RIGHT_MIDDLE_MEDIAL = 42,
    LEFT_MIDDLE_DISTAL = 43,
    RIGHT_MIDDLE_DISTAL = 44,
    LEFT_RING_METACARPAL = 45,
    RIGHT_RING_METACARPAL = 46,
    LEFT_RING_PROXIMAL = 47,
    RIGHT_RING_PROXIMAL = 48,
    LEFT_RING_MEDIAL = 49,
    RIGHT_RING_MEDIAL = 50,
    LEFT_RING_DISTAL = 51,
    RIGHT_RING_DISTAL = 52,
    LEFT_LITTLE_METACARPAL = 53,
    RIGHT_LITTLE_METACARPAL = 54,
    LEFT_LITTLE_PROXIMAL = 55,
    RIGHT_LITTLE_PROXIMAL = 56,
    LEFT_LITTLE_MEDIAL = 57,
    RIGHT_LITTLE_MEDIAL = 58,
    LEFT_LITTLE_DISTAL = 59,
    RIGHT_LITTLE_DISTAL = 60,
    /// <summary>
    /// The roll bones break the left/right alternation: both left arm rolls come before both right
    /// ones, and the legs follow the same order.
    /// </summary>
    LEFT_UPPER_ARM_ROLL = 61,
    LEFT_LOWER_ARM_ROLL = 62,
    RIGHT_UPPER_ARM_ROLL = 63,
    RIGHT_LOWER_ARM_ROLL = 64,
    LEFT_UPPER_LEG_ROLL = 65,
    LEFT_LOWER_LEG_ROLL = 66,
    RIGHT_UPPER_LEG_ROLL = 67,
    RIGHT_LOWER_LEG_ROLL = 68,
    /// <summary>
    /// One past the highest bone value, so it equals 69, the count of bones from HIPS onward.
    /// </summary>
    LAST = 69
}
