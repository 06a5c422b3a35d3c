/*
 * Wraps a SubscriptionClient behind IReceivingClientAdapter. Peek, receive, session listing and
 * session accept pass straight through. Cancelling scheduled messages and sending throw
 * NotSupportedException. Dispose and Close both close the client.
 */
using Microsoft.ServiceBus.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal class SubscriptionClientAdapter : IReceivingClientAdapter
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
        /// Blocks until the session with this id is accepted on the subscription. The caller owns
        /// and disposes the wrapper.
        /// </summary>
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
        /// Write-only. The value goes to the subscription client and applies to later receives.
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
