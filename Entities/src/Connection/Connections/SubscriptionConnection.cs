/*
 * Lets callers publish objects and subscribe to topics through a swappable subscription transport
 * and serializer. Outgoing objects are serialized before they reach the transport. Incoming
 * payloads reach handlers as raw SubscriptionData, or, in the generic subclass, deserialized into
 * T first. Both collaborators can be replaced after construction through the setters, and Dispose
 * only aborts the transport.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Entities.Connection.DataTransport;
using Entities.Connection.SubscriptionTransport;
using Entities.Persistence;
using Entities.Persistence.Serializer;

namespace Entities.Connection.Connections
{
    /// <summary>
    /// Adds typed overloads that turn each received payload's data bytes into T with the current
    /// serializer before calling the caller's handler.
    /// </summary>
    public class SubscriptionConnection<T> : SubscriptionConnection where T : class
    {
        public SubscriptionConnection(IDataSerializer serializer, ISubscriptionTransport transport) :
            base(serializer, transport)
        {
        }

        public event EventHandler<T> onObjectReceived;

        public async Task<bool> Subscribe(SubscriptionOptions options, Action<T> handler)
        {
            // The serializer property is read inside the lambda on every delivery, so a serializer
            // set later through SetSerializer applies to messages that arrive afterwards.
            return await transport.Subscribe(options, (data) =>
            {
                var instance = serializer.Deserialize<T>(data.data);
                handler(instance);
            });
        }

        public async Task<bool> Subscribe(string topic, Action<T> handler)
        {
            // A topic-only subscription defaults to reliable delivery.
            return await Subscribe(new SubscriptionOptions { Topic = topic, Reliable = true }, handler);
        }
    
        /// <summary>
        /// Calls the base hook first, then deserializes the payload and raises onObjectReceived
        /// with this connection as sender; nothing is raised when no handler is attached.
        /// </summary>
        protected override void OnDataReceived(DataTransportResult data)
        {
            base.OnDataReceived(data);
            var instance = serializer.Deserialize<T>(data.data);
            onObjectReceived?.Invoke(this, instance);
        }
    }

    public class SubscriptionConnection : IDisposable
    {
        protected IDataSerializer serializer { get; private set; }
        protected ISubscriptionTransport transport { get; private set; }

        public SubscriptionConnection(IDataSerializer serializer, ISubscriptionTransport transport)
        {
            this.serializer = serializer;
            this.transport = transport;
        }

        public void Abort()
        {
            // Skips the call when no transport is set, so Dispose also works on a connection that
            // was built or later set with a null transport.
            if (transport != null)
            {
                transport.Abort();
            }
        }

        public void Dispose()
        {
            Abort();
        }

        public async Task<bool> Subscribe(SubscriptionOptions options, Action<SubscriptionData> handler)
        {
            return await transport.Subscribe(options, handler);
        }
    
        public async Task<bool> Subscribe(string topic, Action<SubscriptionData> handler)
        {
            return await Subscribe(new SubscriptionOptions { Topic = topic, Reliable = true}, handler);
        }

        public async Task<bool> Unsubscribe(string topic)
        {
            return await transport.Unsubscribe(topic);
        }
    
        public async Task<bool> UnsubscribeAll()
        {
            // Delegates with a null topic and leaves it to the transport to decide what that
            // means.
            return await Unsubscribe(null);
        }

        public async Task<bool> Send(object instance, Dictionary<string, string> metadata, SubscriptionOptions options)
        {
            var serializedData = this.serializer.Serialize(instance);
            return await this.transport.Send(serializedData, metadata, options);
        }
    
        public async Task<bool> Send(object instance, SubscriptionOptions options, string assetId)
        {
            // Wraps assetId in a one-entry metadata dictionary under the key "assetId".
            return await Send(instance, new Dictionary<string, string>{{"assetId", assetId}}, options);
        }
    
        public async Task<bool> Send(object instance, SubscriptionOptions options)
        {
            // Passes null metadata to the transport.
            return await Send(instance, null, options);
        }

        public void SetSerializer(IDataSerializer serializer)
        {
            this.serializer = serializer;
        }
    
        public void SetTransport(ISubscriptionTransport transport)
        {
            this.transport = transport;
        }

        /// <summary>
        /// The base class does nothing here, so only subclasses such as the generic one react to
        /// received data.
        /// </summary>
        protected virtual void OnDataReceived(DataTransportResult data)
        {
            //Do nothing, let inheritors have this as a hook for things
        }
    }
}
