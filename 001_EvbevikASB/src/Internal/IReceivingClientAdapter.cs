/*
 * Gives callers one surface for peeking, receiving, sending and session handling, whether the
 * client behind it is a session or a topic. Each implementation throws NotSupportedException for
 * operations its client lacks, and PrefetchCount can only be set.
 */
using Microsoft.ServiceBus.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal interface IReceivingClientAdapter : IDisposable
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

		int PrefetchCount { set; }
    }
}
