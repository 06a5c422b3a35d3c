/*
 * A replaceable clock; Today takes its date from Now.
 */
namespace MQExplorer.Utils
{
    using System;

    public static class SystemTime
    {
        public static Func<DateTime> Now = () => DateTime.Now;

        public static DateTime Today() => Now().Date;
    }
}
