/*
 * Formatter for megabyte values shown as gigabytes: PrepareValue divides by 1024 and rounds up, so
 * 1500 → 1.46 → 2, and Format renders that double as "2 GB". Unconvertible inputs return
 * unchanged, and non-double values print via Convert.ToString.
 */
using System;

namespace Evbevik.Common.Utils
{
    public class KilobyteFormatterFromMBToGB : IDisplayableFieldFormatter
    {
        public object PrepareValue(object value)
        {
            try
            {
                return Math.Ceiling(Convert.ToDouble(value) / 1024);
            }
            catch
            {
                return value;
            }
        }

        public string Format(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            try
            {
                var realValue = (double)value;
                return realValue.ToString("0 GB");
            }
            catch
            {
                return Convert.ToString(value);
            }
        }
    }
}
