/*
 * Administers Azure Service Bus queues, topics, subscriptions and subscription rules for one
 * machine through a single administration client created in the constructor. Most SDK calls are
 * blocked on with GetAwaiter().GetResult(); GetRulesAsync is the one left awaitable. Updates read
 * the entity's current properties from the service, copy the local description onto them and write
 * them back. Subscription rules are reconciled against the service by deleting rules missing from
 * the new list, then creating rules missing from the old one.
 */
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public class ASB2BrokerService : IBrokerService
    {
        private ASBMachineItem machine;
        /// <summary>
        /// Created once from the machine item and shared by every operation below.
        /// </summary>
        private ServiceBusAdministrationClient adminClient;

        public ASB2BrokerService(ASBMachineItem machine)
        {
            this.machine = machine;
            adminClient = ASB2ConnectionFactory.GetAdminClient(machine);
        }

        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // The `as` cast yields null rather than throwing when the loader returns something
            // other than an ASBLoadedMachine.
            return new ASB2MachineLoader(machine, adminClient).LoadMachine(worker, isAutoRefresh, selectedQueue) as ASBLoadedMachine;
        }

        public TreeItem GetQueuesTree(bool showNonWritableQueues)
        {
            // The same flag is passed for both CreateTree arguments, whereas the schema-compare
            // tree fixes them to false and true.
            return new ASBTreeItemMapper(machine).CreateTree(showNonWritableQueues, showNonWritableQueues);
        }

        public TreeItem GetSchemaCompareTree()
        {
            return new ASBTreeItemMapper(machine).CreateTree(false, true);
        }

        public TreeItem LoadTreeItem(IWorker worker, TreeItem treeItem, bool showNonWritableQueues, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // The loaded machine is stored on the machine item before the tree is built, so the
            // tree is created after the machine item holds the fresh load.
            machine.LoadedMachine = LoadMachine(worker, isAutoRefresh, selectedQueue) as ASBLoadedMachine;
            return GetQueuesTree(showNonWritableQueues);
        }

        public void CreateQueue(ASBQueueDataInfo queue)
        {
            var queueDescription = queue.QueueDescription;
            var createQueueOptions = queue.QueueDescription.GetCreateOptions();
            // Overrides the size that GetCreateOptions produced with the tier helper's value for
            // the requested size and partitioning flag; topics below do the same.
            createQueueOptions.MaxSizeInMegabytes = machine.TierHelper.GetQueueSizeForCreation(queueDescription.MaxSizeInMegabytes, queueDescription.EnablePartitioning);
            adminClient.CreateQueueAsync(createQueueOptions).GetAwaiter().GetResult();
        }

        public void UpdateQueue(ASBQueueDataInfo queue)
        {
            // Fetching the live properties first means any setting CopySettings does not copy
            // keeps its current service value instead of being reset.
            var queueProperties = adminClient.GetQueueAsync(queue.AzurePath).GetAwaiter().GetResult().Value;
            EntityStatusConverter.CopySettings(queue.QueueDescription, queueProperties);
            adminClient.UpdateQueueAsync(queueProperties).GetAwaiter().GetResult();
        }

        public void CreateTopic(ASBTopicDataInfo topic)
        {
            var topicDescription = topic.TopicDescription;
            var createTopicOptions = topic.TopicDescription.GetCreateOptions();
            createTopicOptions.MaxSizeInMegabytes = machine.TierHelper.GetQueueSizeForCreation(topicDescription.MaxSizeInMegabytes, topicDescription.EnablePartitioning);
            adminClient.CreateTopicAsync(createTopicOptions).GetAwaiter().GetResult();
        }

        public void UpdateTopic(ASBTopicDataInfo topic)
        {
            var topicProperties = adminClient.GetTopicAsync(topic.AzurePath).GetAwaiter().GetResult().Value;
            EntityStatusConverter.CopySettings(topic.TopicDescription, topicProperties);
            adminClient.UpdateTopicAsync(topicProperties).GetAwaiter().GetResult();
        }

        public void CreateSubscription(ASBSubscriptionInfo subscription, List<ASBRuleInfo> rules)
        {
            var subsDescription = subscription.SubsDescription;
            var createSubsOptions = subscription.SubsDescription.GetCreateOptions();
            adminClient.CreateSubscriptionAsync(createSubsOptions).GetAwaiter().GetResult();
            if (rules != null)
            {
                // A list holding exactly one default rule is skipped, leaving whatever rules the
                // service gave the new subscription. An empty list still reaches SaveRules, which
                // then deletes every existing rule and creates none.
                if (rules.Count != 1 || !rules[0].IsDefaultRule())
                {
                    SaveRules(subscription, rules);
                }
            }
        }

        public void UpdateSubscription(ASBSubscriptionInfo subscription, List<ASBRuleInfo> rules)
        {
            var serviceSubscription = adminClient.GetSubscriptionAsync(subscription.SubsDescription.TopicPath, subscription.SubsDescription.Name).GetAwaiter().GetResult().Value;
            EntityStatusConverter.CopySettings(subscription.SubsDescription, serviceSubscription);
            adminClient.UpdateSubscriptionAsync(serviceSubscription).GetAwaiter().GetResult();
            // Unlike creation, any non-null list is reconciled here, including a single default
            // rule; null leaves the rules untouched.
            if (rules != null)
            {
                SaveRules(subscription, rules);
            }
        }

        public void DeleteQueue(QueueDataInfo queue)
        {
            if (queue is ASBSubscriptionInfo subscriptionInfo)
            {
                // The subscription is addressed by its parent topic name, with AzurePath used as
                // the subscription name.
                adminClient.DeleteSubscriptionAsync(subscriptionInfo.ParentTopicName, subscriptionInfo.AzurePath).GetAwaiter().GetResult();
            }
            else if (queue is ASBTopicDataInfo topicInfo)
            {
                adminClient.DeleteTopicAsync(topicInfo.AzurePath).GetAwaiter().GetResult();
            }
            else
            {
                // Anything that is not a subscription or topic is treated as a queue; an object of
                // another type makes this cast throw InvalidCastException.
                var asbQueue = (ASBDestinationInfo)queue;
                adminClient.DeleteQueueAsync(asbQueue.AzurePath).GetAwaiter().GetResult();
            }
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, System.Collections.Generic.List<DisplayableField> fields, IWorker worker)
        {
            // The field list is ignored.
            return LoadMultiQueueProperties(queues, worker);
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, IWorker worker)
        {
            // Only subscriptions whose FilterText is null get their rules fetched. All other items
            // come back unchanged in the same array, which is returned as-is.
            var subscriptions = queues.OfType<ASBSubscriptionInfo>().Where(sub => sub.FilterText == null).ToList();
            if (subscriptions.Any())
            {
                var tasks = new List<Task>();
                foreach (var subs in subscriptions)
                {
                    var rulesProperties = adminClient.GetRulesAsync(subs.ParentTopicName, subs.SubsDescription.Name).LoadAllElementsAsync();
                    var subs1 = subs;
                    // Applies the loaded rules once the fetch finishes. If the fetch faults,
                    // reading t.Result throws inside the continuation and the fault surfaces from
                    // WaitAll as an AggregateException.
                    var continuationTask = rulesProperties.ContinueWith((t) =>
                    {
                        CreateRules(subs1, t.Result);
                    });
                    tasks.Add(rulesProperties);
                    tasks.Add(continuationTask);
                }

                // Waiting on the continuations too ensures every ApplyRules call has run before
                // returning. Cancelling the token ends the wait with OperationCanceledException
                // while started requests keep running.
                Task.WaitAll(tasks.ToArray(), worker.CancellationToken);
            }

            return queues;
        }

        private void CreateRules(ASBSubscriptionInfo subs, IEnumerable<RuleProperties> properties)
        {
            var rules = properties.Select(ASBRuleInfo.CreateFromRuleProperties).ToList();
            subs.ApplyRules(rules);
        }

        public async Task<IEnumerable<ASBRuleInfo>> GetRulesAsync(SerializableSubscriptionDescription subsDescription)
        {
            var properties = await adminClient.GetRulesAsync(subsDescription.TopicPath, subsDescription.Name).LoadAllElementsAsync();
            // The Select is lazy, so each enumeration of the result maps the fetched properties
            // again.
            return properties.Select(ASBRuleInfo.CreateFromRuleProperties);
        }

        private void SaveRules(ASBSubscriptionInfo subscription, List<ASBRuleInfo> newRules)
        {
            var topicPath = subscription.ParentTopicName;
            // AzurePath serves as the subscription name here, whereas UpdateSubscription looks the
            // subscription up by SubsDescription.Name.
            var subscriptionName = subscription.AzurePath;
            var properties = adminClient.GetRulesAsync(topicPath, subscriptionName).LoadAllElementsAsync().GetAwaiter().GetResult();
            var oldRulesInfo = properties.Select(ASBRuleInfo.CreateFromRuleProperties).ToList();
            // Membership uses ASBRuleInfo's equality. For example, with old rules {A, B} and new
            // {B2, C}, where B2 is unequal to B, A and B are deleted and B2 and C are created. All
            // deletions finish before any creation starts, so an edited rule that keeps its name
            // is removed before its replacement is added.
            Task[] tasks = oldRulesInfo.Where(r => !newRules.Contains(r)).Select((ruleToDelete) => adminClient.DeleteRuleAsync(topicPath, subscriptionName, ruleToDelete.Name)).ToArray();
            Task.WaitAll(tasks);
            tasks = newRules.Where(r => !oldRulesInfo.Contains(r)).Select(r => adminClient.CreateRuleAsync(topicPath, subscriptionName, r.GetCreateOptions())).ToArray();
            Task.WaitAll(tasks);
        }

        public void SetStatus(IEnumerable<ASBDestinationInfo> items, EntityStatus status, IWorker worker)
        {
            foreach (ASBDestinationInfo item in items)
            {
                // Cancellation is checked only between items, so items handled earlier stay
                // changed.
                if (worker.CancellationPending)
                {
                    return;
                }
                // The local status is set before the service call, so a failing call leaves the
                // local item already changed. An item of any other type gets only this local
                // change.
                item.Status = status;
                if (item is ASBQueueDataInfo)
                {
                    var properties = adminClient.GetQueueAsync(item.AzurePath).GetAwaiter().GetResult().Value;
                    properties.Status = EntityStatusConverter.Convert(status);
                    adminClient.UpdateQueueAsync(properties).GetAwaiter().GetResult();
                }
                else if (item is ASBTopicDataInfo)
                {
                    var properties = adminClient.GetTopicAsync(item.AzurePath).GetAwaiter().GetResult().Value;
                    properties.Status = EntityStatusConverter.Convert(status);
                    adminClient.UpdateTopicAsync(properties).GetAwaiter().GetResult();
                }
                else if (item is ASBSubscriptionInfo subsItem)
                {
                    var properties = adminClient.GetSubscriptionAsync(subsItem.ParentTopicName, subsItem.AzurePath).GetAwaiter().GetResult().Value;
                    properties.Status = EntityStatusConverter.Convert(status);
                    adminClient.UpdateSubscriptionAsync(properties).GetAwaiter().GetResult();
                }
            }
        }
    }
}
