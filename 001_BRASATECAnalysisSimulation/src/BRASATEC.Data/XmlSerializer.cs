using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace BRASATEC.Data
{
    /// <summary>
    /// Writes objects to XML strings and reads them back, for example to deep-clone them.
    /// </summary>
    public static class XmlSerializer<T>
    {
        /// <summary>
        /// Writes the value as an indented UTF-8 XML document with CRLF line ends, without the
        /// xsi/xsd namespace declarations on the root.
        /// </summary>
        public static string WriteToString(T value, string defaultnamespace)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T), defaultnamespace);
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, defaultnamespace ?? string.Empty);
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true, NewLineChars = "\r\n" };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    serializer.Serialize(writer, value, namespaces);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// Reads a value written by WriteToString.
        /// </summary>
        public static T ReadFromString(string xml, string defaultnamespace)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T), defaultnamespace);
            using (var reader = new StringReader(xml))
            {
                return (T)serializer.Deserialize(reader);
            }
        }
    }
}
