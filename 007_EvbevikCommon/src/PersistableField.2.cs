/*
 * Saved form of a displayable column. It stores name, width and kind as XML attributes, plus a
 * string dictionary of optional parameters that is created only when the first parameter is
 * written.
 */
using System;
using System.Xml.Serialization;
using Evbevik.Common.Utils;

namespace Evbevik.Common
{
    [Serializable]
    [SerializableExtraType(typeof(SerializableDictionary<string, string>))]
    public class PersistableField
    {
        [XmlAttribute] public string Name;
        [XmlAttribute] public int Size;
        [XmlAttribute] public DisplayableFieldType FieldType;
        public SerializableDictionary<string, string> OptionalParams;

        public PersistableField()
        {
        }

        public PersistableField(string name, int size, DisplayableFieldType fieldType)
        {
            Name = name;
            Size = size;
            FieldType = fieldType;
        }

        public PersistableField Clone()
        {
            // Copies only Name, Size and FieldType, so the copy starts with no optional
            // parameters.
            return new PersistableField(Name, Size, FieldType);
        }

        /// <summary>
        /// Indexer to get or set optional parameters
        /// </summary>
        public string this[string key]
        {
            get
            {
                // A missing dictionary and a missing key both read as null, so callers can test
                // for null instead of catching exceptions.
                return OptionalParams != null && OptionalParams.ContainsKey(key) ? OptionalParams[key] : null;
            }
            set
            {
                if (OptionalParams == null)
                    OptionalParams = new SerializableDictionary<string, string>();
                OptionalParams[key] = value;
            }
        }
    }
}
