/*
 * Builds an in-memory snapshot of a Service Bus namespace (queues, topics, subscriptions and their
 * derived subqueues) from administration-client calls, filling an ASBLoadedMachine that
 * LoadMachine returns. LoadMachine either takes the single-entity path, probing the entity first
 * as a queue and then as a topic, or lists all queues and topics, with queue and topic loading
 * overlapping in time. Each listing pairs static properties with runtime properties by sorting
 * both by name and matching by index, so their counts must agree. During auto-refresh, recently
 * loaded entities missing from the new listing are carried over from the previous snapshot.
 * Progress is reported through the worker using a counter shared by all loading steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Azure;
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.ASB.Internal;
using Evbevik.Common;

namespace Evbevik.ASB.Services
{
    /// <summary>
    /// Turns one ASBMachineItem into an ASBLoadedMachine; one instance holds a progress counter
    /// that LoadMachine resets on each call.
    /// </summary>
    public class ASB2MachineLoader
    {
        private readonly ASBMachineItem machine;
        private readonly ServiceBusAdministrationClient adminClient;
        /// <summary>
        /// Age limit for carrying previously loaded entities into an auto-refresh: an entity whose
        /// LoadedTimestamp is under 30 seconds old is kept even if the new listing lacks it.
        /// </summary>
        private readonly TimeSpan ThrottlingDetectionWindow = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Progress counter; NotifyObjectLoaded reports its current value before incrementing, so
        /// the first report after a reset is 0.
        /// </summary>
        private uint loadingCount;

        public ASB2MachineLoader(ASBMachineItem machine, ServiceBusAdministrationClient adminClient)
        {
            this.machine = machine;
            this.adminClient = adminClient;
        }

        /// <summary>
        /// Blocks the calling thread until queues, topics and all subscriptions are loaded; any
        /// exception from the awaited tasks propagates to the caller.
        /// </summary>
        public ILoadedMachine LoadMachine(MQExplorer.Utils.IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // A connection string naming one entity skips the namespace-wide listing and the
            // selection handling below.
            if (this.machine.IsSingleEntityFromConnectionString)
                return this.GetSingleEntityMachine(worker);
            // Resetting here makes each load report progress from 0 again.
            this.loadingCount = 0U;
            this.NotifyObjectLoaded(worker);
            // A selection from a different machine cannot be carried into this snapshot, so it is
            // dropped.
            if (selectedQueue != null && selectedQueue.Machine != this.machine)
                selectedQueue = (QueueDataInfo)null;
            // A selected subqueue is replaced by its parent so the parent entity is the one
            // preserved during auto-refresh.
            if (selectedQueue is ASBSubqueue asbSubqueue)
                selectedQueue = asbSubqueue.ParentQueue;
            ASBLoadedMachine machine = new ASBLoadedMachine();
            // The queue load is started but not awaited yet, so it runs while topics load; the
            // 'as' casts give null when the selection is of the other entity type.
            Task topicsTask = this.LoadQueues(worker, isAutoRefresh, selectedQueue as ASBQueueDataInfo, machine);
            if (this.machine.TierHelper.SupportsTopics)
                this.LoadTopics(worker, isAutoRefresh, selectedQueue as ASBTopicDataInfo, machine).ConfigureAwait(false).GetAwaiter().GetResult();
            // Waits for the queue load started above before returning the combined result.
            topicsTask.ConfigureAwait(false).GetAwaiter().GetResult();
            return (ILoadedMachine)machine;
        }

        /// <summary>
        /// Resolves the single entity by trying it as a queue and, on any failure, as a topic; the
        /// result has exactly one queue or exactly one topic.
        /// </summary>
        private ILoadedMachine GetSingleEntityMachine(MQExplorer.Utils.IWorker worker)
        {
            ASBLoadedMachine asbLoadedMachine = new ASBLoadedMachine();
            asbLoadedMachine.IsSingleEntity = true;
            ASBLoadedMachine machine = asbLoadedMachine;
            string singleEntityPath = this.machine.SingleEntityPath;
            try
            {
                // Both admin requests are started before either result is read, so they run
                // concurrently.
                Task<Response<QueueProperties>> propsTask = this.adminClient.GetQueueAsync(singleEntityPath);
                Task<Response<QueueRuntimeProperties>> runtimePropsTask = this.adminClient.GetQueueRuntimePropertiesAsync(singleEntityPath);
                // Reading .Result blocks and throws if either request failed, which sends control
                // to the topic attempt in the catch block.
                SerializableQueueDescription queueDescription = SerializableQueueDescription.CreateFromQueueProperties(propsTask.Result, runtimePropsTask.Result);
                ASBQueueDataInfo asbQueueDataInfo = new ASBQueueDataInfo(queueDescription.Path, (MachineItem)this.machine, queueDescription);
                machine.Queues = new List<ASBQueueDataInfo>() { asbQueueDataInfo };
                asbQueueDataInfo.SetCountDetails(queueDescription.MessageCountDetails);
                this.AddQueueSubqueues((ASBDestinationInfo)asbQueueDataInfo, asbQueueDataInfo.CountDetails);
            }
            catch
            {
                // Any exception from the queue attempt, not only a missing queue, leads here; a
                // failure of the topic attempt is not caught and propagates out of LoadMachine.
                Task<Response<TopicProperties>> topicPropsTask = this.adminClient.GetTopicAsync(singleEntityPath);
                Task<Response<TopicRuntimeProperties>> topicRuntimePropsTask = this.adminClient.GetTopicRuntimePropertiesAsync(singleEntityPath);
                SerializableTopicDescription topicDescription = SerializableTopicDescription.CreateFromTopicProperties(topicPropsTask.Result, topicRuntimePropsTask.Result);
                ASBTopicDataInfo asbTopicDataInfo = new ASBTopicDataInfo(topicDescription.Path, (MachineItem)this.machine, topicDescription);
                // Topics get only a scheduled subqueue, while queues also get dead-letter,
                // transfer dead-letter and deferred subqueues.
                this.AddScheduleSubqueue((ASBDestinationInfo)asbTopicDataInfo, asbTopicDataInfo.CountDetails);
                machine.Topics = new List<ASBTopicDataInfo>() { asbTopicDataInfo };
                // Subscriptions are loaded synchronously here because this method does not return
                // a task.
                this.LoadSubscriptions(asbTopicDataInfo, worker).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            return (ILoadedMachine)machine;
        }

        /// <summary>
        /// Fills loadedMachine.Queues with fresh descriptors and, during auto-refresh, merges in
        /// recently loaded queues and the selected queue that the listing did not return.
        /// </summary>
        private async Task LoadQueues(
          MQExplorer.Utils.IWorker worker,
          bool isAutoRefresh,
          ASBQueueDataInfo selectedQueue,
          ASBLoadedMachine loadedMachine)
        {
            // Each descriptor becomes a new ASBQueueDataInfo keyed by its Path; ToDictionary below
            // throws if two descriptors share a path.
            List<ASBQueueDataInfo> queueInfoList = (await this.LoadQueueDescriptors()).Select<SerializableQueueDescription, ASBQueueDataInfo>((Func<SerializableQueueDescription, ASBQueueDataInfo>)(qd => new ASBQueueDataInfo(qd.Path, (MachineItem)this.machine, qd))).ToList<ASBQueueDataInfo>();
            // The merge needs an existing snapshot; on a first load or a manual refresh only the
            // fresh listing is used.
            if (isAutoRefresh && this.machine.LoadedMachine != null && this.machine.ASBLoadedMachine.Queues != null)
            {
                Dictionary<string, ASBQueueDataInfo> pathToQueueDict = queueInfoList.ToDictionary<ASBQueueDataInfo, string>((Func<ASBQueueDataInfo, string>)(q => q.Path));
                // Example: a queue loaded 10 seconds ago but absent from the new listing is kept;
                // one loaded 45 seconds ago is dropped.
                foreach (ASBQueueDataInfo queue in this.machine.ASBLoadedMachine.Queues.Where<ASBQueueDataInfo>((Func<ASBQueueDataInfo, bool>)(q => DateTime.Now - q.LoadedTimestamp < this.ThrottlingDetectionWindow)))
                {
                    if (!pathToQueueDict.ContainsKey(queue.Path))
                    {
                        queueInfoList.Add(queue);
                        // Recording the added path also prevents the selected queue from being
                        // appended a second time below.
                        pathToQueueDict[queue.Path] = queue;
                    }
                }
                // The selected queue survives the refresh even when it is older than the window.
                if (selectedQueue != null && !pathToQueueDict.ContainsKey(selectedQueue.Path))
                    queueInfoList.Add(selectedQueue);
            }
            // A new list is assigned, so queues from the previous snapshot appear only if the
            // merge above added them.
            loadedMachine.Queues = new List<ASBQueueDataInfo>();
            foreach (ASBQueueDataInfo queueInfo in queueInfoList)
            {
                this.NotifyObjectLoaded(worker);
                // Count details and subqueues are applied to every queue, including carried-over
                // ones, so their subqueue objects are replaced.
                queueInfo.SetCountDetails(queueInfo.QueueDescription.MessageCountDetails);
                loadedMachine.Queues.Add(queueInfo);
                this.AddQueueSubqueues((ASBDestinationInfo)queueInfo, queueInfo.CountDetails);
            }
        }

        /// <summary>
        /// Mirrors LoadQueues for topics, then loads the subscriptions of every resulting topic
        /// concurrently.
        /// </summary>
        private async Task LoadTopics(
          MQExplorer.Utils.IWorker worker,
          bool isAutoRefresh,
          ASBTopicDataInfo selectedTopic,
          ASBLoadedMachine loadedMachine)
        {
            List<ASBTopicDataInfo> topicInfoList = (await this.LoadTopicDescriptors()).Select<SerializableTopicDescription, ASBTopicDataInfo>((Func<SerializableTopicDescription, ASBTopicDataInfo>)(td => new ASBTopicDataInfo(td.Path, (MachineItem)this.machine, td))).ToList<ASBTopicDataInfo>();
            // Only freshly listed topics get a new scheduled subqueue here; carried-over topics
            // keep the subqueue objects they already had.
            topicInfoList.ForEach((Action<ASBTopicDataInfo>)(t => this.AddScheduleSubqueue((ASBDestinationInfo)t, t.CountDetails)));
            if (isAutoRefresh && this.machine.LoadedMachine != null && this.machine.ASBLoadedMachine.Topics != null)
            {
                Dictionary<string, ASBTopicDataInfo> dictionary = topicInfoList.ToDictionary<ASBTopicDataInfo, string>((Func<ASBTopicDataInfo, string>)(q => q.Path));
                foreach (ASBTopicDataInfo topicDataInfo in this.machine.ASBLoadedMachine.Topics.Where<ASBTopicDataInfo>((Func<ASBTopicDataInfo, bool>)(q => DateTime.Now - q.LoadedTimestamp < this.ThrottlingDetectionWindow)))
                {
                    if (!dictionary.ContainsKey(topicDataInfo.Path))
                    {
                        topicInfoList.Add(topicDataInfo);
                        dictionary[topicDataInfo.Path] = topicDataInfo;
                    }
                }
                if (selectedTopic != null && !dictionary.ContainsKey(selectedTopic.Path))
                    topicInfoList.Add(selectedTopic);
            }
            // The list is assigned before subscriptions load, and the subscription tasks fill in
            // each topic afterwards.
            loadedMachine.Topics = topicInfoList;
            // Completes only after every topic's subscriptions are loaded; a failure in any of
            // them faults this task.
            await Task.WhenAll(topicInfoList.Select<ASBTopicDataInfo, Task>((Func<ASBTopicDataInfo, Task>)(t => this.LoadSubscriptions(t, worker))));
        }

        /// <summary>
        /// Replaces the topic's subscription list with freshly built subscription objects and then
        /// updates the topic's totals from them.
        /// </summary>
        private async Task LoadSubscriptions(ASBTopicDataInfo topic, MQExplorer.Utils.IWorker worker)
        {
            // Counts the topic itself once, and each subscription once more in the loop.
            this.NotifyObjectLoaded(worker);
            IEnumerable<SerializableSubscriptionDescription> subscriptionDescriptions = await this.LoadSubscriptionDescriptors(topic.AzurePath);
            // Assigned after the awaited listing, so the previous subscription list stays on the
            // topic while the request is pending.
            topic.LoadedSubscriptions = new List<ASBSubscriptionInfo>();
            foreach (SerializableSubscriptionDescription sub in subscriptionDescriptions)
            {
                this.NotifyObjectLoaded(worker);
                ASBSubscriptionInfo subscriptionInfo = new ASBSubscriptionInfo((MachineItem)this.machine, sub, topic);
                subscriptionInfo.SetCountDetails(sub.MessageCountDetails);
                topic.LoadedSubscriptions.Add(subscriptionInfo);
                this.AddSubscriptionSubqueues((ASBDestinationInfo)subscriptionInfo, subscriptionInfo.CountDetails);
            }
            // Runs after all subscriptions have been added, so the totals cover the complete list.
            topic.CalculateSubscriptionSums(topic.CountDetails);
        }

        /// <summary>
        /// Reports the value before increment with 0 as the total argument, then advances the
        /// shared counter.
        /// </summary>
        private void NotifyObjectLoaded(MQExplorer.Utils.IWorker worker)
        {
            worker.ReportProgress("Loaded objects", this.loadingCount, 0U, (string)null);
            ++this.loadingCount;
        }

        /// <summary>
        /// Queues get dead-letter, transfer dead-letter, scheduled and deferred subqueues, each
        /// created with this machine and the parent entity.
        /// </summary>
        private void AddQueueSubqueues(
          ASBDestinationInfo queue,
          SerializableMessageCountDetails countDetails)
        {
            this.AddDeadLetterQueue(queue, countDetails);
            this.AddTransferDeadLetterQueue(queue, countDetails);
            this.AddScheduleSubqueue(queue, countDetails);
            this.AddDeferSubqueue(queue);
        }

        /// <summary>
        /// Subscriptions get the same subqueues as queues except the transfer dead-letter one.
        /// </summary>
        private void AddSubscriptionSubqueues(
          ASBDestinationInfo queue,
          SerializableMessageCountDetails countDetails)
        {
            this.AddDeadLetterQueue(queue, countDetails);
            this.AddScheduleSubqueue(queue, countDetails);
            this.AddDeferSubqueue(queue);
        }

        /// <summary>
        /// Each Add* helper replaces whatever subqueue object the entity held before.
        /// </summary>
        private void AddDeadLetterQueue(
          ASBDestinationInfo queue,
          SerializableMessageCountDetails countDetails)
        {
            ASBDeadletterQueue asbDeadletterQueue = new ASBDeadletterQueue((MachineItem)this.machine, queue);
            asbDeadletterQueue.SetCountDetails(countDetails);
            queue.DeadletterQueue = (ASBDestinationInfo)asbDeadletterQueue;
        }

        private void AddTransferDeadLetterQueue(
          ASBDestinationInfo queue,
          SerializableMessageCountDetails countDetails)
        {
            ASBTransferDeadletterQueue dlTransferQueue = new ASBTransferDeadletterQueue((MachineItem)this.machine, queue);
            dlTransferQueue.SetCountDetails(countDetails);
            queue.TransferDeadletterQueue = (ASBDestinationInfo)dlTransferQueue;
        }

        private void AddScheduleSubqueue(
          ASBDestinationInfo queue,
          SerializableMessageCountDetails countDetails)
        {
            ASBScheduledQueue asbScheduledQueue = new ASBScheduledQueue((MachineItem)this.machine, queue);
            asbScheduledQueue.SetCountDetails(countDetails);
            queue.ScheduledQueue = (ASBDestinationInfo)asbScheduledQueue;
        }

        /// <summary>
        /// Unlike the other subqueues, the deferred one is given no count details.
        /// </summary>
        private void AddDeferSubqueue(ASBDestinationInfo queue)
        {
            queue.DefferedQueue = (ASBDestinationInfo)new ASBDeferredQueue((MachineItem)this.machine, queue);
        }

        /// <summary>
        /// Returns one description per queue, built from matching static and runtime properties.
        /// </summary>
        private async Task<IEnumerable<SerializableQueueDescription>> LoadQueueDescriptors()
        {
            // Both listings are started before either is awaited, so the two requests overlap.
            Task<IEnumerable<QueueProperties>> queuePropertiesTasks = PageableUtil.LoadAllElementsAsync<QueueProperties>((AsyncPageable<QueueProperties>)this.adminClient.GetQueuesAsync(new CancellationToken()));
            Task<IEnumerable<QueueRuntimeProperties>> runtimePropertiesTasks = PageableUtil.LoadAllElementsAsync<QueueRuntimeProperties>((AsyncPageable<QueueRuntimeProperties>)this.adminClient.GetQueuesRuntimePropertiesAsync(new CancellationToken()));
            // Sorting both lists by name makes index i in one correspond to the same queue in the
            // other.
            List<QueueProperties> properties = (await queuePropertiesTasks).OrderBy<QueueProperties, string>((Func<QueueProperties, string>)(t => t.Name)).ToList<QueueProperties>();
            List<QueueRuntimeProperties> list = (await runtimePropertiesTasks).OrderBy<QueueRuntimeProperties, string>((Func<QueueRuntimeProperties, string>)(t => t.Name)).ToList<QueueRuntimeProperties>();
            // A count mismatch would misalign the index pairing, so the whole load fails instead.
            if (properties.Count<QueueProperties>() != list.Count<QueueRuntimeProperties>())
                throw new ApplicationException("Service bus returned different number of queues and their runtime properties");
            // The same case-insensitive prefix filter is applied to both lists, keeping them
            // aligned; for example, filter "ord" keeps "Orders" and "order-dlq" but not "reorder".
            if (this.machine.IsFilterSet(this.machine.QueueFilters))
            {
                properties = properties.Where<QueueProperties>((Func<QueueProperties, bool>)(queue => ((IEnumerable<string>)this.machine.QueueFilters).Any<string>((Func<string, bool>)(filter => queue.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))))).ToList<QueueProperties>();
                list = list.Where<QueueRuntimeProperties>((Func<QueueRuntimeProperties, bool>)(queue => ((IEnumerable<string>)this.machine.QueueFilters).Any<string>((Func<string, bool>)(filter => queue.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))))).ToList<QueueRuntimeProperties>();
            }
            List<SerializableQueueDescription> descriptions = new List<SerializableQueueDescription>();
            // Pairs by index, relying on the sorted and equally filtered lists above.
            for (int i = 0; i < properties.Count; ++i)
                descriptions.Add(SerializableQueueDescription.CreateFromQueueProperties(properties[i], list[i]));
            return (IEnumerable<SerializableQueueDescription>)descriptions;
        }

        /// <summary>
        /// Like LoadQueueDescriptors, but falls back to per-topic requests when the bulk listing of
        /// topic properties fails.
        /// </summary>
        private async Task<IEnumerable<SerializableTopicDescription>> LoadTopicDescriptors()
        {
            Task<IEnumerable<TopicRuntimeProperties>> runtimePropertiesTasks = PageableUtil.LoadAllElementsAsync<TopicRuntimeProperties>((AsyncPageable<TopicRuntimeProperties>)this.adminClient.GetTopicsRuntimePropertiesAsync(new CancellationToken()));
            Task<IEnumerable<TopicProperties>> propertiesTasks = PageableUtil.LoadAllElementsAsync<TopicProperties>((AsyncPageable<TopicProperties>)this.adminClient.GetTopicsAsync(new CancellationToken()));
            List<TopicRuntimeProperties> runtimeProperties = (await runtimePropertiesTasks).OrderBy<TopicRuntimeProperties, string>((Func<TopicRuntimeProperties, string>)(t => t.Name)).ToList<TopicRuntimeProperties>();
            List<TopicProperties> properties;
            try
            {
                // Only the properties listing is guarded; a failure of the runtime listing has
                // already propagated from the await above.
                properties = (await propertiesTasks).OrderBy<TopicProperties, string>((Func<TopicProperties, string>)(t => t.Name)).ToList<TopicProperties>();
            }
            catch
            {
                // The fallback follows the runtime list's name order, so pairing by index still
                // holds; topics are fetched one at a time.
                properties = new List<TopicProperties>();
                foreach (TopicRuntimeProperties runtimeProperty in runtimeProperties)
                {
                    try
                    {
                        properties.Add((await this.adminClient.GetTopicAsync(runtimeProperty.Name)).Value);
                    }
                    catch (Exception ex)
                    {
                        // One failing topic aborts the whole load, with the topic name in the
                        // message and the original error as inner exception.
                        throw new ApplicationException("Failed to load properties for topic '" + runtimeProperty.Name + "'.", ex);
                    }
                }
            }
            // Checked after either path, since the bulk listing may return a different number of
            // topics than the runtime listing.
            if (properties.Count<TopicProperties>() != runtimeProperties.Count<TopicRuntimeProperties>())
                throw new ApplicationException("Service bus returned different number of topic and their runtime properties");
            if (this.machine.IsFilterSet(this.machine.TopicFilters))
            {
                properties = properties.Where<TopicProperties>((Func<TopicProperties, bool>)(topic => ((IEnumerable<string>)this.machine.TopicFilters).Any<string>((Func<string, bool>)(filter => topic.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))))).ToList<TopicProperties>();
                runtimeProperties = runtimeProperties.Where<TopicRuntimeProperties>((Func<TopicRuntimeProperties, bool>)(topic => ((IEnumerable<string>)this.machine.TopicFilters).Any<string>((Func<string, bool>)(filter => topic.Name.StartsWith(filter, StringComparison.OrdinalIgnoreCase))))).ToList<TopicRuntimeProperties>();
            }
            List<SerializableTopicDescription> descriptions = new List<SerializableTopicDescription>();
            // Pairs by index exactly as for queues.
            for (int i = 0; i < properties.Count; ++i)
                descriptions.Add(SerializableTopicDescription.CreateFromTopicProperties(properties[i], runtimeProperties[i]));
            return (IEnumerable<SerializableTopicDescription>)descriptions;
        }

        /// <summary>
        /// Lists all subscriptions of one topic, pairing properties by subscription name; no name
        /// filter is applied here.
        /// </summary>
        private async Task<IEnumerable<SerializableSubscriptionDescription>> LoadSubscriptionDescriptors(
          string topicPath)
        {
            Task<IEnumerable<SubscriptionProperties>> propertiesTasks = PageableUtil.LoadAllElementsAsync<SubscriptionProperties>((AsyncPageable<SubscriptionProperties>)this.adminClient.GetSubscriptionsAsync(topicPath, new CancellationToken()));
            Task<IEnumerable<SubscriptionRuntimeProperties>> runtimePropertiesTasks = PageableUtil.LoadAllElementsAsync<SubscriptionRuntimeProperties>((AsyncPageable<SubscriptionRuntimeProperties>)this.adminClient.GetSubscriptionsRuntimePropertiesAsync(topicPath, new CancellationToken()));
            // Sorted by SubscriptionName for the same index pairing used for queues and topics.
            List<SubscriptionProperties> properties = (await propertiesTasks).OrderBy<SubscriptionProperties, string>((Func<SubscriptionProperties, string>)(prop => prop.SubscriptionName)).ToList<SubscriptionProperties>();
            List<SubscriptionRuntimeProperties> list = (await runtimePropertiesTasks).OrderBy<SubscriptionRuntimeProperties, string>((Func<SubscriptionRuntimeProperties, string>)(prop => prop.SubscriptionName)).ToList<SubscriptionRuntimeProperties>();
            if (properties.Count<SubscriptionProperties>() != list.Count<SubscriptionRuntimeProperties>())
                throw new ApplicationException("Service bus returned different number of subscriptions and their runtime properties");
            List<SerializableSubscriptionDescription> descriptions = new List<SerializableSubscriptionDescription>();
            // A count mismatch was rejected above, so list[i] belongs to the same subscription as
            // properties[i].
            for (int i = 0; i < properties.Count; ++i)
                descriptions.Add(SerializableSubscriptionDescription.CreateFromSubscriptionProperties(properties[i], list[i]));
            return (IEnumerable<SerializableSubscriptionDescription>)descriptions;
        }
    }
}
