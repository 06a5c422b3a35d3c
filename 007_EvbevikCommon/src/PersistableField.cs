/*
 * Holds a field's storable form for XML. Name, size and kind are written as attributes. Free
 * string options go in a dictionary that is created only when the first option is set.
 */
using System;
using System.Xml.Serialization;
using Evbevik.Common.Utils;

namespace Evbevik.Common
{
	[Serializable]
    [SerializableExtraType(typeof(Utils.SerializableDictionary<string, string>))]
    public class PersistableField
	{
        [XmlAttribute]
        public string Name;
        [XmlAttribute]
		public int Size;
        [XmlAttribute]
		public DisplayableFieldType FieldType;
		public SerializableDictionary<string, string> OptionalParams;

		public PersistableField() { }

		public PersistableField(string name, int size, DisplayableFieldType fieldType)
		{
			Name = name;
			Size = size;
			FieldType = fieldType;
		}

	    /// <summary>
	    /// Copies only Name, Size and FieldType, so the copy starts without OptionalParams.
	    /// </summary>
	    public PersistableField Clone()
	    {
	        return new PersistableField(Name, Size, FieldType);
	    }

        public string this[string key]
        {
            // Reading a key that was never set, or any key before options exist, gives null
            // instead of throwing.
            get { return OptionalParams != null && OptionalParams.ContainsKey(key) ? OptionalParams[key] : null; }
            set
            {
                if (OptionalParams == null)
                    OptionalParams = new SerializableDictionary<string, string>();
                OptionalParams[key] = value;
            }
        }
    }
}
