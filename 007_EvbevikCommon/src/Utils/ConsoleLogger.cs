/*
 * Logger subclass whose Write prints each message unchanged to the console, skipping the base
 * timestamped queue and event; InitLogFactory installs a new instance as LogFactory.Instance.
 */
using System;

namespace Evbevik.Common.Utils
{
    public class ConsoleLogger : Logger
    {
        protected ConsoleLogger() { }

        public static new void InitLogFactory()
        {
            LogFactory.Instance = new ConsoleLogger();
        }

        public override void Write(string message)
        {
            Console.WriteLine(message);
        }
    }
}
