/*
 * Wraps a queue client behind IReceivingClientAdapter so the receive and peek code can treat
 * queues, subscriptions, sessions and subqueues alike. Every member passes straight through to the
 * client. AcceptMessageSession wraps the accepted session in a SessionClientAdapter, which
 * ASBMessageProcessor uses for its per-session receiving. Dispose and Close both close the client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
    public class QueueClientAdapter : IReceivingClientAdapter
    {
        public const int AcceptSessionTimeout = 500;
        private QueueClient client;

        public QueueClientAdapter(QueueClient client)
        {
            this.client = client;
        }

        public IEnumerable<BrokeredMessage> PeekBatch(int batchSize)
        {
            return client.PeekBatch(batchSize);
        }
        public BrokeredMessage Peek()
        {
            return client.Peek();
        }

        public IEnumerable<MessageSession> GetMessageSessions()
        {
            return client.GetMessageSessions();
        }

        public BrokeredMessage Receive(TimeSpan receiveTimeout)
        {
            return client.Receive(receiveTimeout);
        }
        public async Task<BrokeredMessage> ReceiveAsync(long sequenceNumber)
        {
            return await client.ReceiveAsync(sequenceNumber);
        }
        public IEnumerable<BrokeredMessage> ReceiveBatch(int batchSize, TimeSpan receiveTimeout)
        {
            return client.ReceiveBatch(batchSize, receiveTimeout);
        }
        public SessionClientAdapter AcceptMessageSession(string sessionId)
        {
            return new SessionClientAdapter(client.AcceptMessageSession(sessionId));
        }

        public Task CancelScheduledMessageAsync(long sequenceNumber)
        {
            return client.CancelScheduledMessageAsync(sequenceNumber);
        }
        public void Dispose()
        {
            client.Close();
        }

        public void Send(BrokeredMessage brokeredMessage)
        {
            client.Send(brokeredMessage);
        }

        public void Close()
        {
            client.Close();
        }

        /// <summary>
        /// Set-only: forwards the prefetch size to the client, which is how ASBMessageProcessor
        /// raises it for dead-letter receiving.
        /// </summary>
        public int PrefetchCount { set => client.PrefetchCount = value; }
    }
}
