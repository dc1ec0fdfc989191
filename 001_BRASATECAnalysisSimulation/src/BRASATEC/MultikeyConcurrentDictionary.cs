/*
 * Maps arrays of keys to values through a ConcurrentDictionary; the comparer given at construction
 * alone decides when two arrays count as the same key.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace BRASATEC
{
    /// <summary>
    /// A thread-safe dictionary keyed by arrays of keys, compared by the given comparer.
    /// </summary>
    public class MultikeyConcurrentDictionary<TKey, TValue>
    {
        private readonly ConcurrentDictionary<TKey[], TValue> _items;

        /// <summary>
        /// With a comparer that compares arrays by reference, a lookup with a fresh array of equal
        /// keys misses.
        /// </summary>
        public MultikeyConcurrentDictionary(IEqualityComparer<TKey[]> comparer)
        {
            _items = new ConcurrentDictionary<TKey[], TValue>(comparer);
        }

        /// <summary>
        /// The getter throws KeyNotFoundException for an absent key; TryGetValue does not.
        /// </summary>
        public TValue this[params TKey[] keys]
        {
            get { return _items[keys]; }
            set { _items[keys] = value; }
        }

        public IEnumerable<TKey[]> Keys
        {
            get { return _items.Keys; }
        }

        public bool TryGetValue(TKey[] keys, out TValue value)
        {
            return _items.TryGetValue(keys, out value);
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
