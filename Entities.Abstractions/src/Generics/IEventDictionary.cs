using System;
using System.Collections.Generic;

namespace Entities.Abstractions.Generics
{
    //note that in the instance of a dictionary:
    //the T of IEventCollection is the K (key):
    public interface IEventDictionary<K, T> : IEventCollection<K> //this can mask add, remove, etc, but call the base ones fiirst
    {
        /// <summary>
        /// Pair events carry the value too, since the base events only pass the key.
        /// </summary>
        public event EventHandler<KeyValuePair< K, T>> onKeyValuePairAdded;
        public event EventHandler<KeyValuePair< K, T>> onKeyValuePairRemoved;
        public event EventHandler<K> onValueChanged;
    }
}
