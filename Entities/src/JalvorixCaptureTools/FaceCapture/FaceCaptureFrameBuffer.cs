/*
 * Specializes the typed live-input frame buffer for face frames and hands entity work to a private
 * updater instance. It supplies a 1/60 s default frame time, which the base class inserts as the
 * gap whenever it detects a timestamp rewind. Root creation reads the newest frame in the write
 * queue, while per-frame updates receive the newest history frame chosen by the base class.
 */
using Entities.Components.LiveInput;
using Entities.Pipeline;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using EntityTypes;
using EntityTypes.LiveInputFrames;
using Serilog;

namespace Entities.JalvorixCaptureTools.FaceCapture
{
    /// <summary>
    /// Buffers the 60fps face capture input frames and updates components
    /// </summary>
    public class FaceCaptureFrameBuffer : TypedLiveInputFrameBuffer<FaceFrame>
    {
        /// <summary>
        /// Added to the time offset on each rewind, so the rewound frame lands one 1/60 s step
        /// after the frame before it.
        /// </summary>
        protected override TimeLong defaultProductFrameTime => DEFAULT_FACECAPTUREPRODUCT_FRAMETIME;

        public static readonly TimeLong DEFAULT_FACECAPTUREPRODUCT_FRAMETIME = new TimeLong(1.0 / 60);
        
        private FaceCaptureFrameToWorldUpdater faceCaptureFrameToWorldUpdater = new FaceCaptureFrameToWorldUpdater();

        public FaceCaptureFrameBuffer(string deviceID, bool ensureTimestampContinuity = true) : 
            base(InternalInputDeviceConst.FACE_CAPTURE_IOS_PLUGIN_ID, deviceID, ensureTimestampContinuity)
        {
            
        }
        
        /// <summary>
        /// Passes a null device ID, which replaces the base class's empty-string default with null.
        /// </summary>
        public FaceCaptureFrameBuffer() : this(null, true)
        {
            
        }

        public override Entity CreateLiveInputRoot()
        {
            // Reads the write queue, so frames written since the last swap are already visible;
            // the updater names the entity from this frame's UserProductID.
            FaceFrame hubFrame = GetLatestLiveFrameTyped();
            return faceCaptureFrameToWorldUpdater.CreateLiveInputRoot(hubFrame);
        }

        protected override bool OnUpdateLiveInputComponentAndFrame(Entity rootEntity, BaseLiveInputFrame baseFrame)
        {
            var frame = baseFrame as FaceFrame;
            // No definition frame is passed. The updater in this document always returns a
            // component, so this reports true unless the update throws.
            return faceCaptureFrameToWorldUpdater.UpdateFrameToWorld(rootEntity, frame, null) != null;
        }
        
    }
}
