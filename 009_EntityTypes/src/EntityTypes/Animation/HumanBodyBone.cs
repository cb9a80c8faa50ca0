namespace EntityTypes.Animation
{
    /// <summary>
    /// Values are positional from NONE = -1, so HIPS is 0; inserting or reordering entries shifts
    /// every later value and breaks anything stored or sent by number.
    /// </summary>
    public enum HumanBodyBone
    {
        NONE = -1,
        HIPS,
        SPINE,
        SPINE2,
        SPINE3,
        CHEST,
        NECK,
        HEAD,
        LEFT_UPPER_LEG,
        RIGHT_UPPER_LEG,
        LEFT_LOWER_LEG,
        RIGHT_LOWER_LEG,
        LEFT_FOOT,
        RIGHT_FOOT,
        LEFT_TOE,
        RIGHT_TOE,
        LEFT_SHOULDER,
        RIGHT_SHOULDER,
        LEFT_UPPER_ARM,
        RIGHT_UPPER_ARM,
        LEFT_LOWER_ARM,
        RIGHT_LOWER_ARM,
        LEFT_HAND,
        RIGHT_HAND,
        LEFT_THUMB_METACARPAL,
        RIGHT_THUMB_METACARPAL,
        LEFT_THUMB_PROXIMAL,
        RIGHT_THUMB_PROXIMAL,
        LEFT_THUMB_DISTAL,
        RIGHT_THUMB_DISTAL,
        LEFT_INDEX_METACARPAL,
        RIGHT_INDEX_METACARPAL,
        LEFT_INDEX_PROXIMAL,
        RIGHT_INDEX_PROXIMAL,
        LEFT_INDEX_MEDIAL,
        RIGHT_INDEX_MEDIAL,
        LEFT_INDEX_DISTAL,
        RIGHT_INDEX_DISTAL,
        LEFT_MIDDLE_METACARPAL,
        RIGHT_MIDDLE_METACARPAL,
        LEFT_MIDDLE_PROXIMAL,
        RIGHT_MIDDLE_PROXIMAL,
        LEFT_MIDDLE_MEDIAL,
        RIGHT_MIDDLE_MEDIAL,
        LEFT_MIDDLE_DISTAL,
        RIGHT_MIDDLE_DISTAL,
        LEFT_RING_METACARPAL,
        RIGHT_RING_METACARPAL,
        LEFT_RING_PROXIMAL,
        RIGHT_RING_PROXIMAL,
        LEFT_RING_MEDIAL,
        RIGHT_RING_MEDIAL,
        LEFT_RING_DISTAL,
        RIGHT_RING_DISTAL,
        LEFT_LITTLE_METACARPAL,
        RIGHT_LITTLE_METACARPAL,
        LEFT_LITTLE_PROXIMAL,
        RIGHT_LITTLE_PROXIMAL,
        LEFT_LITTLE_MEDIAL,
        RIGHT_LITTLE_MEDIAL,
        LEFT_LITTLE_DISTAL,
        RIGHT_LITTLE_DISTAL,
        /// <summary>
        /// Roll bones come after all finger bones, grouped left then right, unlike the alternating
        /// left/right order above.
        /// </summary>
        LEFT_UPPER_ARM_ROLL,
        LEFT_LOWER_ARM_ROLL,
        RIGHT_UPPER_ARM_ROLL,
        RIGHT_LOWER_ARM_ROLL,
        LEFT_UPPER_LEG_ROLL,
        LEFT_LOWER_LEG_ROLL,
        RIGHT_UPPER_LEG_ROLL,
        RIGHT_LOWER_LEG_ROLL,
        /// <summary>
        /// LAST is a count sentinel, not a bone: it equals the number of real bones, usable for
        /// array sizes and loop bounds.
        /// </summary>
        LAST,
    }
}
