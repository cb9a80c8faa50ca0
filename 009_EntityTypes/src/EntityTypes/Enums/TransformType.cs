using System;

namespace EntityTypes.Enums
{

    /// <summary> Bitflag enum for type of transforms a motion clip can potentially have data for, can only be defined with set combinations as defined in this enumeration. </summary>
    [Flags]
    public enum TransformType
    {
        NONE = 0,

        POSITION = 1 << 0,

        ROTATION = 1 << 1,

        SCALE = 1 << 2,

        /// <summary>
        /// ALL equals 7, covering position, rotation and scale together.
        /// </summary>
        ALL = POSITION | ROTATION | SCALE
    }
}
