using System;

namespace Evbevik.Common.Utils.Extensions
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// Пытается спарсить строку как дату
        /// </summary>
        /// <param name="text"></param>
        /// <returns>
        /// Если не получилось, вернет null
        /// </returns>
        public static Nullable<DateTime> TryParse(this string text)
        {
            DateTime dt;

            // Parses with the current culture; a null, empty or unparsable string gives null
            // instead of throwing.
            if (DateTime.TryParse(text, out dt))
            {
                return dt;
            }

            return null;
        }
    }
}
