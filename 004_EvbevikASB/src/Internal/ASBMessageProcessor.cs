/*
 * Receives the messages picked out in a list of ASBMessage from a queue in peek-lock mode and runs
 * a caller-supplied action on each one found. Messages that arrive but are not wanted are kept
 * locked in a dictionary: a later call can use them without receiving again, and RenewLocks keeps
 * their locks alive while the receive loop runs. For session queues, the messages are grouped by
 * session ID and each session is accepted in turn. AbandonUnprocessedMessages releases the
 * leftover locks and waits for the action tasks, both after each session and on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.Common;
using Evbevik.ASB.Services;
using Microsoft.ServiceBus.Messaging;
using MQExplorer.Utils;

namespace Evbevik.ASB.Internal
{
    internal class ASBMessageProcessor: IDisposable
    {
        IReceivingClientAdapter messageReceiver;
        /// <summary>
        /// Messages received while looking for others, keyed by sequence number and still under
        /// their peek lock. CheckAlreadyReceivedMessages takes them out when asked for; otherwise
        /// AbandonUnprocessedMessages releases them.
        /// </summary>
        Dictionary<long, BrokeredMessage> receivedMessagesNotYetProcessed;
        /// <summary>
        /// Tasks returned by messageAction; nothing awaits them until AbandonUnprocessedMessages
        /// waits on all of them.
        /// </summary>
        List<Task> receiveAsyncResults;
        private bool stopAfterReachingSequenceNumber;
        private ASBDestinationInfo queue;
        /// <summary>
        /// MinValue lets the first RenewLocks call run at once; after that it runs at most once per
        /// 500 ms.
        /// </summary>
        private DateTime nextRenewTime = DateTime.MinValue;
        private const int SECONDS_BEFORE_LOCK_EXPIRE_TO_RENEW = 10;
        IWorker worker;

        public ASBMessageProcessor(ASBDestinationInfo queue)
        {
            this.queue = queue;
            // PeekLock means a received message stays locked to this receiver instead of being
            // removed, so unwanted ones can be abandoned or renewed.
            this.messageReceiver = queue.GetClientAdapter(queue.AzurePath, ReceiveMode.PeekLock);
            if (queue.QueueType == QueueType.DeadLetter)
            {
                messageReceiver.PrefetchCount = 100;
            }
            var queueType = queue.QueueType;
            stopAfterReachingSequenceNumber = false;

            // Only deferred or scheduled entities that are not partitioned may end the receive
            // loop early, once a received sequence number has passed every wanted one.
            if(queueType == QueueType.Deferred || queueType == QueueType.Scheduled)
            {
                if(!queue.IsPartitioned)
                {
                    stopAfterReachingSequenceNumber = true;
                }
            }
            receivedMessagesNotYetProcessed = new Dictionary<long, BrokeredMessage>();
            receiveAsyncResults = new List<Task>();
        }

        /// <summary>
        /// Without sessions, one pass over the shared receiver handles the whole list with a
        /// progress total of messages.Count.
        /// </summary>
        public void ProcessMessages(List<ASBMessage> messages, IWorker worker, Func<BrokeredMessage, Task> messageAction, string progressMessage)
        {
            this.worker = worker;
            if(!queue.RequiresSessions)
            {
                ProcessMessages(messageReceiver, messages, worker, messageAction, progressMessage, 0, (uint)messages.Count);
                return;
            }
            // Each distinct session is accepted and processed separately; processed carries the
            // progress count across sessions, so with 3 messages in session A and 2 in B the
            // counter reaches 3 and then 5 of 5.
            var uniqueSessions = messages.Select(m => m.SessionId).Distinct();
            uint processed = 0;

            foreach (var sessionId in uniqueSessions)
            {
                var messagesInSession = messages.Where(m => m.SessionId == sessionId).ToList();
                using (var sessionReceiver = messageReceiver.AcceptMessageSession(sessionId))
                {
                    processed = ProcessMessages(sessionReceiver, messagesInSession, worker, messageAction, progressMessage, processed, (uint)messages.Count);
                    // Runs while the session receiver is still open, so the locks taken in this
                    // session are released and the dictionary is emptied before the next session
                    // starts.
                    AbandonUnprocessedMessages();
                }
            }
        }
        /// <summary>
        /// Returns the progress counter i, advanced by each wanted message handled, so the caller
        /// can chain calls across sessions.
        /// </summary>
        uint ProcessMessages(IReceivingClientAdapter messageReceiver, List<ASBMessage> messages, IWorker worker, Func<BrokeredMessage,Task> messageAction, string progressMessage, uint i, uint totalCount)
        {
            var messagesNotProcessed = CheckAlreadyReceivedMessages(messages, messageAction);     

            // Counts the buffered messages already handled; with 10 requested and 3 found in the
            // buffer, messagesNotProcessed has 7 and i grows by 3.
            i += (uint)messages.Count - (uint)messagesNotProcessed.Count;
            worker.ReportProgress(progressMessage, i, totalCount);

            int fetchedCount = 0;
            int renewedCount = 0;

            while (!worker.CancellationPending && messagesNotProcessed.Count > 0)
            {
                // Renewing before each receive keeps buffered messages locked during long
                // searches; cancellation during renewal is checked again right after.
                renewedCount += RenewLocks();
                if (worker.CancellationPending)
                    break;

                var message = messageReceiver.Receive(ASBQueueService.ProcessingReceiveTimeout);
                fetchedCount++;

                // A null result means nothing arrived within the timeout, so the loop ends and any
                // wanted messages left are not handled.
                if (message == null)
                    break;

                // A wanted message is passed to the action, and its sequence number is removed so
                // the loop can end once the list is empty.
                if (messagesNotProcessed.Exists(m => m.SequenceNumber == message.SequenceNumber))
                {
                    i++;
                    receiveAsyncResults.Add(messageAction.Invoke(message));
                    messagesNotProcessed.RemoveAll(m => m.SequenceNumber == message.SequenceNumber);
                }
                else
                {
                    if(receivedMessagesNotYetProcessed.ContainsKey(message.SequenceNumber))
                        Console.WriteLine("Repeated: " + message.SequenceNumber);

                    // An unwanted message is kept, locked, for a later call or for abandoning; the
                    // indexer overwrites any entry that has the same sequence number.
                    receivedMessagesNotYetProcessed[message.SequenceNumber] = message;
                }
                // Example: with 5 and 9 still wanted, receiving 12 ends the loop, and 5 and 9 stay
                // unprocessed.
                if (stopAfterReachingSequenceNumber && messagesNotProcessed.TrueForAll(m => message.SequenceNumber >= m.SequenceNumber))
                {
                    break;
                }
                string workerMessage = $"Fetching: {fetchedCount}";
                if (renewedCount > 0)
                    workerMessage += $", Renewed locks: {renewedCount}";

                worker.ReportProgress(progressMessage, i, totalCount, workerMessage);
            }
            return i;
        }

        /// <summary>
        /// Renews the locks of buffered messages whose lock ends between 0.5 s and 10 s from now,
        /// and returns how many renewal tasks were started. Example: locks ending in 3 s are
        /// renewed; those ending in 0.3 s or 15 s are left alone.
        /// </summary>
        int RenewLocks()
        {
            if (DateTime.UtcNow < nextRenewTime)
                return 0;

            var now = DateTime.UtcNow;
            var toRenew = receivedMessagesNotYetProcessed.Values.Where(m => m.LockedUntilUtc > now.AddMilliseconds(500) && m.LockedUntilUtc < now.AddSeconds(SECONDS_BEFORE_LOCK_EXPIRE_TO_RENEW)).ToList();

            var renewedCount = 0;
            if (toRenew.Count > 0)
            {
                try
                {
                    var renewTasks = new List<Task>();
                    foreach(var message in toRenew)
                    {
                        renewTasks.Add(RenewLockAsync(message));
                    }
                    renewedCount = renewTasks.Count;

                    // Cancellation of the worker ends the wait with an exception, which is logged
                    // by the catch below like any renewal failure.
                    Task.WaitAll(renewTasks.ToArray(), worker.CancellationToken);                    

                }
                catch (Exception ex)
                {
                    Console.WriteLine("Renew all locks failed: " + ex.ToString());
                }
            }
            // Set from the time taken before renewing, so the next pass may run 500 ms after that,
            // even if renewing took longer.
            nextRenewTime = now.AddMilliseconds(500);
            return renewedCount;
        }

        async Task RenewLockAsync(BrokeredMessage message)
        {
            try
            {
                // Skips locks that have expired or end within 500 ms; a failed renewal is only
                // logged, so one failure does not stop the others.
                if(message.LockedUntilUtc - TimeSpan.FromMilliseconds(500) > DateTime.UtcNow)
                {
                    await message.RenewLockAsync();
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("Renew lock failed: " + ex.ToString());
            }
        }

        /// <summary>
        /// Starts the action for wanted messages already in the buffer and removes them from it. It
        /// returns the requested messages not yet handled, or a copy of the whole list when none
        /// were buffered.
        /// </summary>
        private List<ASBMessage> CheckAlreadyReceivedMessages(List<ASBMessage> messages, Func<BrokeredMessage, Task> messageAction)
        {
            var pendingSequenceNumbers = messages.ConvertAll(m => m.SequenceNumber);

            var alreadyReceived = receivedMessagesNotYetProcessed.Values.Where(m => pendingSequenceNumbers.Contains(m.SequenceNumber)).ToList();

            if (alreadyReceived.Count > 0)
            {
                foreach (var message in alreadyReceived)
                {
                    receiveAsyncResults.Add(messageAction.Invoke(message));
                    receivedMessagesNotYetProcessed.Remove(message.SequenceNumber);
                }
                var processedSequenceNumber = alreadyReceived.Select(m => m.SequenceNumber);
                return messages.Where(m => !processedSequenceNumber.Contains(m.SequenceNumber)).ToList();
            }
            return messages.ToList();
        }

        /// <summary>
        /// Releases the locks still held before the receiver is closed.
        /// </summary>
        public void Dispose()
        {
            AbandonUnprocessedMessages();
            messageReceiver?.Dispose();
        }

        /// <summary>
        /// Abandons every buffered message whose lock is still held, so it becomes available again.
        /// It then waits for all action tasks and empties the buffer.
        /// </summary>
        private void AbandonUnprocessedMessages()
        {
            if (receivedMessagesNotYetProcessed != null)
            {
                worker?.ReportProgress("Finalizing", 0, 100);

                var abandonTasks = new List<Task>();
                int count = 0;
                foreach (var message in receivedMessagesNotYetProcessed.Values)
                {
                    if (message.LockedUntilUtc > DateTime.UtcNow)
                    {
                        abandonTasks.Add(message.AbandonAsync());
                        count++;

                        // Waits after each 100 abandon calls; percent is based on the whole
                        // buffer, so with 250 locked messages progress shows 40 and then 80, and
                        // the last 50 are awaited after the loop.
                        if(count % 100 == 0)
                        {
                            Task.WaitAll(abandonTasks.ToArray());
                            double percent = 100.0 * count / receivedMessagesNotYetProcessed.Count;
                            worker?.ReportProgress("Finalizing", (uint)percent, 100);
                            abandonTasks.Clear();
                        }
                    }
                    // On cancellation the pending abandon tasks are dropped without waiting, and
                    // the remaining messages are left until their locks expire.
                    if (worker != null && worker.CancellationPending)
                    {
                        abandonTasks.Clear();
                        break;
                    }

                }
                if (abandonTasks.Count > 0)
                {
                    Task.WaitAll(abandonTasks.ToArray());
                }
                // Waits for every action task started so far, including those from earlier
                // sessions, before the buffer is cleared.
                Task.WaitAll(receiveAsyncResults.ToArray());
                receivedMessagesNotYetProcessed.Clear();
            }
        }

    }

}
