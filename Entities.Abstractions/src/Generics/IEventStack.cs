using System.Collections;
using System.Collections.Generic;
namespace Entities.Abstractions.Generics
{
    public interface IEventStack<T> : IEventCollection<T>//notes from EventList (should have done this in common class) implementing it: IEventStack; 
    {
        /// <summary>
        /// Items are pushed in order, so the last one ends on top.
        /// </summary>
        void AddRange(IEnumerable<T> items);
    }

    /// <summary>
    /// Untyped view of an event stack for binders that don't know the element type.
    /// </summary>
    public interface IEventStack : IEventCollection
    {
    }
}
