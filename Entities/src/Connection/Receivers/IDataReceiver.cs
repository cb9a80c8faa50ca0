/*
 * Adds listening on a port, with an asynchronous success result, to a receiver.
 */
using Entities.Connection.DataTransport;
using System.Threading.Tasks;

namespace Entities.Connection.Receivers
{
    public interface IDataReceiver : IReceiver
    {
        Task<bool> StartListening(int port);
    }
}
