using Azure.Messaging.ServiceBus;
using Evbevik.ASB.Services;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    /// <summary>
    /// Receives a chosen set of messages in peek-lock mode and hands each wanted one to the
    /// caller's action. Every other received message stays locked while the search goes on, so the
    /// broker cannot hand it straight back, and is abandoned at the end.
    /// </summary>
    internal class ASB2MessageProcessor
    {
        private readonly ASBDestinationInfo queue;
        private ServiceBusReceiver messageReceiver;
        /// <summary>
        /// Messages received while searching, keyed by sequence number, with the receiver that
        /// holds their lock.
        /// </summary>
        private readonly Dictionary<long, KeyValuePair<ServiceBusReceiver, ServiceBusReceivedMessage>> receivedMessagesNotYetProcessed = new Dictionary<long, KeyValuePair<ServiceBusReceiver, ServiceBusReceivedMessage>>();
        private readonly bool stopAfterReachingSequenceNumber;
        private DateTime nextRenewTime = DateTime.MinValue;

        /// <summary>
        /// Locks that expire within this many seconds are renewed on the next pass.
        /// </summary>
        private const int SECONDS_BEFORE_LOCK_EXPIRE_TO_RENEW = 10;

        public ASB2MessageProcessor(ASBDestinationInfo queue)
        {
            this.queue = queue;
            // Only non-partitioned queues and subscriptions hand out messages in sequence order,
            // so only there does passing the highest wanted number prove the rest cannot arrive.
            stopAfterReachingSequenceNumber = (queue is ASBQueueDataInfo || queue is ASBSubscriptionInfo) && !queue.IsPartitioned;
        }

        public async Task ProcessMessagesAsync(List<ASBMessage> messages, IWorker worker, ASBReceiverMessageAction messageAction, string progressMessage)
        {
            var client = ASB2ConnectionFactory.GetClient((ASBMachineItem)queue.Machine);
            if (!queue.RequiresSessions)
            {
                if (messageReceiver == null)
                    messageReceiver = ASB2ConnectionFactory.CreateReceiver(client, queue, ServiceBusReceiveMode.PeekLock);
                await ProcessMessagesAsync(messageReceiver, messages, worker, messageAction, progressMessage, 0, (uint)messages.Count);
                await AbandonUnprocessedMessagesAsync(worker);
                return;
            }

            // A session's messages can only be received through that session, so each session is
            // accepted in turn and its leftovers are abandoned before it is closed.
            uint i = 0;
            foreach (var sessionId in messages.Select(m => m.SessionId).Distinct().ToList())
            {
                var sessionReceiver = await ASB2QueueServiceFactory.AcceptSessionAsync(client, queue, sessionId);
                try
                {
                    i = await ProcessMessagesAsync(sessionReceiver, messages.Where(m => m.SessionId == sessionId).ToList(), worker, messageAction, progressMessage, i, (uint)messages.Count);
                    await AbandonUnprocessedMessagesAsync(worker);
                }
                finally
                {
                    await sessionReceiver.CloseAsync();
                }
            }
        }

        private async Task<uint> ProcessMessagesAsync(ServiceBusReceiver receiver, List<ASBMessage> messages, IWorker worker, ASBReceiverMessageAction messageAction, string progressMessage, uint i, uint totalCount)
        {
            var pendingMessages = messages.ToList();
            worker.ReportProgress(progressMessage, i, totalCount);
            int messagesFetched = 0;
            int locksRenewed = 0;

            while (!worker.CancellationPending && pendingMessages.Count > 0)
            {
                // Renewal runs before each receive, because a receive can block for the whole
                // timeout and let held locks lapse.
                locksRenewed += await RenewLocksAsync();

                var message = await receiver.ReceiveMessageAsync(ASB2QueueService.ProcessingReceiveTimeout);
                messagesFetched++;
                // Nothing arrived within the timeout: the remaining wanted messages stay pending.
                if (message == null)
                    break;
                if (pendingMessages.Exists(m => m.SequenceNumber == message.SequenceNumber))
                {
                    i++;
                    await messageAction(receiver, message);
                    pendingMessages.RemoveAll(m => m.SequenceNumber == message.SequenceNumber);
                }
                else
                {
                    receivedMessagesNotYetProcessed[message.SequenceNumber] = new KeyValuePair<ServiceBusReceiver, ServiceBusReceivedMessage>(receiver, message);
                }

                // Wanting 5 and 9, receiving 10 ends the loop: in order, 9 cannot arrive later.
                if (stopAfterReachingSequenceNumber && pendingMessages.TrueForAll(m => message.SequenceNumber >= m.SequenceNumber))
                    break;
                string info = $"Fetching: {messagesFetched}";
                if (locksRenewed > 0)
                    info += $", Renewed locks: {locksRenewed}";
                worker.ReportProgress(progressMessage, i, totalCount, info);
            }
            return i;
        }

        /// <summary>
        /// Renews the held locks due within the window, at most once per 500 ms; returns how many
        /// were renewed.
        /// </summary>
        private async Task<int> RenewLocksAsync()
        {
            var now = DateTime.UtcNow;
            if (now < nextRenewTime) return 0;
            var toRenew = receivedMessagesNotYetProcessed.Values.Where(m => m.Value.LockedUntil > now.AddMilliseconds(500) && m.Value.LockedUntil < now.AddSeconds(SECONDS_BEFORE_LOCK_EXPIRE_TO_RENEW)).ToList();
            try
            {
                await Task.WhenAll(toRenew.Select(m => m.Key.RenewMessageLockAsync(m.Value)));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Renew all locks failed: " + ex.Message);
            }
            nextRenewTime = now.AddMilliseconds(500);
            return toRenew.Count;
        }

        /// <summary>
        /// Abandons the held messages whose lock is still live, reporting progress per 100.
        /// </summary>
        private async Task AbandonUnprocessedMessagesAsync(IWorker worker)
        {
            worker?.ReportProgress("Finalizing", 0, 100);
            int i = 0;
            foreach (var m in receivedMessagesNotYetProcessed.Values.Where(m => m.Value.LockedUntil > DateTime.UtcNow).ToList())
            {
                if (worker != null && worker.CancellationPending)
                    break;
                await m.Key.AbandonMessageAsync(m.Value);
                if ((++i % 100) == 0)
                    worker?.ReportProgress("Finalizing", (uint)(100.0 * i / receivedMessagesNotYetProcessed.Count), 100);
            }
            receivedMessagesNotYetProcessed.Clear();
        }

        public async Task CloseAsync()
        {
            await AbandonUnprocessedMessagesAsync(null);
            if (messageReceiver != null)
                await messageReceiver.CloseAsync();
            messageReceiver = null;
        }
    }
}
