/*
 * Gives an entity a live input with no device-specific data: it reports a fixed name and key, and
 * hands live playback to a GenericLiveAction that targets the entity's AnimatableComponent.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Components.Animation;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using MessagePack;

namespace Entities.Components.LiveInput
{
    public class GenericLiveInputComponent : BaseLiveInputComponent
    {
        [IgnoreMember]
        public override string FriendlyName => "Generic Live Input";

        [IgnoreMember]
        public override string animatableKey => "GenericKey";

        public override BaseLiveAction CreateNewLiveAction(LiveInputFrameBuffer liveInputFrameBuffer)
        {
            var entity = this.entity;
            var animatableComponent = entity.GetComponent<AnimatableComponent>();
            // Unlike the face-capture path, this adds no reference under the key and initializes
            // no constraints.
            return new GenericLiveAction(entity.name)
            {
                liveTargetReference = { component = animatableComponent}
            };
        }
    }
}
