/*
 * Builds the in-memory tree of queues, topics, subscriptions and their subqueues for one Service
 * Bus namespace, reporting a running object count to a worker as it goes. LoadMachine is the entry
 * point. When the connection string names a single entity, the path is tried as a queue and then
 * as a topic. Otherwise queue listing starts, topic listing runs while it is pending, and both are
 * awaited synchronously before the result is returned. During auto-refresh, entities from the
 * previous load seen within the last 30 seconds are merged back in when the listing omits them.
 * Destinations then get their subqueue children, and each topic's subscriptions load in parallel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using MQExplorer.Utils;

namespace Evbevik.ASB.Services
{
    public class ASBMachineLoader
    {
        /// <summary>
        /// On auto-refresh, an entity from the previous load whose LoadedTimestamp is younger than
        /// this window is kept even when the listing omits it.
        /// </summary>
        private readonly TimeSpan ThrottlingDetectionWindow = TimeSpan.FromSeconds(30);
        private ASBMachineItem machine;
        private NamespaceManager namespaceManager;
        /// <summary>
        /// Running count passed to the worker's progress report. It is shared by queue, topic and
        /// subscription loading, whose steps can interleave across awaits.
        /// </summary>
        private uint loadingCount;

        public ASBMachineLoader(ASBMachineItem machine, NamespaceManager namespaceManager)
        {
            this.machine = machine;
            this.namespaceManager = namespaceManager;
        }

        /// <summary>
        /// selectedQueue only matters during auto-refresh, where the selected entity is kept in the
        /// result even if the listing omits it. The call blocks the calling thread until every part
        /// of the load has finished.
        /// </summary>
        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            if (machine.IsSingleEntityFromConnectionString)
            {
                return GetSingleEntityMachine(worker);
            }

            // Progress starts from zero for each full load; the single-entity path returns before
            // this point and does not reset the count.
            loadingCount = 0;
            NotifyObjectLoaded(worker);

            // Loading can be cancelled between starting topic and queue loading.
            // Need to make sure that selectedQueue is not a reference to an object from previous topic load.
            if (selectedQueue != null && selectedQueue.Machine != machine)
            {
                selectedQueue = null;
            }

            {
                // A selected subqueue, such as a dead-letter child, is replaced by its parent so
                // that the parent queue or topic is the entity that gets preserved.
                var selectedSubqueue = selectedQueue as ASBSubqueue;
                if (selectedSubqueue != null)
                {
                    selectedQueue = selectedSubqueue.ParentQueue;
                }
            }

            var loadedMachine = new ASBLoadedMachine();
            // Started without awaiting, so queue listing proceeds while topics load below. The
            // as-casts hand the selection only to the matching loader and null to the other.
            var queueTask = LoadQueues(worker, isAutoRefresh, selectedQueue as ASBQueueDataInfo, loadedMachine);
            if (machine.TierHelper.SupportsTopics)
            {
                // Topics are listed only on tiers that support them; GetResult blocks and rethrows
                // any failure from the topic load.
                LoadTopics(worker, isAutoRefresh, selectedQueue as ASBTopicDataInfo, loadedMachine).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            // Any exception from the queue load surfaces here, after topics have finished.
            queueTask.ConfigureAwait(false).GetAwaiter().GetResult();
            return loadedMachine;
        }

        /// <summary>
        /// Tries the path as a queue first. Any exception from the queue lookup or from building
        /// its subqueues falls through to treating the path as a topic, and a failure there
        /// propagates to the caller. Only one of Queues or Topics is set on the result.
        /// </summary>
        private ILoadedMachine GetSingleEntityMachine(IWorker worker)
        {
            var result = new ASBLoadedMachine { IsSingleEntity = true };
            var path = machine.SingleEntityPath;
            try
            {
                var queueDescription = namespaceManager.GetQueue(path);
                var queue = new ASBQueueDataInfo(
                    queueDescription.Path,
                    this.machine,
                    queueDescription);
                result.Queues = new List<ASBQueueDataInfo> { queue };
                queue.SetCountDetails(queue.RealDescription.MessageCountDetails);

                AddQueueSubqueues(
                    queue,
                    queue.CountDetails
                );
            }
            catch
            {
                var topicDesc = namespaceManager.GetTopic(path);
                var topic = new ASBTopicDataInfo(
                    topicDesc.Path,
                    this.machine,
                    topicDesc);
                // A topic gets only a scheduled subqueue; dead-letter and deferred children belong
                // to its subscriptions.
                AddScheduleSubqueue(topic, topic.CountDetails);

                result.Topics = new List<ASBTopicDataInfo> { topic };
                LoadSubscriptions(topic, worker).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            return result;
        }

        private async Task LoadQueues(IWorker worker, bool isAutoRefresh, ASBQueueDataInfo selectedQueue, ASBLoadedMachine loadedMachine)
        {
            var queues =
                from qd in await LoadQueueDescriptors()
                select new ASBQueueDataInfo(qd.Path, machine, qd);

            var loadedQueues = queues.ToList();

            // Check if some queues fell out from ASB management API result, but they were recently active.
            // Source cache for this is all managed by the UI, but I don't have direct access to the cache.
            // Therefore instead of using the cache as the main source I need manually corelate things
            // to avoid creating parallel mechanism for queue refresh.
            if (isAutoRefresh && machine.LoadedMachine != null && machine.ASBLoadedMachine.Queues != null)
            {
                // ToDictionary throws on duplicate keys, so this relies on listed paths being
                // unique; the filtered branch of LoadQueueDescriptors groups by path to ensure
                // that.
                var loadedQueueDict = loadedQueues.ToDictionary(q => q.Path);
                // Example: a queue from the previous load stamped 10 seconds ago is re-added if
                // missing, while one stamped 40 seconds ago is dropped.
                var queuesMissingFromAPI =
                    from q in machine.ASBLoadedMachine.Queues
                    where DateTime.Now - q.LoadedTimestamp < ThrottlingDetectionWindow
                    select q;
                foreach (var ql in queuesMissingFromAPI)
                {
                    if (!loadedQueueDict.ContainsKey(ql.Path))
                    {
                        loadedQueues.Add(ql);
                        // Keeps the dictionary in step so the selected-queue check below sees
                        // re-added entries and does not add the same path twice.
                        loadedQueueDict[ql.Path] = ql;
                    }
                }
                
                // We have situations where refreshing the queue results in throttle error.
                // So the queue we looked at was definitely there.
                // In some cases these can end up in subqueues not appearing, even backlog items.
                if (selectedQueue != null && !loadedQueueDict.ContainsKey(selectedQueue.Path))
                {
                    loadedQueues.Add(selectedQueue);
                }
            }
            // Sorting by path gives one order whether entries came from the API, the previous load
            // or the selection.
            loadedQueues = loadedQueues.OrderBy(q => q.Path).ToList();

            loadedMachine.Queues = new List<ASBQueueDataInfo>();
            foreach (var queue in loadedQueues)
            {
                NotifyObjectLoaded(worker);

                // Entries re-added from the previous load reuse their stored description, so their
                // counts are the ones from when they were last listed.
                queue.SetCountDetails(queue.RealDescription.MessageCountDetails);

                loadedMachine.Queues.Add(queue);

                AddQueueSubqueues(
                    queue,
                    queue.CountDetails
                );
            }
        }

        /// <summary>
        /// Mirrors LoadQueues for topics, then loads subscriptions of every topic concurrently.
        /// </summary>
        private async Task LoadTopics(IWorker worker, bool isAutoRefresh, ASBTopicDataInfo selectedTopic, ASBLoadedMachine loadedMachine)
        {
            var topics =
                from td in await LoadTopicDescriptors()
                select new ASBTopicDataInfo(td.Path, machine, td);

            var loadedTopics = topics.ToList();
            // Only freshly listed topics get a new scheduled subqueue here, before the merge;
            // entries re-added from the previous load or the selection are not given a new one.
            loadedTopics.ForEach(t => AddScheduleSubqueue(t, t.CountDetails));

            // Check if some topics fell out from ASB management API result, but they were recently active.
            // Source cache for this is all managed by the UI, but I don't have direct access to the cache.
            // Therefore instead of using the cache as the main source I need manually corelate things
            // to avoid creating parallel mechanism for topic refresh.
            if (isAutoRefresh && machine.LoadedMachine != null && machine.ASBLoadedMachine.Topics != null)
            {
                var loadedTopicDict = loadedTopics.ToDictionary(q => q.Path);
                var topicsMissingFromAPI =
                    from q in machine.ASBLoadedMachine.Topics
                    where DateTime.Now - q.LoadedTimestamp < ThrottlingDetectionWindow
                    select q;
                foreach (var ql in topicsMissingFromAPI)
                {
                    if (!loadedTopicDict.ContainsKey(ql.Path))
                    {
                        loadedTopics.Add(ql);
                        loadedTopicDict[ql.Path] = ql;
                    }
                }

                // We have situations where refreshing the topic results in throttle error.
                // So the topic we looked at was definitely there.
                // In some cases these can end up in subqueues not appearing, even backlog items.
                if (selectedTopic != null && !loadedTopicDict.ContainsKey(selectedTopic.Path))
                {
                    loadedTopics.Add(selectedTopic);
                }
            }
            loadedTopics = loadedTopics.OrderBy(t => t.Path).ToList();

            loadedMachine.Topics = loadedTopics;

            // Each LoadSubscriptions call also reports progress, so loadingCount is updated from
            // several concurrent continuations.
            await Task.WhenAll(loadedTopics.Select(t => LoadSubscriptions(t, worker)));
        }

        /// <summary>
        /// Replaces the topic's subscription list with one built from the current listing, sorted
        /// by name, with counts and subqueues set on each entry.
        /// </summary>
        private async Task LoadSubscriptions(ASBTopicDataInfo topic, IWorker worker)
        {
            NotifyObjectLoaded(worker);
            var sd = from s in await namespaceManager.GetSubscriptionsAsync(topic.AzurePath)
                     orderby s.Name
                     select s;

            topic.LoadedSubscriptions = new List<ASBSubscriptionInfo>();

            foreach (var s in sd)
            {
                NotifyObjectLoaded(worker);
                var sInfo = new ASBSubscriptionInfo(machine, s, topic);

                sInfo.SetCountDetails(s.MessageCountDetails);

                topic.LoadedSubscriptions.Add(sInfo);

                AddSubscriptionSubqueues(
                    sInfo,
                    sInfo.CountDetails
                );
            }
            // Runs after the loop so the topic's totals include every subscription just added.
            topic.CalculateSubscriptionSums(
                topic.CountDetails
            );
        }

        /// <summary>
        /// Reports the current count before incrementing, so the first report of a load shows 0.
        /// </summary>
        private void NotifyObjectLoaded(IWorker worker)
        {
            worker.ReportProgress("Loaded objects", loadingCount, 0);
            loadingCount++;
        }

        /// <summary>
        /// Each counted subqueue receives the same count details object as its parent queue; the
        /// deferred subqueue is given none.
        /// </summary>
        private void AddQueueSubqueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            AddDeadLetterQueue(queue, countDetails);
            AddTransferQueues(queue, countDetails);
            AddScheduleSubqueue(queue, countDetails);
            AddDeferSubqueue(queue);
        }

        /// <summary>
        /// Subscriptions get the same children as queues except the two transfer subqueues.
        /// </summary>
        private void AddSubscriptionSubqueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            AddDeadLetterQueue(queue, countDetails);
            AddScheduleSubqueue(queue, countDetails);
            AddDeferSubqueue(queue);
        }

        private void AddDeadLetterQueue(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            var dl_sub = new ASBDeadletterQueue(machine, queue);
            dl_sub.SetCountDetails(countDetails);
            queue.DeadletterQueue = dl_sub;
        }

        private void AddTransferQueues(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            var transfer_sub = new ASBTransferQueue(machine, queue);
            transfer_sub.SetCountDetails(countDetails);
            queue.TransferQueue = transfer_sub;

            var transfer_dl_sub = new ASBTransferDeadletterQueue(machine, queue);
            transfer_dl_sub.SetCountDetails(countDetails);
            queue.TransferDeadletterQueue = transfer_dl_sub;
        }

        private void AddScheduleSubqueue(ASBDestinationInfo queue, SerializableMessageCountDetails countDetails)
        {
            var sch_sub = new ASBScheduledQueue(machine, queue);
            sch_sub.SetCountDetails(countDetails);
            queue.ScheduledQueue = sch_sub;
        }

        private void AddDeferSubqueue(ASBDestinationInfo queue)
        {
            var dfr_sub = new ASBDeferredQueue(machine, queue);
            queue.DefferedQueue = dfr_sub;
        }

        /// <summary>
        /// With filters set, one listing call is made per filter and the results are deduplicated
        /// by path, keeping the first. Overlapping prefixes such as "orders" and "orders-eu" would
        /// otherwise return the same queue twice. Without filters, the full listing is returned.
        /// </summary>
        private async Task<IEnumerable<QueueDescription>> LoadQueueDescriptors()
        {
            if (machine.IsFilterSet(machine.QueueFilters))
            {
                var filteredDescs = new List<QueueDescription>();
                foreach (var filter in machine.QueueFilters)
                {
                    filteredDescs.AddRange(await namespaceManager.GetQueuesAsync(GetFilterText(filter)));
                }
                return
                    from fd in filteredDescs
                    group fd by fd.Path into g
                    select g.First();
            }
            return await namespaceManager.GetQueuesAsync();
        }

        /// <summary>
        /// Same filtered, deduplicated or full listing as LoadQueueDescriptors, applied to topics.
        /// </summary>
        private async Task<IEnumerable<TopicDescription>> LoadTopicDescriptors()
        {
            if (machine.IsFilterSet(machine.TopicFilters))
            {
                var filteredDescs = new List<TopicDescription>();
                foreach (var filter in machine.TopicFilters)
                {
                    filteredDescs.AddRange(await namespaceManager.GetTopicsAsync(GetFilterText(filter)));
                }
                return
                    from fd in filteredDescs
                    group fd by fd.Path into g
                    select g.First();
            }
            return await namespaceManager.GetTopicsAsync();
        }

        private string GetFilterText(string filter)
        {
            // Builds a path-prefix filter expression for the listing call; for example, filter
            // orders gives startswith(path, 'orders') eq true.
            return "startswith(path, '" + filter + "') eq true";
        }
    }
}
