using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Entities.Connection.SubscriptionTransport
{
    /// <summary>
    /// Each subscription needs its own topic, so subscribing twice to one topic cannot route data
    /// to two handlers.
    /// </summary>
    public interface ISubscriptionTransport : IDisposable
    {
        /// <summary>
        /// Subscribe to data on a given topic and provide a delegate to receive the data the moment it got available.
        /// Each subscriprion has to use a unique topic to recieve its data
        /// </summary>
        /// <param name="options">The subscription option that describes the full topic name and quality options of the connection</param>
        /// <param name="handler">The data handler</param>
        /// <returns>The async task</returns>
        public Task<bool> Subscribe(SubscriptionOptions options, Action<SubscriptionData> handler);

        /// <summary>
        /// Unsubscribe to a data
        /// </summary>
        /// <param name="topicFilter">The topic filter. Supprots wild cards such as '#', e.g) ClientA/favorite/moveitem/# Will listen to every topic there is*/</param>
        /// <returns>The async task</returns>
        public Task<bool> Unsubscribe(string topicFilter);

        /// <summary>
        /// This method is to publish data that is sent to the server with a https exchange and then forwarded over MQTT via websockets
        /// </summary>
        /// <param name="data">The payload</param>
        /// <param name="metadata">Meta data of the payload, used to describe nature of the payload such as file name, file format, service end point description, etc, or any extra value that would be helpful to describe the payload data. the packages here are viable metadatas</param>
        /// <param name="options">The subscription option that describes the full topic name and quality options of the connection</param>
        /// <returns>The async task</returns>
        public Task<bool> Send(byte[] data, Dictionary<string, string> metadata, SubscriptionOptions options);

        /// <summary>
        /// Call this method after you have completed a request and wish to stop listening to the service
        /// </summary>
        /// <returns></returns>
        public Task Abort();

        /// <summary>
        /// If true, the receiver has started. It might have done it by autostart or explicit.
        /// </summary>
        /// <returns></returns>
        bool HasStarted();
    }
}
