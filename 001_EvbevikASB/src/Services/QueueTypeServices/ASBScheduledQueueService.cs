/*
 * Handles the scheduled-message view of a queue. Every operation goes through a ReceiveAndDelete
 * client built from the parent queue and addresses messages by sequence number. Delete and purge
 * cancel scheduled messages; purge first lists the whole queue, cancels each scheduled message it
 * finds, and reports a running count. Reschedule and requeue send a new brokered message for each
 * original and then cancel the original. Requeue clears the scheduled time first and returns the
 * parent queue.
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
    internal class ASBScheduledQueueService : ASBQueueService
    {
        /// <summary>
        /// Typed reference to the queue given to the base, used to reach ParentQueue.
        /// </summary>
        private readonly ASBScheduledQueue scheduledQueue;

        public ASBScheduledQueueService(ASBMachineItem machine, ASBScheduledQueue queue) : base(machine, queue)
        {
            scheduledQueue = queue;
        }

        private IReceivingClientAdapter GetQueueClient()
        {
            // Built from the parent queue's info combined with this view's path; each caller
            // closes the client it receives.
            return ReceivingAdapterFactory.GetClientAdapter(scheduledQueue.ParentQueue!, queue.AzurePath, ReceiveMode.ReceiveAndDelete);
        }

        public override async Task DeleteMessagesAsync(MessageGroup messageGroup, IWorker worker)
        {
            // Only Scheduled messages are cancelled; the rest of the group is skipped, and nothing
            // happens when none remain.
            var scheduledMessages = messageGroup.Messages.Cast<ASBMessage>().Where(m => m.State == MessageState.Scheduled).ToList();
            if (scheduledMessages.Count > 0)
            {
                var queueClient = GetQueueClient();
                await Task.WhenAll(
                    scheduledMessages
                        .Select(msg => queueClient.CancelScheduledMessageAsync(msg.SequenceNumber)))
                    .ConfigureAwait(false);
                queueClient.Close();
            }
        }

        public override async Task PurgeAsync(IWorker worker)
        {
            ASBMessageListService messageListService = new ASBMessageListService();
            messageListService.StartFetchingMessages(queue, null, null);

            var queueClient = GetQueueClient();

            int count = 0;
            List<Task> cancelTasks = new List<Task>();

            while (true)
            {
                if (messageListService.GetNextMessage() is not ASBMessage thisMessage)
                {
                    break;
                }

                if (thisMessage.State == MessageState.Scheduled)
                {
                    // Cancellations start while messages are still being read but are awaited
                    // together once the listing ends, so count tracks cancellations started, not
                    // finished.
                    cancelTasks.Add(queueClient.CancelScheduledMessageAsync(thisMessage.SequenceNumber));
                    count++;
                    worker.ReportProgress("Deleting: " + count);
                }
            }

            await Task.WhenAll(cancelTasks.ToArray())
                .ConfigureAwait(false);

            queueClient.Close();
        }

        public override async Task ScheduleMessagesAsync(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
        {
            List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            var queueClient = GetQueueClient();

            await Task
                .WhenAll(
                    messages.Select(message =>
                        {
                            // Inside the selector, each send runs synchronously before that
                            // message's cancel starts, so the copy is sent before its original is
                            // cancelled; only the cancels overlap.
                            var brokeredMessage = ASBMessageFactory.GetBrokeredMessage(message, queue, scheduleParams);
                            queueClient.Send(brokeredMessage);
                            return queueClient.CancelScheduledMessageAsync(message.SequenceNumber);
                        }))
                .ConfigureAwait(false);

            queueClient.Close();
        }

        public override async Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
        {
            List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
            var queueClient = GetQueueClient();

            await Task
                .WhenAll(
                    messages.Select(message =>
                        {
                            // Resets ScheduledTime to its default before the brokered message is
                            // built; the change remains on the caller's ASBMessage object.
                            message.ScheduledTime = default;
                            var brokeredMessage = ASBMessageFactory.GetBrokeredMessage(message, queue, sendingParams);
                            queueClient.Send(brokeredMessage);
                            return queueClient.CancelScheduledMessageAsync(message.SequenceNumber);
                        }))
                .ConfigureAwait(false);
            queueClient.Close();
            // Returns the parent queue as the destination that received the messages; the
            // null-forgiving operator assumes it is set.
            return new List<QueueDataInfo> { scheduledQueue.ParentQueue! };
        }
    }
}
