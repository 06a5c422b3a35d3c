/*
 * Peeks messages from a queue-like destination in batches and hands them out one per call.
 * StartFetchingMessages must be called first to choose the destination and create the receiving
 * client; GetNextMessage then lazily builds an enumerator and returns null once it is exhausted.
 * If InitForSessions was called before the first GetNextMessage, messages are read session by
 * session and each returned message is also kept in loadedMessages. Close and Dispose end the
 * enumeration and dispose the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessageProxyLib.MQ;
using Microsoft.ServiceBus.Messaging;
using Evbevik.Common;
using Evbevik.Common.Global;
using Evbevik.ASB.Internal;
using Evbevik.Common.Services;
using Evbevik.AzureSB;

namespace Evbevik.ASB.Services
{
    public class ASBMessageListService : IASBMessageListService, IMessageListService, IDisposable
    {
        private ASBDestinationInfo queue;
        private IReceivingClientAdapter queueClient;
        public const int BatchSize = 100;
        /// <summary>
        /// Number of sessions, counted from the current one, whose loaders are started ahead of
        /// time.
        /// </summary>
        private const int SessionPreloadSize = 10;
        private IEnumerator<ASBMessage> messageEnumerator;
        private List<ASBSession> sessions; 
        private List<IMessage> loadedMessages;

        public void InitForSessions(List<ASBSession> sessions)
        {
            this.sessions = sessions;
            loadedMessages = new List<IMessage>();
        }

        public void StartFetchingMessages(QueueDataInfo sourceQueue,
                                          List<DisplayableField> messageFields,
                                          IMessageLoadingDetails details = null)
        {
            queue = (ASBDestinationInfo)sourceQueue;
            queueClient = ReceivingAdapterFactory.GetClientAdapter(queue, queue.AzurePath, 
                ReceiveMode.PeekLock);
        }

        /// <summary>
        /// The session or non-session path is fixed by the first call; calling InitForSessions
        /// afterwards does not change it.
        /// </summary>
        public IMessage GetNextMessage()
        {
            if (messageEnumerator == null)
            {
                if (sessions == null)
                {
                    messageEnumerator = PeekMessages().GetEnumerator();
                }
                else
                {
                    messageEnumerator = PeekMessagesWithSessions().GetEnumerator();
                }
            }

            if (messageEnumerator.MoveNext())
            {
                // loadedMessages is non-null only after InitForSessions, so plain reads are not
                // recorded.
                loadedMessages?.Add(messageEnumerator.Current);
                return messageEnumerator.Current;
            }

            return null;
        }

        private IEnumerable<ASBMessage> PeekMessages()
        {
            while (true)
            {
                IEnumerable<BrokeredMessage> batch = queueClient.PeekBatch(BatchSize);
                // Paging stops at the first null or empty batch.
                if (batch == null || !batch.Any())
                {
                    break;
                }

                bool isAmqp = ASBConnectionFactory.IsAmqp(queue);

                foreach (BrokeredMessage bm in batch)
                {
                    MessageState state = ASBMessageFactory.GetMessageState(bm, isAmqp);
                    // Messages whose state does not belong to this destination type are skipped,
                    // so a batch can yield fewer than BatchSize messages.
                    if (queue.IsMessageForThisQueueType(state))
                    {
                        yield return ASBMessageFactory.CreateFromBrokeredMessage(bm, isAmqp);
                    }
                }
            }
        }

        private IEnumerable<ASBMessage> PeekMessagesWithSessions()
        {
            List<ASBSessionMessageLoader> sessionLoaders = this.sessions.ConvertAll(s => new ASBSessionMessageLoader(s, queue, queueClient));
            try
            {
                int start = 0;
                while (start < sessionLoaders.Count)
                {
                    // Example with 25 sessions: at start 0 sessions 0 to 9 begin preloading, at
                    // start 1 session 10 is added, keeping a window of ten.
                    for (int preload = start; preload < start + SessionPreloadSize && preload < sessionLoaders.Count; preload++)
                    {
                        sessionLoaders[preload].StartPreloadingIfNotRunningAlready();
                    }
                    int msgCount = 0;
                    foreach (ASBMessage m in sessionLoaders[start].LoadSessionMessages())
                    {
                        msgCount++;
                        yield return m;
                    }
                    if (msgCount == 0)
                    {
                        // An empty session still yields one placeholder, so every session appears
                        // in the output.
                        yield return new ASBEmptySessionDummyMessage(sessionLoaders[start].SessionId);
                    }
                    start++;
                }
            }
            finally
            {
                // Runs when enumeration ends or when the enumerator is disposed in Close, closing
                // every session loader.
                sessionLoaders.ForEach(sl => sl.Close());
            }
        }

        public void Close()
        {
            try
            {
                // The enumerator is disposed before the client so that session loaders close
                // first; any exception from either is swallowed.
                try
                {
                    messageEnumerator?.Dispose();
                }
                finally
                {
                    queueClient?.Dispose();
                }
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
