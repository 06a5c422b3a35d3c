/*
 * Lists the messages of a queue, subscription or subqueue one at a time by peeking in batches of
 * 100 through a PeekLock receiver, without settling them. StartFetchingMessages must run first to
 * get the shared client and create the receiver; GetNextMessage then builds an enumerator on its
 * first call and pulls from it. With a session list the enumerator goes session by session through
 * ASB2SessionMessageLoader instances, starting peeks ahead of time. Close disposes the enumerator,
 * whose finally block closes the session loaders, and then the receiver.
 */
using Evbevik.AzureSB;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Azure.Messaging.ServiceBus;

namespace Evbevik.ASB.Services
{
    public class ASB2MessageListService : IMessageListService
    {
        /// <summary>
        /// Session mode: loadedMessages is set so every returned message is also recorded.
        /// </summary>
        public static IMessageListService CreateForSessions(List<ASBSession> sessions) =>
            new ASB2MessageListService() { sessions = sessions, loadedMessages = new List<MessageProxyLib.MQ.IMessage>() };

        /// <summary>
        /// No sessions are set, so messages are peeked straight from the receiver.
        /// </summary>
        public static ASB2MessageListService CreateForSessionsAndAllMessages() => new ASB2MessageListService();
        public const int BatchSize = 100;
        private const int SessionPreloadSize = 10;
        
        private ASBDestinationInfo queue;
        private ServiceBusClient client;
        private ServiceBusReceiver receiver;
        private IEnumerator<ASBMessage> messageEnumerator;
        private List<ASBSession> sessions;
        private List<MessageProxyLib.MQ.IMessage> loadedMessages;

        public void StartFetchingMessages(QueueDataInfo sourceQueue, List<DisplayableField> messageFields, IMessageLoadingDetails details = null)
        {
            // The cast throws if the source queue is not an ASBDestinationInfo.
            queue = (ASBDestinationInfo) sourceQueue;
            // The client is shared per machine through ASB2ConnectionFactory. Close only disposes
            // this service's receiver and leaves the client open for the other services using it.
            client = ASB2ConnectionFactory.GetClient((ASBMachineItem)sourceQueue.Machine);
            receiver = ASB2ConnectionFactory.CreateReceiver(client, queue, ServiceBusReceiveMode.PeekLock);
        }

        public MessageProxyLib.MQ.IMessage GetNextMessage()
        {
            if (messageEnumerator == null)
            {
                // The enumerator is built once; the mode chosen here is fixed for later calls.
                messageEnumerator = sessions == null ? PeekMessages().GetEnumerator() : PeekMessagesWithSessions().GetEnumerator();
            }
            if (messageEnumerator.MoveNext())
            {
                loadedMessages?.Add(messageEnumerator.Current);
                return messageEnumerator.Current;
            }
            // Null signals that no messages are left.
            return null;
        }

        /// <summary>
        /// Each peek continues after the last message the receiver has peeked, so batches follow
        /// on. The loop ends on the first empty batch. Messages that don't match the queue type are
        /// skipped but still belong to the batch, so a batch can yield nothing without ending the
        /// loop.
        /// </summary>
        private IEnumerable<ASBMessage> PeekMessages()
        {
            while (true)
            {
                var messages = receiver.PeekMessagesAsync(BatchSize).Result;
                if (messages == null || !messages.Any())
                    yield break;
                foreach (var message in messages)
                {
                    var messageState = ASB2MessageFactory.GetMessageState(message);
                    if (!queue.IsMessageForThisQueueType(messageState))
                        continue;
                    yield return ASB2MessageFactory.CreateFromBrokeredMessage(message);
                }
            }
        }

        /// <summary>
        /// When session i is reached, loaders i through i+9 are told to preload; the call does
        /// nothing for loaders already started, so each loader starts once. With 25 sessions, i=0
        /// starts loaders 0–9, i=1 starts only loader 10.
        /// </summary>
        private IEnumerable<ASBMessage> PeekMessagesWithSessions()
        {
            var sessionLoaders = sessions.ConvertAll(s => new ASB2SessionMessageLoader(s, queue, client));
            try
            {
                for (int i = 0; i < sessionLoaders.Count; i++)
                {
                    for (var j = i; j < i + SessionPreloadSize && j < sessionLoaders.Count; j++)
                    {
                        sessionLoaders[j].StartPreloadingIfNotRunningAlready();
                    }

                    var msgCount = 0;
                    foreach (var message in sessionLoaders[i].LoadSessionMessages())
                    {
                        msgCount++;
                        yield return message;
                    }

                    // A session with no matching messages still yields a placeholder carrying its
                    // id, so it appears in the list.
                    if (msgCount == 0)
                    {
                        yield return new ASBEmptySessionDummyMessage(sessionLoaders[i].SessionId);
                    }
                }
            }
            finally
            {
                // Runs when enumeration finishes or when the enumerator is disposed early, closing
                // each loader's session receiver synchronously.
                sessionLoaders.ForEach(sl => sl.Close().GetAwaiter().GetResult());
            }
        }

        /// <summary>
        /// Any exception during disposal is swallowed.
        /// </summary>
        public void Close()
        {
            try
            {
                messageEnumerator?.Dispose();
                receiver?.DisposeAsync().AsTask().Wait();
                client = null;
            }
            // ReSharper disable once EmptyGeneralCatchClause
            catch
            {
            }
        }
        
        public void Dispose() => Close();

        public IEnumerable<ASBSession> GetSessions()
        {
            throw new NotImplementedException(
                "Session enumeration must be implemented using ServiceBusReceiver.GetSessionIdsAsync or similar.");
        }
    }
}
