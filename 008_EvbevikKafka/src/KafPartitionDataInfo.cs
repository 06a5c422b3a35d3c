/*
 * Describes one partition of a Kafka topic as a queue entry, carrying the topic name, partition
 * number and the low and high watermark offsets. SetOffsets fills the offsets and Count from a
 * watermark query. The count text shows the offset range rather than a single number.
 */
using Evbevik.Common;
using Confluent.Kafka;
using MessageProxyLib.MQ;

namespace Evbevik.Kafka
{
    [System.Serializable]
    public class KafPartitionDataInfo : QueueDataInfo
    {
        protected KafPartitionDataInfo()
        {
        }

        public KafPartitionDataInfo(MachineItem machine, string topic, int partitionId)
            : base(machine, QueueType.KafPartition)
        {
            Topic = topic;
            PartitionId = partitionId;
            // Path, queue name and display name all become, for example, "Partition 3"; the topic
            // is kept separately.
            Path = QueueName = DisplayName = "Partition " + partitionId;
        }

        public int PartitionId { get; set; }
        public string Topic { get; set; }
        public long LowOffset;
        public long HighOffset;

        public override bool CanWrite => true;

        public override bool CanReadProperties => true;

        public override bool CanDeleteQueue => true;

        public override bool CanRequeueMessages => false;

        public override MessagingSystemType MessagingSystemType => MessagingSystemType.Kaf;

        public override bool CanSendBack => false;

        public override bool CanDeleteMessages => false;

        public override bool CanPurge => false;

        public override QueueIcon DefaultIcon => QueueIcon.Partition;

        protected override string CountString => LowOffset + "-" + HighOffset;

        public void SetOffsets(WatermarkOffsets offsets)
        {
            if (offsets != null)
            {
                HighOffset = offsets.High;
                LowOffset = offsets.Low;
                // Count is the gap between the watermarks: low 100 and high 250 give 150.
                Count = HighOffset - LowOffset;
            }
            else
            {
                // Without offsets, both bounds and Count fall back to zero.
                LowOffset = HighOffset = Count = 0;
            }
        }
    }
}
