namespace EntityTypes.Animation
{
    /// <summary>
    /// The bones a humanoid can map beyond the numbered skeleton, counted from
    /// HumanBodyBone.LastBone: HumanBodyBone.LastBone + (int)HumanGizmoBone.X is HumanBodyBone.X.
    /// LastBone is the count of slots from HumanBodyBone.LastBone on.
    /// </summary>
    public enum HumanGizmoBone
    {
        Jaw = 1,
        HeadTop,
        UpperNeck,
        LeftIndexTip,
        RightIndexTip,
        LeftMiddleTip,
        RightMiddleTip,
        LeftRingTip,
        RightRingTip,
        LeftLittleTip,
        RightLittleTip,
        NewtonTracker,
        HumanViewportTransform,
        LastBone,
    }
}
