/*
 * Wraps an accepted message session behind IReceivingClientAdapter, so session messages can be
 * peeked and received through the same interface as whole queues. Operations that make no sense
 * inside a single session throw NotSupportedException: listing or accepting sessions, sending, and
 * cancelling scheduled messages. Besides the shared members, it exposes the session's state stream
 * through GetState and SetState and offers an async batch peek. Dispose and Close both close the
 * session; ASBMessageProcessor disposes it at the end of each session's using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
    public class SessionClientAdapter : IReceivingClientAdapter
    {
        private MessageSession sessionClient;

        public SessionClientAdapter(MessageSession session)
        {
            this.sessionClient = session;
        }
        public IEnumerable<BrokeredMessage> PeekBatch(int batchSize)
        {
            return sessionClient.PeekBatch(batchSize);
        }
        public BrokeredMessage Peek()
        {
            return sessionClient.Peek();
        }

        public IEnumerable<MessageSession> GetMessageSessions()
        {
            // Callers must list sessions on the queue or subscription adapter instead.
            throw new NotSupportedException("Session listing not supported");
        }
        public BrokeredMessage Receive(TimeSpan receiveTimeout)
        {
            return sessionClient.Receive(receiveTimeout);
        }

        public IEnumerable<BrokeredMessage> ReceiveBatch(int batchSize, TimeSpan receiveTimeout)
        {
            return sessionClient.ReceiveBatch(batchSize, receiveTimeout);
        }
        public SessionClientAdapter AcceptMessageSession(string sessionId)
        {
            throw new NotSupportedException("Session accept not supported");
        }

        public Task<IEnumerable<BrokeredMessage>> PeekBatchAsync(int batchSize)
        {
            return sessionClient.PeekBatchAsync(batchSize);
        }

        public Task<BrokeredMessage> ReceiveAsync(long sequenceNumber)
        {
            return sessionClient.ReceiveAsync(sequenceNumber);
        }
        /// <summary>
        /// Returns the session's stored state stream; SetState below replaces it.
        /// </summary>
        public Stream GetState()
        {
            return sessionClient.GetState();
        }

        public Task CancelScheduledMessageAsync(long sequenceNumber)
        {
            throw new NotSupportedException("Session scheduled message cancel not supported");
        }

        public void Send(BrokeredMessage brokeredMessage)
        {
            throw new NotSupportedException("Session Send not supported");
        }

        public void SetState(Stream stream)
        {
            sessionClient.SetState(stream);
        }

        public void Dispose()
        {
            sessionClient.Close();
        }

        public void Close()
        {
            sessionClient.Close();
        }

        public int PrefetchCount { set => sessionClient.PrefetchCount = value; }
    }
}
