namespace Entities.Components.Locomotion
{
    /// <summary>
    /// How the locomotion constraint places the feet on their targets; stored as an int
    /// (LocomotionConstraint.Foot_kinematic_style) and compared by value, so a style above
    /// ONLY_FOOT selects the whole-body kinematic model.
    /// </summary>
    public enum LocomotionFootKinematicStyle
    {
        NO_KINEMATIC_TARGET = 0,
        ONLY_FOOT = 1
    }
}
