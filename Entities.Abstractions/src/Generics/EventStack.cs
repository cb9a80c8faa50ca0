using System;
using System.Collections;
using System.Collections.Generic;
using Entities.Abstractions.Events;
using MessagePack;
using Serilog;

namespace Entities.Abstractions.Generics
{
    //override Stack<T> so that the donkey binds this to editors
    public class EventStack<T> : Stack<T>, IEventStack<T>, IEventStack
    {
        private readonly ILogger _logger; 
        public event EventHandler<T> onItemAdded;
        public event EventHandler<T> onItemRemoved;
        public event EventHandler<object> onObjectAdded;
        public event EventHandler<object> onObjectRemoved;
        public event EventHandler<EventArgsObjectIndex<object>> onObjectAddedAt;
        public event EventHandler<EventArgsObjectIndex<object>> onObjectRemovedAt;
        public event EventHandler<EventArgsMovedObject<object>> onObjectMoved;
        public event EventHandler<bool> onMultipleItemSyncing;
        public bool IsReadOnly => false;

        public EventStack()
        {
            // This logger is taken under the EventList<T> type, so its entries carry that name.
            _logger = Helper.Logger.GetLogger<EventList<T>>();
        }
        /// <summary>
        /// This constructor does not chain to the parameterless one, so _logger stays null here.
        /// </summary>
        public EventStack(IEnumerable<T> copyItems)
        {
            if (copyItems == null)
                return;
            
            foreach (var item in copyItems)
            {
                Push(item);
            }
        }

        
        /// <summary>
        /// Use this to add a range of items that is more performant
        /// as it allows for listeners to
        /// know that the list is being syncing
        /// in order to improve many onItemAdded events
        /// </summary>
        public void AddRange(IEnumerable<T> items)
        {
            if (items == null)
                return;
            onMultipleItemSyncing?.Invoke(this, true); //use this to signal to listeners that many items are being synced
            foreach (var item in items)
            {
                Push(item);
            }
            onMultipleItemSyncing?.Invoke(this, false);
        }
        
        #region non-generic interface inheritance for CollectionViewer, Binders, etc.
        public Type GetDataType()
        {
            return typeof(T);
        }
        #endregion

        #region generic interface inheritance
        //seems it already over rides add, remove, insert, etc...
        //so can manually just add them here...
        public new void Push(T item)
        {
            base.Push(item);
            onItemAdded?.Invoke(this, item);
            onObjectAdded?.Invoke(this, item);
            // Count is read after the push, so the first pushed item reports index 1; the index
            // counts from the bottom, starting at 1.
            onObjectAddedAt?.Invoke(this, new EventArgsObjectIndex<object>(item,Count));
        }
        public new T Pop()
        {
            // Count is read before popping, so the reported index matches the one Push gave the
            // same item.
            int index = Count;
            T item = base.Pop();//assign before remove
            onItemRemoved?.Invoke(this, item);
            onObjectRemoved?.Invoke(this,item);
            onObjectRemovedAt?.Invoke(this, new EventArgsObjectIndex<object>(item,index));
            return item;
        }
        
        
        public new void Clear()
        {
            onMultipleItemSyncing?.Invoke(this, true); //use this to signal to listeners that many items are being synced
            while (Count > 0)
            {
                Pop();
            }
            onMultipleItemSyncing?.Invoke(this, false);
        }

        public void Add(T item)
        {
            Push(item);
        }

        /// <summary>
        /// Pops every item above the first match, then the match itself, raising remove events for
        /// each; item.Equals throws on a null item.
        /// </summary>
        public new bool Remove(T item)
        {
            if(!Contains(item))
                return false;
            
            onMultipleItemSyncing?.Invoke(this, true);
            while (!item.Equals(Peek()))
            {
                Pop();
            }
            Pop();
            onMultipleItemSyncing?.Invoke(this, false);

            return true;
        }
        
        #endregion

        #region mask generic interface functions so that IEventCollection can be inherited by stack
        /// <summary>
        /// Explicit members let the stack fill the ICollection&lt;T&gt; contract that
        /// IEventCollection&lt;T&gt; brings in.
        /// </summary>
        bool ICollection<T>.Contains(T item)
        {
            return base.Contains(item);
        }

        void ICollection<T>.CopyTo(T[] array, int arrayIndex)
        {
            base.CopyTo(array, arrayIndex);
        }
        #endregion
    }
}
