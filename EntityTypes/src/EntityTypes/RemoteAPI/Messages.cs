/*
 * Defines the message shapes for the remote API. Raw messages pair a payload type with bytes and a
 * network endpoint. Full messages add an intent, a string message type and a creation timestamp. A
 * small enumerable yields every PayloadType value.
 */
using System;
using System.Net;


namespace EntityTypes.RemoteAPI 
{
    // Intent and PayloadType are declared in Intent.cs and PayloadType.cs, which carry the pairing
    // and face-data values the messages below are sent with.

    public struct MessageType
    {
        public string type;

        public override string ToString()
        {
            // A null type prints as an empty string instead of null.
            return type ?? "";
        }
    }
    
    public class PayloadTypeEnumerator : System.Collections.Generic.IEnumerable<PayloadType> 
    {
        public System.Collections.Generic.IEnumerator<PayloadType> GetEnumerator()
        {
            // Yields every PayloadType value in the order Enum.GetValues returns them, which is
            // sorted by underlying value.
            foreach (var i in (PayloadType[])Enum.GetValues(typeof(PayloadType)))
            {
                yield return i;
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class RemoteAPIBaseMessage {
        public PayloadType type { get; set; }
        public byte[] data { get; set; }

        public IPEndPoint endPoint { get; set; }
    }

     public class RemoteApiMessage {
        public Intent intent { get; set; }
        public PayloadType payloadType { get; set; }
        public MessageType messageType { get; set; }
        public byte[] payload { get; set; }
        public long timestamp { get; set; }

        public RemoteApiMessage() {
            // Whole Unix seconds in UTC at construction; any later assignment, such as one made by
            // a deserializer, replaces it.
            timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
