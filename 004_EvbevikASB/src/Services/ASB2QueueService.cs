/*
 * Wraps one Azure Service Bus queue, topic, subscription or subqueue for the explorer. It reads
 * message counts through the admin client, purges by receiving in ReceiveAndDelete mode, and sends
 * single messages or batches through a sender created on first use. Per-message actions such as
 * complete, dead-letter, defer, reschedule and requeue all go through one ASB2MessageProcessor,
 * which is also created on first use. The client, sender, processor and requeue service are kept
 * in fields; CloseAsync closes the last three and clears them, so a later call creates them again.
 * Subqueues take their counts and their requeue target from the parent entity, using a temporary
 * service for that parent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Evbevik.AzureSB;
using Evbevik.ASB.Internal;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Azure.Core;
using System.ComponentModel;
using MessageProxyLib.MQ;

namespace Evbevik.ASB.Services
{
    public class ASB2QueueService : IASBQueueService, IQueueService, IProgressiveDeleteService
    {
        /// <summary>
        /// Static and shared by every instance. A receive that returns nothing within the wait is
        /// treated as the end of the messages, so a shorter wait ends a purge sooner. The emulator
        /// gets the shortest wait.
        /// </summary>
        public static TimeSpan ProcessingReceiveTimeout = TimeSpan.FromMilliseconds(10000);
        public static TimeSpan PurgingReceiveTimeout = TimeSpan.FromMilliseconds(5000);
        public static TimeSpan EmulatorPurgingReceiveTimeout = TimeSpan.FromMilliseconds(2000);
        /// <summary>
        /// Upper bound on messages asked for per receive call while purging. The non-emulator path
        /// lowers it further to the number still expected.
        /// </summary>
        public const int PURGE_COUNT = 100;

        /// <summary>
        /// The server connection details; every client, admin client and session client is built
        /// from it.
        /// </summary>
        protected ASBMachineItem machine;
        /// <summary>
        /// The entity this service acts on. Its cached counts are updated in place by FetchCount
        /// and the topic refresh.
        /// </summary>
        protected ASBDestinationInfo queue;
        protected ServiceBusClient _client = null;
        private ServiceBusSender messageSender = null;
        private Evbevik.ASB.Internal.ASB2MessageProcessor messageProcessor = null;
        /// <summary>
        /// Set only for subqueue requeues. It sends to the parent, and RequeueMessagesAsync and
        /// CloseAsync close and clear it.
        /// </summary>
        protected ASB2QueueService requeueService;
        private ASBDestinationInfo requeueDestinationInfo;

        public ASB2QueueService(ASBMachineItem machine, ASBDestinationInfo queue)
        {
            this.machine = machine;
            this.queue = queue;
        }

        public void FetchCount()
        {
            queue.SetCountDetails(FetchCountDetails());
        }

        /// <summary>
        /// Built by the factory on first access and reused afterwards for receivers, senders and
        /// session acceptance.
        /// </summary>
        protected ServiceBusClient Client => _client ?? (_client = ASB2ConnectionFactory.GetClient(machine));

        public SerializableMessageCountDetails FetchCountDetails()
        {
            // Any ASBSubqueue is mapped to the Subqueue case whatever its own QueueType says, so
            // its counts always come from its parent.
            switch (queue is ASBSubqueue ? QueueType.Subqueue : queue.QueueType)
            {
                case QueueType.ASBQueue:
                    // Blocks on the asynchronous admin call through .Result.
                    return SerializableQueueDescription.CreateCounts(ASB2ConnectionFactory.GetAdminClient(machine).GetQueueRuntimePropertiesAsync(queue.DisplayName).Result);
                case QueueType.ASBTopic:
                    var topicMessageCountDetails = SerializableTopicDescription.CreateCounts(ASB2ConnectionFactory.GetAdminClient(machine).GetTopicRuntimePropertiesAsync(queue.DisplayName).Result);
                    // Topic counts alone do not include subscription messages, so the topic info
                    // combines them with its subscriptions' sums.
                    return ((ASBTopicDataInfo)queue).CalculateSubscriptionSums(topicMessageCountDetails);
                case QueueType.Subscription:
                    var adminClient = ASB2ConnectionFactory.GetAdminClient(machine);
                    var subscription = (ASBSubscriptionInfo)queue;
                    var subDetails = adminClient.GetSubscriptionRuntimePropertiesAsync(subscription.ParentTopicName, subscription.DisplayName).Result;
                    var subscriptionMessageCountDetails = SerializableSubscriptionDescription.CreateCounts(subDetails);
                    // Stores the counts on the subscription as well as returning them.
                    subscription.SetCountDetails(subscriptionMessageCountDetails);

                    return subscriptionMessageCountDetails;
                case QueueType.Subqueue:
                    var parentStat = (ASBSubqueue)queue;
                    // A separate service for the parent entity. It is closed in finally, so its
                    // sender or processor is released even when the count call throws.
                    var temp = new ASB2QueueService(machine, parentStat.ParentQueue);
                    try
                    {
                        return temp.FetchCountDetails();
                    }
                    finally
                    {
                        temp.CloseSync();
                    }
                default:
                    throw new InvalidOperationException($"Unknown QueueType {queue.DisplayName}, {queue.QueueType}");
            }
        }

        /// <summary>
        /// Refreshes the cached counts first and then returns the entity's Count property from that
        /// refresh.
        /// </summary>
        public long GetCount()
        {
            FetchCount();
            return queue.Count;
        }

        public void LoadFullMessages(MessageGroup messages, IWorker worker)
        {
        }

        /// <summary>
        /// There are three paths: session entities drain one session at a time; the emulator drains
        /// until a receive comes back empty; other servers drain against a count read up front.
        /// </summary>
        public virtual async Task PurgeAsync(IWorker worker)
        {
            uint purgedCount;
            if (queue.RequiresSessions)
            {
                // ReceiveAndDelete removes each message as it is received, so receiving is all the
                // purge needs to do.
                var sessionOptions = new ServiceBusSessionReceiverOptions() { ReceiveMode = ServiceBusReceiveMode.ReceiveAndDelete };
                purgedCount = 0;

                var sessionClient = ASB2ConnectionFactory.GetSessionEnumerationClient(machine);

                // Each pass accepts the next unlocked session. A null receiver means the service
                // timed out with no session left, which ends the purge.
                while (!worker.CancellationPending)
                {
                    var sessionReceiver = await CreateSessionReceiverAsync(sessionClient, sessionOptions);
                    if (sessionReceiver == null)
                    {
                        break;  // no more sessions.
                    }
                    try
                    {
                        while (!worker.CancellationPending)
                        {
                            // A session counts as drained when a receive returns nothing within
                            // PurgingReceiveTimeout.
                            IReadOnlyList<ServiceBusReceivedMessage> messages = await sessionReceiver.ReceiveMessagesAsync(PURGE_COUNT, PurgingReceiveTimeout);
                            if (messages == null || messages.Count == 0)
                                break;  // end of session
                            purgedCount += (uint)messages.Count;
                            worker.ReportProgress("Purging", purgedCount, 0);
                        }
                    }
                    finally
                    {
                        // Closing releases the session lock before the next session is accepted.
                        await sessionReceiver.CloseAsync();
                    }
                }
            }
            else
            {
                ServiceBusReceiver receiver = ASB2ConnectionFactory.CreateReceiver(Client, queue, ServiceBusReceiveMode.ReceiveAndDelete);
                try
                {
                    purgedCount = 0;

                    // The emulator path never reads counts. It stops on the first empty receive or
                    // on cancellation.
                    if (machine.ConnectionType == ASBConnectionType.Emulator)
                    {
                        worker.ReportProgress("Purging", purgedCount, 0);
                        while (!worker.CancellationPending)
                        {
                            IReadOnlyList<ServiceBusReceivedMessage> messages = await receiver.ReceiveMessagesAsync(PURGE_COUNT, EmulatorPurgingReceiveTimeout);
                            if (messages == null || messages.Count == 0)
                                break;
                            purgedCount += (uint)messages.Count;
                            worker.ReportProgress("Purging", purgedCount, 0);

                        }
                    }
                    else
                    {
                        // Example: with a count of 250 the receives ask for 100, then 100, then
                        // 50. After the third batch remainingCount reaches 0 and the loop ends.
                        uint retries = 0;
                        FetchCount();
                        uint totalCount = (uint)queue.Count;
                        int remainingCount = (int)totalCount;
                        while (!worker.CancellationPending && remainingCount > 0)
                        {
                            worker.ReportProgress("Purging", purgedCount, totalCount);
                            // Never asks for more than are thought to remain. For example, 30
                            // remaining gives a receive of 30, not PURGE_COUNT.
                            int receiveCount = Math.Min(remainingCount, PURGE_COUNT);
                            var messages = await receiver.ReceiveMessagesAsync(receiveCount, PurgingReceiveTimeout);
                            int thisBatchCount = messages?.Count() ?? 0;
                            remainingCount -= thisBatchCount;
                            if (remainingCount <= 0) break;
                            // An empty batch while messages are still expected triggers a fresh
                            // count. The loop stops if the queue now reports 0, or after the
                            // fourth empty batch seen while the count is under 1000.
                            if (thisBatchCount == 0)
                            {
                                // queue still has remainingCount > 0
                                // when retriveing less than PURGE_COUNT, there could be race condition that 
                                // the queue information is outdated, in this case, we should find out the
                                // latest queue length...
                                FetchCount();
                                // Empty batches only count toward the retry limit when the
                                // refreshed count is under 1000. With a larger count, empty
                                // batches keep the loop going until cancellation or an empty
                                // queue.
                                if (queue.Count < 1000)
                                   retries++;
                                if(queue.Count == 0 || retries > 3) break;
                            }
                            purgedCount += (uint)thisBatchCount;
                        }

                    }
                }
                finally
                {
                    await receiver.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Subscriptions are addressed by parent topic plus subscription path, queues by path
        /// alone. A ServiceTimeout from AcceptNextSessionAsync is mapped to null, which callers
        /// read as "no more sessions"; every other failure propagates.
        /// </summary>
        private async Task<ServiceBusSessionReceiver> CreateSessionReceiverAsync(ServiceBusClient sessionClient, ServiceBusSessionReceiverOptions sessionOptions)
        {
            try
            {
                if (queue.QueueType == QueueType.Subscription)
                {
                    ASBSubscriptionInfo s = (ASBSubscriptionInfo)queue;
                    return await sessionClient.AcceptNextSessionAsync(s.ParentTopicName, s.AzurePath, sessionOptions);
                }
                else
                {
                    return await sessionClient.AcceptNextSessionAsync(queue.AzurePath, sessionOptions);
                }
            }
            catch (ServiceBusException ex) when (ex.Reason == ServiceBusFailureReason.ServiceTimeout)
            {
                // no unlocked session left
                return null;
            }
        }

        /// <summary>
        /// Wraps the one message in a group so it takes the same processor path as a multi-message
        /// delete.
        /// </summary>
        public async Task DeleteMessageAsync(IMessage message, IWorker worker)
        {
            MessageGroup messages = new MessageGroup();
            messages.Add(message);
            await DeleteMessagesAsync(messages, worker);
        }

        /// <summary>
        /// Completes each message through the shared processor. An empty group returns before the
        /// processor is created.
        /// </summary>
        public virtual async Task DeleteMessagesAsync(MessageGroup messageGroup, IWorker worker)
        {
            List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            if (messages.Count > 0)
                await ProcessMessagesAsync(messages, worker, async (receiver, msg) => await receiver.CompleteMessageAsync(msg), "Deleting");
        }

        /// <summary>
        /// Dead-letters each message. With leaveExistingProperties, string values already stored
        /// under DeadLetterReason or DeadLetterErrorDescription in the application properties
        /// replace the arguments, one property at a time. Returns the dead-letter queue of this
        /// entity so the caller can show it.
        /// </summary>
        public async Task<Evbevik.Common.QueueDataInfo> MoveToDeadLetterAsync(MessageGroup messageGroup, string deadletterReason, string deadletterErrorDescription, bool leaveExistingProperties, IWorker worker)
        {
            List<ASBMessage> messages = GetActiveMessages(messageGroup);
            await ProcessMessagesAsync(messages, worker, async (receiver, msg) =>
            {
                var reason = deadletterReason;
                var description = deadletterErrorDescription;

                if (leaveExistingProperties)
                {
                    if (msg.ApplicationProperties.ContainsKey("DeadLetterReason"))
                        reason = (string)msg.ApplicationProperties["DeadLetterReason"];
                    if (msg.ApplicationProperties.ContainsKey("DeadLetterErrorDescription"))
                        description = (string)msg.ApplicationProperties["DeadLetterErrorDescription"];
                }

                await receiver.DeadLetterMessageAsync(msg, reason, description);
            }, "Moving to deadletter");
            return new ASBDeadletterQueue(machine, queue);
        }

        /// <summary>
        /// Defers each message through the shared processor, so it can then only be received by
        /// sequence number.
        /// </summary>
        public async Task DeferMessagesAsync(MessageGroup messageGroup, IWorker worker)
        {
            List<ASBMessage> messages = GetActiveMessages(messageGroup);
            await ProcessMessagesAsync(messages, worker, async (receiver, msg) => await receiver.DeferMessageAsync(msg), "Defering messages");
        }

        /// <summary>
        /// Rebuilds each message with scheduleParams and sends the copy to the same destination
        /// before completing the original. If the send fails, the original is not completed.
        /// </summary>
        public virtual async Task ScheduleMessagesAsync(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
        {
            List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            await ProcessMessagesAsync(messages, worker, async (receiver, msg) =>
            {
                var msgProxy = ASB2MessageFactory.CreateFromBrokeredMessage(msg, queue);
                var newMsg = ASB2MessageFactory.GetBrokeredMessage(msgProxy, queue, scheduleParams);
                await SendMessage(newMsg);
                await receiver.CompleteMessageAsync(msg);
            }, "Scheduling messages");
        }

        /// <summary>
        /// Only casts the group's messages to ASBMessage; no filtering is done.
        /// </summary>
        private List<ASBMessage> GetActiveMessages(MessageGroup messageGroup)
        {
            return messageGroup.Messages.Cast<ASBMessage>().ToList();
        }

        /// <summary>
        /// The processor is created once per service and kept until CloseAsync, so several actions
        /// can share it.
        /// </summary>
        protected async Task ProcessMessagesAsync(List<ASBMessage> messages, IWorker worker, ASBReceiverMessageAction messageAction, string progressMessage)
        {
            if (messageProcessor == null)
                messageProcessor = new ASB2MessageProcessor(queue);

            await messageProcessor.ProcessMessagesAsync(messages, worker, messageAction, progressMessage);
        }

        /// <summary>
        /// Counts the messages outside the selection whose DeliveryCount is already at or above
        /// MaxDeliveryCount. The scan follows allMessages in order and stops once every selected
        /// sequence number has been seen. Example: with max 10, selection {5} and a list [3(dc 10),
        /// 5, 7(dc 12)], only 3 is counted because the scan stops at 5.
        /// </summary>
        public int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, IList<IMessage> allMessages)
        {
            int maxDelCount = queue.MaxDeliveryCount;
            List<long> selectedListCopy = messagesToBeDeleted.Messages.OfType<ASBMessage>().Select(m => m.SequenceNumber).ToList();
            int count = 0;
            foreach (ASBMessage msg in allMessages.Cast<ASBMessage>())
            {
                if (selectedListCopy.Contains(msg.SequenceNumber))
                {
                    selectedListCopy.Remove(msg.SequenceNumber);
                    if (selectedListCopy.Count == 0) break; // no need to count the rest. 
                }
                else
                {
                    if (msg.DeliveryCount >= maxDelCount)
                    {
                        ++count;
                    }
                }

            }
            // For a partitioned entity any nonzero count is reported as -1 rather than the number
            // found.
            return queue.IsPartitioned && count > 0 ? -1 : count;
        }

        #region Send/Schedule

        /// <summary>
        /// Returns the proxy's UniqueMessageId, not an identifier from the server.
        /// </summary>
        public async Task<string> SendMessageAsync(IMessage messageProxy, SendingParams sendingParam)
        {
            ASBMessage message = (ASBMessage)messageProxy;
            await SendMessage(ASB2MessageFactory.GetBrokeredMessage(message, queue, sendingParam));
            return message.UniqueMessageId;
        }

        private async Task SendMessage(ServiceBusMessage message)
        {
            CreateMessageSender();
            await messageSender.SendMessageAsync(message);
        }

        /// <summary>
        /// Uses a temporary list service to read the first message and closes it straight after.
        /// </summary>
        public IMessage PeekFirstMessage()
        {
            var temp = new ASB2MessageListService();
            temp.StartFetchingMessages(queue, null);
            IMessage result = temp.GetNextMessage();
            temp.Close();
            return result;
        }

        /// <summary>
        /// Synchronous wrapper; it blocks the calling thread until the whole batch sequence is
        /// sent.
        /// </summary>
        public void SendMessages(IWorker worker, MessageGroup messageGroup, SendingParams sendingParam)
        {
            SendBatch(worker, messageGroup, sendingParam).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Packs messages into size-limited batches. A batch is sent when the next message does not
        /// fit, and the final partial batch is sent after the loop.
        /// </summary>
        private async Task SendBatch(IWorker worker, MessageGroup messageGroup, SendingParams sendingParam)
        {
            CreateMessageSender();

            List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            ServiceBusMessageBatch messageBatch = await messageSender.CreateMessageBatchAsync();
            uint count = 0;
            foreach (ASBMessage message in messages)
            {
                // Progress is reported before each message, so the reported count is the number
                // handled so far, starting at 0.
                worker.ReportProgress("Sending message", count, (uint)messages.Count);
                count++;

                var brokeredMessage = ASB2MessageFactory.GetBrokeredMessage(message, queue, sendingParam);
                // TryAddMessage returning false means the batch is full. The current batch is sent
                // and a new one is started with this message.
                if (!messageBatch.TryAddMessage(brokeredMessage))
                {
                    // batch is full, send it...
                    await messageSender.SendMessagesAsync(messageBatch);
                    messageBatch.Dispose();
                    messageBatch = await messageSender.CreateMessageBatchAsync();
                    // A message too large for an empty batch cannot be sent at all.
                    if (!messageBatch.TryAddMessage(brokeredMessage))
                    {
                        messageBatch.Dispose();
                        // count was already incremented, so the number in the message is 1-based.
                        throw new InvalidOperationException($"Message {count} is too large to fit in a batch for {queue.DestinationPath}");
                    }
                }
            }

            // send last batch
            await messageSender.SendMessagesAsync(messageBatch);
        }

        /// <summary>
        /// One sender per service, bound to DestinationPath, reused until CloseAsync disposes it.
        /// </summary>
        private void CreateMessageSender()
        {
            if (messageSender == null)
                messageSender = Client.CreateSender(queue.DestinationPath);
        }

        public void SendToBack(IWorker worker, MessageGroup messages)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Moves messages from this subqueue to its parent destination and closes the requeue
        /// service afterwards. Returns the destination that was written to, or null when no message
        /// reached the requeue step.
        /// </summary>
        public virtual async Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
        {
            List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            await ProcessMessagesAsync(messages, worker, async (receiver, msg) => await RequeueMessage(receiver, msg, sendingParams), "Requeuing messages");
            if(requeueService != null){
                await requeueService.CloseAsync();
                requeueService = null;
                return new List<QueueDataInfo>{requeueDestinationInfo};
            }
            return null;
        }

        /// <summary>
        /// The copy is sent before the original is completed, so a failed send leaves the original
        /// in the subqueue.
        /// </summary>
        protected async Task RequeueMessage(ServiceBusReceiver receiver, ServiceBusReceivedMessage message, SendingParams sendingParams)
        {
            ASBMessage msgProxy = ASB2MessageFactory.CreateFromBrokeredMessage(message, queue);
            await GetRequeueService().SendMessageAsync(msgProxy, sendingParams);
            await receiver.CompleteMessageAsync(message);
        }

        /// <summary>
        /// Expects the entity to be an ASBSubqueue; the cast throws otherwise. A subscription
        /// cannot take sends, so for a subscription parent the message goes to its topic, found by
        /// path among the machine's loaded topics.
        /// </summary>
        protected ASB2QueueService GetRequeueService()
        {
            if (requeueService == null)
            {
                requeueDestinationInfo = ((ASBSubqueue)queue).ParentQueue;
                if (requeueDestinationInfo.QueueType == QueueType.Subscription)
                {
                    string parentTopic = ((ASBSubscriptionInfo)requeueDestinationInfo).ParentTopicName;
                    requeueDestinationInfo = machine.ASBLoadedMachine.Topics.Find(t => t.AzurePath == parentTopic);
                    // If no loaded topic matches, the error is logged and the service is still
                    // built with a null destination.
                    if (requeueDestinationInfo == null)
                        LogFactory.Instance.Error($"RequeueMessage - couldn't find destination topic! We searched for topic: {parentTopic}, machine currently has {machine.ASBLoadedMachine.Topics.Count} loaded topic(s)");
                }

                requeueService = new ASB2QueueService(machine, requeueDestinationInfo);
            }
            return requeueService;
        }

        /// <summary>
        /// Reports every message as loaded immediately, with true, without fetching anything.
        /// </summary>
        public void SaveFullMessages(IWorker worker, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
        {
            messages.Messages.ForEach(message => onMessageLoaded(message, true));
        }

        /// <summary>
        /// Accepts the named session, reads its state and closes the receiver in finally. A null
        /// state comes back as null rather than an empty array.
        /// </summary>
        public async Task<byte[]> LoadSessionStateAsync(string sessionId)
        {
            var sessionReceiver = await ASB2QueueServiceFactory.AcceptSessionAsync(Client, queue, sessionId);
            try
            {
                var sessionState = await sessionReceiver.GetSessionStateAsync();
                return sessionState?.ToArray();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                await sessionReceiver.CloseAsync();
            }
        }

        /// <summary>
        /// Overwrites the named session's state with the given bytes, closing the session in
        /// finally.
        /// </summary>
        public async Task SaveStateASync(string sessionId, byte[] newSessionBytes)
        {
            var session = await ASB2QueueServiceFactory.AcceptSessionAsync(Client, queue, sessionId);
            try
            {
                await session.SetSessionStateAsync(BinaryData.FromBytes(newSessionBytes));
            }
            finally
            {
                await session.CloseAsync();
            }
        }

        /// <summary>
        /// Every accepted receiver stays open until enumeration ends. Each session therefore stays
        /// locked, and AcceptNextSessionAsync moves on to a different one. PeekLock leaves the
        /// messages in place.
        /// </summary>
        public async Task<IEnumerable<ASBSession>> GetSessionsAsync(IWorker worker)
        {
            List<ASBSession> sessions = new List<ASBSession>();

            var sessionClient = ASB2ConnectionFactory.GetSessionEnumerationClient(machine);

            List<ServiceBusSessionReceiver> sessionReceivers = new List<ServiceBusSessionReceiver>();
            try
            {
                while (!worker.CancellationPending){
                    var sessionReceiver = await CreateSessionReceiverAsync(sessionClient, new ServiceBusSessionReceiverOptions { ReceiveMode = ServiceBusReceiveMode.PeekLock });
                    if(sessionReceiver == null) {
                        break;  // no more sessions.
                    }
                    sessions.Add(new ASBSession(sessionReceiver.SessionId));
                    sessionReceivers.Add(sessionReceiver);
                }
            }
            finally
            {
                // Close failures are ignored so that the remaining receivers still get closed.
                foreach (var sessionReceiver in sessionReceivers)
                {
                    try
                    {
                        await sessionReceiver.CloseAsync();
                    }
                    catch
                    {
                        // eats exception quietly
                    }
                }
            }

            return sessions;
        }

        #endregion
        #region Counts and subscriptions
        /// <summary>
        /// Requires the entity to be a topic; the cast throws otherwise. Refreshes the topic
        /// counts, then the count of each loaded subscription from a single paged admin query.
        /// </summary>
        public async Task RefreshTopicAndSubscriptionsCountsAsync()
        {
            var topic = (ASBTopicDataInfo)queue;

            var adminClient = ASB2ConnectionFactory.GetAdminClient(machine);
            var topicRuntimeDetails = await adminClient.GetTopicRuntimePropertiesAsync(topic.AzurePath);
            var topicMessageCountDetails = SerializableTopicDescription.CreateCounts(topicRuntimeDetails);
            topic.SetCountDetails(topicMessageCountDetails);

            foreach (var subDetails in await PageableUtil.LoadAllElementsAsync(adminClient.GetSubscriptionsRuntimePropertiesAsync(topic.AzurePath)))
            {
                var subscription = topic.LoadedSubscriptions.Find(s => s.AzurePath == subDetails.SubscriptionName);
                var subscriptionMessageCountDetails = SerializableSubscriptionDescription.CreateCounts(subDetails);
                // Subscriptions on the server that are not in LoadedSubscriptions are skipped.
                if (subscription == null)
                {
                    continue;
                }
                subscription.SetCountDetails(subscriptionMessageCountDetails);
            }

            // Recomputed after the subscriptions are updated, so the sums use the fresh counts.
            topic.CalculateSubscriptionSums(topicMessageCountDetails);
        }
        #endregion
        #region Shutdown

        /// <summary>
        /// Each resource is closed in its own try, so a failure in one does not stop the others.
        /// Each field is cleared anyway, so the next use creates a fresh instance.
        /// </summary>
        public async Task CloseAsync()
        {
            try
            {
                if (messageProcessor != null)
                {
                    await messageProcessor.CloseAsync();
                }
            }
            catch
            {
                // silence close error 
            }
            messageProcessor = null;
            
            try{
                if (messageSender != null)
                {
                    await messageSender.DisposeAsync();
                }
            }
            catch { }
            messageSender = null;

            try
            {
                if (requeueService != null)
                {
                    await requeueService.CloseAsync();
                }
            }
            catch { }
            requeueService = null;
        }

        /// <summary>
        /// Returns at once when nothing was ever created. Otherwise it blocks on CloseAsync.
        /// </summary>
        public void CloseSync()
        {
            if (messageProcessor == null && messageSender == null && requeueService == null)
                return;
            this.CloseAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }
        #endregion
    }
}
