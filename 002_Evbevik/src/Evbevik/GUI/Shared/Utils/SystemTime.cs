/*
 * Wraps the clock in a replaceable delegate, so date-based code such as trial-day counting can run
 * against a substituted Now.
 */
using System;

namespace Evbevik.GUI.Shared.Utils
{
    public static class SystemTime
    {
        public static Func<DateTime> Now = ()=> DateTime.Now;

        public static DateTime Today()
        {
            return Now().Date;
        }
    }
}
