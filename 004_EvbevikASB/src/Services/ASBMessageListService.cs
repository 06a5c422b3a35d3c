/*
 * Supplies messages one at a time by peeking a queue or subscription in batches of 100 without
 * receiving them. StartFetchingMessages must be called first to create the peek-lock client. On
 * its first call GetNextMessage builds a lazy iterator that either pages through the entity or
 * walks a given session list in order, accepting up to ten sessions ahead so their first batch
 * preloads. Messages whose state does not match the destination are skipped, and an empty session
 * yields a placeholder. Close disposes the iterator, which closes the session clients, and then
 * the shared client.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using Microsoft.ServiceBus.Messaging;
using MessageProxyLib.MQ;

namespace Evbevik.ASB.Services
{
    /// <summary>
    /// Abstraction for a service providing on demand access to multipe messages.
    ///
    /// Uses pattern of peeking messages in batches.
    /// </summary>
    public class ASBMessageListService : IMessageListService
    {
        public const int BatchSize = 100;
        private const int SessionPreloadSize = 10;

        private ASBDestinationInfo queue;
        private IReceivingClientAdapter queueClient;
        private IEnumerator<ASBMessage> messageEnumerator;

        /// <summary>
        /// A null session list selects plain peeking. loadedMessages is created only by
        /// CreateForSessions and records every message returned.
        /// </summary>
        private List<ASBSession> sessions;
        private List<IMessage> loadedMessages;

        public static IMessageListService CreateForSessions(List<ASBSession> sessions)
        {
            return new ASBMessageListService()
            {
                sessions = sessions,
                loadedMessages = new List<IMessage>(),
            };
        }
        /// <summary>
        /// Leaves the session list null, so GetNextMessage uses plain batch peeking.
        /// </summary>
        public static ASBMessageListService CreateForSessionsAndAllMessages() => new ASBMessageListService();

        public void StartFetchingMessages(QueueDataInfo sourceQueue, List<DisplayableField> messageFields)
        {
            queue = (ASBDestinationInfo)sourceQueue;
            queueClient = queue.GetClientAdapter(queue.AzurePath, ReceiveMode.PeekLock);
        }

        public IMessage GetNextMessage()
        {
            if (messageEnumerator == null)
            {
                // The iterator is chosen once; later calls continue it, so a new batch is fetched
                // only after the previous one has been consumed. Null is returned once it is
                // exhausted.
                messageEnumerator = sessions == null ? this.PeekMessages().GetEnumerator() : this.PeekMessagesWithSessions().GetEnumerator();
            }

            if (messageEnumerator.MoveNext())
            {
                loadedMessages?.Add(messageEnumerator.Current);
                return messageEnumerator.Current;
            }
            else
            {
                return null;
            }
        }

        private IEnumerable<ASBMessage> PeekMessages()
        {
            while (true)
            {
                var messages = queueClient.PeekBatch(BatchSize);
                // The loop ends only when a batch comes back null or empty.
                if (messages == null || !messages.Any()) { break; }

                foreach (var message in messages)
                {
                    // Skipped messages still count toward the batch, so a batch may yield fewer
                    // than 100 messages, or none, while the loop continues.
                    if (queue.IsMessageForThisQueueType(message.State))
                    {
                        yield return ASBMessage.CreateFromBrokeredMessage(message);
                    }
                }
            }
        }

        private IEnumerable<ASBMessage> PeekMessagesWithSessions()
        {
            var sessionLoaders = sessions.ConvertAll(s => new ASBSessionMessageLoader(s, queue, queueClient));
            try
            {
                for (int i = 0; i < sessionLoaders.Count; i++)
                {
                    // Sliding preload window: with 25 sessions, step 0 starts sessions 0 to 9 and
                    // step 1 adds session 10. Loaders already started are left alone.
                    for (int j = i; j < i + SessionPreloadSize && j < sessionLoaders.Count; j++)
                    {
                        sessionLoaders[j].StartPreloadingIfNotRunningAlready();
                    }

                    var msgCount = 0;
                    foreach (var message in sessionLoaders[i].LoadSessionMessages())
                    {
                        msgCount++;
                        yield return message;
                    }

                    if (msgCount == 0)
                    {
                        // A placeholder carrying the session id keeps an empty session visible to
                        // the consumer.
                        yield return new ASBEmptySessionDummyMessage(sessionLoaders[i].SessionId);
                    }
                }
            }
            finally
            {
                // The finally block runs when the iterator completes or is disposed early by
                // Close, closing every session client that was accepted.
                sessionLoaders.ForEach(sl => sl.Close());
            }
        }

        public void Close()
        {
            try
            {
                // Disposing the enumerator triggers the finally block of PeekMessagesWithSessions
                // when in session mode.
                messageEnumerator?.Dispose();
                queueClient?.Dispose();
            }
            catch { }
        }

        public void Dispose()
        {
            this.Close();
        }

        /// <summary>
        /// Needs the client created by StartFetchingMessages.
        /// </summary>
        public IEnumerable<ASBSession> GetSessions()
        {
            return queueClient.GetMessageSessions().Select(ms => new ASBSession(ms.SessionId));
        }
    }

    /// <summary>
    /// Class responsible for message preloading in session mode.
    /// Session mode does not support peeking batches.
    ///
    /// Instead, when accepting a session itself it obtains some number of them right away.
    /// So when the enumerator for the session messages finishes, it takes a look at the collection,
    /// if it contains some more messages. If yes, it retrieves them and yields more results.
    /// </summary>
    class ASBSessionMessageLoader
    {
        private ASBSession session;
        private SessionClientAdapter messageSession;
        /// <summary>
        /// The batch request in flight. It stays null until preloading starts, and for sessions
        /// whose messages are already cached.
        /// </summary>
        private Task<IEnumerable<BrokeredMessage>> peekingTask;
        private ASBDestinationInfo queue;
        private IReceivingClientAdapter queueClient;

        public ASBSessionMessageLoader(ASBSession session, ASBDestinationInfo queue, IReceivingClientAdapter queueClient)
        {
            this.session = session;
            this.queue = queue;
            this.queueClient = queueClient;
        }

        public void StartPreloadingIfNotRunningAlready()
        {
            // A session with cached messages is never accepted again, and a second call while a
            // peek is pending does nothing.
            if (peekingTask == null && !session.AreMessagesLoaded)
            {
                messageSession = queueClient.AcceptMessageSession(session.SessionId);
                peekingTask = messageSession.PeekBatchAsync(ASBMessageListService.BatchSize); // initialize preloading
            }
        }

        public IEnumerable<ASBMessage> LoadSessionMessages()
        {
            // Cached messages are replayed without contacting the service.
            if (session.AreMessagesLoaded)
            {
                foreach (var message in session.GetMessages())
                {
                    yield return (ASBMessage)message;
                }
            }
            else
            {
                var loadedMessages = new List<IMessage>();
                while (true)
                {
                    if (peekingTask != null)
                    {
                        // Blocks until the preloaded batch arrives.
                        var messages = peekingTask.Result;
                        // no more items, this session is done
                        if (messages == null || !messages.Any()) { break; }

                        // The next batch is requested before the current one is yielded, so
                        // fetching overlaps with the consumer's work.
                        peekingTask = messageSession.PeekBatchAsync(ASBMessageListService.BatchSize); // preload next batch
                        foreach (var message in messages)
                        {
                            if (queue.IsMessageForThisQueueType(message.State))
                            {
                                var asbMessage = ASBMessage.CreateFromBrokeredMessage(message);
                                loadedMessages.Add(asbMessage);
                                yield return asbMessage;
                            }
                        }
                    }
                }

                // Caching happens only when reading reaches the end. If the consumer stops early,
                // nothing is cached and the session is peeked again next time.
                session.SetMessages(loadedMessages);
            }
        }

        public void Close()
        {
            try
            {
                messageSession?.Dispose();
            }
            catch { }
        }

        public string SessionId => session.SessionId;
    }
}
