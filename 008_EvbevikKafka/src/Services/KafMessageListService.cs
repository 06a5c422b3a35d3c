/*
 * Reads messages from one Kafka partition in order, from its low watermark up to the high
 * watermark seen when fetching starts. StartFetchingMessages creates the consumer and positions
 * it. GetNextMessage then returns one message per call until the range or the stream ends, and
 * Close releases the assignment. The consumer and the offsets are fields, so the calls must come
 * in that order on one instance.
 */
using System;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Confluent.Kafka;
using MessageProxyLib.MQ;

namespace Evbevik.Kafka.Services
{
    public class KafMessageListService : IMessageListService
    {
        private IConsumer<byte[], byte[]> consumer;
        private long highOffset;
        private long currentOffset;

        public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails details = null)
        {
            KafPartitionDataInfo partition = (KafPartitionDataInfo)queue;
            KafMachineItem machine = (KafMachineItem)partition.Machine;

            var consumerConfig = machine.GetConsumerConfig();
            consumer = new ConsumerBuilder<byte[], byte[]>(consumerConfig).Build();
            var topicPartition = new TopicPartition(partition.Topic, partition.PartitionId);
            var offsets = consumer.QueryWatermarkOffsets(topicPartition, TimeSpan.FromSeconds(2));
            // A special high offset removes the upper bound, so reading then stops only on a
            // timeout or at the partition end.
            highOffset = offsets.High.IsSpecial ? long.MaxValue : offsets.High.Value;
            currentOffset = offsets.Low;
            var topicPartitionOffset = new TopicPartitionOffset(topicPartition, currentOffset);
            consumer.Assign(topicPartitionOffset);
        }

        public IMessage GetNextMessage()
        {
            // Messages added after the start are not read: with low 5 and high 8, three messages
            // are returned, then null.
            if (currentOffset >= highOffset) return null;
            ConsumeResult<byte[], byte[]> record = consumer.Consume(2000);
            // Both an empty result after the two-second wait and the end of the partition end
            // reading with null.
            if (record == null || record.IsPartitionEOF) return null;
            // This counter counts records, not their offsets; the stored id comes from the record
            // itself.
            currentOffset++;

            var kafkaMessage = record.Message;
            var retVal = new KafMessage
            {
                MessageId = record.Offset.Value.ToString(),
                MessageBody = kafkaMessage.Value,
                Key = kafkaMessage.Key != null ? EncodingUtil.UTF8WithoutBOM.GetString(kafkaMessage.Key) : null,                
                TimeStamp = kafkaMessage.Timestamp.UtcDateTime,
            };
            foreach (var header in kafkaMessage.Headers)
            {
                // If a header key repeats, only its last value is kept.
                retVal.Properties[header.Key] = header.GetValueBytes();
            }
            return retVal;
        }

        public void Close()
        {            
            if (consumer != null)
            {
                consumer.Unassign();
                consumer.Close();
            }
        }
    }
}
