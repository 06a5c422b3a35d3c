/*
 * Handles the deferred-message view of a queue. Deletion receives each deferred message by
 * sequence number on a ReceiveAndDelete receiver, accepting each session in turn when the queue
 * requires sessions. Purge, schedule and requeue all end in that same delete. Purge first lists
 * the queue and collects its deferred messages. Schedule and requeue resend each message and
 * delete that single message before moving to the next. Requeue returns the parent queue as the
 * destination that changed.
 */
using Evbevik.ASB.Internal;
using Evbevik.AzureSB;
using Evbevik.Common;
using Evbevik.Common.Services;
using MessageProxyLib.MQ;
using Microsoft.ServiceBus.Messaging;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services.QueueTypeServices
{
    internal class ASBDeferredQueueService : ASBQueueService
    {
        /// <summary>
        /// Same object as the base queue, kept with its derived type so ParentQueue can be reached.
        /// </summary>
        private readonly ASBDeferredQueue deferredQueue;

        public ASBDeferredQueueService(ASBMachineItem machine, ASBDeferredQueue queue) : base(machine, queue)
        {
            deferredQueue = queue;
        }

        public override async Task DeleteMessagesAsync(MessageGroup messageGroup, IWorker worker)
        {
            // Only messages in Deferred state are acted on; other messages in the group are
            // ignored, and when none are deferred the method does nothing.
            var deferredMessages = messageGroup.Messages.Cast<ASBMessage>().Where(m => m.State == MessageState.Deferred).ToList();
            if (deferredMessages.Count > 0)
            {
                if (queue.RequiresSessions)
                {
                    // On a session-enabled queue, messages are received through an accepted
                    // session, so the deferred messages are grouped by distinct session id.
                    IEnumerable<string> sessionIds = deferredMessages.Select(m => m.SessionId).Distinct();
                    using (var receiver = ReceivingAdapterFactory.GetClientAdapter(queue, queue.AzurePath, ReceiveMode.ReceiveAndDelete))
                    {
                        foreach (string thisSessionId in sessionIds)
                        {
                            var thisSessionDeferredMessages = deferredMessages.Where(m => m.SessionId == thisSessionId).ToList();
                            using (var session = receiver.AcceptMessageSession(thisSessionId))
                            {
                                // Receives within one session run concurrently, but sessions are
                                // handled one after another because each session is disposed
                                // before the next one is accepted.
                                await Task.WhenAll(thisSessionDeferredMessages.Select(deferredMessage => session.ReceiveAsync(deferredMessage.SequenceNumber))).ConfigureAwait(false);
                            }
                        }
                        // Returning here skips the non-session path below.
                        return;
                    }
                }

                var receiver2 = ReceivingAdapterFactory.GetClientAdapter(queue, queue.AzurePath, ReceiveMode.ReceiveAndDelete);
                // Non-session path: a single receiver fetches every deferred message concurrently.
                await Task.WhenAll(deferredMessages.Select(deferredMessage => receiver2.ReceiveAsync(deferredMessage.SequenceNumber))).ConfigureAwait(false);
                receiver2.Close();
            }
        }

        public override async Task PurgeAsync(IWorker worker)
        {
            ASBMessageListService messageListService = new ASBMessageListService();
            // Starts listing with null filter arguments; messages are then pulled one by one until
            // GetNextMessage returns anything that is not an ASBMessage, null included.
            messageListService.StartFetchingMessages(queue, null, null);

            var messageGroup = new MessageGroup();

            worker.ReportProgress("Purging messages...");

            while (true)
            {
                if (messageListService.GetNextMessage() is not ASBMessage thisMessage)
                {
                    break;
                }
                // Only deferred messages are collected, matching the filter that
                // DeleteMessagesAsync applies again.
                if (thisMessage.State == MessageState.Deferred)
                {
                    messageGroup.Add(thisMessage);
                }
            }

            // All collected messages are deleted in one call after the listing has finished.
            await DeleteMessagesAsync(messageGroup, worker);
        }

        public override async Task ScheduleMessagesAsync(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
        {
            List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            // The sending client targets this queue's own path, and each brokered message is built
            // with scheduleParams.
            var sendingClient = messagingFactory.CreateQueueClient(queue.AzurePath);
            MessageGroup messageToDelete = new MessageGroup();

            foreach (var thisMessage in messages)
            {
                var brokeredMessage = ASBMessageFactory.GetBrokeredMessage(thisMessage, queue, scheduleParams);
                sendingClient.Send(brokeredMessage);
                // The single-item group is reused: it is cleared and then filled with just the
                // message that was sent, so each original is deleted right after its copy is sent.
                messageToDelete.Messages.Clear();
                messageToDelete.Add(thisMessage);
                await DeleteMessagesAsync(messageToDelete, worker);
            }

            sendingClient.Close();
        }

        public override async Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
        {
            List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            var messageToDelete = new MessageGroup();
            foreach (var thisMessage in messages)
            {
                // GetRequeueService is called again for each message, and the send is awaited
                // before the original is deleted.
                await GetRequeueService().SendMessageAsync(thisMessage, sendingParams);
                messageToDelete.Messages.Clear();
                messageToDelete.Add(thisMessage);
                await DeleteMessagesAsync(messageToDelete, worker);
            }

            // Returns the parent queue as the affected destination; the null-forgiving operator
            // assumes ParentQueue is set.
            return new List<QueueDataInfo> { deferredQueue.ParentQueue! };
        }
    }
}
