/*
 * Wraps a TopicClient behind the receiving-client contract so a topic can be used where that
 * contract is expected. Peek, batch peek, send and cancelling a scheduled message pass straight to
 * the wrapped client. Every session and receive member throws NotSupportedException, so callers
 * must not use a topic adapter to receive. Dispose and Close both close the client.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
    public class TopicClientAdapter : IReceivingClientAdapter
    {
        public const int AcceptSessionTimeout = 500;
        TopicClient client;

        /// <summary>
        /// The given client is stored as is and is closed by Dispose or Close.
        /// </summary>
        public TopicClientAdapter(TopicClient client)
        {
            this.client = client;
        }


        public IEnumerable<BrokeredMessage> PeekBatch(int batchSize)
        {
            return this.client.PeekBatch(batchSize);
        }

        public BrokeredMessage Peek()
        {
            return this.client.Peek();
        }

        public IEnumerable<MessageSession> GetMessageSessions()
        {
            throw new NotSupportedException("Topic sessions not supported");
        }

        public BrokeredMessage Receive(TimeSpan receiveTimeout)
        {
            throw new NotSupportedException("Topic receive not supported");
        }

        public Task<BrokeredMessage> ReceiveAsync(long sequenceNumber)
        {
            throw new NotSupportedException("Topic receive not supported");
        }

        public IEnumerable<BrokeredMessage> ReceiveBatch(int batchSize, TimeSpan receiveTimeout)
        {
            throw new NotSupportedException("Topic receive not supported");
        }

        public SessionClientAdapter AcceptMessageSession(string sessionId)
        {
            throw new NotSupportedException("Topic sessions not supported");
        }

        public Task CancelScheduledMessageAsync(long sequenceNumber)
        {
            return this.client.CancelScheduledMessageAsync(sequenceNumber);
        }

        public void Send(BrokeredMessage brokeredMessage)
        {
            this.client.Send(brokeredMessage);
        }

        /// <summary>
        /// Has the same effect as Close, so a using block around the adapter closes the topic
        /// client.
        /// </summary>
        public void Dispose()
        {
            this.client.Close();
        }

        public void Close()
        {
            this.client.Close();
        }

        public int PrefetchCount
        {
            // Discards the value, so prefetch settings have no effect on this adapter.
            set { }
        }
    }
}
