using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace BRASATEC
{
    /// <summary>
    /// Writes and reads key/value pairs as item elements, for the IXmlSerializable dictionaries.
    /// </summary>
    internal static class XmlPairSerializer
    {
        /// <summary>
        /// Writes one item element with a key and a value child per pair.
        /// </summary>
        public static void Write<TKey, TValue>(XmlWriter writer, IEnumerable<KeyValuePair<TKey, TValue>> pairs)
        {
            var keyserializer = new XmlSerializer(typeof(TKey));
            var valueserializer = new XmlSerializer(typeof(TValue));
            foreach (var pair in pairs)
            {
                writer.WriteStartElement("item");
                writer.WriteStartElement("key");
                keyserializer.Serialize(writer, pair.Key);
                writer.WriteEndElement();
                writer.WriteStartElement("value");
                valueserializer.Serialize(writer, pair.Value);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
        }

        /// <summary>
        /// Reads the item elements written by Write, passing each pair to add, and consumes the
        /// enclosing element.
        /// </summary>
        public static void Read<TKey, TValue>(XmlReader reader, Action<TKey, TValue> add)
        {
            var keyserializer = new XmlSerializer(typeof(TKey));
            var valueserializer = new XmlSerializer(typeof(TValue));
            bool isempty = reader.IsEmptyElement;
            reader.ReadStartElement();
            if (isempty)
            {
                return;
            }
            reader.MoveToContent();
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.ReadStartElement("key");
                var key = (TKey)keyserializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("value");
                var value = (TValue)valueserializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                reader.MoveToContent();
                add(key, value);
            }
            reader.ReadEndElement();
        }
    }
}
