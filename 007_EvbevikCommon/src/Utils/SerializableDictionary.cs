/*
 * Lets a dictionary be written and read by XmlSerializer, which cannot handle IDictionary itself.
 * WriteXml puts each entry in an item element holding key and value elements, each written by an
 * XmlSerializer rooted at that name. ReadXml walks the same shape back, so the two must stay in
 * step.
 */
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Evbevik.Common.Utils
{
    /// <summary>
    /// A dictionary that XmlSerializer can write: one item element per entry, holding a key and
    /// a value element.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        /// <summary>
        /// A repeated key in the source overwrites the earlier value instead of throwing.
        /// </summary>
        public static SerializableDictionary<TKey, TValue> CreateFrom(IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            var result = new SerializableDictionary<TKey, TValue>();
            foreach (var pair in source)
                result[pair.Key] = pair.Value;
            return result;
        }

        public XmlSchema GetSchema()
        {
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey), new XmlRootAttribute("key"));
            var valueSerializer = new XmlSerializer(typeof(TValue), new XmlRootAttribute("value"));

            // An empty element has no end tag, so once it is read past there is nothing left to
            // consume for this dictionary.
            bool isEmpty = reader.IsEmptyElement;
            reader.Read();
            if (isEmpty)
                return;

            reader.MoveToContent();
            // MoveToContent skips whitespace and comments, so NodeType shows either the next item
            // or the dictionary's own end tag.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");
                reader.MoveToContent();
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.MoveToContent();
                var value = (TValue)valueSerializer.Deserialize(reader);
                // The indexer lets a key repeated in the XML keep its last value.
                this[key] = value;
                reader.MoveToContent();
                reader.ReadEndElement();
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }

        public void WriteXml(XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey), new XmlRootAttribute("key"));
            var valueSerializer = new XmlSerializer(typeof(TValue), new XmlRootAttribute("value"));
            var namespaces = new XmlSerializerNamespaces();
            // The empty prefix mapping keeps the xsi and xsd namespace declarations off every key
            // and value element.
            namespaces.Add("", "");

            foreach (var pair in this)
            {
                writer.WriteStartElement("item");
                keySerializer.Serialize(writer, pair.Key, namespaces);
                valueSerializer.Serialize(writer, pair.Value, namespaces);
                writer.WriteEndElement();
            }
        }
    }
}
