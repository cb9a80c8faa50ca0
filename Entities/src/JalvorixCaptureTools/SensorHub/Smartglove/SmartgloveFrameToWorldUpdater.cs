/*
 * Turns decoded glove frames into entities. CreateLiveInputRoot builds a named root entity.
 * UpdateFrameToWorld then attaches or refreshes a SmartglovesComponent on that root, creates a
 * child sensor entity the first time each sensor address appears, and maps each sensor's readings
 * onto its MCUSensorComponent. The hierarchy is rebuilt after every frame's sensors are synced.
 */
using System.Numerics;
using Entities.Components.LiveInput;
using Entities.Pipeline;
using EntityTypes.LiveInputFrames;

namespace Entities.JalvorixCaptureTools.SensorHub.Smartglove
{
    public class SmartgloveFrameToWorldUpdater : SensorHubFrameToWorldUpdater<SmartglovesComponent>
    {
        public override Entity CreateLiveInputRoot(SensorHubFrame frame)
        {
            // Uses the same bit-0 test as the deserializer's IsRight, where a clear bit gives
            // true; the root gets a name such as "Smartgloves (AB12) Right".
            var isRight = (frame.HubStatus & (1U << 0)) != 1; // InvertGlove 
            return EntityFactory.CreateAnimatableEntityWithTransform(ConvertGloveIDToGloveName(frame.UserProductID, isRight));
        }

        public override SmartglovesComponent UpdateFrameToWorld(Entity rootEntity, SensorHubFrame frame, SensorHubFrame definitionFrame)
        {
            var smartglove = SyncGloveRoot(rootEntity, frame);
            // definitionFrame is not read here, and sensors are passed addToWorld false, so they
            // are only parented under the glove and never added as world roots.
            for(var i = 0; i < frame.sensorCount; i++)
            {
                SyncSensor(frame.sensors[i], smartglove, false);
            }
            smartglove.RebuildHierarchyForEMF();
            return smartglove;
        }

        private SmartglovesComponent SyncGloveRoot(Entity rootEntity, SensorHubFrame frame)
        {
            var gloveId = frame.UserProductID;
            var smartglove = rootEntity.GetComponent<SmartglovesComponent>();
            if (smartglove == null)
            {
                // Initialize runs only when the component is first attached; the timestamp copy
                // and LateInitialize run on every frame.
                smartglove = rootEntity.AddComponent<SmartglovesComponent>();
                smartglove.Initialize(gloveId, frame.WiFiApiVersion, frame.HubStatus);
            }
            smartglove.timeStamp = frame.TimeStamp;
            smartglove.LateInitialize(frame.HubStatus);
            return smartglove;
        }

        private void SyncSensor(SensorHubFrameMCU mcu, SmartglovesComponent rootComponent, bool addToWorld)
        {
            // Sensor entities are looked up by address and created lazily the first time that
            // address appears.
            if (!rootComponent.TryGetMCUComponentForSensorType(mcu.addr, out MCUSensorComponent sensor))
            {
                var sensorEntity = EntityFactory.CreateEntityWithTransform(ConvertMCUSensorToEntitiesName(mcu));
                if (addToWorld)
                    rootComponent.entity.world.AddEntityAsRoot(sensorEntity);
                sensorEntity.SetParent(rootComponent.entity, persistLocalValues: true);

                // The initial layout spreads sensors along x by address and mirrors them by sign,
                // so address 6 with sign -1 sits at (-0.6, 1, 0).
                sensorEntity.transform.localPosition = new Vector3(mcu.addr / 10f * rootComponent.sign, 1, 0);
                sensor = sensorEntity.AddComponent<MCUSensorComponent>();
                sensor.isSmartglove = true;
                sensor.positionOffset = SmartGlovesNewtonRelations.GetDefaultPositionOffset(mcu.addr, rootComponent.IsRight);
                // Only address 6 receives a default hub rotation calibration offset.
                if (mcu.addr == 6)
                {
                    sensor.calibrationOffset = SmartGlovesNewtonRelations.GetDefaultHubRotationOffset(rootComponent.IsRight);
                }
                // Called after the new MCUSensorComponent is attached, so the refresh includes it.
                rootComponent.RefreshSensorComponents();
            }
            // Runs for new and existing sensors alike and copies this frame's readings onto the
            // component.
            MapMCUToSensorComponent(sensor, ref mcu);
        }

        private string ConvertMCUSensorToEntitiesName(SensorHubFrameMCU sensor)
        {
            return "0x" + sensor.HEX;
        }

        public static string ConvertGloveIDToGloveName(string gloveID, bool right)
        {
            return $"Smartgloves ({gloveID}) {(right ? "Right" : "Left")}";
        }
    }
}
