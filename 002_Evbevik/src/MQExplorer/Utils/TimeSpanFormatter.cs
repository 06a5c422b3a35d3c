/*
 * Formats durations as short text for labels and grid cells, printing a sentinel value as
 * "Unlimited" or "-".
 */
namespace MQExplorer.Utils
{
    using System;

    public static class TimeSpanFormatter
    {
        /// <summary>
        /// Only an exact match with the caller's infinite value prints "Unlimited".
        /// </summary>
        public static string FormatForLabels(TimeSpan timeSpan, TimeSpan infinite)
        {
            if (timeSpan == infinite)
            {
                return "Unlimited";
            }

            return GetForLabels(timeSpan);
        }

        /// <summary>
        /// Checks run in order, and the first match wins. For example, 1 day 2 hours gives "1d 2h"
        /// and 1.5 hours gives "01:30:00". Five whole minutes give "5 min", 45 seconds give "45s",
        /// and 90 seconds give "1 min 30s".
        /// </summary>
        private static string GetForLabels(TimeSpan timeSpan)
        {
            if (timeSpan.Days > 0)
            {
                return string.Format("{0}d {1}h", timeSpan.Days, timeSpan.Hours);
            }

            if (timeSpan.TotalHours >= 1)
            {
                return timeSpan.ToString("hh\\:mm\\:ss");
            }

            if (timeSpan.Seconds == 0)
            {
                return string.Format("{0} min", timeSpan.Minutes);
            }

            if (timeSpan.Minutes == 0)
            {
                return string.Format("{0}s", timeSpan.Seconds);
            }

            if (timeSpan.TotalMinutes >= 1)
            {
                return string.Format("{0} min {1}s", timeSpan.Minutes, timeSpan.Seconds);
            }

            if (timeSpan.Seconds == 0 && timeSpan.Milliseconds == 0)
            {
                return "0s";
            }

            return timeSpan.ToString("s\\.ff\\s");
        }

        public static string FormatForGrid(TimeSpan timeSpan)
        {
            // The grid always uses TimeSpan.MaxValue as its sentinel.
            if (timeSpan == TimeSpan.MaxValue)
            {
                return "-";
            }

            return GetForGrid(timeSpan);
        }

        /// <summary>
        /// Anything of a minute or more but under a day is shown as a clock, so 90 seconds gives
        /// "00:01:30". Below a minute, 2.5 seconds gives "2.50s", and zero gives "0s".
        /// </summary>
        private static string GetForGrid(TimeSpan timeSpan)
        {
            if (timeSpan.Days > 0)
            {
                return string.Format("{0}d {1}h", timeSpan.Days, timeSpan.Hours);
            }

            if (timeSpan.TotalMinutes >= 1)
            {
                return timeSpan.ToString("hh\\:mm\\:ss");
            }

            if (timeSpan.Seconds == 0 && timeSpan.Milliseconds == 0)
            {
                return "0s";
            }

            return timeSpan.ToString("s\\.ff\\s");
        }
    }
}
