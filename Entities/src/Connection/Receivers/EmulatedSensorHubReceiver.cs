/*
 * Receives SensorHubFrame values from the given transport, decoding them with an
 * EmulatedSensorHubDataSerializer created in the constructor.
 */
using Entities.Connection.DataTransport;
using Entities.Persistence.Serializer;
using Entities.JalvorixCaptureTools.SensorHub.Serialization;
using EntityTypes.LiveInputFrames;

namespace Entities.Connection.Receivers
{
  public class EmulatedSensorHubReceiver : ProcessDataReceiver<SensorHubFrame>
  {
    public EmulatedSensorHubReceiver(IDataTransport transport) : base(new EmulatedSensorHubDataSerializer(), transport)
    {
    }
  }
}
