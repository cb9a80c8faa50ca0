/*
 * Declares a read-only collection that raises events when items are added or removed, and reports
 * its element type.
 */
using System;
using System.Collections.Generic;

#nullable enable

namespace Entities.Abstractions.Generics
{
    public interface IReadOnlyEventCollection<T> : IReadOnlyCollection<T>
    {
        event EventHandler<T>?          onItemAdded;
        event EventHandler<T>?          onItemRemoved;
        
        Type GetDataType() => typeof(T);
    }
}
