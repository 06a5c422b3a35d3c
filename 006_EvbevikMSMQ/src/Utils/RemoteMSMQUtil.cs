/*
 * Tells whether a machine name points at another computer by comparing it, case-insensitively,
 * with this machine's local names. The host name and fully qualified name are computed once, when
 * the class is first used.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.NetworkInformation;

namespace Evbevik.MSMQ.Utils
{
    public static class RemoteMSMQUtil
    {
        private static string fqdn = GetFQDN();
        private static string thisMachineName = Environment.MachineName;

        public static bool IsRemoteMachine(string machineName)
        {
            var comparer = CaseInsensitiveComparer.Default;

            // A match on any local alias means local. Any other form, such as one of this host's
            // own network addresses, is reported as remote.
            return machineName != "." &&
                comparer.Compare(machineName, thisMachineName) != 0 &&
                comparer.Compare(machineName, fqdn) != 0 &&
                comparer.Compare(machineName, "127.0.0.1") != 0 &&
                comparer.Compare(machineName, "localhost") != 0;
        }

        private static string GetFQDN()
        {
            var domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            var computerName = Dns.GetHostName();

            // Example: host "srv1" in domain "corp.local" gives "srv1.corp.local". A host name
            // already ending in ".corp.local" is kept unchanged.
            domainName = "." + domainName;
            if (!computerName.EndsWith(domainName))
            {
                computerName += domainName;
            }

            return computerName;
        }
    }
}
