/*
 * Turns header-style values into displayable form and splits multi-line text into non-empty lines.
 */
using System.Collections;
using System.Text;

namespace Evbevik.Common.Utils
{
    public static class CustomValueHelper
    {
        public static object ConvertCollectionsToString(object value)
        {
            // Null becomes "", byte arrays UTF-8 text, lists and dictionaries JSON; any other
            // value is returned as is, not as a string.
            if (value == null)
            {
                return "";
            }
            if (value is byte[])
            {
                return EncodingUtil.UTF8WithoutBOM.GetString((byte[])value);
            }
            else if (value is IList || value is IDictionary)
            {
                return JsonHelper.ConvertToJSON(value);
            }
            else
            {
                return value;
            }
        }

        public static string[] GetSeparateLines(string lines)
        {
            // Drops carriage returns, splits on newlines and discards empty entries; example
            // "a\r\n\r\nb" gives "a" and "b". The input must not be null.
            return lines.Replace("\r", "").Split(new string[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
