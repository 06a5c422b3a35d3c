/*
 * Administers the Service Bus entities of one namespace through a single
 * ServiceBusAdministrationClient, which is built from the machine item at construction and shared
 * by every method. Queue, topic and subscription updates each read the broker's current
 * properties, copy the edited description onto them and write them back. Queue and topic creation
 * is handed to ASBPremiumPartitionedObjectCreator, with the private create methods passed as
 * callbacks. Subscription rules are reconciled against the broker's current rules by set
 * difference. Multi-queue loading fills in rules only for subscriptions whose FilterText is null.
 */
using Azure;
using Newtonsoft.Json.Linq;
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Utils;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public class ASB2BrokerService : IASBBrokerService
    {
        /// <summary>
        /// Namespace entry shared with the loader and tree mapper; its TierHelper sizes new
        /// entities and LoadTreeItem replaces its LoadedMachine.
        /// </summary>
        private ASBMachineItem machine;
        /// <summary>
        /// Created once in the constructor and reused by every call in this class.
        /// </summary>
        private ServiceBusAdministrationClient adminClient;

        public ASB2BrokerService(ASBMachineItem machine)
        {
            this.machine = machine;
            adminClient = ASB2ConnectionFactory.GetAdminClient(machine);
        }

        /// <summary>
        /// A new ASB2MachineLoader shares this instance's admin client; the result is cast with as,
        /// so a loader result of any other type comes back as null.
        /// </summary>
        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            return new ASB2MachineLoader(machine, adminClient)
                        .LoadMachine(worker, isAutoRefresh, selectedQueue) as ASBLoadedMachine;
        }

        public TreeItem GetQueuesTree(bool showNonWritableQueues)
        {
            // The same flag is passed as both CreateTree arguments, whereas the schema-compare
            // tree passes false and true.
            return new ASBTreeItemMapper(machine).CreateTree(showNonWritableQueues, showNonWritableQueues);
        }

        public TreeItem GetSchemaCompareTree()
        {
            return new ASBTreeItemMapper(machine).CreateTree(false, true);
        }

        public TreeItem LoadTreeItem(IWorker worker, TreeItem treeItem, bool showNonWritableQueues,
            bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // The fresh load is stored on the shared machine item first, and only then is a tree
            // built from a new mapper over that item.
            machine.LoadedMachine = LoadMachine(worker, isAutoRefresh, selectedQueue) as ASBLoadedMachine;
            return GetQueuesTree(showNonWritableQueues);
        }
        public async Task CreateQueueAsync(ASBQueueDataInfo queue)
        {
            // ASBPremiumPartitionedObjectCreator receives CreateQueueInternalAsync as the callback
            // that makes the actual admin call.
            await ASBPremiumPartitionedObjectCreator.CreateQueueAsync(queue, machine, CreateQueueInternalAsync);
        }

        private async Task CreateQueueInternalAsync(ASBQueueDataInfo queue)
        {
            SerializableQueueDescription description = queue.QueueDescription;
            CreateQueueOptions options = queue.QueueDescription.GetCreateOptions();
            // The requested size is not sent as is: the tier helper derives the creation size from
            // it and the partitioning flag, overwriting the value GetCreateOptions set.
            options.MaxSizeInMegabytes = machine.TierHelper.GetQueueSizeForCreation(description.MaxSizeInMegabytes, description.EnablePartitioning);
            await adminClient.CreateQueueAsync(options);
        }

        public async Task UpdateQueueAsync(ASBQueueDataInfo queue)
        {
            // The update is built on the broker's current properties, with only what CopySettings
            // transfers from the description changed.
            QueueProperties properties = (await adminClient.GetQueueAsync(queue.AzurePath)).Value;
            EntityStatusConverter.CopySettings(queue.QueueDescription, properties);
            await adminClient.UpdateQueueAsync(properties);
        }

        public async Task CreateTopicAsync(ASBTopicDataInfo topic)
        {
            await ASBPremiumPartitionedObjectCreator.CreateTopicAsync(topic, machine, CreateTopicInternalAsync);
        }

        private async Task CreateTopicInternalAsync(ASBTopicDataInfo topic)
        {
            SerializableTopicDescription description = topic.TopicDescription;
            CreateTopicOptions options = topic.TopicDescription.GetCreateOptions();
            // Same sizing rule as for queues: the tier helper turns the requested size and
            // partitioning flag into the size sent.
            options.MaxSizeInMegabytes = machine.TierHelper.GetQueueSizeForCreation(description.MaxSizeInMegabytes, description.EnablePartitioning);
            await adminClient.CreateTopicAsync(options);
        }

        public async Task UpdateTopicAsync(ASBTopicDataInfo topic)
        {
            TopicProperties properties = (await adminClient.GetTopicAsync(topic.AzurePath)).Value;
            EntityStatusConverter.CopySettings(topic.TopicDescription, properties);
            await adminClient.UpdateTopicAsync(properties);
        }

        public async Task CreateSubscriptionAsync(ASBSubscriptionInfo subscription, List<ASBRuleInfo> rules)
        {
            var subsDescription = subscription.SubsDescription;
            CreateSubscriptionOptions options = subscription.SubsDescription.GetCreateOptions();
            await adminClient.CreateSubscriptionAsync(options);

            if (rules != null) 
            {
                // A list holding exactly one default rule causes no rule calls. Any other
                // non-empty or empty list goes to SaveRulesAsync, which deletes broker rules
                // missing from it and creates the rest.
                if (rules.Count != 1 || !rules[0].IsDefaultRule())
                {
                    await SaveRulesAsync(subscription, rules);
                }
            }
        }

        public async Task UpdateSubscriptionAsync(ASBSubscriptionInfo subscription, List<ASBRuleInfo> rules)
        {
            SubscriptionProperties properties = (await adminClient.GetSubscriptionAsync(subscription.SubsDescription.TopicPath, subscription.SubsDescription.Name)).Value;
            EntityStatusConverter.CopySettings(subscription.SubsDescription, properties);
            await adminClient.UpdateSubscriptionAsync(properties);

            // A null rule list leaves the subscription's rules as they are, as on creation.
            if (rules != null)
            {
                await SaveRulesAsync(subscription, rules);
            }
        }

        public async Task DeleteQueueAsync(QueueDataInfo queue)
        {
            // Subscription is tested before topic; anything else is cast to ASBDestinationInfo and
            // deleted as a queue, so a type outside that hierarchy throws InvalidCastException.
            if (queue is ASBSubscriptionInfo subscription)
            {
                // A subscription is addressed by its parent topic name plus its own AzurePath.
                await adminClient.DeleteSubscriptionAsync(subscription.ParentTopicName, subscription.AzurePath);
            }
            else if (queue is ASBTopicDataInfo topic)
            {
                await adminClient.DeleteTopicAsync(topic.AzurePath);
            }
            else
            {
                ASBDestinationInfo destination = (ASBDestinationInfo)queue;
                await adminClient.DeleteQueueAsync(destination.AzurePath);
            }
        }

        public async Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, List<DisplayableField> fields, IWorker worker)
        {
            // The fields list is ignored; all properties come from the overload below.
            return await LoadMultiQueuePropertiesAsync(queues, worker);
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, IWorker worker)
        {
            // Only subscriptions whose FilterText is null get rules fetched; every other element
            // is returned as it came.
            var subscriptions = queues.OfType<ASBSubscriptionInfo>().
                Where((sub) => sub.FilterText == null).ToList();

            if (subscriptions.Any())
            {
                List<Task> tasks = new List<Task>();
                foreach (var subs in subscriptions)
                {
                    var loadRulesTask = PageableUtil.LoadAllElementsAsync(adminClient.GetRulesAsync(subs.ParentTopicName, subs.SubsDescription.Name));
                    // Each fetch is chained to a continuation that applies its rules to that
                    // subscription, and both tasks are collected so waiting covers the applying
                    // too.
                    var continueTask = loadRulesTask.ContinueWith((t) =>
                    {
                        this.CreateRules(subs, t.Result);
                    });
                    tasks.Add(loadRulesTask);
                    tasks.Add(continueTask);
                }
                // Blocks the calling thread until every fetch and continuation ends. Cancelling
                // the worker's token makes WaitAll throw OperationCanceledException, and a failed
                // fetch surfaces as an AggregateException.
                Task.WaitAll(tasks.ToArray(), worker.CancellationToken);
            }
            // The input array itself is returned; ApplyRules was called on its own subscription
            // elements.
            return Task.FromResult<QueueDataInfo[]>(queues);
        }

        private void CreateRules(ASBSubscriptionInfo subs, IEnumerable<RuleProperties> properties)
        {
            var rules = properties.Select(ASBRuleInfo.CreateFromRuleProperties).ToList();
            subs.ApplyRules(rules);
        }
        /// <summary>
        /// The rules the subscription carries (loaded from the broker, or read from a schema), as
        /// the schema import creates and updates subscriptions with them; no RulesJson means the
        /// default rule alone.
        /// </summary>
        public Task<List<ASBRuleInfo>> GetRulesAsync(ASBSubscriptionInfo subscription)
        {
            // Parsed afresh on each call, so every caller gets its own new list.
            return Task.FromResult(subscription.RulesJson != null
                ? JArray.Parse(subscription.RulesJson).ToObject<List<ASBRuleInfo>>()
                : new List<ASBRuleInfo> { ASBRuleInfo.CreateDefaultRule() });
        }

        public async Task<IEnumerable<ASBRuleInfo>> GetRulesAsync(SerializableSubscriptionDescription subsDescription)
        {
            // All pages are loaded from the broker, addressed by the description's TopicPath and
            // Name.
            var loadResults = await PageableUtil.LoadAllElementsAsync(adminClient.GetRulesAsync(subsDescription.TopicPath, subsDescription.Name));
            return loadResults.Select(ASBRuleInfo.CreateFromRuleProperties);
        }

        private async Task SaveRulesAsync(ASBSubscriptionInfo subscription, List<ASBRuleInfo> newRules)
        {
            string topicPath = subscription.ParentTopicName;
            string subscriptionName = subscription.AzurePath;

            // The broker's current rules are the old set; comparison uses List.Contains and so
            // ASBRuleInfo equality. For old {A, B} and new {B, C}, A is deleted, C is created and
            // B is left untouched.
            var asyncPageableRules = await PageableUtil.LoadAllElementsAsync(adminClient.GetRulesAsync(topicPath, subscriptionName));
            List<ASBRuleInfo> oldRulesInfo = asyncPageableRules.Select(ASBRuleInfo.CreateFromRuleProperties).ToList();

            // All deletions finish before any creation starts, so a rule replaced under the same
            // name is gone before it is created again. Calls within each phase run concurrently.
            await Task.WhenAll(oldRulesInfo.Where(r => !newRules.Contains(r)).
                Select(ruleToDelete => adminClient.DeleteRuleAsync(topicPath, subscriptionName, ruleToDelete.Name))).ConfigureAwait(false);
            await Task.WhenAll(newRules.Where(r => !oldRulesInfo.Contains(r)).
                Select(r => adminClient.CreateRuleAsync(topicPath, subscriptionName, r.GetCreateOptions()))).ConfigureAwait(false); 
        }

        public async Task SetStatusAsync(IEnumerable<ASBDestinationInfo> items, EntityStatus status, IWorker worker)
        {
            foreach (var item in items)
            {
                // Checked before each item: items already updated keep their new status and the
                // rest are left unchanged.
                if (worker.CancellationPending)
                {
                    return;
                }

                item.Status = status;
                // Each entity kind is read, given the converted status and written back; an
                // ASBDestinationInfo of another kind gets only its local Status set.
                if (item is ASBQueueDataInfo)
                {
                    QueueProperties queueProperties = (await adminClient.GetQueueAsync(item.AzurePath)).Value;
                    queueProperties.Status = EntityStatusConverter.Convert(status);

                    await adminClient.UpdateQueueAsync(queueProperties);
                }
                else if (item is ASBTopicDataInfo)
                {
                    TopicProperties topicProperties = (await adminClient.GetTopicAsync(item.AzurePath)).Value;
                    topicProperties.Status = EntityStatusConverter.Convert(status);

                    await adminClient.UpdateTopicAsync(topicProperties);
                }
                else if (item is ASBSubscriptionInfo subscription)
                {
                    SubscriptionProperties properties = (await adminClient.GetSubscriptionAsync(subscription.ParentTopicName, subscription.AzurePath)).Value;
                    properties.Status = EntityStatusConverter.Convert(status);

                    await adminClient.UpdateSubscriptionAsync(properties);
                }
            }
        }

        public async Task<bool> SubscriptionExistsAsync(string topic, string subscriptionName)
        {
            return await adminClient.SubscriptionExistsAsync(topic, subscriptionName);
        }

        public async Task<bool> TopicExistsAsync(string topicName)
        {
            return await adminClient.TopicExistsAsync(topicName);
        }

        public async Task<ASBDestinationInfo> GetQueueByPathAsync(string queuePath)
        {
            // The path is tried as a queue first. Any exception from either queue call lands in
            // the catch, the path is retried as a topic, and failures there reach the caller.
            try
            {
                Response<QueueProperties> response = await adminClient.GetQueueAsync(queuePath);
                QueueProperties queueProperties = response.Value;
                // Runtime properties come from a second call and are merged into the description
                // with the static properties.
                QueueRuntimeProperties runtimeProperties = (await adminClient.GetQueueRuntimePropertiesAsync(queuePath)).Value;
                var description = SerializableQueueDescription.CreateFromQueueProperties(queueProperties, runtimeProperties);
                return new ASBQueueDataInfo(description.Path, machine, description);
            }
            catch
            {
                Response<TopicProperties> response = await adminClient.GetTopicAsync(queuePath);
                TopicProperties topicProperties = response.Value;
                TopicRuntimeProperties runtimeProperties = (await adminClient.GetTopicRuntimePropertiesAsync(queuePath)).Value;
                var description = SerializableTopicDescription.CreateFromTopicProperties(topicProperties, runtimeProperties);
                return new ASBTopicDataInfo(description.Path, machine, description);
            }
        }
    }
}
