using System.ComponentModel;

namespace Entities.Helper.Enums
{
    /// <summary>
    /// SHOW is the default, being both the declared default value and the zero value.
    /// </summary>
    [DefaultValue(EntityVisibilityState.SHOW)]
    public enum EntityVisibilityState
    {
        [Description("Visible")]
        SHOW,
        [Description("Hidden")]
        HIDE,
        [Description("Ghosted")]
        GHOST
    }
}
