/*
 * Routes incoming skeletal input frames into the attached world as an input-device plugin
 * identified by a fixed plugin ID. Definition frames are synced as static frame data, and all
 * other frames as dynamic frame data.
 */
using Serilog; 
using Entities.Persistence; 
using Entities.Connection.DataTransport; 
using EntityTypes.LiveInputFrames; 

namespace Entities.JalvorixVision.World
{ 
    public class VisionInputPlugin : InputDevicePlugin
    {
        public const int PLUGIN_ID = -118999881;
        public override int pluginID => PLUGIN_ID;

        public VisionInputPlugin(ILogger logger) 
        {
        }

        public override void Dispose()
        {
        }

        private void OnDataProcessed(object sender, DataTransportResult<SkeletalInputFrame> frame)
        {
            // Frames that arrive while no world is attached are dropped, not queued.
            if (world == null)
                return;

            if (frame.data.isDefinition)
            {
                SyncLiveInputStaticFrame(world, frame.data);
            }
            else
            {
                SyncLiveInputDynamicFrame(world, frame.data);
            }
        }
    }
     
}
