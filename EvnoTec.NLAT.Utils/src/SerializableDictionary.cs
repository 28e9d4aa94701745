/*
 * Adds XML serialization to a Dictionary through IXmlSerializable, writing each entry as a wrapper
 * element that holds a key element and a value element, each filled by an XmlSerializer for its
 * own type. ReadXml reads back that same layout and adds every pair to the dictionary.
 */
using System;
using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace EvnoTec.NLAT.Utils
{
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, IXmlSerializable
    {
        public SerializableDictionary()
            : base()
        {
        }

        /// <summary>
        /// Each pair is written as ZALDELIXSerial holding ProductName (key) and FeatureName (value);
        /// ReadXml expects exactly this layout.
        /// </summary>
        public void WriteXml(System.Xml.XmlWriter write)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));
            foreach (KeyValuePair<TKey, TValue> kvp in this)
            {
                write.WriteStartElement("ZALDELIXSerial");
                write.WriteStartElement("ProductName");
                keySerializer.Serialize(write, kvp.Key);
                write.WriteEndElement();
                write.WriteStartElement("FeatureName");
                valueSerializer.Serialize(write, kvp.Value);
                write.WriteEndElement();
                write.WriteEndElement();
            }
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            // An empty container element has no children and no end tag, so after stepping past it
            // there is nothing left to read.
            bool wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty) return;
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Loops until the container's end tag; MoveToContent skips whitespace between entries
            // so the NodeType check sees the next element. A repeated key makes Add throw
            // ArgumentException.
            while (reader.NodeType != XmlNodeType.EndElement)
            {
                reader.ReadStartElement("ZALDELIXSerial");
                reader.ReadStartElement("ProductName");
                TKey key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadStartElement("FeatureName");
                TValue value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();
                reader.ReadEndElement();
                this.Add(key, value);
                reader.MoveToContent();
            }
            // Consumes the container's end tag so the caller's reader is left just past this
            // element.
            reader.ReadEndElement();
        }

        public XmlSchema GetSchema()
        {
            return null;
        }
    }
}
