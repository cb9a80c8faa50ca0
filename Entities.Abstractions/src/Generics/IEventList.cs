using System.Collections;
using System.Collections.Generic;

namespace Entities.Abstractions.Generics
{
    // IReadOnlyEventList is used for editors so that the object binder is read-only
    // IEventList is its own separate interface
    // is contained in IReadOnlyEventList for the rare case it's known at compile time
    // eventlist is the same (inherits from ReadOnly for this reason)
    
    //why are these non-generic? so that we can use retrieve the dynamic type of the list at runtime, using reflection
    // so that we can use it in UI columns templates, detecting if the member is a list and then building a UI list from the visual template
    //instead of their inheriting from a non-generic updater UIComponent
    
    public interface IEventList : IReadOnlyEventList, IList //these inherits collection (which allows for replacing with something like stack, or read-only lists (ilist), etc. in class defintions as they use the generic vars)
        //so read-only can be casted to this using 
    {
        /// <summary>
        /// Read-only indexer; writes go through Add, Insert and Remove.
        /// </summary>
        new object this[int index] { get; }
        void Add(object value);
        void Clear();
        void Insert(int index, object value);
        void Remove(object value);
        void RemoveAt(int index);
        /// <summary>
        /// Both indices are list positions; to is counted after the item is taken out.
        /// </summary>
        void MoveObject(int from, int to);
    }

    /// <summary>
    /// The typed list: an IList&lt;T&gt; with the events of IEventCollection&lt;T&gt;, readable as
    /// IReadOnlyEventList&lt;T&gt; and usable untyped as IEventList.
    /// </summary>
    public interface IEventList<T> : IEventCollection<T>, IList<T>, IReadOnlyEventList<T>, IEventList
    {
    }
}
