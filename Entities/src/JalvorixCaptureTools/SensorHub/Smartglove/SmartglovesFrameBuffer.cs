/*
 * Frame buffer for smart glove input that hands both root creation and per-frame world updates to
 * one SmartgloveFrameToWorldUpdater instance.
 */
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Jalvorix.Configuration;

namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
    public class SmartglovesFrameBuffer : TypedLiveInputFrameBuffer<SensorHubFrame>
    {
        /// <summary>
        /// A frame time of 0.01 s means 100 frames per second, and this value serves as the default
        /// product frame time.
        /// </summary>
        public static readonly TimeLong DEFAULT_SENSORHUBPRODUCT_FRAMETIME = new TimeLong(0.01);
        protected override TimeLong defaultProductFrameTime { get => DEFAULT_SENSORHUBPRODUCT_FRAMETIME; }

        private SmartgloveFrameToWorldUpdater smartgloveFrameToWorldUpdater = new SmartgloveFrameToWorldUpdater();

        public SmartglovesFrameBuffer(string deviceID, bool ensureTimestampContinuity = true)
            : base(InternalInputDeviceConst.SMARTGLOVES_PLUGIN_ID, deviceID, ensureTimestampContinuity)
        {
        }

        /// <summary>
        /// Passes a null device id and leaves timestamp continuity on.
        /// </summary>
        public SmartglovesFrameBuffer() : this(null)
        {
        }
        
        public override Entity CreateLiveInputRoot()
        {
            // The root entity is named from the most recent buffered frame.
            return smartgloveFrameToWorldUpdater.CreateLiveInputRoot(GetLatestLiveFrameTyped());  
        }

        protected override bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame baseFrame)
        {
            var sensorHubFrame = baseFrame as SensorHubFrame;
            // Counts as success whenever the updater returns a component, and no definition frame
            // is passed.
            return smartgloveFrameToWorldUpdater.UpdateFrameToWorld(rootEntity, sensorHubFrame, null) != null;
        }
    }
}
