/*
 * Wraps a TopicClient so it can serve as an IReceivingClientAdapter. Peek, Send and
 * CancelScheduledMessageAsync pass through to the client. Every receive call and every session
 * call throws NotSupportedException, because this adapter only sends.
 */
using Microsoft.ServiceBus.Messaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal class TopicClientAdapter : IReceivingClientAdapter
	{
		public const int AcceptSessionTimeout = 500; 

		TopicClient client;
		
		public TopicClientAdapter(TopicClient client)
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
			return client.CancelScheduledMessageAsync(sequenceNumber);
		}

		public void Send(BrokeredMessage brokeredMessage)
		{
			client.Send(brokeredMessage);
		}

		/// <summary>
		/// Dispose and Close both close the underlying client, so calling either one ends it.
		/// </summary>
		public void Dispose()
		{
			client.Close();
		}

		public void Close()
		{
			client.Close();
		}

		/// <summary>
		/// The setter discards its value, so setting PrefetchCount has no effect on this adapter.
		/// </summary>
		public int PrefetchCount { set { } }

	}
}
