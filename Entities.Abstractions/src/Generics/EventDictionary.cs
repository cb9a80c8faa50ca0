/*
 * Wraps a private Dictionary<K,T> and raises events as entries change through its own methods.
 * Adds and removes report the key and also the key-value pair. Overwriting an existing key through
 * the indexer reports only the key. As an ICollection<K> it acts as a set of keys, while its
 * untyped enumerator yields values. Clear and AddRange loop over Remove and Add, so listeners get
 * one event per entry. MessagePack stores only the private map, through the formatter declared
 * below the class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Entities.Abstractions.Helper;
using MessagePack;
using Serilog;

namespace Entities.Abstractions.Generics
{
    [MessagePackObject]
    [MessagePackFormatter(typeof(EventDictionaryFormatter<,>))]
    public class EventDictionary<K, T> : IEventDictionary<K, T>
    {
        public event EventHandler<K> onItemAdded;//can't make these base-interface definitions (must print pair) :( 
        public event EventHandler<K> onItemRemoved;
        public event EventHandler<KeyValuePair<K, T>> onKeyValuePairAdded;
        public event EventHandler<KeyValuePair<K, T>> onKeyValuePairRemoved;
        /// <summary>
        /// Raised only when the indexer overwrites a key that already exists; new keys raise the
        /// two added events instead.
        /// </summary>
        public event EventHandler<K> onValueChanged;
        
        [IgnoreMember]
        private readonly Serilog.ILogger _logger; 
        [IgnoreMember]
        public int Count => _dictionary.Count;
        
        /// <summary>
        /// This is the only serialized member; every public property here is marked IgnoreMember.
        /// </summary>
        [Key("dictionary")]
        private readonly Dictionary<K, T> _dictionary = new Dictionary<K, T>();
        public EventDictionary()
        {
            _logger = Logger.GetLogger<EventDictionary<K,T>>();
        }
        
        [IgnoreMember]
        public T this[K key]
        {
            // A missing key throws with both type names in the message; TryGetValue is the
            // non-throwing lookup.
            get
            {
                if (_dictionary.ContainsKey(key))
                    return _dictionary[key];
                else
                    throw new KeyNotFoundException($"Key not found in EventDictionary<{typeof(K)},{typeof(T)}> get key:{key}");
            }
            set
            {
                // A missing key goes through Add, so setting an absent key never raises
                // onValueChanged.
                if (!_dictionary.ContainsKey(key))
                {
                    Add(key, value);
                    return;
                }

                _dictionary[key] = value;
                onValueChanged?.Invoke(this, key);
            }

        }
        public void Add(K key, T item)
        {
            // Dictionary.Add throws on a duplicate key before any event fires; the events come
            // after the store, so handlers already see the new entry.
            _dictionary.Add(key, item);
            
            onItemAdded?.Invoke(this, key);
            onKeyValuePairAdded?.Invoke(this, new KeyValuePair<K, T>(key, item));
        }
        public void AddRange(EventDictionary<K, T> eventDictionary)
        {
            // Each key goes through Add, so a key that is already present throws partway, and the
            // keys added before it stay.
            foreach (var key in eventDictionary.Keys)
            {   
                Add(key,eventDictionary[key]);
            }
        }
        
        public bool ContainsKey(K key)
        {
            return _dictionary.ContainsKey(key);
        }
        public bool ContainsValue(T val)
        {
            return _dictionary.ContainsValue(val);
        }
        
        public void RenameKey(K originalKey, K newKey)
        {
            // A missing original key is ignored, and the move raises none of the events.
            if (!_dictionary.ContainsKey(originalKey))
                return;
            
            T item = _dictionary[originalKey];
            _dictionary.Remove(originalKey);
            _dictionary.Add(newKey, item);
        }
        
        public void Remove(K key)
        {
            if (_dictionary.ContainsKey(key))
            {
                // The value is read before removal so that onKeyValuePairRemoved can still carry
                // it.
                T removeVal = _dictionary[key];
                _dictionary.Remove(key);
                onItemRemoved?.Invoke(this, key);
                onKeyValuePairRemoved?.Invoke(this, new KeyValuePair<K, T>(key, removeVal));
            }
            else
            {
                // An absent key is logged as a warning, not thrown.
                _logger.Warning($"Key not found in EventDictionary<{typeof(K)},{typeof(T)}> for removing key:{key}");
            }
        }
        public void Clear()
        {
            // Each entry leaves through Remove, so listeners get both removal events once per key.
            foreach (var key in Keys)
            {
                Remove(key);
            }
        }
        
        /// <summary>
        /// Both lists are rebuilt by ToListSlow on every read of the property.
        /// </summary>
        [IgnoreMember]
        public IReadOnlyList<T> Values => _dictionary.Values.ToListSlow();

        [IgnoreMember]
        public IReadOnlyList<K> Keys => _dictionary.Keys.ToListSlow();

        /// <summary>
        /// This function returns an IEnumerator;
        /// Do not use this for iterating the collection for increased garbage collection alloc performance!
        /// </summary>
        public IEnumerator<T> GetValuesEnumerator()
        {
            foreach (T value in _dictionary.Values)
            {
                yield return value;
            }
        }
        public IEnumerator<K> GetKeysEnumerator()
        {
            foreach (K value in _dictionary.Keys)
            {
                yield return value;
            }
        }
        #region non-generic interface inheritance used for CollectionViewers
        /// <summary>
        /// Untyped enumeration yields values, whereas the typed IEnumerable&lt;K&gt; enumeration
        /// below yields keys.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetValuesEnumerator();
        }
        IEnumerator<K> IEnumerable<K>.GetEnumerator()
        {
            return GetKeysEnumerator();
        }
        public bool TryGetValue(K key, out T value)
        {
            return _dictionary.TryGetValue(key, out value);
        }
        
        public void Add(K item)
        {
            // A key alone has no value to store, so this always throws.
            throw new NotSupportedException($"Cannot add only a key to an {typeof(EventDictionary<K,T>)}");
        }

        public bool Contains(K item)
        {
            return ContainsKey(item);
        }

        public void CopyTo(K[] array, int arrayIndex)
        {
            Keys.ToArray().CopyTo(array, arrayIndex);
        }

        bool ICollection<K>.Remove(K item)
        {
            // The key is checked first, so an absent key returns false without the warning that
            // the public Remove logs.
            if (ContainsKey(item))
            {
                Remove(item);
                return true;
            }
            return false;
        }

        [IgnoreMember]
        public bool IsReadOnly => false;

        #endregion
    }

    /// <summary>
    /// MessagePack's standard resolvers write any ICollection&lt;K&gt; as a plain list of its items, which
    /// here are the keys alone (and can't be read back); this keeps the object layout declared on
    /// EventDictionary, the "dictionary" map.
    /// </summary>
    public sealed class EventDictionaryFormatter<K, T> : MessagePack.Formatters.IMessagePackFormatter<EventDictionary<K, T>>
    {
        /// <summary>
        /// Built once per closed generic type from the private-member object resolver, which writes
        /// the [Key] members, here the dictionary map.
        /// </summary>
        private static readonly MessagePack.Formatters.IMessagePackFormatter<EventDictionary<K, T>> s_objectFormatter =
            MessagePack.Resolvers.DynamicObjectResolverAllowPrivate.Instance.GetFormatter<EventDictionary<K, T>>();

        /// <summary>
        /// Both directions delegate to that object formatter.
        /// </summary>
        public void Serialize(ref MessagePackWriter writer, EventDictionary<K, T> value, MessagePackSerializerOptions options) =>
            s_objectFormatter.Serialize(ref writer, value, options);

        public EventDictionary<K, T> Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options) =>
            s_objectFormatter.Deserialize(ref reader, options);
    }
}
