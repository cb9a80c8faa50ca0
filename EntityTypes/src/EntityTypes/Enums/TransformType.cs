using System;

namespace EntityTypes.Enums
{

    /// <summary> Bitflag enum for type of transforms a motion clip can potentially have data for, can only be defined with set combinations as defined in this enumeration. </summary>
    [Flags]
    public enum TransformType
    {
        None = 0,

        Position = 1 << 0,

        Rotation = 1 << 1,

        Scale = 1 << 2,

        /// <summary>
        /// All equals 7, covering position, rotation and scale together.
        /// </summary>
        All = Position | Rotation | Scale
    }
}
