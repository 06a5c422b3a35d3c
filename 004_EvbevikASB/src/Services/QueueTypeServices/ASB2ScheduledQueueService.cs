/*
 * Handles message operations on a scheduled subqueue, where messages are removed by cancelling
 * them by sequence number through a sender on the queue's AzurePath. Delete and purge cancel
 * messages whose State is Scheduled. Purge first reads those messages through a message-list
 * fetch. Schedule and requeue send a rebuilt copy of each message and then cancel the original,
 * with all messages processed concurrently. Every method closes its sender in a finally block,
 * even when a call fails.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Evbevik.AzureSB;
using MQExplorer.Utils;
using Evbevik.Common;
using Evbevik.Common.Services;
using MQExplorer.MQ;


namespace Evbevik.ASB.Services.QueueTypeServices
{
    public class ASB2ScheduledQueueService : ASB2QueueService
    {
        private ASBScheduledQueue scheduledQueue;

        public ASB2ScheduledQueueService(ASBMachineItem machine, ASBScheduledQueue queue): base(machine, queue)
        {
            this.scheduledQueue = queue;
        }

        public override async Task DeleteMessagesAsync(MessageGroup messageGroup, IWorker worker)
        {
            // Only messages in the Scheduled state are cancelled. If there are none, no sender is
            // created.
            List<ASBMessage> scheduledMessages = messageGroup.Messages
               .Cast<ASBMessage>()
               .Where(m => m.State == MessageState.Scheduled)
               .ToList();

            if (scheduledMessages.Count > 0)
            {
                ServiceBusSender sender = this.Client.CreateSender(this.queue.AzurePath);

                try
                {
                    int count = 0;
                    await Task.WhenAll(scheduledMessages
                             .Select(message =>
                             {
                                 // The selector runs while Task.WhenAll enumerates it, so count
                                 // goes up from 1 as each cancel is started, not as it completes.
                                 count++;
                                 worker.ReportProgress("Deleting: " + count.ToString());
                                 return sender.CancelScheduledMessageAsync(message.SequenceNumber);
                             })).ConfigureAwait(false);
                }
                finally
                {
                    await sender.CloseAsync();
                }
            }
        }

        public override async Task PurgeAsync(IWorker worker)
        {
            ASB2MessageListService ms = new ASB2MessageListService();

            ms.StartFetchingMessages(this.queue, null, null);
            ServiceBusSender sender = this.Client.CreateSender(this.queue.AzurePath);

            try
            {
                int count = 0;
                List<Task> deleteCalls = new List<Task>();

                ASBMessage m;
                // Cancels are started while messages are being read and awaited together after the
                // fetch ends. Progress counts calls issued: for example, three scheduled messages
                // report Deleting: 1, 2, 3.
                while ((m = ms.GetNextMessage() as ASBMessage) != null)
                {                    
                    if (m.State == MessageState.Scheduled)
                    {
                        deleteCalls.Add(sender.CancelScheduledMessageAsync(m.SequenceNumber));
                        count++;
                        worker.ReportProgress("Deleting: " + count.ToString()); 
                    }
                }

                await Task.WhenAll(deleteCalls).ConfigureAwait(false);
            }
            finally
            {
                await sender.CloseAsync();
            }
        }

        public override async Task ScheduleMessagesAsync(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
        {
            List<ASBMessage> scheduledMessages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            ServiceBusSender sender = this.Client.CreateSender(this.queue.AzurePath);

            try
            {
                await Task.WhenAll(scheduledMessages
                        .Select(async message =>
                        {
                            // Each message is sent and then cancelled in that order, but different
                            // messages run concurrently. If a send fails, its cancel is skipped
                            // and WhenAll rethrows the error.
                            var m = ASB2MessageFactory.GetBrokeredMessage(message, queue, scheduleParams);

                            await sender.SendMessageAsync(m);
                            await sender.CancelScheduledMessageAsync(message.SequenceNumber); 
                        })).ConfigureAwait(false);
            }
            finally
            {
                await sender.CloseAsync();
            }
        }

        public override async Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
        {
            List<ASBMessage> scheduledMessages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            ServiceBusSender sender = this.Client.CreateSender(this.queue.AzurePath);

            try
            {
                await Task.WhenAll(scheduledMessages
                        .Select(async message =>
                        {
                            // Clearing ScheduledTime before building the copy means
                            // GetBrokeredMessage sees no scheduled time. The change also stays on
                            // the caller's message object.
                            message.ScheduledTime = null;
                            var m = ASB2MessageFactory.GetBrokeredMessage(message, queue, sendingParams);

                            await sender.SendMessageAsync(m);
                            await sender.CancelScheduledMessageAsync(message.SequenceNumber); 
                        })).ConfigureAwait(false);
            }
            finally
            {
                await sender.CloseAsync();
            }

            // Returns the scheduled queue's ParentQueue as the only affected destination.
            return new List<QueueDataInfo>() { scheduledQueue.ParentQueue };
        }
    }
}
