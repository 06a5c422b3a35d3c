/*
 * Adapts a MessageReceiver opened on a subqueue path to IReceivingClientAdapter. Peek, receive and
 * prefetch go straight to the receiver. Listing sessions goes through a new adapter built for the
 * parent destination on the same path. Accepting sessions, cancelling scheduled messages and
 * sending all throw NotSupportedException, so callers must not use these operations on subqueues.
 */
using Microsoft.ServiceBus.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal class SubqueueClientAdapter : IReceivingClientAdapter
    {
        private MessageReceiver receiver;
        /// <summary>
        /// Kept only so GetMessageSessions can build an adapter for the parent destination.
        /// </summary>
        private ASBDestinationInfo parentQueue;
        private string azurePath;

        public SubqueueClientAdapter(MessageReceiver receiver, string azurePath, ASBDestinationInfo parentQueue)
        {
            this.receiver = receiver;
            this.azurePath = azurePath;
            this.parentQueue = parentQueue;
        }

        public IEnumerable<BrokeredMessage> PeekBatch(int batchSize)
        {
            return receiver.PeekBatch(batchSize);
        }

        public BrokeredMessage Peek()
        {
            return receiver.Peek();
        }

        public IEnumerable<MessageSession> GetMessageSessions()
        {
            // Builds a new peek-lock adapter from the parent destination on each call and lists
            // that adapter's sessions.
            return ReceivingAdapterFactory.GetClientAdapter(parentQueue, azurePath, ReceiveMode.PeekLock).GetMessageSessions();
        }

        public BrokeredMessage Receive(TimeSpan receiveTimeout)
        {
            return receiver.Receive(receiveTimeout);
        }

        /// <summary>
        /// Fetches a deferred message by its sequence number through the subqueue receiver.
        /// </summary>
        public async Task<BrokeredMessage> ReceiveAsync(long sequenceNumber)
        {
            return await receiver.ReceiveAsync(sequenceNumber);
        }

        public IEnumerable<BrokeredMessage> ReceiveBatch(int batchSize, TimeSpan receiveTimeout)
        {
            return receiver.ReceiveBatch(batchSize, receiveTimeout);
        }

        public SessionClientAdapter AcceptMessageSession(string sessionId)
        {
            throw new NotSupportedException("Subqueue session accept not supported");
        }

        public Task CancelScheduledMessageAsync(long sequenceNumber)
        {
            throw new NotSupportedException("Subqueue scheduled message cancel not supported");
        }

        public void Send(BrokeredMessage brokeredMessage)
        {
            throw new NotSupportedException("Subqueue send not supported");
        }

        /// <summary>
        /// Dispose and Close both close the receiver.
        /// </summary>
        public void Dispose()
        {
            receiver.Close();
        }

        public void Close()
        {
            receiver.Close();
        }

        /// <summary>
        /// Write-only. The value is forwarded to the receiver for later receives.
        /// </summary>
        public int PrefetchCount
        {
            set
            {
                receiver.PrefetchCount = value;
            }
        }
    }
}
