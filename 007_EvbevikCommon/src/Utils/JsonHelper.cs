/*
 * Serializes values to compact JSON, with byte arrays as UTF-8 text, and parses JSON into plain
 * nested Dictionary, List and primitive values rather than JToken objects.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.Common.Utils
{
    public static class JsonHelper
    {
        public static string ConvertToJSON(this object value)
        {
            // Null gives an empty string, not "null".
            if (value == null)
            {
                return "";
            }
            return JsonConvert.SerializeObject(value, Formatting.None, new JsonConverter[] { new JsonConverterForRMQHeaders() });
        }

        public static object GetObjectFromJSON(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }
            // Invalid JSON throws from JToken.Parse; strings that came from byte arrays stay
            // strings after parsing.
            return JsonHelper.ToObject(JToken.Parse(text));
        }

        public static Dictionary<string, object> GetDictionaryFromJSON(string text)
        {
            var result = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(text))
            {
                return result;
            }

            // JSON that is not an object, such as "[1,2]", yields the empty dictionary rather than
            // null.
            return (JsonHelper.ToObject(JToken.Parse(text)) as Dictionary<string, object>) ?? result;
        }

        private static object ToObject(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return token.Children<JProperty>().ToDictionary(prop => prop.Name, prop => ToObject(prop.Value));
                case JTokenType.Array:
                    return token.Select(ToObject).ToList();
                default:
                    // Primitive tokens give their raw value, and a JSON null gives null.
                    return ((JValue)token).Value;
            }
        }
    }
}
