/*
 * Builds an ASBLoadedMachine snapshot of a Service Bus namespace through a NamespaceManager,
 * reporting progress to an IWorker as each object is loaded. LoadMachine either handles a
 * connection string scoped to one entity, trying it as a queue and then as a topic, or starts
 * queue loading as a task and loads topics alongside it, blocking until both finish. Each queue,
 * topic and subscription gets derived subqueue objects attached and fed the parent's count
 * details. On auto-refresh, recently loaded entities and the current selection are kept even when
 * the fresh listing lacks them. loadingCount is shared by all these loads and is reset at the
 * start of each namespace load.
 */
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Global;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    /// <summary>
    /// Loads Azure Service Bus queues and topics into a LoadedMachine object.
    /// </summary>
    internal class ASBMachineLoader
    {
        private ASBMachineItem machine;
        private NamespaceManager namespaceManager;
        /// <summary>
        /// Entities from the previous load whose LoadedTimestamp falls within this window are
        /// carried over on auto-refresh even if the new listing does not contain them.
        /// </summary>
        private TimeSpan ThrottlingDetectionWindow = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Progress counter shared by the queue load and the topic and subscription loads, which
        /// can run at the same time.
        /// </summary>
        private uint loadingCount;

        public ASBMachineLoader(ASBMachineItem machine, NamespaceManager namespaceManager)
        {
            this.machine = machine;
            this.namespaceManager = namespaceManager;
        }

        /// <summary>
        /// Always returns a new loaded machine; selectedQueue only matters on auto-refresh, where
        /// it keeps the current selection in the result.
        /// </summary>
        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            if (machine.IsSingleEntityFromConnectionString)
            {
                return GetSingleEntityMachine(worker);
            }

            loadingCount = 0;
            NotifyObjectLoaded(worker);
            // A selection belonging to another machine is dropped, and a subqueue selection is
            // replaced by its parent, so the path preserved on refresh is always that of a queue
            // or topic.
            if (selectedQueue != null && selectedQueue.Machine != machine)
            {
                selectedQueue = null;
            }
            if (selectedQueue is ASBSubqueue subqueue)
            {
                selectedQueue = subqueue.ParentQueue;
            }

            ASBLoadedMachine loadedMachine = new ASBLoadedMachine();
            // Queue loading is started without waiting so that topic loading proceeds meanwhile;
            // both are then waited on synchronously.
            Task loadQueuesTask = LoadQueues(worker, isAutoRefresh, selectedQueue as ASBQueueDataInfo, loadedMachine);
            // Topics are loaded only when the tier supports them; otherwise Topics is left unset
            // on the result.
            if (machine.TierHelper.SupportsTopics)
            {
                LoadTopics(worker, isAutoRefresh, selectedQueue as ASBTopicDataInfo, loadedMachine).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            // The result is complete only after this wait, since the queue list is assigned inside
            // the task.
            loadQueuesTask.ConfigureAwait(false).GetAwaiter().GetResult();

            return loadedMachine;
        }

        /// <summary>
        /// This is a special case where the URI and access keys provide access to only one entity, not the entire namespace.
        /// In this scenario a reduced set of features is enabled.
        /// </summary>
        private ILoadedMachine GetSingleEntityMachine(IWorker worker)
        {
            ASBLoadedMachine loadedMachine = new ASBLoadedMachine { IsSingleEntity = true };
            string path = machine.SingleEntityPath;
            // The path is first tried as a queue; any exception from the queue lookup or its
            // processing falls through to treating the path as a topic, and an exception there
            // reaches the caller.
            try
            {
                QueueDescription queueDescription = namespaceManager.GetQueue(path);
                SerializableQueueDescription sQueueDescription = ASBSerializableObjectFactory.GetQueueDescription(queueDescription);
                ASBQueueDataInfo queue = new ASBQueueDataInfo(queueDescription.Path, machine, sQueueDescription);
                loadedMachine.Queues = new List<ASBQueueDataInfo> { queue };
                queue.SetCountDetails(sQueueDescription.MessageCountDetails);
                AddQueueSubqueues(queue, queue.CountDetails);
            }
            catch
            {
                TopicDescription topicDescription = namespaceManager.GetTopic(path);
                SerializableTopicDescription sTopicDescription = ASBSerializableObjectFactory.GetTopicDescription(topicDescription);
                ASBTopicDataInfo topic = new ASBTopicDataInfo(topicDescription.Path, machine, sTopicDescription);
                // Topics get only a scheduled subqueue, unlike queues, which also get dead-letter,
                // transfer and deferred subqueues.
                AddScheduleSubqueue(topic, topic.CountDetails);                
                loadedMachine.Topics = new List<ASBTopicDataInfo> { topic };
                LoadSubscriptions(topic, worker).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            return loadedMachine;
        }

        #region Normal machine loading for non-singleentity scenarios
        /// <summary>
        /// Asynchronously loads the queues.
        /// </summary>
        private async Task LoadQueues(IWorker worker, bool isAutoRefresh, ASBQueueDataInfo selectedQueue, ASBLoadedMachine loadedMachine)
        {
            // With filters set, only queues whose path starts with one of the filter prefixes are
            // listed.
            List<ASBQueueDataInfo> queues =
                (await LoadQueueDescriptors())
                .Select(qd => new ASBQueueDataInfo(qd.Path, machine, ASBSerializableObjectFactory.GetQueueDescription(qd)))
                .ToList();

            // Example: a queue loaded 10 seconds ago but missing from the new listing is kept; one
            // loaded 45 seconds ago is dropped.
            if (isAutoRefresh && machine.LoadedMachine != null && machine.ASBLoadedMachine.Queues != null )
            {
                var loadedQueueDictionary = queues.ToDictionary(q => q.Path);
                foreach (var queue in machine.ASBLoadedMachine.Queues.Where(q => DateTime.Now - q.LoadedTimestamp < ThrottlingDetectionWindow))
                {
                    if (!loadedQueueDictionary.ContainsKey(queue.Path))
                    {
                        queues.Add(queue);
                        // Recording the path also stops the selected queue from being added a
                        // second time below.
                        loadedQueueDictionary[queue.Path] = queue;
                    }
                }
                // The selected queue is added when still missing, regardless of its age.
                if (selectedQueue != null && !loadedQueueDictionary.ContainsKey(selectedQueue.Path))
                {
                    queues.Add(selectedQueue);
                }
            }

            // Sorting after the merge places carried-over entries among the fresh ones by path.
            queues = queues.OrderBy(q => q.Path).ToList();

            loadedMachine.Queues = new List<ASBQueueDataInfo>();
            foreach (ASBQueueDataInfo item in queues)
            {
                NotifyObjectLoaded(worker);
                // Counts come from the description stored on each entry, so carried-over entries
                // show the figures from their earlier load.
                item.SetCountDetails(item.QueueDescription.MessageCountDetails);
                loadedMachine.Queues.Add(item);
                // Every subqueue is given the same count details as its parent queue.
                AddQueueSubqueues(item, item.CountDetails);
            }
        }

        /// <summary>
        /// Asynchronously loads the topics and their subscriptions.
        /// </summary>
        private async Task LoadTopics(IWorker worker, bool isAutoRefresh, ASBTopicDataInfo selectedTopic, ASBLoadedMachine loadedMachine)
        {
            List<ASBTopicDataInfo> topics = (await LoadTopicDescriptors())
                .Select(td => new ASBTopicDataInfo(td.Path, machine, ASBSerializableObjectFactory.GetTopicDescription(td)))
                .ToList();

            // Only freshly listed topics get a new scheduled subqueue here; carried-over topics
            // are not touched by this step.
            topics.ForEach(t => AddScheduleSubqueue(t, t.CountDetails));


            if (isAutoRefresh && machine.LoadedMachine != null && machine.ASBLoadedMachine.Topics != null)
            {
                var loadedTopicDictionary = topics.ToDictionary(q => q.Path);
                foreach (var topic in machine.ASBLoadedMachine.Topics.Where(q => DateTime.Now - q.LoadedTimestamp < ThrottlingDetectionWindow))
                {
                    if (!loadedTopicDictionary.ContainsKey(topic.Path))
                    {
                        topics.Add(topic);
                        loadedTopicDictionary[topic.Path] = topic;
                    }
                }
                if (selectedTopic != null && !loadedTopicDictionary.ContainsKey(selectedTopic.Path))
                {
                    topics.Add(selectedTopic);
                }
            }

            topics = topics.OrderBy(t => t.Path).ToList();

            loadedMachine.Topics = topics;
            // Subscriptions of all topics, carried-over ones included, are loaded concurrently,
            // and each topic's LoadedSubscriptions list is replaced.
            await Task.WhenAll(topics.Select(t => LoadSubscriptions(t, worker)));
        }

        
        /// <summary>
        /// Lists the topic's subscriptions ordered by name, wraps each with its counts and
        /// subqueues, then totals them into the topic's count details.
        /// </summary>
        private async Task LoadSubscriptions(ASBTopicDataInfo topic, IWorker worker)
        {
            NotifyObjectLoaded(worker);
            var descriptors =   from s in await namespaceManager.GetSubscriptionsAsync(topic.AzurePath)
                              orderby s.Name
                              select s;

            topic.LoadedSubscriptions = new List<ASBSubscriptionInfo>();
            foreach (var item in descriptors)
            {
                NotifyObjectLoaded(worker);
                SerializableSubscriptionDescription sItem = ASBSerializableObjectFactory.GetSubscriptionDescription(item);
                ASBSubscriptionInfo subInfo = new ASBSubscriptionInfo(machine, sItem, topic);
                subInfo.SetCountDetails(sItem.MessageCountDetails);
                topic.LoadedSubscriptions.Add(subInfo);
                AddSubscriptionSubqueues(subInfo, subInfo.CountDetails);
            }
            // Must run after the loop so that the sums cover every subscription just added.
            topic.CalculateSubscriptionSums(topic.CountDetails);
        }

        /// <summary>
        /// Reports the count before incrementing it, so the first report of a load shows 0.
        /// </summary>
        private void NotifyObjectLoaded(IWorker worker)
        { 
            worker.ReportProgress("Loaded objects", loadingCount, 0, null);
            loadingCount++;
        }

        private void AddQueueSubqueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            AddDeadLetterQueue(queue, countDetails);
            AddTransferQueues(queue, countDetails);
            AddScheduleSubqueue(queue, countDetails);
            AddDeferSubqueue(queue);
        }

        /// <summary>
        /// Same as the queue case but without transfer queues.
        /// </summary>
        private void AddSubscriptionSubqueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            AddDeadLetterQueue(queue, countDetails);
            AddScheduleSubqueue(queue, countDetails);
            AddDeferSubqueue(queue);
        }

        private void AddDeadLetterQueue(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            ASBDeadletterQueue queueDLQ = new ASBDeadletterQueue(machine, queue);
            queueDLQ.SetCountDetails(countDetails);
            queue.DeadletterQueue = queueDLQ;
        }

        private void AddTransferQueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            ASBTransferQueue transferQ = new ASBTransferQueue(machine, queue);
            transferQ.SetCountDetails(countDetails);
            queue.TransferQueue = transferQ;
            ASBTransferDeadletterQueue transferDLQ = new ASBTransferDeadletterQueue(machine, queue);
            transferDLQ.SetCountDetails(countDetails);
            queue.TransferDeadletterQueue = transferDLQ;
        }

        private void AddScheduleSubqueue(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            ASBScheduledQueue scQ = new ASBScheduledQueue(machine, queue);
            scQ.SetCountDetails(countDetails);
            queue.ScheduledQueue = scQ;
        }

        private void AddDeferSubqueue(ASBDestinationInfo queue)
        {
            // The deferred subqueue is the only one created without count details.
            queue.DefferedQueue = new ASBDeferredQueue(machine, queue);
        }


        /// <summary>
        /// With filters, one server query is made per prefix; overlapping prefixes such as "ord"
        /// and "orders" both return "orders-eu", so results are deduplicated by path, keeping the
        /// first.
        /// </summary>
        private async Task<IEnumerable<QueueDescription>> LoadQueueDescriptors()
        {
            if (machine.IsFilterSet(machine.QueueFilters))
            {
                List<QueueDescription> filteredDescs = new List<QueueDescription>();
                foreach (string filter in machine.QueueFilters)
                {
                    IEnumerable<QueueDescription> filteredQueues = await namespaceManager.GetQueuesAsync(GetFilterText(filter));
                    filteredDescs.AddRange(filteredQueues);
                }
                return filteredDescs.GroupBy(fd => fd.Path).Select( g => g.First());
            }
            else
            {
                return await namespaceManager.GetQueuesAsync();
            }
        }

        private async Task<IEnumerable<TopicDescription>> LoadTopicDescriptors()
        {
            if (machine.IsFilterSet(machine.TopicFilters))
            {
                List<TopicDescription> filteredDescs = new List<TopicDescription>();
                foreach (string filter in machine.TopicFilters)
                {
                    IEnumerable<TopicDescription> filteredTopics = await namespaceManager.GetTopicsAsync(GetFilterText(filter));
                    filteredDescs.AddRange(filteredTopics);
                }
                return filteredDescs.GroupBy(fd => fd.Path).Select(g => g.First());
            }
            else
            {
                return await namespaceManager.GetTopicsAsync();
            }
        }

        /// <summary>
        /// Builds a server-side prefix filter; single quotes are doubled for escaping, so o'k
        /// becomes startswith(path, 'o''k') eq true.
        /// </summary>
        private string GetFilterText(string filter)
        {
            return $"startswith(path, '{filter?.Replace("'", "''")}') eq true";
        }
        #endregion
    }
}
