/*
 * Turns TimeSpans into short text for labels and grid cells. Each public method first handles its
 * own sentinel value, shown as "Unlimited" or "-". It then picks the coarsest format that fits,
 * checking from days down to fractions of a second.
 */
using System;

namespace Evbevik.GUI.Shared.Utils
{
    public static class TimeSpanFormatter
    {
        private const string HoursMinutesFormat = @"hh\:mm\:ss";
        private const string SecondsAndMsFormat = @"s\.ff\s";

        /// <summary>
        /// The caller chooses which value means "no limit", since different settings use different
        /// sentinels.
        /// </summary>
        public static string FormatForLabels(TimeSpan timeSpan, TimeSpan infinite)
        {
            if (timeSpan == infinite)
            {
                return "Unlimited";
            }
            return GetForLabels(timeSpan);
        }

        private static string GetForLabels(TimeSpan timeSpan)
        {
            if (timeSpan.Days > 0)
            {
                // Minutes and seconds are dropped at this range. Example: 2 d 3 h 40 m gives "2d
                // 3h".
                return string.Format("{0}d {1}h", timeSpan.Days, timeSpan.Hours);
            }
            if (timeSpan.TotalHours >= 1)
            {
                // Example: 1 h 5 m gives "01:05:00".
                return timeSpan.ToString(HoursMinutesFormat);
            }
            if (timeSpan.Seconds == 0)
            {
                // Any span under an hour whose seconds part is zero ends up here. Example: 5 min 0
                // s gives "5 min".
                return string.Format("{0} min", timeSpan.Minutes);
            }
            if (timeSpan.Minutes == 0)
            {
                // Example: 45 s gives "45s".
                return string.Format("{0}s", timeSpan.Seconds);
            }
            if (timeSpan.TotalMinutes >= 1)
            {
                // Example: 2 min 30 s gives "2 min 30s".
                return string.Format("{0} min {1}s", timeSpan.Minutes, timeSpan.Seconds);
            }
            if (timeSpan.Seconds == 0 && timeSpan.Milliseconds == 0)
            {
                return "0s";
            }
            return timeSpan.ToString(SecondsAndMsFormat);
        }

        public static string FormatForGrid(TimeSpan timeSpan)
        {
            if (timeSpan == TimeSpan.MaxValue)
            {
                return "-";
            }
            return GetForGrid(timeSpan);
        }

        private static string GetForGrid(TimeSpan timeSpan)
        {
            if (timeSpan.Days > 0)
            {
                return string.Format("{0}d {1}h", timeSpan.Days, timeSpan.Hours);
            }

            // Unlike the label format, anything from one minute up uses clock form. Example: 90 s
            // gives "00:01:30".
            if (timeSpan.TotalMinutes >= 1)
            {
                return timeSpan.ToString(HoursMinutesFormat);
            }

            if (timeSpan.Seconds == 0 && timeSpan.Milliseconds == 0)
            {
                return "0s";
            }
            // Example: 1.5 s gives "1.50s".
            return timeSpan.ToString(SecondsAndMsFormat);
        }
    }
}
