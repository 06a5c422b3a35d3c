using System;
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
 
namespace Evbevik.Common.Utils
{
    /// <summary>
    /// Writes a string-keyed dictionary as a JSON array of DictionaryItem entries rather than a
    /// JSON object, and reads that array back into a dictionary.
    /// </summary>
    public class HeadersJsonConverter : JsonConverter
    {
        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>
        ///   <c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.
        /// </returns>
        public override bool CanConvert(Type objectType)
        {
            // Matches Dictionary<string, object> and its subclasses only, not other IDictionary
            // implementations.
            return typeof(Dictionary<string, object>).IsAssignableFrom(objectType);
        }
 
        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="T:Newtonsoft.Json.JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer"></param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var dictionary = value as Dictionary<string, object>;
            var list = new BindingList<DictionaryItem>();
 
            // A null or non-matching value still produces an empty array, never JSON null.
            if (dictionary != null)
                foreach (KeyValuePair<string, object> keyValuePair in dictionary)
                {
                    list.Add(DictionaryGridMapper.GetDictionaryItem(keyValuePair.Key, keyValuePair.Value));
                }
 
            serializer.Serialize(writer, list);
        }
 
        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="T:Newtonsoft.Json.JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer"></param>
        /// <returns>The object value.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields an empty list, so the result is an empty dictionary.
            var list = new BindingList<DictionaryItem>(serializer.Deserialize<List<DictionaryItem>>(reader) ?? new List<DictionaryItem>());
            var existingDictionary = existingValue as IDictionary<string, object>;
 
            // Fills the instance the caller already holds, so other references to it see the read
            // values.
            if (existingDictionary != null)
            {
                DictionaryGridMapper.SetDictionaryFromList(existingDictionary, list);
                return existingDictionary;
            }
 
            var dictionary = new Dictionary<string, object>();
            DictionaryGridMapper.SetDictionaryFromList(dictionary, list);
            return dictionary;
        }
    }
}
