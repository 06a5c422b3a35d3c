/*
 * Parses a JSON token's string text into an enum value of T, ignoring case.
 */
using Newtonsoft.Json.Linq;
using System;

namespace Evbevik.Common.Utils
{
    public class EnumUtil
    {
        public static T Parse<T>(JToken value)
        {
            return (T)Enum.Parse(typeof(T), (string)value, true);
        }
    }
}
