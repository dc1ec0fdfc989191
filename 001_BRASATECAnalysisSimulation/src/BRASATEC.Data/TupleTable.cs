using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BRASATEC.Data
{
    /// <summary>
    /// A table keyed by tuples (arrays compared element by element), such as level combinations
    /// of the source attributes. Keys keep their insertion order.
    /// </summary>
    public class TupleTable<TKey, TSource, TValue> : IXmlSerializable
    {
        private Dictionary<TKey[], TValue> _table = new Dictionary<TKey[], TValue>(new ArrayEqualityComparer<TKey>());

        /// <summary>
        /// Creates an empty table without sources.
        /// </summary>
        public TupleTable() { }

        /// <summary>
        /// Creates an empty table whose tuple positions stand for the given sources.
        /// </summary>
        public TupleTable(TSource[] sources)
        {
            Sources = sources;
        }

        /// <summary>
        /// What each tuple position stands for.
        /// </summary>
        public TSource[] Sources { get; private set; }

        /// <summary>
        /// The value of a tuple; the default value when the tuple is not in the table.
        /// </summary>
        public TValue this[TKey[] tuple]
        {
            get { return _table.TryGetValue(tuple, out TValue value) ? value : default(TValue); }
            set { _table[tuple] = value; }
        }

        /// <summary>
        /// The tuples, in insertion order.
        /// </summary>
        public IEnumerable<TKey[]> Keys
        {
            get { return _table.Keys; }
        }

        /// <summary>
        /// The number of tuples.
        /// </summary>
        public int Count
        {
            get { return _table.Count; }
        }

        /// <summary>
        /// True when the tuple is in the table.
        /// </summary>
        public bool ContainsKey(TKey[] tuple)
        {
            return _table.ContainsKey(tuple);
        }

        #region IXmlSerializable Members

        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// Reads the Sources element, then one Tuple element (key array, value) per entry.
        /// </summary>
        public void ReadXml(XmlReader reader)
        {
            var sourceserializer = new XmlSerializer(typeof(TSource[]));
            var keyserializer = new XmlSerializer(typeof(TKey[]));
            var valueserializer = new XmlSerializer(typeof(TValue));
            _table.Clear();
            bool isempty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isempty)
            {
                return;
            }
            reader.ReadStartElement("Sources");
            Sources = (TSource[])sourceserializer.Deserialize(reader);
            reader.ReadEndElement();
            while (reader.MoveToContent() == XmlNodeType.Element)
            {
                reader.ReadStartElement("Tuple");
                var key = (TKey[])keyserializer.Deserialize(reader);
                _table[key] = (TValue)valueserializer.Deserialize(reader);
                reader.ReadEndElement();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keyserializer = new XmlSerializer(typeof(TKey[]));
            var valueserializer = new XmlSerializer(typeof(TValue));
            writer.WriteStartElement("Sources");
            new XmlSerializer(typeof(TSource[])).Serialize(writer, Sources);
            writer.WriteEndElement();
            foreach (var entry in _table)
            {
                writer.WriteStartElement("Tuple");
                keyserializer.Serialize(writer, entry.Key);
                valueserializer.Serialize(writer, entry.Value);
                writer.WriteEndElement();
            }
        }

        #endregion
    }
}
