using System.ComponentModel;

namespace EntityTypes.Enums
{
    /// <summary>
    /// An enum that distinguishes various entity types in the Animate system<br/>
    /// This enum mirrors the final classification in the C# Engine (which is more verbose)
    /// </summary>
    [DefaultValue(NONE)]
    public enum EntityType
    {
        /// <summary>
        /// NONE is 0 so a default-initialized value reads as no entity type.
        /// </summary>
        NONE = 0,

        [Description("Generic")]
        GENERIC_ENTITY = 1,

        [Description("Actor")]
        ACTOR = 2,

        [Description("Character")]
        CHARACTER = 3,

        /// <summary>
        /// Description gives the display text; the gap is deliberate, since it reads "Live input"
        /// rather than the member name.
        /// </summary>
        [Description("Live input")]
        UNPAIRED_LIVE_INPUT = 4,

        [Description("Coil Pro")]
        COIL_PRO = 5,
    }
}
