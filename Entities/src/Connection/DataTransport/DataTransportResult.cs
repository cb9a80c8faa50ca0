/*
 * Pairs a received payload with the remote endpoint it came from. The plain form carries raw
 * bytes, and the generic form carries a value already decoded into T.
 */
using System.Net;

namespace Entities.Connection.DataTransport
{
    public struct DataTransportResult
    {
        public byte[] data;
        public IPEndPoint endPoint;

        public DataTransportResult(byte[] data, IPEndPoint endPoint)
        {
            this.data = data;
            this.endPoint = endPoint;
        }
    }

    public struct DataTransportResult<T>
    {
        public T data;
        public IPEndPoint endPoint;

        public DataTransportResult(T data, IPEndPoint endPoint)
        {
            this.data = data;
            this.endPoint = endPoint;
        }
    }
}
