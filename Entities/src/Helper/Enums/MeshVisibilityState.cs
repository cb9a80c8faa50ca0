using System;
using System.ComponentModel;

namespace Entities.Helper.Enums
{
    /// <summary>
    /// These are bit flags: FULLBODY is 0b0111 and HANDS_AND_FACE is 0b0110, so test them with
    /// HasFlag rather than equality.
    /// </summary>
    [Flags]
    [DefaultValue(MeshVisibilityState.FULLBODY)]
    public enum MeshVisibilityState
    {
        [Description("Body only")]
        BODY = 0b0001,
        [Description("Hands only")]
        HANDS = 0b0010,
        [Description("Face only")]
        FACE = 0b0100,
        [Description("Full body")]
        FULLBODY = BODY | HANDS | FACE,
        [Description("Hands and face")]
        HANDS_AND_FACE = HANDS | FACE,

        // Other names callers use for the states above.
        [Description("Body only")]
        Body = BODY,
        [Description("Hands only")]
        Hands = HANDS,
        [Description("Face only")]
        Face = FACE,
        [Description("Full body")]
        Both = FULLBODY,
        [Description("Hands and face")]
        HandsAndFace = HANDS_AND_FACE,
        // A character that is no longer worn as an actor's skin shows its own full mesh again.
        [Description("Full body")]
        Local = FULLBODY
    }
}
