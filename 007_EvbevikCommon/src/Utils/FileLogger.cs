/*
 * Logger that appends each message as one line to the file at the constructor's path, prefixed by
 * local time (HH:mm:ss.fff) and a tab, bypassing the base queue and event.
 */
using System;
using System.IO;

namespace Evbevik.Common.Utils
{
    public class FileLogger : Logger
    {
        private string path;

        public FileLogger(string path)
        {
            this.path = path;
        }

        public override void Write(string message)
        {
            string msg =  DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + message;
            File.AppendAllLines(path, new string[] { msg });
        }
    }
}
