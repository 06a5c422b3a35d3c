/*
 * Adds to the Kafka cluster service the schema comparison tree, topic deletion through the admin
 * client, and async forms of the property loading. The async property methods do the synchronous
 * loading on the calling thread and return it as an already completed task.
 */
using Evbevik.Common;
using Confluent.Kafka;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.Kafka.Services
{
    public partial class KafClusterService
    {
        public TreeItem GetSchemaCompareTree()
        {
            return GetQueuesTree(true);
        }

        /// <summary>
        /// Deletes the topic through the admin client; a partition cannot be deleted on its own.
        /// </summary>
        public async Task DeleteQueueAsync(QueueDataInfo queue)
        {
            // A partition or any other queue that is not a topic is rejected before an admin
            // client is built.
            if (!(queue is KafTopicDataInfo topic))
                throw new NotSupportedException("A Kafka partition cannot be deleted on its own.");
            // The admin client is disposed once the deletion finishes or throws.
            using (var adminClient = new AdminClientBuilder(machine.GetAdminClientConfig()).Build())
            {
                await adminClient.DeleteTopicsAsync(new[] { topic.QueueName });
            }
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, IWorker worker)
        {
            return Task.FromResult(LoadMultiQueueProperties(queues, worker));
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, List<DisplayableField> fields, IWorker worker)
        {
            return Task.FromResult(LoadMultiQueueProperties(queues, fields, worker));
        }
    }
}
