/*
 * A string-to-string dictionary exposed through IViewSettings. It offers lookups that return null
 * for a missing key, plain overwriting sets, and a copy.
 */
using Evbevik.Common.Utils;
using Evbevik.Plugin;

namespace Evbevik.GUI.Shared.Utils
{
    public class SerializableStringDictionary : SerializableDictionary<string, string>, IViewSettings
    {
        public string GetString(string key)
        {
            // A missing key yields null, the default for string, instead of throwing.
            TryGetValue(key, out string value);
            return value;
        }

        public void SetString(string key, string value)
        {
            this[key] = value;
        }

        /// <summary>
        /// Copies only the entries. Strings are immutable, so the copy can change without affecting
        /// the original.
        /// </summary>
        public SerializableStringDictionary Clone()
        {
            var result = new SerializableStringDictionary();
            foreach (var key in Keys)
            {
                result[key] = this[key];
            }
            return result;
        }
    }
}
