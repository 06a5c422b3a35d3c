using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Evbevik.Common;

namespace Evbevik.MSMQ.Utils
{
    /// <summary>
    /// Runs the calling thread as another Windows account (LogonUser with interactive logon) from
    /// construction until Dispose. Other platforms have no Windows logon, so it refuses there.
    /// </summary>
    public class ImpersonatedUser : IDisposable
    {
        /// <summary>
        /// Win32 logon type and provider values passed to LogonUser.
        /// </summary>
        private const int LOGON32_LOGON_INTERACTIVE = 2;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        private IntPtr token;
        private WindowsImpersonationContext context;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        public ImpersonatedUser(string user, string domain, string password)
        {
            // Checked before any P/Invoke, because advapi32 exists only on Windows.
            if (!PlatformSpecific.IsWindows)
            {
                throw new PlatformNotSupportedException("Connecting to MSMQ as another user needs a Windows logon.");
            }
            // SetLastError on the import is what lets GetLastWin32Error report why the logon
            // failed. On failure nothing is impersonated.
            if (!LogonUser(user, domain, password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, out token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Impersonation covers only the calling thread, so Dispose belongs on that same
            // thread.
            context = new WindowsIdentity(token).Impersonate();
        }

        public void Dispose()
        {
            // Undo comes before the token is closed. A second Dispose does nothing.
            context?.Undo();
            context = null;
            if (token != IntPtr.Zero)
            {
                CloseHandle(token);
                token = IntPtr.Zero;
            }
        }
    }
}
