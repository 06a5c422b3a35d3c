/*
 * Reads the cluster's metadata once and builds a topic and partition list from it, querying each
 * partition's watermark offsets through a consumer. The admin client and the consumer share the
 * machine's connection settings and are disposed when loading ends. The result is both stored on
 * the machine and returned.
 */
using Evbevik.Common;
using Confluent.Kafka;
using System;

namespace Evbevik.Kafka.Services
{
    public class KafMachineLoader
    {
        private readonly KafMachineItem machine;

        public KafMachineLoader(KafMachineItem machine)
        {
            this.machine = machine;
        }

        public KafLoadedMachine LoadMachine()
        {
            var loadedMachine = new KafLoadedMachine();

            var adminClientConfig = machine.GetAdminClientConfig();
            var consumerConfig = machine.GetConsumerConfig();

            using (var adminClient = new AdminClientBuilder(adminClientConfig).Build())
            {
                using (var consumer = new ConsumerBuilder<byte[], byte[]>(consumerConfig).Build())
                {
                    // Waits up to ten seconds for metadata covering the cluster's topics.
                    var info = adminClient.GetMetadata(TimeSpan.FromSeconds(10));
                    foreach (var topicMeta in info.Topics)
                    {
                        var newTopic = new KafTopicDataInfo(machine, topicMeta.Topic);
                        loadedMachine.Topics.Add(newTopic);
                        foreach (var partition in topicMeta.Partitions)
                        {
                            var newPartition = new KafPartitionDataInfo(machine, topicMeta.Topic, partition.PartitionId);
                            newTopic.LoadedPartitions.Add(newPartition);
                            // A failed offset query is skipped and leaves that partition without
                            // offsets, so one slow or failing partition does not stop the whole
                            // load.
                            try
                            {
                                newPartition.SetOffsets(consumer.QueryWatermarkOffsets(new TopicPartition(topicMeta.Topic, partition.PartitionId), TimeSpan.FromSeconds(10)));
                            }
                            catch { }
                        }
                    }                    
                }
            }
            // The tree mapper reads this stored value rather than the returned one.
            machine.LoadedMachine = loadedMachine;
            return loadedMachine;
        }
    }
}
