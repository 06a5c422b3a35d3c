using System.Text;

namespace Evbevik.Common.Utils
{
    public static class EncodingUtil
    {
        /// <summary>
        /// No byte order mark is written, so encoded header values hold only the text bytes.
        /// </summary>
        public static Encoding UTF8WithoutBOM = new UTF8Encoding(false);
    }
}
