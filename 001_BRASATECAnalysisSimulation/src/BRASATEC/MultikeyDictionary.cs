using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BRASATEC
{
    /// <summary>
    /// A dictionary keyed by arrays of keys compared element by element; keys enumerate in the
    /// order they were added.
    /// </summary>
    public class MultikeyDictionary<TKey, TValue> : IXmlSerializable
    {
        private readonly Dictionary<TKey[], TValue> _items = new Dictionary<TKey[], TValue>(new ArrayEqualityComparer<TKey>());
        private readonly int _keycount;

        public MultikeyDictionary()
        {
        }

        /// <summary>
        /// Every key added must have exactly keycount parts.
        /// </summary>
        public MultikeyDictionary(int keycount)
        {
            _keycount = keycount;
        }

        /// <summary>
        /// Gets or sets the value of a key; a new key is stored as a copy of the array.
        /// </summary>
        public TValue this[params TKey[] keys]
        {
            get
            {
                return _items[keys];
            }
            set
            {
                if (_keycount > 0 && keys.Length != _keycount)
                {
                    throw new ArgumentException($"The key must have {_keycount} parts.");
                }
                _items[(TKey[])keys.Clone()] = value;
            }
        }

        public IEnumerable<TKey[]> Keys
        {
            get { return _items.Keys; }
        }

        public IEnumerable<TValue> Values
        {
            get { return _items.Values; }
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public bool ContainsKey(params TKey[] keys)
        {
            return _items.ContainsKey(keys);
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlPairSerializer.Read<TKey[], TValue>(reader, (keys, value) => this[keys] = value);
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlPairSerializer.Write(writer, _items);
        }
    }

    /// <summary>
    /// Equality of arrays element by element, for array-keyed dictionaries.
    /// </summary>
    internal class ArrayEqualityComparer<T> : IEqualityComparer<T[]>
    {
        public bool Equals(T[] x, T[] y)
        {
            return ReferenceEquals(x, y) || (x != null && y != null && x.SequenceEqual(y));
        }

        public int GetHashCode(T[] keys)
        {
            var hash = new HashCode();
            foreach (var key in keys)
            {
                hash.Add(key);
            }
            return hash.ToHashCode();
        }
    }
}
