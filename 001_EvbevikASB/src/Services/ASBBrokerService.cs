/*
 * Manages entities in one Service Bus namespace: it creates, updates, deletes and sets the status
 * of queues, topics and subscriptions, and it reads and syncs subscription rules. Broker calls go
 * through a NamespaceManager that is made on first use and then reused for the life of the
 * service; rule changes use a subscription client from the machine's messaging factory instead.
 * Edits fetch the current description, copy the serializable settings onto it and send it back.
 * Most methods run synchronously and return completed tasks, so broker errors are thrown by the
 * call itself rather than through the task.
 */
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public class ASBBrokerService : IASBBrokerService
    {
        private ASBMachineItem machine;
        private NamespaceManager _namespaceManager;

        public ASBBrokerService(ASBMachineItem machine)
        {
            this.machine = machine;
        }

        /// <summary>
        /// Created on first access from the machine and kept in the field, so all later calls on
        /// this instance share one manager.
        /// </summary>
        private NamespaceManager NamespaceManager
        {
            get
            {
                if (_namespaceManager == null)
                {
                    _namespaceManager = ASBConnectionFactory.GetNamespaceManager(this.machine);
                }

                return _namespaceManager;
            }
        }

        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // The loader's result is cast with as, so a result of any other type comes back as
            // null.
            return new ASBMachineLoader(this.machine, NamespaceManager).LoadMachine(worker, isAutoRefresh, selectedQueue) as ASBLoadedMachine;
        }

        public TreeItem GetQueuesTree(bool showNonWritableQueues)
        {
            ASBTreeItemMapper treeMapper = new ASBTreeItemMapper(machine);
            // The same flag is passed for both tree options, whereas the schema-compare tree
            // passes false and true.
            return treeMapper.CreateTree(showNonWritableQueues, showNonWritableQueues);
        }

        public TreeItem GetSchemaCompareTree()
        {
            ASBTreeItemMapper treeMapper = new ASBTreeItemMapper(machine);
            return treeMapper.CreateTree(false, true);
        }

        public TreeItem LoadTreeItem(MQExplorer.Utils.IWorker worker, TreeItem treeItem, bool showNonWritableQueues, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // Loads first and stores the result on the machine, then builds the tree from that
            // same machine object, which is the one the tree mapper is given.
            machine.LoadedMachine = this.LoadMachine(worker, isAutoRefresh, selectedQueue) as ASBLoadedMachine;
            return GetQueuesTree(showNonWritableQueues);
        }

        public async Task CreateQueueAsync(ASBQueueDataInfo queue)
        {
            // Creation is handed to ASBPremiumPartitionedObjectCreator together with
            // CreateQueueInternalAsync, which is the step that actually creates the queue on the
            // broker.
            await ASBPremiumPartitionedObjectCreator.CreateQueueAsync(queue, machine, CreateQueueInternalAsync);
        }

        private Task CreateQueueInternalAsync(ASBQueueDataInfo queue)
        {
            QueueDescription queueDescription = new QueueDescription(queue.AzurePath);
            ASBSerializableObjectFactory.UpdateFromSerializableDescription(queue.QueueDescription, queueDescription);
            // The size from the copied settings is replaced by the tier helper's value, which it
            // computes from that size and from whether partitioning is enabled.
            queueDescription.MaxSizeInMegabytes = machine.TierHelper.GetQueueSizeForCreation(queueDescription.MaxSizeInMegabytes, queueDescription.EnablePartitioning);
            NamespaceManager.CreateQueue(queueDescription);
            return Task.CompletedTask;
        }

        public Task UpdateQueueAsync(ASBQueueDataInfo queue)
        {
            // Fetching the live description first means that settings the serializable copy does
            // not set keep their broker values when the update is sent.
            var queueDescription = NamespaceManager.GetQueue(queue.AzurePath);
            ASBSerializableObjectFactory.UpdateFromSerializableDescription(queue.QueueDescription, queueDescription);
            NamespaceManager.UpdateQueue(queueDescription);
            return Task.CompletedTask;
        }

        public async Task CreateTopicAsync(ASBTopicDataInfo topic)
        {
            await ASBPremiumPartitionedObjectCreator.CreateTopicAsync(topic, machine, CreateTopicInternalAsync);
        }

        private Task CreateTopicInternalAsync(ASBTopicDataInfo topic)
        {
            TopicDescription topicDescription = new TopicDescription(topic.AzurePath);
            ASBSerializableObjectFactory.UpdateFromSerializableDescription(topic.TopicDescription, topicDescription);
            topicDescription.MaxSizeInMegabytes = machine.TierHelper.GetQueueSizeForCreation(topicDescription.MaxSizeInMegabytes, topicDescription.EnablePartitioning);
            NamespaceManager.CreateTopic(topicDescription);
            return Task.CompletedTask;
        }

        public Task UpdateTopicAsync(ASBTopicDataInfo topic)
        {
            var topicDescription = NamespaceManager.GetTopic(topic.AzurePath);
            ASBSerializableObjectFactory.UpdateFromSerializableDescription(topic.TopicDescription, topicDescription);
            NamespaceManager.UpdateTopic(topicDescription);
            return Task.CompletedTask;
        }

        public Task CreateSubscriptionAsync(ASBSubscriptionInfo subscription, List<ASBRuleInfo> rules)
        {
            SubscriptionDescription subscriptionDescription = new SubscriptionDescription(subscription.SubsDescription.TopicPath, subscription.DisplayName);
            ASBSerializableObjectFactory.UpdateFromSerializableDescription(subscription.SubsDescription, subscriptionDescription);
            NamespaceManager.CreateSubscription(subscriptionDescription);

            if (rules != null)
            {
                // A new subscription already gets the broker's default rule, so a list holding
                // only a rule that IsDefaultRule accepts needs no sync. Any other list goes to
                // SaveRules, which removes every rule not in the list, the default rule included.
                if (!(rules.Count == 1 && rules[0].IsDefaultRule()))
                {
                    SaveRules(subscriptionDescription, rules);
                }
            }

            return Task.CompletedTask;
        }

        public Task UpdateSubscriptionAsync(ASBSubscriptionInfo subscription, List<ASBRuleInfo> rules)
        {
            var subscriptionDescription = NamespaceManager.GetSubscription(subscription.SubsDescription.TopicPath, subscription.SubsDescription.Name);
            ASBSerializableObjectFactory.UpdateFromSerializableDescription(subscription.SubsDescription, subscriptionDescription);
            NamespaceManager.UpdateSubscription(subscriptionDescription);
            // Non-null rules go straight to SaveRules, which makes the broker's rule set match
            // them. Null rules skip the sync.
            if (rules != null)
            {
                SaveRules(subscriptionDescription, rules);
            }
            return Task.CompletedTask;
        }

        public Task DeleteQueueAsync(QueueDataInfo queue)
        {
            if (queue is ASBSubscriptionInfo subs)
            {
                // Subscriptions are tested first and are deleted by parent topic name and
                // AzurePath.
                NamespaceManager.DeleteSubscription(subs.ParentTopicName, subs.AzurePath);
            }
            else if (queue is ASBTopicDataInfo topic)
            {
                NamespaceManager.DeleteTopic(topic.AzurePath);
            }
            else
            {
                // Anything that is neither a subscription nor a topic is cast and deleted as a
                // queue. An object that is not an ASBDestinationInfo makes the cast throw.
                ASBDestinationInfo dest = (ASBDestinationInfo)queue;
                NamespaceManager.DeleteQueue(dest.AzurePath);
            }
            return Task.CompletedTask;
        }

        public async Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, List<DisplayableField> fields, IWorker worker)
        {
            // The fields list is ignored, so both overloads do the same work.
            return await LoadMultiQueuePropertiesAsync(queues, worker);
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, IWorker worker)
        {
            // Rules are fetched only for subscriptions whose FilterText is still null. Every other
            // item is returned untouched.
            var subscriptions = queues.OfType<ASBSubscriptionInfo>().Where(sub => sub.FilterText == null).ToList();
            if (subscriptions.Any())
            {
                List<Task> taskList = new List<Task>();
                foreach (ASBSubscriptionInfo subs in subscriptions)
                {
                    Task<IEnumerable<RuleDescription>> task = NamespaceManager.GetRulesAsync(subs.ParentTopicName, subs.SubsDescription.Name);
                    var subscription = subs;
                    // Each continuation converts the fetched rules and stores them on its
                    // subscription through ApplyRules, so the returned array holds the same
                    // objects, now updated in place. If GetRulesAsync faults, reading t.Result
                    // inside the continuation throws as well.
                    var cont = task.ContinueWith(t =>
                    {
                        CreateRules(subscription, t.Result);
                    });

                    taskList.Add(task);
                    taskList.Add(cont);
                }

                // Blocks until every fetch and continuation ends. A faulted task makes WaitAll
                // throw an AggregateException, and cancelling the worker's token makes it throw
                // OperationCanceledException.
                Task.WaitAll(taskList.ToArray(), worker.CancellationToken);
            }

            return Task.FromResult(queues);
        }

        private void CreateRules(ASBSubscriptionInfo subs, IEnumerable<RuleDescription> result)
        {
            List<ASBRuleInfo> ruleInfos = result.Select(ASBRuleService.CreateFromRuleDescription).ToList();

            subs.ApplyRules(ruleInfos);
        }

        public Task<IEnumerable<ASBRuleInfo>> GetRulesAsync(SerializableSubscriptionDescription subsDescription)
        {
            // GetRules runs now, but the mapping to ASBRuleInfo is lazy and runs only when the
            // caller enumerates the result.
            return Task.FromResult(NamespaceManager.GetRules(subsDescription.TopicPath, subsDescription.Name).Select(ASBRuleService.CreateFromRuleDescription));
        }

        private void SaveRules(SubscriptionDescription subsDescription, List<ASBRuleInfo> newRules)
        {
            // Old rules are converted to ASBRuleInfo so that both sides can be compared with
            // Contains, which uses ASBRuleInfo's equality.
            var oldRules = NamespaceManager.GetRules(subsDescription.TopicPath, subsDescription.Name);
            var oldRulesInfo = oldRules.Select(ASBRuleService.CreateFromRuleDescription).ToList();

            var subsClient = ASBConnectionFactory.GetMessagingFactory(machine).CreateSubscriptionClient(subsDescription.TopicPath, subsDescription.Name);
            try
            {
                // Old rules with no equal new rule are removed, new rules with no equal old rule
                // are added, and rules equal on both sides are left alone. All removals finish
                // before any addition starts, so a changed rule that keeps its name is deleted
                // before its new version is added under that name.
                Task.WaitAll(oldRulesInfo.Where(r => !newRules.Contains(r)).Select(ruleToDelete => subsClient.RemoveRuleAsync(ruleToDelete.Name)).ToArray());
                Task.WaitAll(newRules.Where(r => !oldRulesInfo.Contains(r)).Select(r => subsClient.AddRuleAsync(ASBRuleService.CreateRuleDescription(r))).ToArray());
            }
            finally
            {
                // The client is closed even when a remove or add fails.
                subsClient.Close();
            }
        }

        public Task SetStatusAsync(IEnumerable<ASBDestinationInfo> items, EntityStatus status, IWorker worker)
        {
            foreach (ASBDestinationInfo item in items)
            {
                // Checked before each item. On cancellation, the items already handled keep their
                // new status and the rest are not touched.
                if (worker.CancellationPending)
                {
                    return Task.CompletedTask;
                }

                // The local status is set for every item reached, including items that are none of
                // the three types and so get no broker call.
                item.Status = status;
                if (item is ASBQueueDataInfo)
                {
                    var queue = NamespaceManager.GetQueue(item.AzurePath);
                    queue.Status = status;
                    NamespaceManager.UpdateQueue(queue);
                }
                else if (item is ASBTopicDataInfo)
                {
                    var topic = NamespaceManager.GetTopic(item.AzurePath);
                    topic.Status = status;
                    NamespaceManager.UpdateTopic(topic);
                }
                else if (item is ASBSubscriptionInfo subs)
                {
                    var subscription = NamespaceManager.GetSubscription(subs.ParentTopicName, subs.AzurePath);
                    subscription.Status = status;
                    NamespaceManager.UpdateSubscription(subscription);
                }
            }

            return Task.CompletedTask;
        }

        public Task<List<ASBRuleInfo>> GetRulesAsync(ASBSubscriptionInfo subscription)
        {
            // Reads the rules stored in the subscription's RulesJson rather than asking the
            // broker, and yields null when none are stored.
            return Task.FromResult(ASBRuleService.GetRules(subscription));
        }

        public Task<bool> SubscriptionExistsAsync(string topic, string subscriptionName)
        {
            return Task.FromResult(NamespaceManager.SubscriptionExists(topic, subscriptionName));
        }

        public Task<bool> TopicExistsAsync(string topicName)
        {
            return Task.FromResult(NamespaceManager.TopicExists(topicName));
        }

        public Task<ASBDestinationInfo> GetQueueByPathAsync(string queuePath)
        {
            ASBDestinationInfo item = null;

            try
            {
                // Tries the path as a queue first. Any exception from that lookup makes it try the
                // path as a topic, and an exception from the topic lookup goes out to the caller.
                var queueDesc = NamespaceManager.GetQueue(queuePath);

                item = new ASBQueueDataInfo(queuePath, machine, ASBSerializableObjectFactory.GetQueueDescription(queueDesc));
            }
            catch
            {
                var topic = NamespaceManager.GetTopic(queuePath);

                item = new ASBTopicDataInfo(queuePath, machine, ASBSerializableObjectFactory.GetTopicDescription(topic));
            }

            return Task.FromResult(item);
        }
    }
}
