using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Entities.Abstractions.Remote
{
    //Jalvorix GenericDevice
    //Device has communication endpoints, you can send commands to it, and query it
    public interface IJalvorixGenericDevice
    {
        
        /// <summary>
        /// Raised when the connection to the device ends.
        /// </summary>
        event EventHandler onDisconnect;

        event EventHandler<PairEventArgs> onDevicePaired; //pair success
        event EventHandler<PairEventArgs> onDevicePairRequestReceived;
        /// <summary>
        /// Raised when the device refuses a pairing request.
        /// </summary>
        event EventHandler<PairEventArgs> onDevicePairRequestDenied; //pair was denied by the device, generally due to other clients or repeated attempts at it
        event EventHandler<PairEventArgs> onDeviceUnpaired;

        bool isPaired { get; }

        IPAddress endpointAddress { get; }//static endpoint, generally corresponds to device's IP endpoint address

        string deviceName { get; }//static

        string versionString { get; }//static

        string ApplicationType { get; } //static, indicating the device's application type - Studio or Live by Jalvorix currently

        //Devices Communication EndPoint -->> Contains address and port.
        IPEndPoint communicationEndpoint { get; }

        /// <summary>
        /// Identifies the paired session.
        /// </summary>
        Guid pairId { get; } //id that is used to maintain a connection

        /// <summary>
        /// Can differ from communicationEndpoint once paired, since the device may answer on
        /// another port.
        /// </summary>
        IPEndPoint pairCommunicationEndpoint { get; }//because the target port can be changed to something else, asking a paired device where those are coming in at

        /// <summary>
        /// Used to judge whether the paired device is still connected.
        /// </summary>
        long lastKeepAliveTimestamp { get; }//last time we've received a keepalive (pairing ping), so we know if we are still connected with the Jalvorix device..

        /// <summary>
        /// The port used to send and receive device commands.
        /// </summary>
        int jalvorixDeviceCommunicationPort { get; set; }//what port that we use to send and recieve JalvorixDevice commands from; payloads goes to

        /// <summary>
        /// Begins pairing; success or refusal arrives through the pair events.
        /// </summary>
        Task StartPairRequest(string ip, string commandApiKey, string userId);//Use this to initiate the pairing request...

        Task UnPairDevice();
    }

}
