/*
 * Receives a chosen list of messages from a Service Bus entity in peek-lock mode, finding them by
 * sequence number and passing each match to an async action supplied by the caller. Receive
 * returns whatever message comes next, so unwanted messages are parked in a dictionary keyed by
 * sequence number. Parked messages have their locks renewed as they near expiry, and a later
 * ProcessMessages call on the same instance can take them over. For session entities the list is
 * split by session id, and each session is accepted and worked through in turn. After each
 * session, and again in Dispose, parked messages are abandoned and every action task started so
 * far is awaited.
 */
using Evbevik.ASB.Services;
using Microsoft.ServiceBus.Messaging;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal class ASBMessageProcessor : IDisposable
    {
        private IReceivingClientAdapter messageReceiver;
        /// <summary>
        /// Messages that were received but not requested, still locked. RenewLocks extends their
        /// locks, CheckAlreadyReceivedMessages hands them out, and AbandonUnprocessedMessages
        /// releases them and empties the dictionary.
        /// </summary>
        private Dictionary<long, BrokeredMessage> receivedMessagesNotYetProcessed;
        /// <summary>
        /// Tasks returned by messageAction are not awaited where they start.
        /// AbandonUnprocessedMessages waits for all of them, and the list is never cleared, so
        /// tasks from earlier sessions are included.
        /// </summary>
        private List<Task> receiveAsyncResults;
        /// <summary>
        /// Throttles RenewLocks to one pass per 500 ms. It starts at MinValue, so the first call
        /// always runs a pass.
        /// </summary>
        private DateTime nextRenewTime = DateTime.MinValue;
        /// <summary>
        /// When true, the receive loop stops once a received sequence number is at or above every
        /// pending one. It is set only for non-partitioned queues and subscriptions.
        /// </summary>
        private bool stopAfterReachingSequenceNumber;
        private ASBDestinationInfo queue;
        /// <summary>
        /// Set by the public ProcessMessages. RenewLocks uses its cancellation token;
        /// AbandonUnprocessedMessages reports progress through it and tolerates null.
        /// </summary>
        private IWorker worker;

        /// <summary>
        /// Only locks with between 0.5 s and this many seconds left are renewed.
        /// </summary>
        private const int SECONDS_BEFORE_LOCK_EXPIRE_TO_RENEW = 10;

        public ASBMessageProcessor(ASBDestinationInfo queue)
        {
            this.queue = queue;
            messageReceiver = ReceivingAdapterFactory.GetClientAdapter(queue, queue.AzurePath, ReceiveMode.PeekLock);
            if (queue.QueueType == Evbevik.Common.QueueType.Subqueue && !ASBConnectionFactory.IsAmqp(queue))
            {
                // Subqueues reached without AMQP prefetch up to 100 messages per receive round
                // trip.
                messageReceiver.PrefetchCount = 100;
            }
            var qt = queue.QueueType;
            stopAfterReachingSequenceNumber = false;
            if (qt == Evbevik.Common.QueueType.Queue || qt == Evbevik.Common.QueueType.Subscription)
            {
                if (!queue.IsPartitioned)
                {
                    stopAfterReachingSequenceNumber = true;
                }
            }
            receivedMessagesNotYetProcessed = new Dictionary<long, BrokeredMessage>();
            receiveAsyncResults = new List<Task>();
        }

        /// <summary>
        /// Without sessions, the whole list goes through a single receive pass. With sessions, the
        /// running count i carries across sessions, so reported progress climbs from 0 to
        /// messages.Count overall instead of restarting per session.
        /// </summary>
        public void ProcessMessages(List<ASBMessage> messages, IWorker worker, Func<BrokeredMessage, Task> messageAction, string progressMessage)
        {
            this.worker = worker;

            if (!queue.RequiresSessions)
            {
                ProcessMessages(messageReceiver, messages, worker, messageAction, progressMessage, 0, (uint)messages.Count);
                return;
            }

            // Distinct session ids, in first-seen order. Each session is accepted once and
            // receives only its own messages.
            IEnumerable<string> sessions = messages.Select(m => m.SessionId).Distinct();
            uint i = 0;
            foreach (var session in sessions)
            {
                var thisSessionId = session;
                var sessionMessages = messages.Where(m => m.SessionId == thisSessionId).ToList();
                using (SessionClientAdapter sessionClient = messageReceiver.AcceptMessageSession(thisSessionId))
                {
                    i = ProcessMessages(sessionClient, sessionMessages, worker, messageAction, progressMessage, i, (uint)messages.Count);
                    // Runs before the session client is disposed, so this session's parked
                    // messages are abandoned while the session is still held. The dictionary is
                    // empty again before the next session is accepted.
                    AbandonUnprocessedMessages();
                }
            }
        }

        /// <summary>
        /// Serves parked matches first, then receives one message per iteration. The loop stops on
        /// cancellation, when nothing is pending, when a receive times out with null, or on the
        /// sequence-number stop rule. Example with pending 5, 7, 9: received 4 is parked, 5 starts
        /// the action, 6 is parked, 7 starts the action. With the stop rule, a received 10 is at or
        /// above the remaining 9, so the loop breaks and 9 stays unprocessed. The updated progress
        /// count is returned.
        /// </summary>
        private uint ProcessMessages(IReceivingClientAdapter messageReceiver, List<ASBMessage> messages, IWorker worker, Func<BrokeredMessage, Task> messageAction, string progressMessage, uint i, uint totalCount)
        {
            var pendingMessages = CheckAlreadyReceivedMessages(messages, messageAction);
            // Counts the messages already served from the dictionary, so progress includes them.
            i += (uint)(messages.Count - pendingMessages.Count);
            worker.ReportProgress(progressMessage, i, totalCount);

            int messagesFetched = 0;
            int locksRenewed = 0;

            while (!worker.CancellationPending && pendingMessages.Count > 0)
            {
                // Renews before each receive because a receive can block for
                // ProcessingReceiveTimeout while parked locks keep running down.
                locksRenewed += RenewLocks();

                if (worker.CancellationPending) break;

                var message = messageReceiver.Receive(ASBQueueService.ProcessingReceiveTimeout);
                messagesFetched++;
                if (message == null)
                {
                    break;
                }
                // A requested message starts the action at once. It is removed from pending so it
                // is counted only once.
                if (pendingMessages.Exists(m => m.SequenceNumber == message.SequenceNumber))
                {
                    i++;
                    receiveAsyncResults.Add(messageAction(message));
                    pendingMessages.RemoveAll(m => m.SequenceNumber == message.SequenceNumber);
                }
                else
                {
                    // An unrequested message is parked. If the same sequence number arrives again,
                    // the line is logged and the newer instance replaces the older one.
                    if (receivedMessagesNotYetProcessed.ContainsKey((long)message.SequenceNumber))
                    {
                        Console.WriteLine("Repeated: " + message.SequenceNumber);
                    }
                    receivedMessagesNotYetProcessed[message.SequenceNumber] = message;
                }

                // With pending empty, TrueForAll returns true, so the loop ends here as well as at
                // its own condition.
                if (stopAfterReachingSequenceNumber && pendingMessages.TrueForAll(m => message.SequenceNumber >= m.SequenceNumber))
                {
                    break;
                }
                string info = $"Fetching: {messagesFetched}";
                if (locksRenewed > 0)
                {
                    info += $", Renewed locks: {locksRenewed}";
                }
                worker.ReportProgress(progressMessage, i, totalCount, info);
            }
            return i;
        }

        /// <summary>
        /// Returns the number of renewals started, not the number that succeeded. Example: locks
        /// with 6 s left are renewed; locks with 0.3 s or 15 s left are not. Cancellation through
        /// the worker token, or any other failure in WaitAll, is logged and swallowed.
        /// </summary>
        private int RenewLocks()
        {
            var now = DateTime.UtcNow;
            if (now < nextRenewTime) return 0;

            var toRenewLocks = receivedMessagesNotYetProcessed.Values.Where(m => m.LockedUntilUtc > now.AddMilliseconds(500) && m.LockedUntilUtc < now.AddSeconds(SECONDS_BEFORE_LOCK_EXPIRE_TO_RENEW)).ToList();
            int renewedLockCount = 0;
            if (toRenewLocks.Count > 0)
            {
                try
                {
                    var tasks = new List<Task>();
                    foreach (var msg in toRenewLocks)
                        tasks.Add(RenewLockAsync(msg));
                    renewedLockCount = tasks.Count;
                    Task.WaitAll(tasks.ToArray(), worker.CancellationToken);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Renew all locks failed: " + ex.ToString());
                }
            }
            // Measured from the start of the pass, not from when the renewals finished.
            nextRenewTime = now.AddMilliseconds(500);
            return renewedLockCount;
        }

        /// <summary>
        /// Re-checks the 500 ms margin when the call runs. Failures are logged here, so one failed
        /// renewal does not fault the whole WaitAll.
        /// </summary>
        private async Task RenewLockAsync(BrokeredMessage message)
        {
            try
            {
                if (message.LockedUntilUtc - TimeSpan.FromMilliseconds(500) > DateTime.UtcNow)
                    await message.RenewLockAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Renew lock failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns a new list of the messages still to receive, so later RemoveAll calls never
        /// touch the caller's list. Parked matches get the action and leave the dictionary.
        /// </summary>
        private List<ASBMessage> CheckAlreadyReceivedMessages(List<ASBMessage> messages, Func<BrokeredMessage, Task> messageAction)
        {
            var pendingSequenceNumbers = messages.ConvertAll(m => m.SequenceNumber);
            var alreadyReceivedPendingMessages = receivedMessagesNotYetProcessed.Values.Where(m => pendingSequenceNumbers.Contains(m.SequenceNumber)).ToList();
            if (alreadyReceivedPendingMessages.Count > 0)
            {
                foreach (var pendingMessage in alreadyReceivedPendingMessages)
                {
                    receiveAsyncResults.Add(messageAction(pendingMessage));
                    receivedMessagesNotYetProcessed.Remove(pendingMessage.SequenceNumber);
                }
                var processedSequenceNumber = alreadyReceivedPendingMessages.Select(m => m.SequenceNumber);
                return messages.Where(m => !processedSequenceNumber.Contains(m.SequenceNumber)).ToList();
            }
            return messages.ToList();
        }

        /// <summary>
        /// Abandons parked messages before closing the receiver, then closes the receiver.
        /// </summary>
        public void Dispose()
        {
            AbandonUnprocessedMessages();
            messageReceiver?.Dispose();
        }

        /// <summary>
        /// Abandons only messages whose lock has not yet expired, in batches of 100, waiting after
        /// each batch. Example: 250 locked messages are awaited at 100 (40%) and at 200 (80%), and
        /// the last 50 after the loop. The percentage is based on the full dictionary count,
        /// expired ones included.
        /// </summary>
        private void AbandonUnprocessedMessages()
        {
            if (receivedMessagesNotYetProcessed != null)
            {
                worker?.ReportProgress("Finalizing", 0, 100);
                List<Task> tasks = new List<Task>();
                int i = 0;
                foreach (var m in receivedMessagesNotYetProcessed.Values)
                {
                    if (m.LockedUntilUtc > DateTime.UtcNow)
                    {
                        tasks.Add(m.AbandonAsync());
                        i++;
                        if ((i % 100) == 0)
                        {
                            Task.WaitAll(tasks.ToArray());
                            var p = 100.0 * i / receivedMessagesNotYetProcessed.Count;
                            worker?.ReportProgress("Finalizing", (uint)p, 100);
                            tasks.Clear();
                        }
                    }
                    if (worker != null && worker.CancellationPending)
                    {
                        // Only drops the references; abandon calls already started are not waited
                        // for.
                        tasks.Clear();
                        break;
                    }
                }
                if (tasks.Count > 0)
                {
                    Task.WaitAll(tasks.ToArray());
                }
                Task.WaitAll(receiveAsyncResults.ToArray());
                receivedMessagesNotYetProcessed.Clear();
            }
        }
    }
}
