using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace BRASATEC
{
    /// <summary>
    /// A dictionary that XmlSerializer can write and read back.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary()
        {
        }

        /// <summary>
        /// Deep copy made by a round trip through XML; the copy keeps the runtime type.
        /// </summary>
        public SerializableDictionary<TKey, TValue> Copy()
        {
            var serializer = new XmlSerializer(GetType());
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, this);
                stream.Position = 0;
                return (SerializableDictionary<TKey, TValue>)serializer.Deserialize(stream);
            }
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            XmlPairSerializer.Read<TKey, TValue>(reader, Add);
        }

        public void WriteXml(XmlWriter writer)
        {
            XmlPairSerializer.Write(writer, this);
        }
    }
}
