/*
 * Describes one Kafka topic as a queue entry and holds its partitions, which are listed under it
 * in the tree. Topics can be written to and deleted, but not purged or requeued, and single
 * messages cannot be removed.
 */
using Evbevik.Common;
using MessageProxyLib.MQ;
using System.Collections.Generic;

namespace Evbevik.Kafka
{
    [System.Serializable]
    public class KafTopicDataInfo : QueueDataInfo
    {
        /// <summary>
        /// The machine loader fills this with one entry per partition reported in the cluster
        /// metadata.
        /// </summary>
        public List<KafPartitionDataInfo> LoadedPartitions = new List<KafPartitionDataInfo>();

        protected KafTopicDataInfo()
        {
        }

        public KafTopicDataInfo(MachineItem machine, string topicName)
            : base(machine, QueueType.KafTopic)
        {
            Path = QueueName = DisplayName = topicName;
        }

        public override bool CanWrite => true;

        public override bool CanReadProperties => true;

        public override bool CanDeleteQueue => true;

        public override bool CanRequeueMessages => false;

        public override bool CanPurge => false;

        public override bool CanDeleteMessages => false;

        public override MessagingSystemType MessagingSystemType => MessagingSystemType.Kaf;

        public override bool CanSendBack => false;

        public override QueueIcon DefaultIcon => QueueIcon.Topic;
    }
}
