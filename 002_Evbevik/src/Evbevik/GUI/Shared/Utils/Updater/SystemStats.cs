/*
 * A serializable snapshot of the running environment. It records product display name, version,
 * runtime and OS descriptions, and the distinct messaging-system types among the connected
 * machines.
 */
using Evbevik.Common;
using Evbevik.GUI.Settings;
using MessageProxyLib.MQ;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Evbevik.GUI.Shared.Utils.Updater
{
    [Serializable]
    public class SystemStats
    {
        public string Product { get; set; }
        public string Version { get; set; }
        public string DotNet { get; set; }
        public string OS { get; set; }
        public string[] QueuingSystems { get; set; }

        public SystemStats(IEnumerable<MachineItem> allMachines)
        {
            Product = FeaturesManager.Instance.VersionDisplayNameWithAlphaBeta;
            Version = VersionProvider.VersionString;
            DotNet = RuntimeInformation.FrameworkDescription;
            OS = RuntimeInformation.OSDescription + "/" + RuntimeInformation.OSArchitecture;
            // With a null machine list, QueuingSystems stays null rather than becoming an empty
            // array.
            if (allMachines != null)
            {
                var machineTypes = allMachines.Select(m => m.MessagingSystemType);
                // Each messaging type is listed once, however many machines use it.
                QueuingSystems = machineTypes.Distinct().Select(s => s.ToString()).ToArray();
            }
        }
    }
}
