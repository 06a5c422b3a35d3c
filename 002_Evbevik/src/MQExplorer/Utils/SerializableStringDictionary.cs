/*
 * A string-to-string dictionary that also serves as view settings, with null-returning lookups and
 * a copy method.
 */
namespace MQExplorer.Utils
{
    using Evbevik.Common.Utils;
    using Evbevik.Plugin;

    public class SerializableStringDictionary : SerializableDictionary<string, string>, IViewSettings
    {
        /// <summary>
        /// TryGetValue leaves value null when the key is absent, so a missing key returns null
        /// instead of throwing.
        /// </summary>
        public string GetString(string key)
        {
            string value;
            this.TryGetValue(key, out value);
            return value;
        }

        public void SetString(string key, string value)
        {
            this[key] = value;
        }

        /// <summary>
        /// Copies each entry into a new dictionary. Strings are immutable, so the copy is
        /// independent of the original.
        /// </summary>
        public SerializableStringDictionary Clone()
        {
            SerializableStringDictionary copy = new SerializableStringDictionary();
            foreach (string key in Keys)
            {
                copy[key] = this[key];
            }
            return copy;
        }
    }
}
