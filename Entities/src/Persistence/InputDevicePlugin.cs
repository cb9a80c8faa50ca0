using System;
using Entities.JalvorixCaptureTools.InputFrameBuffers;
using Entities.Persistence.IWorld;
using Entities.Persistence.Statistics;
using EntityTypes.LiveInputFrames;

namespace Entities.Persistence
{
    /// <summary>
    /// Base of the input device plugins that feed skeletal frames of one device kind into the
    /// world. SetWorld attaches the plugin to a scene (null detaches it); frames that arrive while
    /// no world is attached are dropped. A definition frame (the skeleton) is kept on the device's
    /// frame buffer; every other frame goes through the buffer to the live action of its device.
    /// </summary>
    public abstract class InputDevicePlugin : IDisposable
    {
        public abstract int pluginID { get; }

        protected WorldBase world { get; private set; }
        protected LiveDataStatisticsManager liveStatistics { get; private set; }

        public virtual void SetWorld(WorldBase world, LiveDataStatisticsManager liveStatistics)
        {
            this.world = world;
            this.liveStatistics = liveStatistics;
        }

        public abstract void Dispose();

        /// <summary>
        /// The frame buffer of the device in the world, registered on first use. A plugin without
        /// a buffer of its own returns null and its frames are only counted.
        /// </summary>
        protected virtual TypedLiveInputFrameBuffer<SkeletalInputFrame> GetFrameBuffer(World world, string deviceID)
        {
            return null;
        }

        protected bool SyncLiveInputStaticFrame(WorldBase world, SkeletalInputFrame frame)
        {
            var buffer = GetDeviceFrameBuffer(world, frame);
            if (buffer == null)
            {
                return false;
            }

            buffer.SetDefinitionFrame(frame);
            liveStatistics?.ReportDefinitionFrame(pluginID, frame.UserProductID, frame.TimeStamp);
            return true;
        }

        protected bool SyncLiveInputDynamicFrame(WorldBase world, SkeletalInputFrame frame)
        {
            liveStatistics?.ReportReceivedPacket(1);

            var buffer = GetDeviceFrameBuffer(world, frame);
            if (buffer == null)
            {
                return false;
            }

            string deviceKey = frame.UserProductID;
            buffer.SetDeserializedFrameExchange(ref frame);
            if (buffer.hasRewindTriggered)
            {
                liveStatistics?.ReportTimestampRewind(pluginID, buffer.deviceID, buffer.lastRewindTimestamp);
            }
            ((World)world).SyncBufferedLiveInputKey(deviceKey, buffer);
            return true;
        }

        private TypedLiveInputFrameBuffer<SkeletalInputFrame> GetDeviceFrameBuffer(WorldBase world, SkeletalInputFrame frame)
        {
            TypedLiveInputFrameBuffer<SkeletalInputFrame> buffer = null;
            if (world is World typedWorld && frame != null && !string.IsNullOrEmpty(frame.UserProductID))
            {
                buffer = GetFrameBuffer(typedWorld, frame.UserProductID);
            }

            if (buffer == null && frame != null)
            {
                liveStatistics?.ReportEmpty(pluginID, frame.TimeStamp);
            }
            return buffer;
        }
    }
}
