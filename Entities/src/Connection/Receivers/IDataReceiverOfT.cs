/*
 * Extends the data receiver with an event that raises typed data.
 */
using System;
using Entities.Extensions;

namespace Entities.Connection.Receivers
{
    public interface IDataReceiver<T> : IDataReceiver
    {
        event EventHandler<T> onDataReceived;

    }
}
