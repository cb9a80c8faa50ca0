/*
 * Buffers SensorHubFrame input for one Smartsuit Pro and turns it into entities. The root entity
 * is named from the newest history frame's product ID, and each update hands the frame to the one
 * SmartsuitProFrameToWorldUpdater that the buffer owns.
 */
using Entities.Components.LiveInput;
using Entities.Pipeline;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using Serilog;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    public class SmartsuitProFrameBuffer : TypedLiveInputFrameBuffer<SensorHubFrame>
    {
        /// <summary>
        /// if the frame does not contain a time codes, the product will be sent using this fallback.
        /// assumes 100 frames per second is sent.
        /// </summary>
        public static readonly TimeLong DEFAULT_SENSORHUBPRODUCT_FRAMETIME = new TimeLong(1.0 / 100.0);
        /// <summary>
        /// Gives the base buffer the fallback frame time of 1 / 100 s = 0.01 s.
        /// </summary>
        protected override TimeLong defaultProductFrameTime => DEFAULT_SENSORHUBPRODUCT_FRAMETIME;

        private SmartsuitProFrameToWorldUpdater smartsuitProFrameToWorld = new SmartsuitProFrameToWorldUpdater();

        public SmartsuitProFrameBuffer(string deviceID, bool ensureTimestampContinuity = true) :
            base(InternalInputDeviceConst.SMARTSUIT_PRO_PLUGIN_ID, deviceID, ensureTimestampContinuity)
        {

        }

        /// <summary>
        /// Passes a null device ID and keeps timestamp continuity on.
        /// </summary>
        public SmartsuitProFrameBuffer() : this(null) { }

        public override Entity CreateLiveInputRoot()
        {
            // Uses the same naming as the updater, so the root is called Smartsuit Pro followed by
            // the ID in parentheses.
            var suitName = SmartsuitProFrameToWorldUpdater.ConvertSuitIDToSuitName(GetLatestHistoryFrame().UserProductID);
            return EntityFactory.CreateAnimatableEntityWithTransform(suitName);
        }

        protected override bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame baseFrame)
        {
            // No definition frame is passed. The update counts as a success when the updater
            // returns a suit component.
            return smartsuitProFrameToWorld.UpdateFrameToWorld(rootEntity, baseFrame as SensorHubFrame, null) != null;
        }
    }
}
