/*
 * Pairs a raw byte payload with string key-value metadata; the constructor stores both references
 * as given.
 */
using System.Collections.Generic;

namespace Entities.Connection.SubscriptionTransport
{
    public struct SubscriptionData
    {
        public byte[] data;
        public Dictionary<string, string> metaData;

        public SubscriptionData(byte[] data, Dictionary<string, string> metaData)
        {
            this.data = data;
            this.metaData = metaData;
        }
    }
}
