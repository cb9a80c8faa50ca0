using System;
using System.Collections.Generic;
using Entities.Abstractions.Events;
using Serilog;
namespace Entities.Abstractions.Generics
{
    // EventList<T> inherits List<T>
    // adds custom events + extra functions
    // can be used directly in models (instead of List)
    
    // eventlist vs observable list
    // the difference is that with observable collections
    // you can tell what happened.
    // some systems experience different behaviour based on conditions
    // maintaining the observable list pattern
    
    // can also always make a new version of this to override virtual functions instead
    // of using events
    public class EventList<T> : List<T>, IEventList<T>
    {
        public event EventHandler<object> onObjectAdded;
        public event EventHandler<object> onObjectRemoved;
        public event EventHandler<EventArgsObjectIndex<object>> onObjectAddedAt;
        public event EventHandler<EventArgsObjectIndex<object>> onObjectRemovedAt;
        public event EventHandler<EventArgsMovedObject<object>> onObjectMoved;
        public event EventHandler<T> onItemAdded;//can't make these base-interface definitions (must print pair) :( 
        public event EventHandler<T> onItemRemoved;
        public event EventHandler<bool> onMultipleItemSyncing;
        
        private readonly ILogger _logger; 

        #region hide members
        public EventList() //this is set public for should IErrorAssert testing
        {
            _logger = Helper.Logger.GetLogger<EventList<T>>();
        }
        public EventList(IEnumerable<T> copyItems) : this()
        {
            if (copyItems == null)
                return;
            
            foreach (var item in copyItems)
            {
                Add(item);
            }
        }

        #endregion

        #region non-generic interface inheritance for CollectionViewer, Binders, etc.
        object IReadOnlyEventList.this[int index] => this[index];
        object IEventList.this[int index] => this[index];
        public Type GetDataType()
        {
            return typeof(T);
        }
        #endregion

        #region generic interface inheritance
        /// <summary>
        /// Hides List&lt;T&gt;.Add, so the events fire only when called through EventList&lt;T&gt;
        /// or its interfaces, not through a List&lt;T&gt; reference.
        /// </summary>
        public new void Add(T item)
        {
            base.Add(item);
            onItemAdded?.Invoke(this, item);
            onObjectAdded?.Invoke(this, item);
            // The item was just appended, so its index is Count-1; with 3 items after the add the
            // index is 2.
            onObjectAddedAt?.Invoke(this, new EventArgsObjectIndex<object>(item,Count-1));//Why -1? because we need to pass the index for recipients to subscribe with EventArgsObjectIndex
        }

        /// <summary>
        /// Routes through RemoveAt so every removal raises the same three events with the removed
        /// index; only the first equal item is removed.
        /// </summary>
        public new bool Remove(T item)
        {
            int index = IndexOf(item);
            if (index < 0)
                return false;
            RemoveAt(index);
            return true;
        }

        public new void Insert(int index, T item)
        {
            base.Insert(index, item);
            onItemAdded?.Invoke(this, item);
            onObjectAdded?.Invoke(this, item);
            onObjectAddedAt?.Invoke(this, new EventArgsObjectIndex<object>(item,index));
        }
        
        /// <summary>
        /// Use this to clear that is more performant
        /// as it allows for listeners to
        /// know that the list is being syncing
        /// in order to improve many onItemRemoved events
        ///
        /// </summary>
        public new void Clear()
        {
            onMultipleItemSyncing?.Invoke(this, true); //use this to signal to listeners that many items are being synced
            // Removes from the front one by one, so every item still raises its own remove events,
            // wrapped by the syncing true/false pair.
            while (Count > 0)
            {
                RemoveAt(0);
            }
            onMultipleItemSyncing?.Invoke(this, false);
        }
        /// <summary>
        /// Use this to add items that is more performant
        /// as it allows for listeners to
        /// know that the list is being syncing
        /// in order to improve many onItemAdded events
        /// </summary>
        public new void AddRange(IEnumerable<T> collection)
        {
            onMultipleItemSyncing?.Invoke(this, true); //use this to signal to listeners that many items are being synced
            foreach (var item in collection)
            {
                Add(item);
            }
            onMultipleItemSyncing?.Invoke(this, false);
        }
        
        /// <summary>
        /// Custom RemoveAt: We Also provide the object we removed with the event
        /// as well as the index of that objet
        /// </summary>

        public new void RemoveAt(int index)
        {
            // Read before removing because afterwards the index points at the next item or is out
            // of range.
            T item = this[index];//assign before remove
            base.RemoveAt(index);
            onItemRemoved?.Invoke(this, item);
            onObjectRemoved?.Invoke(this,item);
            onObjectRemovedAt?.Invoke(this, new EventArgsObjectIndex<object>(item,index));
        }

        
        
        
        /// <summary>
        ///  Use this to move an object from one index to another index
        /// </summary>
        public void MoveObject(int from, int to)
        {
            T item = this[from];
            base.RemoveAt(from);
            // When to equals the shortened Count the item goes to the end, since Insert at Count
            // acts as an append.
            if (to == Count)
                base.Add(item);
            else
                base.Insert(to, item);
            onObjectMoved?.Invoke(this, new EventArgsMovedObject<object>(item,from,to));  
        }

        public void Add(object value)
        {
            if (!(value is T))
            {
                _logger.Error($"[EventList] Add(object) value '{value}' is not of type T '{nameof(T)}'.");
                        
            }
            // A wrong type is logged, but the cast still runs and throws InvalidCastException.
            Add((T)value);

        }

        public void Insert(int index, object value)
        {
            if (!(value is T))
            {
                _logger.Error($"[EventList] Insert(object) value '{value}' is not of type T '{nameof(T)}'.");
            }
            Insert(index, (T)value);
        }

        public void Remove(object value)
        {
            if (!(value is T))
            {
                _logger.Error($"[EventList] Remove(object) value '{value}' is not of type T '{nameof(T)}'.");
            }         
            Remove((T)value);
        }

        public new void RemoveAll(Predicate<T> predicate)
        {
            // Matches are collected first so the list is not changed while FindAll walks it.
            List<T> removes = FindAll(x => predicate.Invoke(x));
            onMultipleItemSyncing?.Invoke(this,true); //use this here as it does it in one call; signalling to all recipients more than one item is being synced
            foreach (var remove in removes)
            {
                Remove(remove);    
            }
            onMultipleItemSyncing?.Invoke(this,false);
        }
        
        /// <summary>
        /// Lets derived lists wrap their own bulk changes in the same syncing signal.
        /// </summary>
        protected void RaiseOnMultipleItemSyncing(bool syncing)
        {
            onMultipleItemSyncing?.Invoke(this,syncing);
        }
        #endregion

    }
}
