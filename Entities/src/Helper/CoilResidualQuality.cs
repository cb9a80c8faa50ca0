/*
 * Grades coil residual quality; each value carries a Description attribute with display text.
 */
using System.ComponentModel;

namespace Entities.Helper
{
    public enum CoilResidualQuality
    {
        [Description("Good")]
        GOOD,
        [Description("Medium")]
        MEDIUM,
        [Description("Bad")]
        BAD,
        [Description("Invalid")]
        INVALID
    }
}
