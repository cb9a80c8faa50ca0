using System;

namespace EntityTypes.Enums
{
    /// <summary> Bitflag enum for transform axes. </summary>
    [Flags]
    public enum TransformAxis
    {
        None = 0,

        X = 1 << 0,

        Y = 1 << 1,

        Z = 1 << 2,

        /// <summary>
        /// Combinations are predefined so that two-axis and all-axis masks have names; any OR of X,
        /// Y and Z is still valid.
        /// </summary>
        XY = X | Y,

        XZ = X | Z,

        YZ = Y | Z,

        All = X | Y | Z,
    }
}
