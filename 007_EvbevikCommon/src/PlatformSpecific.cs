/*
 * Reports whether the process runs on Windows, asking the runtime on every read.
 */
using System.Runtime.InteropServices;

namespace Evbevik.Common
{
    public class PlatformSpecific
    {
        public static bool IsWindows
        {
            get
            {
                return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            }
        }
    }
}
