/*
 * Filters a project's machines by messaging system; the query is lazy, so it reads
 * project.GetAllMachines() again each time the result is enumerated.
 */
using System.Collections.Generic;
using System.Linq;
using Evbevik.Common;
using Evbevik.Common.Projects;
using MessageProxyLib.MQ;

namespace Evbevik.GUI.Shared.Settings
{
    public class MachineHistoryService
    {
        public static IEnumerable<MachineItem> GetMachinesForMessagingSystem(ProjectGroup project, MessagingSystemType messagingSystemType)
        {
            return project.GetAllMachines().Where(m => m.MessagingSystemType == messagingSystemType);
        }
    }
}
