using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Services.Queueing;
using MQExplorer.Utils;

namespace Evbevik.MSMQ.Services
{
    /// <summary>
    /// Loads an MSMQ machine through its queueing service (direct or through the remote agent) and
    /// builds its tree: private, public, outgoing and system queues, each user queue with its
    /// journal and subqueues below it.
    /// </summary>
    public class MSMQBrokerService : IBrokerService
    {
        private readonly MSMQMachineItem machine;
        private readonly IMSMQQueueingService service;

        public MSMQBrokerService(MSMQMachineItem machine, IMSMQQueueingService service)
        {
            this.machine = machine;
            this.service = service;
        }

        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // The result is stored on the machine because GetQueuesTree reads it back from there.
            // This must run before the tree is built.
            machine.LoadedMachine = service.GetMachineQueues(machine, worker);
            return machine.LoadedMachine;
        }

        public TreeItem GetQueuesTree(bool showNonWritableQueues)
        {
            var loaded = machine.MSMQLoadedMachine;
            var tree = TreeItem.CreateForMachine(machine);
            // Private queues of a remote machine get their own type.
            AddGroup(tree, "Private queues", machine.IsRemote ? QueueType.RemotePrivate : QueueType.Private, loaded.PrivateQueues);
            AddGroup(tree, "Public queues", QueueType.Public, loaded.PublicQueues);
            // The outgoing group only appears when the machine reports outgoing queues as
            // available.
            if (machine.AreOutgoingQueuesAvailable)
            {
                AddGroup(tree, "Outgoing queues", QueueType.Outgoing, loaded.OutgoingQueues);
            }
            // System queues are not writable, so they appear only on request.
            if (showNonWritableQueues)
            {
                AddGroup(tree, "System queues", QueueType.System, loaded.SystemQueues);
            }
            return tree;
        }

        private void AddGroup(TreeItem tree, string name, QueueType queueType, QueueDataInfo[] queues)
        {
            // A null list leaves the group out of the tree. An empty list still adds an empty
            // folder.
            if (queues == null)
            {
                return;
            }
            var group = TreeItem.CreateForQueueingGroup(name, machine, QueueIcon.Folder, queueType);
            foreach (var queue in queues)
            {
                var item = TreeItem.CreateForQueue(queue);
                if (queue is UserQueueDataInfo userQueue)
                {
                    // A user queue's journal always comes first, then its subqueues. Null
                    // subqueues add nothing.
                    item.Add(TreeItem.CreateForQueue(userQueue.Journal));
                    item.AddRange((userQueue.SubQueues ?? new QueueDataInfo[0]).Select(TreeItem.CreateForQueue));
                }
                group.Add(item);
            }
            tree.Add(group);
        }

        public TreeItem GetSchemaCompareTree()
        {
            throw new NotSupportedException("MSMQ has no schema export.");
        }

        public TreeItem LoadTreeItem(IWorker worker, TreeItem treeItem, bool showNonWritableQueues, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // treeItem is not used: the whole machine is reloaded and its full tree rebuilt.
            LoadMachine(worker, isAutoRefresh, selectedQueue);
            return GetQueuesTree(showNonWritableQueues);
        }

        public Task DeleteQueueAsync(QueueDataInfo queue)
        {
            // The service calls block, so the async members run them on the thread pool.
            return Task.Run(() => service.DeleteQueue(queue));
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, IWorker worker)
        {
            return Task.Run(() => service.LoadMultiQueueProperties(queues, worker));
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, List<DisplayableField> fields, IWorker worker)
        {
            // The field list is not used, so all properties are loaded.
            return LoadMultiQueuePropertiesAsync(queues, worker);
        }
    }
}
