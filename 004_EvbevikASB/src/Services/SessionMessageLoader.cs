/*
 * Peeks a message session in batches and lazily yields only messages whose State matches the queue
 * type, converted to ASBMessage. StartPreloadingIfNotRunningAlready issues the first peek.
 * LoadSessionMessages waits for the pending peek, starts the next one, then filters and converts
 * the current batch. The pending peek task is the state the two methods share.
 */
using Evbevik.ASB.Services;
using Evbevik.Common;
using Microsoft.ServiceBus.Messaging;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    class SessionMessageLoader
    {
        MessageSession session;
        Task<IEnumerable<Microsoft.ServiceBus.Messaging.BrokeredMessage>> peekingTask;
        int batchSize;
        ASBDestinationInfo queue;

        public SessionMessageLoader(MessageSession session, ASBDestinationInfo queue, int batchSize)
        {
            this.session = session;
            this.queue = queue;
            this.batchSize = batchSize;
        }

        public void StartPreloadingIfNotRunningAlready()
        {
            if (peekingTask == null)
                peekingTask = session.PeekBatchAsync(batchSize);
        }

        public IEnumerable<ASBMessage> LoadSessionMessages()
        {
            IEnumerable<Microsoft.ServiceBus.Messaging.BrokeredMessage> messages;

            while (true)
            {
                if (peekingTask == null)
                    continue;
                // Result blocks until the pending peek completes.
                messages = peekingTask.Result;
                // A null or empty batch ends the enumeration.
                if (messages == null || !messages.Any())
                    break;

                // The next peek starts before this batch is yielded, so it runs while the caller
                // consumes these messages.
                peekingTask = session.PeekBatchAsync(batchSize);
                
                foreach (var message in messages)
                {
                    if (queue.IsMessageForThisQueueType(message.State))
                    {
                        var receivedMessage = ASBMessage.CreateFromBrokeredMessage(message);

                        yield return receivedMessage;
                    }
                }
            }
        }
    }
}
