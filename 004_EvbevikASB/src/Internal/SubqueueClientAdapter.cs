/*
 * Wraps a message receiver for a subqueue path behind IReceivingClientAdapter. Peek and receive
 * calls go to that receiver, while accepting sessions, cancelling scheduled messages and sending
 * throw NotSupportedException. Listing sessions is the one operation that goes through the parent
 * queue instead.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
    public class SubqueueClientAdapter : IReceivingClientAdapter
    {
        private MessageReceiver receiver;
        /// <summary>
        /// Kept only so GetMessageSessions can open a separate adapter for azurePath.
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
            // Asks the parent queue for a new peek-lock adapter on the same path and lists the
            // sessions through it, since the receiver held here does not list them.
            return parentQueue.GetClientAdapter(azurePath, ReceiveMode.PeekLock).GetMessageSessions();
        }
        public BrokeredMessage Receive(TimeSpan receiveTimeout)
        {
            return receiver.Receive(receiveTimeout);
        }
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

        public int PrefetchCount { set => receiver.PrefetchCount = value; }
    }
}
