/*
 * Wraps a topic subscription client behind IReceivingClientAdapter. Peek, receive, session listing
 * and session accept pass through to the client, and an accepted session is wrapped in a
 * SessionClientAdapter as in the queue adapter. Sending and cancelling scheduled messages throw
 * NotSupportedException. Dispose and Close both close the client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
    public class SubscriptionClientAdapter : IReceivingClientAdapter
    {
        private SubscriptionClient client;

        public SubscriptionClientAdapter(SubscriptionClient client)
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
            throw new NotSupportedException("Subcription scheduled message cancel not supported");
        }
        public void Send(BrokeredMessage brokeredMessage)
        {
            throw new NotSupportedException("Subcription send not supported");
        }

        public void Dispose()
        {
            client.Close();
        }

        public void Close()
        {
            client.Close();
        }

        /// <summary>
        /// Set-only; forwards the prefetch size to the subscription client.
        /// </summary>
        public int PrefetchCount { set => client.PrefetchCount = value; }
    }
}
