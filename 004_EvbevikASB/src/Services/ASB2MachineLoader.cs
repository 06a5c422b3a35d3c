/*
 * Builds a snapshot of an Azure Service Bus namespace with the ServiceBusAdministrationClient:
 * queues, topics and their subscriptions, each with derived subqueues such as dead-letter and
 * scheduled. LoadMachine is the entry point. A connection string for a single entity goes to
 * GetSingleEntityMachine. Otherwise queue loading is started, topic loading runs and is blocked
 * on, and then the queue task is awaited. Every entity description is built by pairing its static
 * properties with its runtime properties after sorting both by name. On auto refresh, entities
 * from the previous snapshot that are under 30 seconds old, plus the selected one, are kept when
 * the new listing lacks them, and loadingCount drives progress reports across the whole load.
 */
using Evbevik.ASB.Internal;
using Evbevik.Common;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.ASB;
using Azure.Messaging.ServiceBus.Administration;

namespace Evbevik.ASB.Services
{
    /// <summary>
    /// Produces a fresh ASBLoadedMachine on each LoadMachine call; only the progress counter
    /// carries state between calls.
    /// </summary>
    public class ASB2MachineLoader
    {
        /// <summary>
        /// Supplies the filters, tier, single-entity path and previous snapshot, and is passed as
        /// owner to every info object created here.
        /// </summary>
        private readonly ASBMachineItem machine;
        private readonly ServiceBusAdministrationClient adminClient;
        /// <summary>
        /// Reset at the start of each multi-entity load and shared by every progress report in that
        /// load, including concurrent subscription loads.
        /// </summary>
        private uint loadingCount;
        /// <summary>
        /// Age limit for keeping old entities on auto refresh: a queue with a LoadedTimestamp 20
        /// seconds old is kept, one 40 seconds old is dropped.
        /// </summary>
        private readonly TimeSpan ThrottlingDetectionWindow = TimeSpan.FromSeconds(30);


        public ASB2MachineLoader(ASBMachineItem machine, ServiceBusAdministrationClient adminClient)
        {
            this.machine = machine;
            this.adminClient = adminClient;
        }

        /// <summary>
        /// Blocks the caller until queues, and topics if the tier allows them, are loaded into one
        /// result object.
        /// </summary>
        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            if (machine.IsSingleEntityFromConnectionString)
            {
                return GetSingleEntityMachine(worker);
            }

            // The single-entity path returns before this line, so it keeps counting from the
            // previous value.
            loadingCount = 0;

            NotifyObjectLoaded(worker);

            // A selection that belongs to another machine must not be merged into this machine's
            // lists.
            if (selectedQueue != null && selectedQueue.Machine != machine)
            {
                selectedQueue = null;
            }

            // A selected subqueue is replaced by its parent queue, so selecting a dead-letter
            // queue still keeps its owning queue during auto refresh.
            var selectedSubqueue = selectedQueue as ASBSubqueue;
            if (selectedSubqueue != null)
                selectedQueue = selectedSubqueue.ParentQueue;

            var result = new ASBLoadedMachine();
            // Not awaited here: the task runs until its first await, and then topic loading starts
            // so both listings are fetched at the same time. Each task writes a different property
            // of result.
            var loadQueuesTask = LoadQueues(worker, isAutoRefresh, selectedQueue as ASBQueueDataInfo, result);

            if (machine.TierHelper.SupportsTopics)
            {
                LoadTopics(worker, isAutoRefresh, selectedQueue as ASBTopicDataInfo, result).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            // An exception from the queue task surfaces here. A topic failure has already thrown
            // above, before this line.
            loadQueuesTask.ConfigureAwait(false).GetAwaiter().GetResult();

            return result;
        }

        /// <summary>
        /// Treats the path as a queue first. Any exception in that attempt, including one wrapped
        /// by Result, sends it down the topic branch. A failure there propagates to the caller.
        /// </summary>
        private ILoadedMachine GetSingleEntityMachine(IWorker worker)
        {
            var result = new ASBLoadedMachine
            {
                IsSingleEntity = true
            };

            string path = machine.SingleEntityPath;
            try
            {
                // Both requests are issued before either Result is read, so they run concurrently.
                var queueProps = adminClient.GetQueueAsync(path);
                var queueRunTimeProps = adminClient.GetQueueRuntimePropertiesAsync(path);
                var queueDescription = SerializableQueueDescription.CreateFromQueueProperties(queueProps.Result, queueRunTimeProps.Result);
                var queue = new ASBQueueDataInfo(queueDescription.Path, machine, queueDescription);
                result.Queues = new List<ASBQueueDataInfo> { queue };

                queue.SetCountDetails(queueDescription.MessageCountDetails);
                AddQueueSubqueues(queue, queue.CountDetails);
            }
            catch
            {
                var topicProps = adminClient.GetTopicAsync(path);
                var topicRunTimeProps = adminClient.GetTopicRuntimePropertiesAsync(path);
                var topicDescription = SerializableTopicDescription.CreateFromTopicProperties(topicProps.Result, topicRunTimeProps.Result);
                var topic = new ASBTopicDataInfo(topicDescription.Path, machine, topicDescription);

                // A topic gets only a scheduled subqueue; dead-letter and deferred subqueues
                // belong to its subscriptions.
                AddScheduleSubqueue(topic, topic.CountDetails);

                result.Topics = new List<ASBTopicDataInfo> { topic };

                LoadSubscriptions(topic, worker).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            return result;
        }

        /// <summary>
        /// Fills loadedMachine.Queues with fresh queues and, on auto refresh, with recent or
        /// selected queues from the previous snapshot, then attaches subqueues to each.
        /// </summary>
        private async Task LoadQueues(IWorker worker, bool isAutoRefresh, ASBQueueDataInfo selectedQueue, ASBLoadedMachine loadedMachine)
        {
            var queues = (await LoadQueueDescriptors()).Select(qd => new ASBQueueDataInfo(
                qd.Path,
                machine,
                qd
            )).ToList();


            // Merging applies only on auto refresh with a previous snapshot, so an entity briefly
            // missing from a listing does not vanish from view.
            if (isAutoRefresh && machine.LoadedMachine != null && machine.ASBLoadedMachine.Queues != null)
            {
                // ToDictionary throws if the fresh listing contains two queues with the same path.
                var loadedQueues = queues.ToDictionary(q => q.Path);
                foreach (var queue in machine.ASBLoadedMachine.Queues.Where(q => DateTime.Now - q.LoadedTimestamp < ThrottlingDetectionWindow))
                {
                    if (!loadedQueues.ContainsKey(queue.Path))
                    {
                        queues.Add(queue);
                        // Records the added path so that a later duplicate in the old list is
                        // skipped.
                        loadedQueues[queue.Path] = queue;
                    }
                }

                // The selected queue is kept whatever its age, as long as no queue with its path
                // is already present.
                if (selectedQueue != null && !loadedQueues.ContainsKey(selectedQueue.Path))
                {
                    queues.Add(selectedQueue);
                }
            }

            loadedMachine.Queues = new List<ASBQueueDataInfo>();
            foreach (var queue in queues)
            {
                NotifyObjectLoaded(worker);

                // Counts come from the description held by the queue, so a retained old queue
                // shows its earlier counts.
                queue.SetCountDetails(queue.QueueDescription.MessageCountDetails);

                loadedMachine.Queues.Add(queue);
                AddQueueSubqueues(queue, queue.CountDetails);
            }
        }
        /// <summary>
        /// Fresh topics get their scheduled subqueue before the merge; retained topics keep the
        /// subqueue objects they already have.
        /// </summary>
        private async Task LoadTopics(IWorker worker, bool isAutoRefresh, ASBTopicDataInfo selectedTopic, ASBLoadedMachine loadedMachine)
        {
            var topics = (await LoadTopicDescriptors()).Select(td => new ASBTopicDataInfo(
                td.Path,
                machine,
                td
            )).ToList();

            topics.ForEach(t => AddScheduleSubqueue(t, t.CountDetails));

            if (isAutoRefresh && machine.LoadedMachine != null && machine.ASBLoadedMachine.Topics != null)
            {
                var loadedTopics = topics.ToDictionary(q => q.Path);
                foreach (var topic in machine.ASBLoadedMachine.Topics.Where(q => DateTime.Now - q.LoadedTimestamp < ThrottlingDetectionWindow))
                {
                    if (!loadedTopics.ContainsKey(topic.Path))
                    {
                        topics.Add(topic);
                        loadedTopics[topic.Path] = topic;
                    }
                }

                if (selectedTopic != null && !loadedTopics.ContainsKey(selectedTopic.Path))
                {
                    topics.Add(selectedTopic);
                }
            }

            loadedMachine.Topics = topics;

            // Subscriptions reload for every topic at once, retained ones included, so each
            // topic's subscription list is replaced. The first failure faults the whole load.
            await Task.WhenAll(topics.Select(t => LoadSubscriptions(t, worker)));
        }

        /// <summary>
        /// Reports progress once for the topic and once per subscription, rebuilds the topic's
        /// subscription list, and then totals subscription counts into the topic's count details.
        /// </summary>
        private async Task LoadSubscriptions(ASBTopicDataInfo topic, IWorker worker)
        {
            NotifyObjectLoaded(worker);

            var subscriptions = await LoadSubscriptionDescriptors(topic.AzurePath);
            topic.LoadedSubscriptions = new List<ASBSubscriptionInfo>();
            foreach (var description in subscriptions)
            {
                NotifyObjectLoaded(worker);
                var sub = new ASBSubscriptionInfo(machine, description, topic);

                sub.SetCountDetails(description.MessageCountDetails);
                topic.LoadedSubscriptions.Add(sub);
                AddSubscriptionSubqueues(sub, sub.CountDetails);
            }
            topic.CalculateSubscriptionSums(topic.CountDetails);
        }

        /// <summary>
        /// Reports the value before incrementing, so the first report of a load shows 0.
        /// </summary>
        private void NotifyObjectLoaded(IWorker worker)
        {
            worker.ReportProgress("Loaded objects", loadingCount, 0);
            ++loadingCount;
        }

        /// <summary>
        /// A queue gets dead-letter, transfer, transfer dead-letter, scheduled and deferred
        /// subqueues; all except deferred share the parent's count details.
        /// </summary>
        private void AddQueueSubqueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            AddDeadLetterQueue(queue, countDetails);
            AddTransferQueues(queue, countDetails);
            AddScheduleSubqueue(queue, countDetails);
            AddDeferSubqueue(queue);
        }

        /// <summary>
        /// Same as for queues but with no transfer subqueues.
        /// </summary>
        private void AddSubscriptionSubqueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            AddDeadLetterQueue(queue, countDetails);
            AddScheduleSubqueue(queue, countDetails);
            AddDeferSubqueue(queue);
        }

        private void AddDeadLetterQueue(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            var deadletter = new ASBDeadletterQueue(machine, queue);
            deadletter.SetCountDetails(countDetails);
            queue.DeadletterQueue = deadletter;
        }

        private void AddTransferQueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            var transferQueue = new ASBTransferQueue(machine, queue);
            transferQueue.SetCountDetails(countDetails);
            queue.TransferQueue = transferQueue;

            var transferDeadletterQueue = new ASBTransferDeadletterQueue(machine, queue);
            transferDeadletterQueue.SetCountDetails(countDetails);
            queue.TransferDeadletterQueue = transferDeadletterQueue;
        }

        private void AddScheduleSubqueue(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            var schedule = new ASBScheduledQueue(machine, queue);
            schedule.SetCountDetails(countDetails);
            queue.ScheduledQueue = schedule;
        }

        /// <summary>
        /// The deferred subqueue gets no count details.
        /// </summary>
        private void AddDeferSubqueue(ASBDestinationInfo queue)
        {
            queue.DefferedQueue = new ASBDeferredQueue(machine, queue);
        }

        /// <summary>
        /// Fetches every page of queue properties and runtime properties in parallel, sorts both by
        /// name and pairs them by index. For example, properties listed as b, a and runtime
        /// properties listed as a, b both become a, b, so index 0 pairs a with a. The count check
        /// runs before filtering, and the same filter is applied to both lists so they stay
        /// aligned.
        /// </summary>
        private async Task<IEnumerable<SerializableQueueDescription>> LoadQueueDescriptors()
        {
            var propertiesTask = PageableUtil.LoadAllElementsAsync(adminClient.GetQueuesAsync());
            var runtimePropertiesTask = PageableUtil.LoadAllElementsAsync(adminClient.GetQueuesRuntimePropertiesAsync());

            var properties = (await propertiesTask).OrderBy(t => t.Name).ToList();
            var runtimeQueueProperties = (await runtimePropertiesTask).OrderBy(t => t.Name).ToList();
            if (properties.Count() != runtimeQueueProperties.Count())
            {
                throw new ApplicationException("Service bus returned different number of queues and their runtime properties");
            }

            if (machine.IsFilterSet(machine.QueueFilters))
            {
                // Prefix match that ignores case: filter "ord" keeps "Orders" but not "myorders".
                properties = properties.Where(queue => machine.QueueFilters.Any(filter => queue.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))).ToList();
                runtimeQueueProperties = runtimeQueueProperties.Where(queue => machine.QueueFilters.Any(filter => queue.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))).ToList();
            }


            var result = new List<SerializableQueueDescription>();
            for (int i = 0; i < properties.Count; i++)
            {
                result.Add(
                    SerializableQueueDescription.CreateFromQueueProperties(properties[i], runtimeQueueProperties[i])
                    );

            }
            return result;
        }
        /// <summary>
        /// Same listing, sorting, pairing and filtering as for queues, using TopicFilters.
        /// </summary>
        private async Task<IEnumerable<SerializableTopicDescription>> LoadTopicDescriptors()
        {

            var propertiesTask = PageableUtil.LoadAllElementsAsync(adminClient.GetTopicsAsync());
            var runtimePropertiesTasks = PageableUtil.LoadAllElementsAsync(adminClient.GetTopicsRuntimePropertiesAsync());

            var properties = (await propertiesTask).OrderBy(t => t.Name).ToList();
            var runtimeTopicProperties = (await runtimePropertiesTasks).OrderBy(t => t.Name).ToList();
            if (properties.Count() != runtimeTopicProperties.Count())
            {
                throw new ApplicationException("Service bus returned different number of topic and their runtime properties");
            }

            if (machine.IsFilterSet(machine.TopicFilters))
            {
                properties = properties.Where(topic => machine.TopicFilters.Any(filter => topic.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))).ToList();
                runtimeTopicProperties = runtimeTopicProperties.Where(topic => machine.TopicFilters.Any(filter => topic.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))).ToList();
            }


            var result = new List<SerializableTopicDescription>();
            for (int i = 0; i < properties.Count; i++)
            {
                result.Add(
                    SerializableTopicDescription.CreateFromTopicProperties(properties[i], runtimeTopicProperties[i])
                    );

            }
            return result;
        }

        /// <summary>
        /// Pairs subscription properties by SubscriptionName within one topic. No name filter is
        /// applied, so every subscription of the topic is returned.
        /// </summary>
        private async Task<IEnumerable<SerializableSubscriptionDescription>> LoadSubscriptionDescriptors(string topicPath)
        {
            var propertiesTask = PageableUtil.LoadAllElementsAsync(adminClient.GetSubscriptionsAsync(topicPath));
            var runtimePropertiesTasks = PageableUtil.LoadAllElementsAsync(adminClient.GetSubscriptionsRuntimePropertiesAsync(topicPath));

            var properties = (await propertiesTask).OrderBy(prop => prop.SubscriptionName).ToList();
            var runtimeSubscriptionsProperties = (await runtimePropertiesTasks).OrderBy(prop => prop.SubscriptionName).ToList();

            if (properties.Count() != runtimeSubscriptionsProperties.Count())
            {
                throw new ApplicationException("Service bus returned different number of subscriptions and their runtime properties");
            }

            var result = new List<SerializableSubscriptionDescription>();

            for (int i = 0; i < properties.Count; i++)
            {
                result.Add(SerializableSubscriptionDescription.CreateFromSubscriptionProperties(properties[i], runtimeSubscriptionsProperties[i]));
            }
            return result;
        }
    }
}
