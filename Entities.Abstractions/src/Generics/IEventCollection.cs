using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Abstractions.Events;
namespace Entities.Abstractions.Generics
{
    /// <summary>
    /// Non-generic so binders can subscribe to a collection of unknown element type and read
    /// GetDataType at runtime.
    /// </summary>
    public interface IEventCollection : ICollection //this could just as easily be IEnumerable
    {
        public event EventHandler<object> onObjectAdded; //T in the case of Dictionary case is Key
        public event EventHandler<object> onObjectRemoved;
        public event EventHandler<EventArgsObjectIndex<object>> onObjectAddedAt;
        public event EventHandler<EventArgsObjectIndex<object>> onObjectRemovedAt;
        public event EventHandler<EventArgsMovedObject<object>> onObjectMoved;
        /// <summary>
        /// Raised with true before and false after a bulk change; listeners can defer work in
        /// between.
        /// </summary>
        public event EventHandler<bool> onMultipleItemSyncing;//use this to signal that many are being syncing instead of clogging up the notification with many individual notifications of removal
        public Type GetDataType();
    }

    /// <summary>
    /// Typed collection that raises onItemAdded and onItemRemoved; EventList, EventStack and
    /// EventDictionary (over its keys) implement it.
    /// </summary>
    public interface IEventCollection<T> : ICollection<T>, IReadOnlyEventCollection<T>
    {
    }
}
