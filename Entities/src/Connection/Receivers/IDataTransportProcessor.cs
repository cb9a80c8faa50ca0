/*
 * Declares an event that raises processed transport results typed by T.
 */
using System;
using Entities.Connection.DataTransport;

namespace Entities.Connection.Receivers
{
    public interface IDataTransportProcessor<T>
    {
        event EventHandler<DataTransportResult<T>> onDataProcessed;
    }
}
