/*
 * Couples a live action with a sensor hub input component of the given type, both fixed at
 * construction, and reports liveness by asking the live action whether its data receiver is live.
 */
using Entities.Animation.Actions.LiveActions;
using Entities.Components.LiveInput;

namespace Entities.Persistence.IWorld
{
    public class PairedSensorhubDevice<SensorHubDeviceType>  where SensorHubDeviceType : BaseLiveInputComponent
    {
        public BaseLiveAction liveAction { get; private set; }
        public SensorHubDeviceType device { get; private set; }

        public PairedSensorhubDevice(BaseLiveAction liveAction, SensorHubDeviceType device)
        {
            this.liveAction = liveAction;
            this.device = device;
        }

        public bool IsLive => liveAction.IsDataReceiverLive();
    }
}
