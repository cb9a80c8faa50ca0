using System.ComponentModel;

namespace EntityTypes.Enums
{
    /// <summary>
    /// An enum that distinguishes various entity types in the Animate system<br/>
    /// This enum mirrors the final classification in the C# Engine (which is more verbose)
    /// </summary>
    [DefaultValue(None)]
    public enum EntityType
    {
        /// <summary>
        /// None is 0 so a default-initialized value reads as no entity type.
        /// </summary>
        None = 0,

        [Description("Generic")]
        Generic = 1,

        [Description("Actor")]
        Actor = 2,

        [Description("Character")]
        Character = 3,

        /// <summary>
        /// Description gives the display text; the gap is deliberate, since it reads "Live input"
        /// rather than the member name.
        /// </summary>
        [Description("Live input")]
        UnpairedLiveInput = 4,

        [Description("Coil Pro")]
        CoilPro = 5,

        // Other names callers use for the values above. A non-root entity, and a root that is
        // none of the others, is a generic entity.
        undefined = None,
        generic = Generic,
        ProperNonRoot = Generic,
        ACTOR = Actor,
        actor = Actor,
        Newton = Actor,
        CHARACTER = Character,
        character = Character,
        CustomCharacter = Character,
        object_ = UnpairedLiveInput,
        coil_pro_dig = CoilPro,
        CoilProWS = CoilPro,
    }
}
