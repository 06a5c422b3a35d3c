/*
 * Handles message operations on a deferred subqueue, where messages are fetched by sequence
 * number. Deletion receives each deferred message in ReceiveAndDelete mode. Plain queues use one
 * receiver; session queues use one session receiver per session id. Purge, schedule and requeue
 * all end in DeleteMessagesAsync. Purge gathers every deferred message from a fetch. Schedule and
 * requeue first send a new copy of each message and then delete the original, one message at a
 * time.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.ASB.Internal;
using Evbevik.AzureSB;
using Azure.Messaging.ServiceBus;
using MQExplorer.Utils;
using Evbevik.Common;
using Evbevik.Common.Services;
using MQExplorer.MQ;

namespace Evbevik.ASB.Services.QueueTypeServices
{
    public class ASB2DeferredQueueService : ASB2QueueService
    {
        private ASBDeferredQueue deferredQueue;

        public ASB2DeferredQueueService(ASBMachineItem machine, ASBDeferredQueue queue) : base(machine, queue)
        {
            this.deferredQueue = queue;
        }

        public override async Task DeleteMessagesAsync(MessageGroup messageGroup, IWorker worker)
        {
            // Messages whose State is not Deferred are skipped. If none remain, nothing happens
            // and no receiver is opened.
            List<ASBMessage> deferredMessages = messageGroup.Messages
                    .Cast<ASBMessage>()
                    .Where(m => m.State == MessageState.Deferred)
                    .ToList();

            if (deferredMessages.Count > 0)
            {
                // Session-enabled queues need a receiver bound to each session, so they take the
                // separate per-session path.
                if (queue.RequiresSessions)
                {
                    await DeleteSessionMessagesAsync(deferredMessages);                    
                }
                else
                {
                    ServiceBusReceiver receiver = ASB2ConnectionFactory.CreateReceiver(Client, queue, ServiceBusReceiveMode.ReceiveAndDelete);

                    try
                    {
                        // In ReceiveAndDelete mode, receiving a deferred message by sequence
                        // number removes it. All receives run concurrently, and the finally block
                        // closes the receiver even if one receive fails.
                        await Task.WhenAll(deferredMessages
                                .Select(deferredMessage => receiver.ReceiveDeferredMessageAsync(deferredMessage.SequenceNumber)))
                                .ConfigureAwait(false);
                    }
                    finally
                    {
                        await receiver.CloseAsync();
                    }
                }
            }
        }

        private async Task DeleteSessionMessagesAsync(List<ASBMessage> deferredMessages)
        {
            // Example: messages in sessions A, A and B give two passes, one for A with two
            // messages and one for B with one message, each with its own session receiver.
            var sessionIds = deferredMessages
                                .Select(m => m.SessionId)
                                .Distinct();                        

            foreach (var sessionId in sessionIds)
            {
                var sessionMessages = deferredMessages
                                        .Where(m=>m.SessionId == sessionId)
                                        .ToList();

                var sessionClient = await ASB2QueueServiceFactory.AcceptSessionAsync(this.Client, this.queue, sessionId, new ServiceBusSessionReceiverOptions()
                {
                    ReceiveMode = ServiceBusReceiveMode.ReceiveAndDelete
                });

                // Task.WaitAll blocks until every receive for this session has finished, and only
                // then is the session receiver closed.
                Task.WaitAll(sessionMessages
                            .Select(deferredMessage => sessionClient.ReceiveDeferredMessageAsync(deferredMessage.SequenceNumber))
                            .Cast<Task>()
                            .ToArray());
                await sessionClient.CloseAsync();
            }
        }


        public override async Task PurgeAsync(IWorker worker)
        {
            ASB2MessageListService ms = new ASB2MessageListService();

            ms.StartFetchingMessages(queue, null, null);
            MessageGroup messageGroup = new MessageGroup();

            worker.ReportProgress("Purging messages...");
            ASBMessage m;

            // Pulls messages one by one until GetNextMessage returns null or something that is not
            // an ASBMessage, keeping only the deferred ones.
            while ((m = ms.GetNextMessage() as ASBMessage) != null)
            {
                if (m.State == MessageState.Deferred)
                {
                    messageGroup.Add(m);
                }
            }

            await DeleteMessagesAsync(messageGroup, worker);
        }

        public override async Task ScheduleMessagesAsync(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
        {
            List<ASBMessage> deferredMessages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            ServiceBusSender sendingClient = Client.CreateSender(queue.AzurePath);
            MessageGroup messageToDelete = new MessageGroup();

            foreach (var message in deferredMessages)
            {
                // Sends a copy built with scheduleParams and then deletes that message's original.
                // If a step fails midway, the earlier messages are already moved and the later
                // ones are untouched.
                var m = ASB2MessageFactory.GetBrokeredMessage(message, queue, scheduleParams);
                await sendingClient.SendMessageAsync(m);
                // The same group is reused and cleared each time, so every delete covers exactly
                // one message.
                messageToDelete.Messages.Clear();
                messageToDelete.Add(message);
                await DeleteMessagesAsync(messageToDelete, worker);
            }

            await sendingClient.CloseAsync();
        }

        public override async Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
        {
            List<ASBMessage> deferredMessages = messageGroup.Messages.Cast<ASBMessage>().ToList();            
            MessageGroup messageToDelete = new MessageGroup();

            foreach (var message in deferredMessages)
            {
                // Uses the same send-then-delete order as scheduling, one message at a time.
                await GetRequeueService().SendMessageAsync(message, sendingParams);
                messageToDelete.Messages.Clear();
                messageToDelete.Add(message);
                await DeleteMessagesAsync(messageToDelete, worker);
            }
            
            // Returns the deferred queue's ParentQueue as the only entry in the list.
            return new List<QueueDataInfo>() { deferredQueue.ParentQueue };
        }
    }
}
