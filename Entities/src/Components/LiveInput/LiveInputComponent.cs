/*
 * A plain entity component whose only behavior is reporting the display name LiveInput.
 */
using MessagePack;

namespace Entities.Components.LiveInput
{

    public class LiveInputComponent : EntityComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "LiveInput";
    }
}
