/*
 * Keeps the newest 1000 timestamped messages in memory and raises TextAddedEvent for each one.
 * Debug, Info, Error and the exception overload all format their text and finish in the virtual
 * Write(string). A subclass that overrides Write therefore redirects all of this output, including
 * exception reports.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Evbevik.Common.Utils
{
    public class Logger : Evbevik.Common.Utils.ILogger
    {
        /// <summary>
        /// Also the queue's initial capacity. Once 1000 entries are held, each Write drops the
        /// oldest before adding, so the count never exceeds 1000.
        /// </summary>
        const int MAX_LOG_SIZE = 1000;
        /// <summary>
        /// Handlers get the timestamped text and run synchronously inside Write.
        /// </summary>
        public EventHandler<LogTextEventArgs> TextAddedEvent;
        private Queue<string> log = new Queue<string>(MAX_LOG_SIZE);

        protected Logger() {}

        public static void InitLogFactory()
        {
            LogFactory.Instance = new Logger();
        }

        public virtual void Write(string message)
        {                                         
            if (log.Count >= MAX_LOG_SIZE)
            {
                log.Dequeue();
            }
            string msg = DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + message;
            log.Enqueue(msg);
            if (TextAddedEvent != null)
                TextAddedEvent(this, new LogTextEventArgs() {Text = msg});
        }

        /// <summary>
        /// Returns a copy, oldest first; later writes do not change the returned array.
        /// </summary>
        public string[] GetText()
        {
            return log.ToArray();
        }

        
        /// <summary>
        /// Builds a report from the formatted description. For a non-null exception it appends the
        /// MSMQ error code, an IDescriptionableException's Description and the full exception text
        /// after a blank line. It then passes the report to the virtual Write.
        /// </summary>
        public void Write(string errorDescription, Exception exception, params object[] descriptionParams)
        {
            var sb = new StringBuilder();
            sb.Append(GetMessage(errorDescription, descriptionParams));

            string lb = Environment.NewLine;
            string description = sb.ToString();

            if (exception != null)
                sb.Append(lb + lb).Append("Error: ").Append(exception.Message);

            if (exception != null)
            {
                if (exception.GetType().Name == "MessageQueueException")
                {
                    try
                    {
                      // Any failure while reading this field is swallowed, so the report is still
                      // written without the code; a code of 255 prints as 0xFF.
                      int errorCode = (int)ReflectionUtil.GetField(exception, "nativeErrorCode");
                      description += lb + "MSMQ error code: 0x" + errorCode.ToString("X");
                    }
                    catch
                    {
                    }
                }
                var descrEx = exception as IDescriptionableException;
                if (descrEx != null)
                {
                    description += lb + descrEx.Description;
                }

                // Exception's ToString includes its type, message, inner exceptions and stack
                // trace.
                description += lb + lb + "StackTrace: " + lb + exception;
            }

            Write(description);
        }

        public void Debug(string message, params object[] args)
        {
            Write(GetMessage(message, args));
        }

        public void Info(string message, params object[] args)
        {
            Write(GetMessage(message, args));
        }

        public void Error(string message, params object[] args)
        {
            Write(GetMessage(message, args));
        }

        /// <summary>
        /// Returns the raw template when string.Format throws, e.g. on "{x}" or more placeholders
        /// than args, so a bad format never stops logging.
        /// </summary>
        private string GetMessage(string message, params object[] args)
        {
            try
            {
                return string.Format(message, args);
            }
            catch
            {
                return message;
            }
        }

        public void Error(string errorDescription, Exception exception, params object[] args)
        {
            Write(errorDescription, exception, args);
        }

        /// <summary>
        /// Empties only the in-memory queue; no event is raised.
        /// </summary>
        public void Clear()
        {
            log.Clear();
        }
    }

    public class LogTextEventArgs : EventArgs
    {
        public string Text;
    }
}
