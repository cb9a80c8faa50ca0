namespace Entities.Components.Locomotion
{
    /// <summary>
    /// Index of a foot among the contacts of a BipedalLocomotionLockMaster (its Locks array), in
    /// the order the contact inputs are given: left, then right.
    /// </summary>
    public enum FootPoint
    {
        LEFT = 0,
        RIGHT = 1
    }
}
