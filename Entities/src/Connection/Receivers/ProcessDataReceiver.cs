using System;
using Entities.Connection.DataTransport;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using Serilog;
using System.Net;
using System.Buffers.Text;
using System.Linq;
using Entities.Connection.SubscriptionTransport;
using System.Net.Mime;
using System.Threading;
using System.Threading.Tasks;
using EntityTypes;

namespace Entities.Connection.Receivers
{
    /// <summary>
    /// A transformer is a way to transform data from one format to another; (like C<=>Entity types in a builder sytle assingment) . DataReceivers are a vital part of this system. They are the ones receiving the data from the network but how do they turn this into entity types or use them? Well a transformer should have explicit 'how tos' of those trasnformations. Having all sorts of types is not a virtue, we need to move away from it as much as possible. But this has to be in a more controlled function.
    /// </summary>
    public class ProcessDataReceiver : DataReceiver
    {
        /// <summary>
        /// What serializer is being used in this instance of the Data Receiver.
        /// Note that this serializer will derminate the protocol of data transmission together with the transport used
        /// </summary>
        protected IDataSerializer serializer { get; private set; }


        /// <summary>
        /// Used for debugging purposes.
        /// </summary>
        public int lastNumberOfBytesSend { get; private set; }

        /// <summary>
        /// The serializer fixes the wire format together with the transport. Replacing it with
        /// SetSerializer affects later sends and receives.
        /// </summary>
        public ProcessDataReceiver(IDataSerializer serializer, IDataTransport transport, CancellationToken token= default)
            :base(transport, token)
        {
            this.serializer = serializer;
        }

        /// <summary>
        /// Sends data through the transport implementation
        /// </summary>
        /// <param name="instance"></param>
        /// <param name="endPoint"></param>
        public async Task<bool> Send(object instance, IPEndPoint endPoint)
        {
            var payload = serializer.Serialize(instance);
            // Recorded before the send, so it is set even when the transport reports failure.
            lastNumberOfBytesSend = payload.Length;
            return await Transport.Send(payload, endPoint);

        }

        /// <summary>
        /// Sets the serializer for the receiver
        /// </summary>
        /// <param name="serializer"></param>
        public void SetSerializer(IDataSerializer serializer)
        {
            this.serializer = serializer;
        }
    }

    /// <summary>
    /// Raises onDataProcessed with each packet deserialized as T.
    /// </summary>
    public class ProcessDataReceiver<T> : ProcessDataReceiver, IDataTransportProcessor<T> where T : class
    {
        public event System.EventHandler<DataTransportResult<T>> onDataProcessed;

        public ProcessDataReceiver(IDataSerializer serializer, IDataTransport transport, CancellationToken token= default)
            :base(serializer, transport, token)
        {
        }

        protected override void OnDataReceived(DataTransportResult data)
        {
            base.OnDataReceived(data);
            // Skips deserialization when there are no subscribers.
            if(onDataProcessed == null)
                return;
            var instance = serializer.Deserialize<T>(data.data);

            onDataProcessed?.Invoke(this, new DataTransportResult<T>(instance, data.endPoint));
        }

    }
}
