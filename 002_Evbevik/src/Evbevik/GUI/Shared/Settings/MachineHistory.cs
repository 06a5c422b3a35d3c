/*
 * Keeps a most-recent-first list of machine connections, at most HISTORY_LENGTH long and
 * serialized as the MachineItems XML array. AddMachine moves a machine to the front, dropping
 * duplicates and the oldest entries, and TakeObjectsFromProject swaps entries for the equal
 * instances a project holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Evbevik.Common;
using Evbevik.Common.Projects;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;

namespace Evbevik.GUI.Shared.Settings
{
    public class MachineHistory
    {
        public const int HISTORY_LENGTH = 10;

        [XmlArray(ElementName = "MachineItems")]
        public List<MachineItem> Machines = new List<MachineItem>();

        public IEnumerable<MachineItem> GetMachinesForMessagingSystem(MessagingSystemType messagingSystemType)
        {
            // Returns a list copy, so later changes to the history do not affect it.
            return Machines.Where(machine => machine.MessagingSystemType == messagingSystemType).ToList();
        }

        public void AddMachine(MachineItem newMachine)
        {
            Machines.Remove(newMachine);
            
            foreach (MachineItem machine in Machines)
            {
                if (machine.IsConnectionToSameMachine(newMachine))
                {
                    // Only the first entry for the same machine is removed; the break leaves the
                    // loop before the enumerator reads the changed list.
                    Machines.Remove(machine);
                    break;
                }
            }

            // After trimming and the insert, the count is at most 10; for example, 10 entries lose
            // the last one and end as 10 again.
            while (Machines.Count >= HISTORY_LENGTH)
                Machines.RemoveAt(Machines.Count - 1); 

            Machines.Insert(0, newMachine);
        }

        public void ReplaceMachine(MachineItem oldMachine, MachineItem newMachine)
        {
            int index = Machines.IndexOf(oldMachine);

            if (index != -1)
                Machines[index] = newMachine;
        }
        
        public void RemoveMachine(MachineItem machine)
        {
            Machines.Remove(machine);
        }

        public void TakeObjectsFromProject(ProjectGroup project)
        {
            var projectMachines = project.GetAllMachines().ToList();

            for (int i = 0; i < Machines.Count; ++i)
            {
                // Entries with no equal project machine are kept as they are.
                var projectMachine = projectMachines.FirstOrDefault(m => m.Equals(Machines[i]));
                if (projectMachine != null)
                    Machines[i] = projectMachine;
            }
        }
    }
}
