using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.ActiveMQ.Internal;
using Evbevik.ActiveMQ.Projects;
using Evbevik.Common;
using Evbevik.Common.Services;
using MQExplorer.Utils;

namespace Evbevik.ActiveMQ.Services
{
    /// <summary>
    /// Loads an ActiveMQ broker through AMQBrokerProxy and maps it to the tree: machine, then
    /// "Queues" and "Topics" groups, each topic with its durable subscribers.
    /// </summary>
    public class AMQBrokerService : IBrokerService
    {
        private readonly AMQMachineItem machine;

        public AMQBrokerService(AMQMachineItem machine)
        {
            this.machine = machine;
        }

        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            return new AMQBrokerProxy(machine).LoadMachine();
        }

        /// <summary>
        /// Built from machine.LoadedMachine, so it also serves a machine read from a schema file.
        /// </summary>
        public TreeItem GetQueuesTree(bool showNonWritableQueues)
        {
            return CreateTree(true);
        }

        /// <summary>
        /// Subscribers are no part of a schema, so the tree to compare has none.
        /// </summary>
        public TreeItem GetSchemaCompareTree()
        {
            return CreateTree(false);
        }

        private TreeItem CreateTree(bool withSubscribers)
        {
            var loaded = machine.AMQLoadedMachine;
            var root = TreeItem.CreateForMachine(machine);

            var queues = TreeItem.CreateForQueueingGroup("Queues", machine, QueueIcon.Folder, QueueType.AMQQueue);
            root.Add(queues);
            loaded.Queues.ForEach(q => queues.Add(TreeItem.CreateForQueue(q)));

            var topics = TreeItem.CreateForQueueingGroup("Topics", machine, QueueIcon.Folder, QueueType.AMQTopic);
            root.Add(topics);
            foreach (var topic in loaded.Topics)
            {
                var topicItem = TreeItem.CreateForQueue(topic);
                topics.Add(topicItem);
                if (withSubscribers)
                    topic.Subscribers.ForEach(s => topicItem.Add(TreeItem.CreateForQueueingGroup(
                        s.Properties["SubscriptionName"] + " (" + s.Properties["ClientId"] + ")", machine, QueueIcon.LocalSubgroup, QueueType.AMQTopic, s)));
            }

            return root;
        }

        public TreeItem LoadTreeItem(IWorker worker, TreeItem treeItem, bool showNonWritableQueues, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            machine.LoadedMachine = LoadMachine(worker, isAutoRefresh, selectedQueue);
            return GetQueuesTree(showNonWritableQueues);
        }

        public Task DeleteQueueAsync(QueueDataInfo queue)
        {
            var proxy = new AMQBrokerProxy(machine);
            if (queue is AMQTopicDataInfo)
                proxy.RemoveTopic(queue.QueueName);
            else
                proxy.RemoveQueue(queue.QueueName);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads the broker again and takes each given destination's statistics (and subscribers)
        /// from the one with the same path.
        /// </summary>
        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, IWorker worker)
        {
            var loaded = new AMQBrokerProxy(machine).LoadMachine();
            var fresh = loaded.Queues.Cast<AMQDestinationInfo>().Concat(loaded.Topics).ToDictionary(d => d.Path);
            foreach (var queue in queues)
            {
                if (!fresh.TryGetValue(queue.Path, out var current))
                    continue;
                queue.Properties = current.Properties;
                queue.Count = current.Count;
                if (queue is AMQTopicDataInfo topic)
                    topic.Subscribers = ((AMQTopicDataInfo)current).Subscribers;
            }
            return Task.FromResult(queues);
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, List<DisplayableField> fields, IWorker worker)
        {
            return LoadMultiQueuePropertiesAsync(queues, worker);
        }
    }
}
