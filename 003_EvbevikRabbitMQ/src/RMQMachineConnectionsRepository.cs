/*
 * Keeps one process-wide RMQConnectionRepository per machine, found by Equals on the machine and
 * created on first request. It also closes the connections of machines that are no longer open and
 * drops their repositories. GetForMachine and CloseUnusedConnections both lock the list.
 */
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.RabbitMQ.Projects;

namespace Evbevik.RabbitMQ
{
    public static class RMQMachineConnectionsRepository
    {
        private static List<RMQConnectionRepository> AllMachines = new();

        public static RMQConnectionRepository GetForMachine(RMQMachineItem machine)
        {
            lock (AllMachines)
            {
                foreach (var cr in AllMachines)
                {
                    if (machine.Equals(cr.Machine))
                    {
                        return cr;
                    }
                }

                var newConnRepo = new RMQConnectionRepository(machine);
                AllMachines.Add(newConnRepo);
                return newConnRepo;
            }
        }

        public static void CloseUnusedConnections(List<MachineItem> openedMachines)
        {
            lock (AllMachines)
            {
                int i = 0;
                // The index only advances when an entry is kept, because RemoveAt shifts the next
                // entry into slot i; with [A, B, C] and only B open, A and C are closed and
                // removed, and [B] remains.
                while (i < AllMachines.Count)
                {
                    var cr = AllMachines[i];
                    if (!openedMachines.Contains(cr.Machine))
                    {
                        cr.CloseAll();
                        AllMachines.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }
                }
            }
        }


        public static string DebugStatus
        {
            get
            {
                string ss = "";
                foreach (var cr in AllMachines)
                {
                    ss = ss + cr.DebugStatus + ";";
                }
                return ss;
            }
        }


    }
}
