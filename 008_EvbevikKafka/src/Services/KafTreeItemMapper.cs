/*
 * Builds the navigation tree for one Kafka cluster from its stored load result. The machine sits
 * at the root with a Topics group under it, each topic goes below that group, and each topic's
 * partitions go beneath it.
 */
using Evbevik.Common;

namespace Evbevik.Kafka.Services
{
    public class KafTreeItemMapper
    {
        private readonly KafMachineItem machine;

        public KafTreeItemMapper(KafMachineItem machine)
        {
            this.machine = machine;
        }

        internal TreeItem GetQueuesTree()
        {
            var rootItem = TreeItem.CreateForMachine(machine);
            var queueingGroup = TreeItem.CreateForQueueingGroup("Topics", machine, QueueIcon.LocalSubgroup, QueueType.KafTopic);
            rootItem.Add(queueingGroup);

            // LoadedMachine must already hold a KafLoadedMachine, which LoadTreeItem ensures by
            // loading first.
            KafLoadedMachine loadedMachine = machine.LoadedMachine as KafLoadedMachine;
            foreach (KafTopicDataInfo ti in loadedMachine.Topics)
            {
                var topicTi = TreeItem.CreateForQueue(ti);
                queueingGroup.Add(topicTi);
                foreach (var partition in ti.LoadedPartitions)
                {
                    var partitionTi = TreeItem.CreateForQueue(partition);
                    topicTi.Add(partitionTi);
                }
            }

            return rootItem;
        }
    }
}
