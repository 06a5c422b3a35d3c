/*
 * Connects the common broker interface to Kafka for one cluster. Loading fetches topics and
 * partitions through KafMachineLoader, and KafTreeItemMapper builds the tree from that result.
 * LoadTreeItem runs both in that order, since the mapper reads the load result stored on the
 * machine. Queue properties are not fetched again; the given array is returned as is.
 */
using Evbevik.Common;
using Evbevik.Common.Services;
using MQExplorer.Utils;
using System.Collections.Generic;

namespace Evbevik.Kafka.Services
{
    public partial class KafClusterService : IBrokerService
    {
        private readonly KafMachineItem machine;

        public KafClusterService(KafMachineItem machine)
        {
            this.machine = machine;
        }

        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // Each call reloads the whole cluster, whatever the worker, refresh flag or selected
            // queue.
            var loader = new KafMachineLoader(machine);
            return loader.LoadMachine();
        }

        public TreeItem GetQueuesTree(bool showNonWritableQueues)
        {
            var mapper = new KafTreeItemMapper(machine);
            return mapper.GetQueuesTree();
        }

        public TreeItem LoadTreeItem(IWorker worker, TreeItem treeItem, bool showNonWritableQueues, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            machine.LoadedMachine = this.LoadMachine(worker, isAutoRefresh, selectedQueue) as KafLoadedMachine;
            return this.GetQueuesTree(showNonWritableQueues);
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, List<DisplayableField> fields, IWorker worker)
        {
            return this.LoadMultiQueueProperties(queues, worker);
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, IWorker worker)
        {
            return queues;
        }
    }
}
