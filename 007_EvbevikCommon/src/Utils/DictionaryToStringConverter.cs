using System.Collections.Generic;
using System.Linq;

namespace Evbevik.Common.Utils
{
    public static class DictionaryToStringConverter
    {
        /// <summary>
        /// Produces "key=value" pairs joined by the separator, for example "a=1; b=x". A null
        /// dictionary gives "".
        /// </summary>
        public static string Convert(Dictionary<string, object> dict, string separator = "; ")
        {
            if (dict == null)
            {
                return "";
            }
            return string.Join(separator, dict.Keys.Select((k) => { return k + "=" + CustomValueHelper.ConvertCollectionsToString(dict[k]); }));
        }
    }
}
