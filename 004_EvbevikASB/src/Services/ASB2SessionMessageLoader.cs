/*
 * Reads the messages of one session by accepting it and peeking in batches.
 * StartPreloadingIfNotRunningAlready accepts the session and starts the first peek early;
 * LoadSessionMessages then yields the results, and once fully read stores them on the ASBSession,
 * so later loads replay the stored list without calling the service.
 */
using Evbevik.AzureSB;
using Azure.Messaging.ServiceBus;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace Evbevik.ASB.Services
{
    internal class ASB2SessionMessageLoader
    {
        private ASBSession session;
        private ServiceBusSessionReceiver messageSession;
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
            // Does nothing if a peek is already running or the session's messages are stored. The
            // session accept blocks until it completes.
            if (peekingTask == null && !session.AreMessagesLoaded)
            {
                messageSession = ASB2QueueServiceFactory.AcceptSessionAsync(client, queue, session.SessionId).Result;
                peekingTask = messageSession.PeekMessagesAsync(ASB2MessageListService.BatchSize);
            }
        }

        /// <summary>
        /// Expects the preload call first; otherwise peekingTask is null, nothing is yielded and an
        /// empty list is stored.
        /// </summary>
        public IEnumerable<ASBMessage> LoadSessionMessages()
        {
            if (session.AreMessagesLoaded)
            {
                foreach (var msg in session.GetMessages())
                {
                    yield return (ASBMessage)msg;
                }
                yield break;
            }

            var loadedMessages = new List<MessageProxyLib.MQ.IMessage>();
            
            while (peekingTask != null)
            {
                var messages = peekingTask.Result;
                if (messages == null || !messages.Any())
                    break;

                // The next batch is requested before this one is yielded, so the round trip
                // overlaps with the consumer's work.
                peekingTask = messageSession.PeekMessagesAsync(ASB2MessageListService.BatchSize);
                
                foreach (var message in messages)
                {
                    var messageState = ASB2MessageFactory.GetMessageState(message);
                    if (!queue.IsMessageForThisQueueType(messageState))
                        continue;
                    
                    var asbMessage = ASB2MessageFactory.CreateFromBrokeredMessage(message);
                    loadedMessages.Add(asbMessage);
                    yield return asbMessage;
                }
            }

            // Reached only when enumeration runs to the end; stopped early, nothing is stored.
            session.SetMessages(loadedMessages);
        }

        /// <summary>
        /// Disposes the session receiver only if the session was accepted.
        /// </summary>
        public async Task Close()
        {
            if (messageSession != null)
                await messageSession.DisposeAsync();
        }

        public string SessionId => session.SessionId;
    }
}
