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
}
