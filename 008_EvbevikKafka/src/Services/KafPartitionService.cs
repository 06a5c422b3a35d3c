/*
 * Serves one Kafka partition as a queue: it refreshes the message count from the watermark offsets
 * and writes messages to exactly that partition. Each call builds its own consumer or producer
 * from the machine's settings and disposes it before returning, so the service holds only the
 * partition and the machine. Loading full messages needs no work, because reads already carry full
 * bodies.
 */
using Evbevik.Common;
using Evbevik.Common.Services;
using Confluent.Kafka;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System;
using System.Linq;

namespace Evbevik.Kafka.Services
{
    public partial class KafPartitionService : IQueueService, IProgressiveDeleteService, IDisposable
    {
        private readonly KafPartitionDataInfo partition;
        private KafMachineItem machine;

        public KafPartitionService(KafPartitionDataInfo partition)
        {
            this.partition = partition;
            this.machine = (KafMachineItem)partition.Machine;
        }        

        public void Dispose()
        {
        }

        public long GetCount()
        {
            var consumerConfig = machine.GetConsumerConfig();
            using (var consumer = new ConsumerBuilder<byte[], byte[]>(consumerConfig).Build())
            {
                // Also refreshes the partition's stored offsets, so Count and the offset columns
                // change together. The query waits up to one second.
                partition.SetOffsets(consumer.QueryWatermarkOffsets(new TopicPartition(partition.Topic, partition.PartitionId), TimeSpan.FromSeconds(1)));
                return partition.Count;
            }
        }

        // Partition messages are returned from Kafka with full body
        public void LoadFullMessages(MessageGroup messages, IWorker worker)
        {
            // Do nothing
        }

        public string SendMessage(IMessage messageProxy, SendingParams sendingParam)
        {
            var msg = (KafMessage)messageProxy;
            using (var producer = machine.CreateProducer())
            {
                var topicPartition = new TopicPartition(partition.Topic, new Partition(partition.PartitionId));
                // Passing the TopicPartition sends to this partition directly, without key-based
                // partition choice.
                producer.Produce(topicPartition, msg.CreateKafkaMessage());
                // Flush returns the number of messages still queued, so the loop waits in 200 ms
                // steps until nothing is outstanding, before the producer is disposed.
                while (producer.Flush(TimeSpan.FromMilliseconds(200)) != 0) { }
            }
            // Returns the id the message already had, not the offset Kafka assigns.
            return msg.MessageId;
        }

        public void SendMessages(IWorker worker, MessageGroup messages, SendingParams sendingParam)
        {
            using (var producer = machine.CreateProducer())
            {
                var topicPartition = new TopicPartition(partition.Topic, new Partition(partition.PartitionId));
                foreach (var mb in messages.Messages)
                {
                    // Messages of other types are passed over without error.
                    var msg = mb as KafMessage;
                    if (msg != null)
                        producer.Produce(topicPartition, msg.CreateKafkaMessage());
                }
                while (producer.Flush(TimeSpan.FromMilliseconds(200)) != 0) { }
            }
        }
    }
}
