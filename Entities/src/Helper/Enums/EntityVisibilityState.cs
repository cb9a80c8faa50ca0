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
        GHOST,

        // Other names callers use for the states above.
        [Description("Visible")]
        Visible = SHOW,
        [Description("Visible")]
        Shown = SHOW,
        [Description("Hidden")]
        Hidden = HIDE,
        [Description("Hidden")]
        EntirelyHidden = HIDE,
        [Description("Hidden")]
        Off = HIDE,
        // An actor that wears a retargeted custom character: the actor stays shown (it drives the
        // character); the character it wears is hidden by the same command.
        [Description("Visible")]
        ShownWithoutSkin = SHOW
    }
}
