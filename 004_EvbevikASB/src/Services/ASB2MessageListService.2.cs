/*
 * Lists the messages of an Azure Service Bus queue by peeking, which neither locks nor removes
 * them, and hands them out one at a time through GetNextMessage. StartFetchingMessages must run
 * first to set the queue, client and receiver, and InitForSessions, if called, switches the
 * listing to one session at a time. Without sessions, batches of up to 100 are peeked and filtered
 * by message state. With sessions, each session gets a loader that accepts the session, starts its
 * first peek ahead of time for up to 10 sessions, and caches the result on the session. Close
 * disposes the enumeration, which closes the session receivers, then the main receiver.
 */
using Azure.Messaging.ServiceBus;
using Evbevik.AzureSB;
using Evbevik.ASB.Internal;
using Newtonsoft.Json;
using MessageProxyLib.MQ;
using Evbevik.Common.Services;
using Evbevik.Common;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public class ASB2MessageListService : IASBMessageListService
    {
        /// <summary>
        /// Set by StartFetchingMessages through a cast, so any other QueueDataInfo type throws
        /// InvalidCastException there.
        /// </summary>
        private ASBDestinationInfo queue;
        private ServiceBusClient client;
        private ServiceBusReceiver receiver;

        /// <summary>
        /// Created on the first GetNextMessage and never reset, so an instance lists the queue
        /// once; calls after the end keep returning null.
        /// </summary>
        private IEnumerator<ASBMessage> messageEnumerator;
        public const int BatchSize = 100;
        /// <summary>
        /// Counts the current session too: with 25 sessions, reading session 0 starts peeks for
        /// sessions 0 to 9, and reaching session 1 adds session 10.
        /// </summary>
        private const int SessionPreloadSize = 10;

        private List<ASBSession> sessions = null;
        /// <summary>
        /// Only non-null after InitForSessions, so the null-conditional Add in GetNextMessage
        /// records handed-out messages in session mode only.
        /// </summary>
        private List<IMessage> loadedMessages;
        #region IASBMessageListService implementation

        public void InitForSessions(List<ASBSession> sessions)
        {
            this.sessions = sessions;
            this.loadedMessages = new List<IMessage>();
        }

        #endregion

        #region IMessageListService implementation

        public void StartFetchingMessages(QueueDataInfo sourceQueue, List<DisplayableField> messageFields, IMessageLoadingDetails details = null)
        {
            queue = (ASBDestinationInfo) sourceQueue;
            this.client = ASB2ConnectionFactory.GetClient((ASBMachineItem) queue.Machine);
            this.receiver = ASB2ConnectionFactory.CreateReceiver(client, queue, ServiceBusReceiveMode.PeekLock);
        }

        /// <summary>
        /// The enumerator is chosen on the first call, so InitForSessions must come before it to
        /// take effect.
        /// </summary>
        public IMessage GetNextMessage()
        {
            if (messageEnumerator == null)
            {
                if (sessions == null)
                {
                    this.messageEnumerator = PeekMessages().GetEnumerator();
                }
                else
                {
                    this.messageEnumerator = PeekMessagesWithSessions().GetEnumerator();
                }
            }

            if (messageEnumerator.MoveNext())
            {
                loadedMessages?.Add(messageEnumerator.Current);
                return messageEnumerator.Current;
            }

            return null;
        }

        /// <summary>
        /// Runs lazily, and each MoveNext may block on a network peek. The receiver remembers where
        /// its last peek ended, so repeated calls page forward until an empty batch ends the loop.
        /// Messages whose state doesn't fit the queue type are skipped, so a batch can yield fewer
        /// than 100 messages or none.
        /// </summary>
        private IEnumerable<ASBMessage> PeekMessages()
        {
            while (true)
            {
                // Blocking on the async peek keeps the synchronous IEnumerable contract.
                var messages = receiver.PeekMessagesAsync(BatchSize).ConfigureAwait(false).GetAwaiter().GetResult();
                if (messages == null || !messages.Any())
                {
                    break;
                }

                foreach (ServiceBusReceivedMessage msg in messages)
                {
                    var state = ASB2MessageFactory.GetMessageState(msg);
                    if (queue.IsMessageForThisQueueType(state))
                    {
                        yield return ASB2MessageFactory.CreateFromBrokeredMessage(msg, queue);
                    }
                }
            }
        }
        
        private IEnumerable<ASBMessage> PeekMessagesWithSessions()
        {
            var sessionLoaders = sessions.ConvertAll(s => new ASB2SessionMessageLoader(s, queue, client));

            try
            {
                for (var sessionNum = 0; sessionNum < sessionLoaders.Count; sessionNum++)
                {
                    // Repeat calls for sessions already started do nothing because the loader
                    // checks its pending task, so this keeps up to SessionPreloadSize peeks in
                    // flight ahead of the reader.
                    for (var sessionToPreloadNum = sessionNum; sessionToPreloadNum < sessionNum + SessionPreloadSize && sessionToPreloadNum < sessionLoaders.Count; sessionToPreloadNum++)
                    {
                        sessionLoaders[sessionToPreloadNum].StartPreloadingIfNotRunningAlready();
                    }

                    var msgCount = 0;
                    foreach (var message in sessionLoaders[sessionNum].LoadSessionMessages())
                    {
                        msgCount++;
                        yield return message;
                    }

                    // A session with no matching messages still yields one placeholder, so every
                    // session appears in the listing.
                    if (msgCount == 0)
                    {
                        // Return an empty message that represents the dummy session
                        yield return new ASBEmptySessionDummyMessage(sessionLoaders[sessionNum].SessionId);
                    }

                }
            }
            finally
            {                
                // Runs when enumeration ends or when the enumerator is disposed early, as Close
                // does, so receivers opened by preloading are disposed either way.
                sessionLoaders.ForEach(sl => sl.CloseAsync().ConfigureAwait(false).GetAwaiter().GetResult());
            }
        }

        public void Close()
        {
            try
            {
                // Exceptions are swallowed so Close can always run from Dispose. Ending the
                // enumeration closes the session receivers a partly read listing still holds.
                messageEnumerator?.Dispose();
                // DisposeAsync returns a ValueTask; AsTask turns it into a Task that can be
                // blocked on.
                receiver?.DisposeAsync().AsTask().ConfigureAwait(false).GetAwaiter().GetResult();
            }
            catch
            {
                // We don't care about exceptions when closing a connection
            }
        }

        public void Dispose()
        {
            this.Close();
        }
        #endregion
    }

    /// <summary>
    /// Peeks the messages of one session, starting the first peek early so it overlaps with reading
    /// earlier sessions, and stores the result on the ASBSession for reuse.
    /// </summary>
    class ASB2SessionMessageLoader
    {
        private ASBSession session;
        public string SessionId => session.SessionId;
        private ServiceBusSessionReceiver sessionReceiver;
        private Task<IReadOnlyList<ServiceBusReceivedMessage>> peekingTask;
        private ASBDestinationInfo queue;
        private ServiceBusClient client;

        public ASB2SessionMessageLoader(ASBSession session, ASBDestinationInfo queue, ServiceBusClient client)
        {
            this.session = session;
            this.queue = queue;
            this.client = client;
        }

        public void StartPreloadingIfNotRunningAlready()
        {
            // Skipped when the session already holds cached messages, so no receiver is opened and
            // CloseAsync then has nothing to dispose.
            if (peekingTask == null && !session.AreMessagesLoaded)
            {
                this.sessionReceiver = ASB2QueueServiceFactory.AcceptSessionAsync(client, queue, session.SessionId, null).ConfigureAwait(false).GetAwaiter().GetResult();
                this.peekingTask = sessionReceiver.PeekMessagesAsync(ASB2MessageListService.BatchSize);
            }
        }

        /// <summary>
        /// Serves cached messages when present, otherwise peeks. The cache is written only after
        /// the peek loop ends, so a caller that stops early leaves the session uncached and it is
        /// peeked again next time.
        /// </summary>
        public IEnumerable<ASBMessage> LoadSessionMessages()
        {
            if (session.AreMessagesLoaded)
            {
                foreach (var msg in session.GetMessages())
                {
                    yield return (ASBMessage)msg;
                }
            }
            else
            {
                var loadedMessages = new List<IMessage>();
                while (true)
                {
                    if (peekingTask != null)
                    {
                        // Blocks until the pending peek finishes; a failed peek surfaces here
                        // wrapped in an AggregateException.
                        var messages = peekingTask.Result;
                        if (messages == null || !messages.Any())
                        {
                            break;
                        }

                        // The next page's peek starts before the current batch is yielded, so
                        // network time overlaps with the consumer's work.
                        peekingTask = sessionReceiver.PeekMessagesAsync(ASB2MessageListService.BatchSize);

                        foreach (ServiceBusReceivedMessage msg in messages)
                        {
                            var state = ASB2MessageFactory.GetMessageState(msg);
                            if (queue.IsMessageForThisQueueType(state))
                            {
                                var msgObj = ASB2MessageFactory.CreateFromBrokeredMessage(msg, queue);
                                loadedMessages.Add(msgObj);
                                yield return msgObj;
                            }
                        }
                    }
                }

                // We cache the loaded messages so we don't peek them again if we are re-rendering things
                session.SetMessages(loadedMessages);
            }
        }

        public async Task CloseAsync()
        {
            if (sessionReceiver != null)
            {
                await sessionReceiver.DisposeAsync();
            }
        }
    }
}
