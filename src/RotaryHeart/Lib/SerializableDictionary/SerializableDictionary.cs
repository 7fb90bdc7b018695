/*
 * The generic base of the serializable dictionaries: entries live in parallel key and value lists,
 * the form the engine serializes and copies, with a lookup index that is rebuilt whenever the key
 * list is not the one it was built from (as after a copy).
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RotaryHeart.Lib.SerializableDictionary
{
    [Serializable]
    public class SerializableDictionaryBase<TKey, TValue> : DrawableDictionary, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// Keys and values pair up by position: _values[i] belongs to _keys[i]. Both lists are the
        /// serialized state, and the lookup below is only derived from them.
        /// </summary>
        [SerializeField] private List<TKey> _keys = new List<TKey>();
        [SerializeField] private List<TValue> _values = new List<TValue>();
        [NonSerialized] private Dictionary<TKey, int> _index;
        /// <summary>
        /// Holds the key list instance the index was built from, so a replaced list is noticed by a
        /// reference check instead of a scan.
        /// </summary>
        [NonSerialized] private List<TKey> _indexedKeys;

        private Dictionary<TKey, int> Index
        {
            get
            {
                // The index is rebuilt when it was never built or when _keys is now another list
                // object. If a rebuilt list holds a key twice, the later position wins: keys
                // ["a","b","a"] map "a" to 2.
                if (_index == null || !ReferenceEquals(_indexedKeys, _keys))
                {
                    _index = new Dictionary<TKey, int>();
                    for (int i = 0; i < _keys.Count; i++)
                        _index[_keys[i]] = i;
                    _indexedKeys = _keys;
                }
                return _index;
            }
        }

        public int Count { get { return _keys.Count; } }

        public TValue this[TKey key]
        {
            get
            {
                int i;
                if (!Index.TryGetValue(key, out i))
                    throw new KeyNotFoundException("The key " + key + " is not in the dictionary.");
                return _values[i];
            }
            set
            {
                int i;
                // A known key has its value replaced in place. An unknown key is appended through
                // Add, so the entry goes to the end of the order.
                if (Index.TryGetValue(key, out i))
                    _values[i] = value;
                else
                    Add(key, value);
            }
        }

        public void Add(TKey key, TValue value)
        {
            // The index entry is added first, so a duplicate key throws ArgumentException before
            // either list changes, and the two lists stay the same length. With Count 3, the new
            // key gets position 3.
            Index.Add(key, _keys.Count);
            _keys.Add(key);
            _values.Add(value);
        }

        public bool ContainsKey(TKey key)
        {
            return Index.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            int i;
            bool found = Index.TryGetValue(key, out i);
            // A key that is absent gives default(TValue) and false, never an exception.
            value = found ? _values[i] : default(TValue);
            return found;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Entries come back in list order, which is insertion order, and are read straight
            // from the lists, not from the index.
            for (int i = 0; i < _keys.Count; i++)
                yield return new KeyValuePair<TKey, TValue>(_keys[i], _values[i]);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
