/*
 * Declares a disposable receiver with an asynchronous abort reporting success.
 */
using System;
using System.Threading.Tasks;

namespace Entities.Connection.Receivers
{
    public interface IReceiver : IDisposable
    {
        Task<bool> Abort();
    }
}
