/*
 * Runs operations on one Service Bus destination, which may be a queue, topic, subscription or
 * subqueue: reading counts, purging, deleting, dead-lettering, deferring, scheduling, requeuing,
 * sending and reading or writing session state. Selected messages are cast to ASBMessage and
 * passed through ProcessMessages, which lazily creates one ASBMessageProcessor and applies a
 * per-message action to each BrokeredMessage. Sending lazily creates one MessageSender for the
 * destination path and reuses it. Requeuing lazily builds a second ASBQueueService for the parent
 * destination and closes it once the batch is done. CloseSync releases the processor and the
 * sender.
 */
using Evbevik.ASB;
using Evbevik.ASB.Internal;
using Evbevik.AzureSB;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Microsoft.Azure.ServiceBusExtensions;
using Microsoft.ServiceBus.Messaging;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MessageProxy = MessageProxyLib.MQ.IMessage;

namespace Evbevik.ASB.Services
{
    class ASBQueueService : IASBQueueService, IQueueService, IProgressiveDeleteService
    {
        /// <summary>
        /// Upper bound on how many messages one ReceiveBatch call asks for while purging.
        /// </summary>
        public const int PURGE_COUNT = 100;

        /// <summary>
        /// Static and writable, so a change affects every instance.
        /// </summary>
        public static TimeSpan ProcessingReceiveTimeout = TimeSpan.FromMilliseconds(10000);

        /// <summary>
        /// Wait for each purge ReceiveBatch call; a batch that comes back empty after this wait
        /// counts as a zero result in PurgeAsync.
        /// </summary>
        public static TimeSpan PurgingReceiveTimeout = TimeSpan.FromMilliseconds(5000);

        protected ASBMachineItem machine;
        protected ASBDestinationInfo queue;
        protected MessagingFactory messagingFactory;
        /// <summary>
        /// Created on first send by CreateMessageSender and closed and cleared by CloseSync.
        /// </summary>
        MessageSender messageSender;

        /// <summary>
        /// Created on the first ProcessMessages call and disposed by CloseSync, so one processor
        /// serves every batch until close.
        /// </summary>
        ASBMessageProcessor messageProcessor;
        /// <summary>
        /// Set by GetRequeueService and reset to null by RequeueMessagesAsync once a requeue batch
        /// finishes.
        /// </summary>
        protected ASBQueueService requeueService;
        /// <summary>
        /// Destination the requeue service sends to, which is returned to the caller after a
        /// requeue.
        /// </summary>
        ASBDestinationInfo requeueDestinationInfo;

        public ASBQueueService(ASBMachineItem machine, ASBDestinationInfo queue)
        {
            this.machine = machine;
            this.queue = queue;
            // The messaging factory comes from the machine's connection settings and is later used
            // to create the sender.
            messagingFactory = ASBConnectionFactory.GetMessagingFactory(machine);
        }
        /// <summary>
        /// Stores fresh count details on the destination info, where GetCount and PurgeAsync read
        /// them back through queue.Count.
        /// </summary>
        public void FetchCount()
        {
            queue.SetCountDetails(FetchCountDetails());
        }
        /// <summary>
        /// Chooses how to read counts from the destination type. Topic counts are combined with
        /// their subscriptions' sums, and subscription counts are also stored on the subscription
        /// info. Any other type is cast to ASBSubqueue, and the counts of its parent are returned.
        /// For example, a subqueue whose parent is a queue ends up in the ASBQueue case of a
        /// temporary service.
        /// </summary>
        public SerializableMessageCountDetails FetchCountDetails()
        {
            var queueTypeWithExtras = queue.QueueType;
            switch (queueTypeWithExtras)
            {
                //cases out of Queues
                case QueueType.ASBQueue:
                    {
                        var count = ASBConnectionFactory.GetNamespaceManager(machine).GetQueue(queue.DisplayName).MessageCountDetails;
                        return ASBSerializableObjectFactory.GetMessageCountDetails(count);
                    }
                case QueueType.ASBTopic:
                    {
                        var count = ASBConnectionFactory.GetNamespaceManager(machine).GetTopic(queue.DisplayName).MessageCountDetails;
                        var topic = ASBSerializableObjectFactory.GetMessageCountDetails(count);
                        // The returned details are those produced by CalculateSubscriptionSums,
                        // not the raw topic counts.
                        return ((ASBTopicDataInfo)queue).CalculateSubscriptionSums(topic);
                    }
                case QueueType.ASBSubscription:
                    {
                        var subscriptionDescription = ASBConnectionFactory.GetNamespaceManager(machine).GetSubscription(((ASBSubscriptionInfo)queue).SubsDescription.TopicPath, queue.DisplayName);
                        var count = ASBSerializableObjectFactory.GetMessageCountDetails(subscriptionDescription.MessageCountDetails);
                        ((ASBSubscriptionInfo)queue).SetCountDetails(count);
                        return count;
                    }
                default:
                    ASBSubqueue subqueue = (ASBSubqueue)queue;
                    var service = new ASBQueueService(machine, subqueue.ParentQueue);
                    try
                    {
                        return service.FetchCountDetails();
                    }
                    finally
                    {
                        // The temporary parent service is closed in finally, so its sender and
                        // processor are released even when the lookup throws.
                        service.CloseSync();
                    }
            }
        }
        /// <summary>
        /// Refreshes first, so the value returned is never a cached one.
        /// </summary>
        public long GetCount()
        {
            FetchCount();
            return queue.Count;
        }

        public void LoadFullMessages(MessageGroup messages, IWorker worker)
        {

        }

        public virtual Task PurgeAsync(IWorker worker)
        {
            // ReceiveAndDelete mode removes each message as it is received, so receiving a batch
            // is what purges it.
            var receivingAdapter = ReceivingAdapterFactory.GetClientAdapter(queue, queue.AzurePath, ReceiveMode.ReceiveAndDelete);
            // Sessionful entities have to be drained one session at a time. The total passed to
            // progress is 0 because no count is fetched in this branch.
            if (queue.RequiresSessions)
            {
                var sessions = receivingAdapter.GetMessageSessions();
                uint successCount = 0;
                foreach (var session in sessions)
                {
                    // Cancellation is checked before each session and before each batch, so a
                    // purge in progress stops after the current batch.
                    if (!worker.CancellationPending)
                    {
                        using (var sessionClient = receivingAdapter.AcceptMessageSession(session.SessionId))
                        {
                            while (!worker.CancellationPending)
                            {
                                worker.ReportProgress("Purging", successCount, 0);
                                var messages = sessionClient.ReceiveBatch(PURGE_COUNT, PurgingReceiveTimeout);
                                // A null batch is treated as empty, which ends the current
                                // session.
                                var msgCount = (uint)(messages?.Count() ?? 0);
                                if (msgCount == 0)
                                {
                                    break;
                                }
                                successCount += msgCount;
                            }
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }
            else
            {
                uint successCount = 0;
                uint zeroResultsInARowCount = 0;
                // The number of messages to purge is fixed from a count taken at the start.
                // Messages that arrive after this point are not targeted once that many have been
                // received.
                FetchCount();
                var totalCount = (uint)queue.Count;
                var messagesLeftToPurge = (int)totalCount;

                while (!worker.CancellationPending && messagesLeftToPurge > 0)
                {
                    worker.ReportProgress("Purging", successCount, totalCount);
                    // Keeps the last request from asking for more than remain. For example, a
                    // count of 250 gives batches of 100, 100 and 50, after which
                    // messagesLeftToPurge reaches 0 and the loop ends.
                    var countInPacket = Math.Min(messagesLeftToPurge, PURGE_COUNT);
                    var messages = receivingAdapter.ReceiveBatch(countInPacket, PurgingReceiveTimeout);
                    var msgCount = messages?.Count() ?? 0;
                    messagesLeftToPurge -= msgCount;
                    if (messagesLeftToPurge <= 0)
                    {
                        break;
                    }

                    // An empty batch does not prove the destination is empty, so the count is
                    // refreshed. The loop stops when the count is 0, or on the fourth empty batch
                    // seen while the count is below 1000. Nonempty batches do not reset that
                    // counter.
                    if (msgCount == 0)
                    {
                        FetchCount();
                        if (queue.Count < 1000)
                        {
                            zeroResultsInARowCount++;//sb sometimes returns 0's, if we consistently get 0's in a row and we are close to the zero mark (remainingCount < 1000), then stop
                        }
                        if (queue.Count == 0 || zeroResultsInARowCount > 3)
                        {
                            break;
                        }
                    }
                    successCount += (uint)msgCount;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The returned task is not awaited. With this class's DeleteMessagesAsync, the work
        /// finishes before that call returns.
        /// </summary>
        public Task DeleteMessageAsync(MessageProxy message, IWorker worker)
        {
            var messages = new MessageGroup();
            messages.Add(message);
            DeleteMessagesAsync(messages, worker);
            return Task.CompletedTask;
        }

        public virtual Task DeleteMessagesAsync(MessageGroup messageGroup, IWorker worker)
        {
            var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            if (messages.Count > 0)
            {
                // Completing each locked message removes it from the destination.
                ProcessMessages(messages, worker, (m) => { return m.CompleteAsync(); }, "Deleting");
            }
            return Task.CompletedTask;
        }

        public Task<QueueDataInfo> MoveToDeadLetterAsync(MessageGroup messageGroup, string deadletterReason, string deadletterErrorDescription, bool leaveExistingProperties, IWorker worker)
        {
            var messages = GetActiveMessages(messageGroup);

            // When leaveExistingProperties is set, a message's own DeadLetterReason and
            // DeadLetterErrorDescription properties replace the given values. These properties are
            // cast to string.
            ProcessMessages(messages, worker, (m) =>
            {
                var dlReason = deadletterReason;
                var dlDescription = deadletterErrorDescription;
                if (leaveExistingProperties)
                {
                    if (m.Properties.ContainsKey("DeadLetterReason"))
                    {
                        dlReason = (string)m.Properties["DeadLetterReason"];
                    }
                    if (m.Properties.ContainsKey("DeadLetterErrorDescription"))
                    {
                        dlDescription = (string)m.Properties["DeadLetterErrorDescription"];
                    }
                }
                return m.DeadLetterAsync(dlReason, dlDescription);
            }, "Moving to deadletter");

            // Returns a dead-letter queue object for this destination so the caller can refer to
            // where the messages went.
            return Task.FromResult<QueueDataInfo>(new ASBDeadletterQueue(machine, queue));
        }

        public Task DeferMessagesAsync(MessageGroup messageGroup, IWorker worker)
        {
            var messages = GetActiveMessages(messageGroup);
            ProcessMessages(messages, worker, (m) => { return m.DeferAsync(); }, "Defering messages");
            return Task.CompletedTask;
        }
        /// <summary>
        /// Each message is copied, rebuilt with the schedule parameters and sent to the same
        /// destination, and then the original is completed. If the send throws, that original is
        /// not completed.
        /// </summary>
        public virtual Task ScheduleMessagesAsync(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
        {
            var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            ProcessMessages(messages, worker, (m) =>
            {
                var message = ASBMessageFactory.CreateFromBrokeredMessage(m, ASBConnectionFactory.IsAmqp(queue));
                var newMessage = ASBMessageFactory.GetBrokeredMessage(message, queue, scheduleParams);
                SendMessage(newMessage);
                return m.CompleteAsync();
            }, "Scheduling messages");
            return Task.CompletedTask;
        }
        /// <summary>
        /// Casts every message with no filtering, so an element that is not an ASBMessage throws
        /// InvalidCastException.
        /// </summary>
        List<ASBMessage> GetActiveMessages(MessageGroup messageGroup)
        {
            return messageGroup.Messages.Cast<ASBMessage>().ToList();
        }
        protected void ProcessMessages(List<ASBMessage> messages, IWorker worker, Func<BrokeredMessage, Task> messageAction, string progressMessage)
        {
            if (messageProcessor == null)
            {
                messageProcessor = new ASBMessageProcessor(queue);
            }
            messageProcessor.ProcessMessages(messages, worker, messageAction, progressMessage);
        }


        /// <summary>
        /// Walks allMessages in order and counts those whose DeliveryCount has reached the
        /// destination's MaxDeliveryCount. It stops as soon as the last selected message is found,
        /// and that message is not checked. For example, with messages A, B and C, C selected,
        /// MaxDeliveryCount 10 and B delivered 10 times, the result is 1. On a partitioned
        /// destination, any nonzero count becomes -1.
        /// </summary>
        public int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, IList<MessageProxy> allMessages)
        {
            int maxRetries = queue.MaxDeliveryCount;
            // OfType drops selected items that are not ASBMessage, while allMessages is cast, so a
            // foreign item there throws.
            var idList = messagesToBeDeleted.Messages.OfType<ASBMessage>().Select((m) => { return m.SequenceNumber; }).ToList();

            int dlqueCount = 0;
            foreach (var process in allMessages.Cast<ASBMessage>())
            {
                if (idList.Contains(process.SequenceNumber))
                {
                    idList.Remove(process.SequenceNumber);
                    if (idList.Count == 0)
                    {
                        break;
                    }
                }

                if (process.DeliveryCount >= maxRetries)
                {
                    dlqueCount++;
                }

            }

            if (queue.IsPartitioned && dlqueCount > 0)
            {
                return -1;
            }
            return dlqueCount;
        }
        /// <summary>
        /// Returns the UniqueMessageId of the message passed in, and the send finishes before the
        /// task is returned.
        /// </summary>
        public Task<string> SendMessageAsync(MessageProxy messageProxy, SendingParams sendingParam)
        {
            var message = (ASBMessage)messageProxy;
            var newMessage = ASBMessageFactory.GetBrokeredMessage(message, queue, sendingParam);
            SendMessage(newMessage);
            return Task.FromResult(message.UniqueMessageId);
        }

        void SendMessage(BrokeredMessage message)
        {
            CreateMessageSender();
            messageSender.Send(message);
        }
        /// <summary>
        /// Starts a message listing with null filter arguments, takes only its first message and
        /// closes the listing.
        /// </summary>
        public MessageProxy PeekFirstMessage()
        {
            var service = new ASBMessageListService();
            service.StartFetchingMessages(queue, null, null);
            var message = service.GetNextMessage();
            service.Close();
            return message;
        }

        public void SendMessages(IWorker worker, MessageGroup messageGroup, SendingParams sendingParam)
        {
            CreateMessageSender();
            var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            // Batching is done by the SendPartitionedBatch extension, using this destination and
            // the sending parameters.
            messageSender.SendPartitionedBatch(messages, queue, sendingParam, worker);
        }
        /// <summary>
        /// Builds the sender on first use for queue.DestinationPath. Later calls reuse it until
        /// CloseSync clears it.
        /// </summary>
        void CreateMessageSender()
        {
            if (messageSender == null)
            {
                messageSender = messagingFactory.CreateMessageSender(queue.DestinationPath);
            }
        }

        /// <summary>
        /// Always throws, whatever the arguments.
        /// </summary>
        public void SendToBack(IWorker worker, MessageGroup messages)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Each message is resent to the parent destination and then completed. Afterwards the
        /// requeue service is closed and cleared, and its destination is returned in a one-item
        /// list. The result is null if no requeue service was created, for example when no message
        /// was processed.
        /// </summary>
        public virtual async Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
        {
            var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            ProcessMessages(messages, worker, (msg) => { return RequeueMessage(msg, sendingParams); }, "Requeuing messages");
            if (requeueService != null)
            {
                await requeueService.CloseAsync();
                requeueService = null;
                return new List<QueueDataInfo> { requeueDestinationInfo };
            }
            return null;
        }

        protected Task RequeueMessage(BrokeredMessage message, SendingParams sendingParams)
        {
            var actualMessage = ASBMessageFactory.CreateFromBrokeredMessage(message, ASBConnectionFactory.IsAmqp(queue));
            // The returned task is not awaited; SendMessageAsync sends synchronously before
            // returning it.
            GetRequeueService().SendMessageAsync(actualMessage, sendingParams);
            return message.CompleteAsync();
        }

        /// <summary>
        /// Requires this destination to be an ASBSubqueue, or the cast throws. When the parent is a
        /// subscription, the target becomes its topic among the machine's loaded topics, matched by
        /// AzurePath, because messages are published to topics. If no topic is found, an error is
        /// logged and the service is built with a null destination.
        /// </summary>
        protected ASBQueueService GetRequeueService()
        {
            if (requeueService == null)
            {
                var subqueue = (ASBSubqueue)queue;
                requeueDestinationInfo = subqueue.ParentQueue;
                if (requeueDestinationInfo.QueueType == QueueType.ASBSubscription)
                {
                    var subscription = (ASBSubscriptionInfo)requeueDestinationInfo;
                    var parentTopicName = subscription.ParentTopicName;
                    requeueDestinationInfo = machine.ASBLoadedMachine.Topics.Find(t => t.AzurePath == parentTopicName);
                    if (requeueDestinationInfo == null)
                    {
                        LogFactory.Instance.Error($"RequeueMessage - couldn't find destination topic! We searched for topic: {parentTopicName}, machine currently has {machine.ASBLoadedMachine.Topics.Count} loaded topic(s)");
                    }
                }
                requeueService = new ASBQueueService(machine, requeueDestinationInfo);
            }
            return requeueService;
        }


        /// <summary>
        /// Fetches nothing and reports every message to the callback as loaded, with true.
        /// </summary>
        public void SaveFullMessages(IWorker worker, MessageGroup messages, Action<MessageProxy, bool> onMessageLoaded)
        {
            messages.Messages.ForEach((message) =>
            {
                onMessageLoaded(message, true);
            });
        }


        public Task<byte[]> LoadSessionStateAsync(string sessionId)
        {
            // PeekLock mode is used so that accepting the session for its state does not consume
            // messages.
            using (var queueClient = ReceivingAdapterFactory.GetClientAdapter(queue, queue.AzurePath, ReceiveMode.PeekLock))
            {
                using (var session = queueClient.AcceptMessageSession(sessionId))
                {
                    try
                    {
                        byte[] sessionBytes = GetState(session.GetState());
                        return Task.FromResult(sessionBytes);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The new state replaces the session's state with the given bytes.
        /// </summary>
        public Task SaveStateASync(string sessionId, byte[] newSessionBytes)
        {
            //update the state
            using (var queueClient = ReceivingAdapterFactory.GetClientAdapter(queue, queue.AzurePath, ReceiveMode.PeekLock))
            {
                using (var session = queueClient.AcceptMessageSession(sessionId))
                {
                    session.SetState(new System.IO.MemoryStream(newSessionBytes));
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the whole stream into an array and disposes the stream. A null stream, or any
        /// exception such as a stream whose Length cannot be read, gives an empty array.
        /// </summary>
        public static byte[] GetState(System.IO.Stream stream)
        {
            try
            {
                if (stream != null)
                {
                    using (stream)
                    using (var memoryStream = new System.IO.BinaryReader(stream))
                    {
                        var count = (int)stream.Length;
                        return memoryStream.ReadBytes(count);
                    }
                }
            }
            catch (Exception)
            {
                //most of the time because there is no state
            }
            return new byte[0];
        }

        /// <summary>
        /// Requires this destination to be an ASBTopicDataInfo. Topic counts are refreshed first,
        /// then each subscription reported by the namespace manager is matched by Name against
        /// loaded subscriptions by AzurePath, and finally the subscription sums are recalculated.
        /// </summary>
        public Task RefreshTopicAndSubscriptionsCountsAsync()
        {
            var topic = (ASBTopicDataInfo)queue;
            var namespaceMgr = ASBConnectionFactory.GetNamespaceManager((ASBMachineItem)topic.Machine);
            var countDetails = ASBSerializableObjectFactory.GetMessageCountDetails(namespaceMgr.GetTopic(topic.AzurePath).MessageCountDetails);
            topic.SetCountDetails(countDetails);
            foreach (var subDetails in namespaceMgr.GetSubscriptions(topic.AzurePath))
            {
                var foundSub = topic.LoadedSubscriptions.Find(s => s.AzurePath == subDetails.Name);
                var subCountDetails = ASBSerializableObjectFactory.GetMessageCountDetails(subDetails.MessageCountDetails);
                if (foundSub == null)
                {
                    //doing a GetQueueORTopic will connect and load the subscriptions if they aren't already loaded
                    //so this would only happen if the sub is added after the machine is loaded, which shouldn't neccessarily be considered an error
                    continue;
                }
                foundSub.SetCountDetails(subCountDetails);
            }

            topic.CalculateSubscriptionSums(countDetails);

            return Task.CompletedTask;
        }

        public Task<IEnumerable<ASBSession>> GetSessionsAsync(IWorker worker)
        {
            using (var queueClient = ReceivingAdapterFactory.GetClientAdapter(queue, queue.AzurePath, ReceiveMode.PeekLock))
            {
                // Only the session id is kept from each session the client reports.
                var sessions = queueClient.GetMessageSessions().Select((ms) => { return new ASBSession(ms.SessionId); });
                return Task.FromResult(sessions);
            }
        }

        public Task CloseAsync()
        {
            CloseSync();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Repeat calls do nothing, because each field is set to null after it is released.
        /// </summary>
        public void CloseSync()
        {
            if (messageProcessor != null)
            {
                messageProcessor.Dispose();
                messageProcessor = null;
            }

            if (messageSender != null)
            {
                messageSender.Close();
                messageSender = null;
            }
        }
    }
}
