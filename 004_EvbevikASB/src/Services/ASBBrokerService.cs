/*
 * Carries out broker operations against one Azure Service Bus namespace held by a machine item. It
 * loads that machine and its queue tree; creates, reads, updates and deletes queues, topics and
 * subscriptions; syncs subscription rules; and sets entity status. Management calls go through a
 * NamespaceManager taken from the machine on first use and then cached. Rule additions and
 * removals go through a subscription client built from the machine's MessagingFactory. Rule
 * loading for many subscriptions starts the async queries together and blocks until they finish or
 * the worker cancels.
 */
using Evbevik.ASB.Internal;
using Evbevik.ASB.ModelMapping;
using Evbevik.ASB.View;
using Evbevik.Common;
using Evbevik.Common.Gui;
using Evbevik.Common.Model;
using Evbevik.Common.Services;
using MessageProxyLib.Common;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using MQExplorer.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public class ASBBrokerService : IBrokerService
    {
        private ASBMachineItem machine;
        public ASBBrokerService(ASBMachineItem machine)
        {
            this.machine = machine;
        }

        /// <summary>
        /// Cached copy of the machine's manager; while it is still null, each access reads the
        /// machine again.
        /// </summary>
        private NamespaceManager _namespaceManager;

        private NamespaceManager NamespaceManager
        {
            get
            {
                if (_namespaceManager == null)
                {
                    _namespaceManager = machine.NamespaceManager;
                }
                return _namespaceManager;
            }
        }

        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // The `as` cast turns a loader result that is not an ASBLoadedMachine into null rather
            // than throwing.
            return new ASBMachineLoader(machine, NamespaceManager).LoadMachine(worker, isAutoRefresh, selectedQueue) as ASBLoadedMachine;
        }

        public TreeItem GetQueuesTree(bool showNonWritableQueues)
        {
            // The one flag is passed to both CreateTree parameters, whereas schema compare passes
            // fixed false and true.
            return new ASBTreeItemMapper(machine).CreateTree(showNonWritableQueues, showNonWritableQueues);
        }

        public TreeItem GetSchemaCompareTree()
        {
            return new ASBTreeItemMapper(machine).CreateTree(false, true);
        }

        public TreeItem LoadTreeItem(IWorker worker, TreeItem treeItem, bool showNonWritableQueues, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // The loaded machine is stored on the machine item before the tree is built; a failed
            // cast stores null.
            machine.LoadedMachine = LoadMachine(worker, isAutoRefresh, selectedQueue) as ASBLoadedMachine;
            return GetQueuesTree(showNonWritableQueues);
        }

        public void CreateQueue(QueueDescription queueDescription)
        {
            // The caller's description is changed in place: its size becomes whatever TierHelper
            // derives from the requested size and the partitioning flag.
            queueDescription.MaxSizeInMegabytes = machine.TierHelper.GetQueueSizeForCreation(queueDescription.MaxSizeInMegabytes, queueDescription.EnablePartitioning);
            NamespaceManager.CreateQueue(queueDescription);
        }

        public QueueDescription GetQueueDescription(string path)
        {
            return NamespaceManager.GetQueue(path);
        }

        public void UpdateQueue(QueueDescription queueDescription)
        {
            NamespaceManager.UpdateQueue(queueDescription);
        }

        public void CreateTopic(TopicDescription topicDescription)
        {
            // Same size adjustment as for queues, applied to the topic description before
            // creation.
            topicDescription.MaxSizeInMegabytes = machine.TierHelper.GetQueueSizeForCreation(topicDescription.MaxSizeInMegabytes, topicDescription.EnablePartitioning);
            NamespaceManager.CreateTopic(topicDescription);
        }

        public TopicDescription GetTopicDescription(string path)
        {
            return NamespaceManager.GetTopic(path);
        }

        public void UpdateTopic(TopicDescription topicDescription)
        {
            NamespaceManager.UpdateTopic(topicDescription);
        }

        public void CreateSubscription(SubscriptionDescription subDescription, List<ASBRuleInfo> rules)
        {
            NamespaceManager.CreateSubscription(subDescription);
            // Service Bus gives a new subscription a default rule, so a list holding only that
            // rule needs no sync; a null list also skips it.
            if (rules != null && !(rules.Count == 1 && rules[0].IsDefaultRule()))
                SaveRules(subDescription, rules);
        }

        public SubscriptionDescription GetSubscriptionDescription(string topicPath, string subscriptionName)
        {
            return NamespaceManager.GetSubscription(topicPath, subscriptionName);
        }

        public void UpdateSubscription(SubscriptionDescription subDescription, List<ASBRuleInfo> rules)
        {
            NamespaceManager.UpdateSubscription(subDescription);
            // An update diffs the rules against what the server currently holds; null rules skip
            // the sync.
            if (rules != null)
                SaveRules(subDescription, rules);
        }

        public void DeleteQueue(QueueDataInfo queue)
        {
            // Order matters: subscription, then topic, then a hard cast that throws
            // InvalidCastException for any other type and NullReferenceException for null. For
            // subscriptions, AzurePath is passed as the subscription name.
            var subInfo = queue as ASBSubscriptionInfo;
            if (subInfo != null)
            {
                NamespaceManager.DeleteSubscription(subInfo.ParentTopicName, subInfo.AzurePath);
                return;
            }
            var topicInfo = queue as ASBTopicDataInfo;
            if (topicInfo != null)
            {
                NamespaceManager.DeleteTopic(topicInfo.AzurePath);
                return;
            }
            var queueInfo = (ASBDestinationInfo)queue;
            NamespaceManager.DeleteQueue(queueInfo.AzurePath);
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, List<DisplayableField> fields, IWorker worker)
        {
            // The field list is ignored; every call loads rules the same way.
            return LoadMultiQueueProperties(queues, worker);
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, IWorker worker)
        {
            // Only subscriptions whose FilterText is still null get their rules fetched.
            // Everything is updated in place, and the same array is returned.
            var subscriptions = queues.OfType<ASBSubscriptionInfo>().Where(sub => sub.FilterText == null).ToList();
            if (subscriptions.Any())
            {
                var tasksToWait = new List<Task>();
                foreach (var sub in subscriptions)
                {
                    var rulesTask = NamespaceManager.GetRulesAsync(sub.ParentTopicName, sub.SubsDescription.Name);
                    var subs = sub;
                    // If the rules query faults, t.Result throws inside the continuation, and
                    // WaitAll rethrows both as an AggregateException.
                    var getRulesAsync = rulesTask.ContinueWith(t => CreateRules(subs, t.Result));
                    tasksToWait.Add(rulesTask);
                    tasksToWait.Add(getRulesAsync);
                }
                // On cancellation WaitAll throws OperationCanceledException, while the started
                // queries keep running.
                Task.WaitAll(tasksToWait.ToArray(), worker.CancellationToken);
            }
            return queues;
        }

        private void CreateRules(ASBSubscriptionInfo subs, IEnumerable<RuleDescription> result)
        {
            // Server rules are converted to ASBRuleInfo and handed to the subscription info to
            // apply.
            List<ASBRuleInfo> rules = result.Select(ASBRuleInfo.CreateFromRuleDescription).ToList();
            subs.ApplyRules(rules);
        }

        public IEnumerable<ASBRuleInfo> GetRules(SerializableSubscriptionDescription subsDescription)
        {
            return NamespaceManager.GetRules(subsDescription.TopicPath, subsDescription.Name).Select(ASBRuleInfo.CreateFromRuleDescription);
        }

        private void SaveRules(SubscriptionDescription subsDescription, List<ASBRuleInfo> newRules)
        {
            // Both lists are ASBRuleInfo, so Contains uses its equality. Example: server {A, B},
            // requested {B, C}: A is removed, then C is added, and B is left alone. Removals
            // finish before additions start, so a rule whose content changed under the same name
            // is dropped before its replacement is added.
            var result = NamespaceManager.GetRules(subsDescription.TopicPath, subsDescription.Name);
            var oldRulesInfo = result.Select(ASBRuleInfo.CreateFromRuleDescription).ToList();
            var subsClient = machine.MessagingFactory.CreateSubscriptionClient(subsDescription.TopicPath, subsDescription.Name);
            try
            {
                Task.WaitAll(oldRulesInfo.Where(r => !newRules.Contains(r)).Select(ruleToDelete => subsClient.RemoveRuleAsync(ruleToDelete.Name)).ToArray());
                Task.WaitAll(newRules.Where(r => !oldRulesInfo.Contains(r)).Select(r => subsClient.AddRuleAsync(r.CreateRuleDescription())).ToArray());
            }
            finally
            {
                // The client is closed even when a remove or add fails.
                subsClient.Close();
            }
        }

        /// <summary>
        /// Cancellation is checked before each item, so items handled earlier keep their new
        /// status.
        /// </summary>
        public void SetStatus(IEnumerable<ASBDestinationInfo> items, EntityStatus status, IWorker worker)
        {
            foreach (var item in items)
            {
                if (worker.CancellationPending)
                    return;

                // The local status is set before the server update, so a failing server call
                // leaves the item showing the new status. Items of any other type only get this
                // local change.
                item.Status = status;

                var queueItem = item as ASBQueueDataInfo;
                if (queueItem != null)
                {
                    var queue = NamespaceManager.GetQueue(item.AzurePath);
                    queue.Status = status;
                    NamespaceManager.UpdateQueue(queue);
                }
                else
                {
                    var topicItem = item as ASBTopicDataInfo;
                    if (topicItem != null)
                    {
                        var topic = NamespaceManager.GetTopic(item.AzurePath);
                        topic.Status = status;
                        NamespaceManager.UpdateTopic(topic);
                    }
                    else
                    {
                        var subItem = item as ASBSubscriptionInfo;
                        if (subItem != null)
                        {
                            // As in DeleteQueue, the subscription's AzurePath is used as its name
                            // under the parent topic.
                            var subscription = NamespaceManager.GetSubscription(subItem.ParentTopicName, subItem.AzurePath);
                            subscription.Status = status;
                            NamespaceManager.UpdateSubscription(subscription);
                        }
                    }
                }
            }
        }
    }
}
