/*
 * Buffers this device's skeletal frames and turns them into scene entities. One
 * SonyGolemFrameToWorldUpdate instance builds a named root entity from the latest frame, then on
 * each update poses it from the live frame together with the buffered definition frame.
 */
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.InputFrameBuffers;

namespace InputDeviceSonyGolem.CaptureTools
{

    public class SonyGolemFrameBuffer : TypedLiveInputFrameBuffer<SkeletalInputFrame>
    {
        public static readonly double FRAMERATE = 50.0;
        /// <summary>
        /// At 50 frames per second the default frame time is 1 / 50 = 0.02 s.
        /// </summary>
        public static readonly TimeLong DEFAULT_FRAMETIME = new TimeLong(1.0f/FRAMERATE);

        protected override TimeLong defaultProductFrameTime { get { return DEFAULT_FRAMETIME; }}

        private readonly SonyGolemFrameToWorldUpdate sonyGolemFrameToWorldUpdate = new SonyGolemFrameToWorldUpdate();

        public SonyGolemFrameBuffer(int pluginID, string deviceID, bool ensureTimestampContinuity = true)
            : base(pluginID, deviceID, ensureTimestampContinuity)
        {
        }

        public SonyGolemFrameBuffer() : this(World.SonyGolemInputPlugin.PLUGIN_ID, null, true)
        {

        }

        public override Entities.Entity CreateLiveInputRoot()
        {
            return sonyGolemFrameToWorldUpdate.CreateLiveInputRoot(GetLatestLiveFrameTyped());
        }

        protected override bool OnUpdateLiveInputComponentAndFrame(Entities.Entity rootEntity, BaseLiveInputFrame baseFrame)
        {
            // A frame of any other type casts to null, and the updater treats a null frame as
            // nothing to apply.
            var frame = baseFrame as SkeletalInputFrame;
            var component = sonyGolemFrameToWorldUpdate.UpdateFrameToWorld(rootEntity, frame, GetDefinitionFrame());
            // The update succeeds only when the updater returns a component. It returns null for a
            // null frame, or when no skeleton exists yet and no definition frame is buffered.
            return component != null;
        }
    }
}
