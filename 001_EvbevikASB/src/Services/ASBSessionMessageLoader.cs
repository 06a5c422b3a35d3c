using Evbevik.ASB;
using Evbevik.ASB.Internal;
using Evbevik.AzureSB;
using MessageProxyLib.MQ;
using Microsoft.ServiceBus.Messaging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    /// <summary>
    /// Loads one session's messages by peeking, so nothing is received or locked, and caches them
    /// on the session once the peek loop runs dry.
    /// </summary>
    internal class ASBSessionMessageLoader
    {
        ASBSession session;
        SessionClientAdapter messageSession;

        Task<IEnumerable<BrokeredMessage>> peekingTask;

        ASBDestinationInfo queue;
        IReceivingClientAdapter queueClient;
        public ASBSessionMessageLoader(ASBSession session, ASBDestinationInfo queue, IReceivingClientAdapter queueClient)
        {
            this.session = session;
            this.queue = queue;
            this.queueClient = queueClient;
        }
        public void StartPreloadingIfNotRunningAlready()
        {
            // Runs only once per loader, and not at all when the session already holds its
            // messages; a second call would open another session.
            if (peekingTask == null && !session.AreMessagesLoaded)
            {
                messageSession = queueClient.AcceptMessageSession(session.SessionId);
                //we need to use PeekBatchAsync, because if done via ReceiveBatchAsync, then
                //the messages will not be properly shown in the queue and we will have a difference between the shown count and total count displayed
                peekingTask = messageSession.PeekBatchAsync(100);
            }
        }
        public IEnumerable<ASBMessage> LoadSessionMessages()
        {
            if (session.AreMessagesLoaded)
            {
                //output all already loaded messages
                foreach (var item in session.GetMessages())
                {
                    var message = (ASBMessage)item;
                    yield return message;
                }
            }
            else
            {
                var messages = new List<IMessage>();
                while (true)
                {
                    // Busy-waits without sleeping until another thread has started the first peek,
                    // so calling this before StartPreloadingIfNotRunningAlready spins forever on a
                    // null task.
                    while (peekingTask == null)
                    {
                        //if this is the first time through, the peekingTask may be null, so we will just keep spinning until it has been properly initialized by
                        // the thread calling the StartPreloadingIfNotRunningAlready method.
                    }
                    // Blocks on the pending peek; a failed peek throws here and stops the
                    // enumeration before SetMessages runs.
                    var peekedMessages = peekingTask.Result;
                    if (peekedMessages == null || !peekedMessages.Any())
                    {
                        break;
                    }
                    //start getting the next batch of messages while the current one is processed
                    peekingTask = messageSession.PeekBatchAsync(100);
                    var isAmqp = ASBConnectionFactory.IsAmqp(queue);
                    foreach (var item in peekedMessages)
                    {
                        // Fills in item.State, which the filter on the next line reads.
                        ASBMessageFactory.GetMessageState(item, isAmqp);
                        if (!queue.IsMessageForThisQueueType(item.State))
                        {
                            continue;
                        }
                        var message = ASBMessageFactory.CreateFromBrokeredMessage(item, isAmqp);
                        messages.Add(message);

                        yield return message;
                    }
                }
                // Reached only when the caller enumerates to the end; a caller that stops early
                // leaves the session unmarked, so the next call peeks again.
                session.SetMessages(messages);
            }
        }
        /// <summary>
        /// Disposal errors are swallowed so closing never throws.
        /// </summary>
        public void Close()
        {
            try
            {
                messageSession?.Dispose();
            }
            catch
            {

            }
        }

        public string SessionId
        {
            get { return session.SessionId; }
        }
    }
}
