namespace EntityTypes.Animation
{
    /// <summary>
    /// The poses a balanced Newton rig can be set to, for calibration and display.
    /// </summary>
    public enum BalancedNewtonPose
    {
        StraightPose,
        TPose,
        APose,
        InwardArms,
        Crouch,
        Download,
        fingersApart,
    }
}
