/*
 * Copies a parsed SensorHubFrame onto a suit entity tree. The root entity carries a
 * SmartsuitProComponent with device ID, version, boost mode and time. Each slot with a known
 * sensor address gets a child entity with an MCUSensorComponent, which is created the first time a
 * sensor type is seen and reused after that.
 */
using Entities.Components.LiveInput;
using Entities.Pipeline;
using EntityTypes.LiveInputFrames;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;

namespace Entities.JalvorixCaptureTools.SensorHub.SmartsuitPro
{
    public class SmartsuitProFrameToWorldUpdater : SensorHubFrameToWorldUpdater<SmartsuitProComponent>
    {
        public override Entity CreateLiveInputRoot(SensorHubFrame frame)
        {
            var suitName = ConvertSuitIDToSuitName(frame.UserProductID);
            return EntityFactory.CreateAnimatableEntityWithTransform(suitName);
        }

        public override SmartsuitProComponent UpdateFrameToWorld(Entity rootEntity, SensorHubFrame frame, SensorHubFrame definitionFrame)
        {
            SmartsuitProComponent suitComponent = SyncSuitRoot(frame, rootEntity);

            // Slots are taken in SensorByteAddrList order up to frame.sensorCount;
            // isPopulatedByHubFrame is not checked here.
            for (int i = 0; i < frame.sensorCount; i++)
                SyncSensor(frame.sensors[i], suitComponent, false);

            return suitComponent;
        }

        private SmartsuitProComponent SyncSuitRoot(SensorHubFrame frame, Entity rootEntity)
        {
            // On later frames the existing component is reused, so only its values change.
            var suitComponent = rootEntity.AddComponentIfNotExist<SmartsuitProComponent>();
            suitComponent.SetDeviceID(frame.UserProductID);
            suitComponent.SetIsSmartsuitPro2(frame.isSmartsuitPro2);
            suitComponent.SetIsInBoostMode(frame.isBoostModeEnabled);
            suitComponent.timeStamp = frame.TimeStamp;

            return suitComponent;
        }

        private void SyncSensor(SensorHubFrameMCU mcuFrame, SmartsuitProComponent rootComponent, bool addToWorld)
        {
            var sensorType = SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType(mcuFrame.addr);

            // Addresses without a sensor type get no entity.
            if (sensorType == SmartsuitMCUSensorType.Unknown)
                return;

            if (!rootComponent.TryGetMCUComponentForSensorType(sensorType, out var sensorComponent))
            {
                var sensorEntity = EntityFactory.CreateEntityWithTransform(ConvertMCUSensorToEntitiesName(mcuFrame));

                // UpdateFrameToWorld passes false, so on that path the new entity is only parented
                // under the suit root.
                if (addToWorld)
                    rootComponent.entity.world.AddEntityAsRoot(sensorEntity);

                sensorEntity.SetParent(rootComponent.entity, false);

                sensorComponent = sensorEntity.AddComponent<MCUSensorComponent>();
                rootComponent.RefreshSensorComponents();
            }

            MapMCUToSensorComponent(sensorComponent, ref mcuFrame);
        }

        private string ConvertMCUSensorToEntitiesName(SensorHubFrameMCU sensor)
        {
            var jointName = SmartsuitMCUSensorTypeHelper.ConvertToSmartsuitMCUSensorType(sensor.addr);
            // For example, LeftHand followed by the sensor's HEX value in parentheses.
            return $"{jointName.ToString()} ({sensor.HEX})";
        }

        /// <summary>
        /// Both this updater and SmartsuitProFrameBuffer name the root this way: ID ABC gives
        /// Smartsuit Pro (ABC).
        /// </summary>
        public static string ConvertSuitIDToSuitName(string suitID)
        {
            return $"Smartsuit Pro ({suitID})";
        }
    }
}
