/*
 * Defines one contract over Service Bus clients, so callers can peek, receive (singly, in batches
 * or by sequence number), open sessions, send, cancel scheduled messages and close through the
 * same object. Implementations may refuse some members.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
    public interface IReceivingClientAdapter : IDisposable
    {
        BrokeredMessage Peek();
        IEnumerable<BrokeredMessage> PeekBatch(int batchSize);
        IEnumerable<MessageSession> GetMessageSessions();
        BrokeredMessage Receive(TimeSpan receiveTimeout);
        Task<BrokeredMessage> ReceiveAsync(long sequenceNumber);
        IEnumerable<BrokeredMessage> ReceiveBatch(int batchSize, TimeSpan receiveTimeout);
        SessionClientAdapter AcceptMessageSession(string sessionId);
        void Close();
        Task CancelScheduledMessageAsync(long sequenceNumber);
        void Send(BrokeredMessage brokeredMessage);
        /// <summary>
        /// Write-only, and an implementation may ignore the value, as the topic adapter does.
        /// </summary>
        int PrefetchCount { set; }
    }
}
