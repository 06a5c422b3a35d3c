/*
 * Wraps a QueueClient behind IReceivingClientAdapter and passes every call straight through, so
 * callers can treat queues like subscriptions and subqueues. Accepting a session wraps the
 * returned MessageSession in a SessionClientAdapter, which the caller disposes. Dispose and Close
 * both close the client.
 */
using Microsoft.ServiceBus.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal class QueueClientAdapter : IReceivingClientAdapter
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

        /// <summary>
        /// Fetches a deferred message by its sequence number.
        /// </summary>
        public async Task<BrokeredMessage> ReceiveAsync(long sequenceNumber)
        {
            return await client.ReceiveAsync(sequenceNumber);
        }

        public IEnumerable<BrokeredMessage> ReceiveBatch(int batchSize, TimeSpan receiveTimeout)
        {
            return client.ReceiveBatch(batchSize, receiveTimeout);
        }

        /// <summary>
        /// Blocks until the session with this id is accepted, then hands its receiver to the
        /// caller.
        /// </summary>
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
        /// Write-only. The value goes to the client and applies to receives made after it is set.
        /// </summary>
        public int PrefetchCount
        {
            set
            {
                client.PrefetchCount = value;
            }
        }
    }
}
