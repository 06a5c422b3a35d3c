/*
 * Renders string-keyed dictionaries as "key=value" pairs joined by a separator, each value made
 * displayable by CustomValueHelper.
 */
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.Common.Utils
{
    public static class DictionaryToStringConverter
    {
        public static string Convert(Dictionary<string, object> dict, string separator = "; ")
        {
            // Null gives ""; example {a: 1, b: null} gives "a=1; b=" with the default separator.
            if (dict == null)
            {
                return "";
            }
            return string.Join(separator, dict.Keys.Select((k) => { return k + "=" + CustomValueHelper.ConvertCollectionsToString(dict[k]); }));
        }
    }
}

namespace Evbevik.Common.Utils
{
    public static class DictionaryToStringConverter<TValue>
    {
        /// <summary>
        /// The same "key=value" text for any dictionary whose keys are strings.
        /// </summary>
        public static string Convert(IEnumerable<KeyValuePair<string, TValue>> dict, string separator = "; ")
        {
            // Null also gives "" here, and pairs keep the sequence's own order, so any
            // string-keyed pair sequence works.
            if (dict == null)
            {
                return "";
            }
            return string.Join(separator, dict.Select((pair) => { return pair.Key + "=" + CustomValueHelper.ConvertCollectionsToString(pair.Value); }));
        }
    }
}
