namespace Entities.Character.Humanoid
{
    /// <summary>
    /// Describes which body part we talk about.
    /// The indices relate to the humanoid avatar structure used in Unity (Mecanim).
    ///  <see href="https://docs.unity3d.com/ScriptReference/HumanBodyBones.html"/>
    /// </summary>
    public enum HumanBodyPartIndex
    {
        /// <summary>
        /// NONE is -1 so that every valid part stays a zero-based index; COUNT is 18 and can be
        /// used to size arrays indexed by this enum.
        /// </summary>
        NONE = -1,
        HIPS = 0,
        SPINE = 1,
        NECK = 2,
        HEAD = 3,
        LEFTHAND = 4,
        RIGHTHAND = 5,
        LEFTLEG = 6,
        RIGHTLEG = 7,
        /// <summary>
        /// Finger entries continue straight after the limbs, five per hand, thumb first: left 8 to
        /// 12, right 13 to 17.
        /// </summary>
        LEFTHANDTHUMB=8,
        LEFTHANDINDEX=9,
        LEFTHANDMIDDLE=10,
        LEFTHANDRING=11,
        LEFTHANDPINKY=12,
        RIGHTHANDTHUMB=13,
        RIGHTHANDINDEX=14,
        RIGHTHANDMIDDLE=15,
        RIGHTHANDRING=16,
        RIGHTHANDPINKY=17,
        COUNT
    }
}
