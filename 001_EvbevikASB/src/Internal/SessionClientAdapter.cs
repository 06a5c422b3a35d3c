/*
 * Wraps a MessageSession so it can serve as an IReceivingClientAdapter. Peek, receive and
 * session-state calls go straight to the session. Listing sessions, accepting a session, sending
 * and cancelling scheduled messages throw NotSupportedException. Dispose and Close both close the
 * session, so calling either one ends it.
 */
using Microsoft.ServiceBus.Messaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal class SessionClientAdapter : IReceivingClientAdapter
	{
		MessageSession sessionClient;

		public SessionClientAdapter(MessageSession session)
		{
			sessionClient = session;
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
			throw new NotSupportedException();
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
			throw new NotSupportedException();
		}

		/// <summary>
		/// PeekBatchAsync, GetState and SetState are not part of the interface and can be reached
		/// only through the concrete type. AcceptMessageSession declares that type as its return
		/// type.
		/// </summary>
		public Task<IEnumerable<BrokeredMessage>> PeekBatchAsync(int batchSize)
		{
			return sessionClient.PeekBatchAsync(batchSize);
		}

		public Task<BrokeredMessage> ReceiveAsync(long sequenceNumber)
		{
			return sessionClient.ReceiveAsync(sequenceNumber);
		}

		public Stream GetState()
		{
			return sessionClient.GetState();
		}

		/// <summary>
		/// Replaces the session's stored state with the contents of the given stream.
		/// </summary>
		public void SetState(Stream stream)
		{
			sessionClient.SetState(stream);
		}

		public Task CancelScheduledMessageAsync(long sequenceNumber)
		{
			throw new NotSupportedException("Session scheduled message cancel not supported");
		}

		public void Send(BrokeredMessage brokeredMessage)
		{
			throw new NotSupportedException("Session Send not supported");
		}

		public void Dispose()
		{
			sessionClient.Close();
		}

		public void Close()
		{
			sessionClient.Close();
		}

		public int PrefetchCount { set { sessionClient.PrefetchCount = value; }}
	}
}
