/*
 * Walks every loaded assembly in full-name order, reading its file location, file version and
 * size; an exception for any one assembly, such as one without a file on disk, is swallowed and
 * the walk continues.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Evbevik.Common.Utils
{
    public static class DebugUtil
    {
        public static void DumpLoadedAssemblies(string txt)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().OrderBy((a) => { return a.FullName; }))
            {
                try
                {
                    var location = assembly.Location;
                    var version = FileVersionInfo.GetVersionInfo(location).FileVersion;
                    var size = new FileInfo(location).Length;
                }
                catch
                {
                }
            }
        }
    }
}
