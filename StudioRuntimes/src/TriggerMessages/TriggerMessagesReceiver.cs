/*
 * UDP receiver for recording trigger messages; incoming bytes are decoded by
 * TriggerMessagesSerializer for the given process.
 */
using System.Threading.Tasks;
using Entities.Connection.DataTransport;
using Entities.Connection.Receivers;
using Entities.Persistence.Serializer;
using EntityTypes.CommandApiTypes;

namespace StudioRuntimes.TriggerMessages
{
    public class TriggerMessagesReceiver : ProcessDataReceiver<CommandAPIRecordingInput>
    {
        /// <summary>
        /// Valid only because the constructor always passes a UdpTransport.
        /// </summary>
        public UdpTransport udpTransport => (UdpTransport) this.Transport;

        public TriggerMessagesReceiver(int processID)
            : base(new TriggerMessagesSerializer(processID), new UdpTransport())
        { }

        public Task<bool> StartBroadcastListening(int port)
        {
            // Broadcast listening is switched on before the socket starts, so that listening
            // already accepts broadcast packets.
            udpTransport.SetBroadcastListenerState(true);
            return StartListening(port);
        }
    }
}
