/*
 * Runs queue operations against one Service Bus destination of a machine: count, purge, delete,
 * dead-letter, defer, schedule, send, requeue and session state. Actions on received messages go
 * through ProcessMessages. It hands a lambda that returns the settlement task to an
 * ASBMessageProcessor, which is created on first use and then reused. Sends go through one
 * MessageSender, created lazily from the machine's MessagingFactory. Requeueing lazily builds a
 * second ASBQueueService on the parent destination and disposes it at the end of each
 * RequeueMessages call. Subclasses override Purge, DeleteMessages, ScheduleMessages and
 * RequeueMessages for scheduled and deferred subqueues.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Microsoft.ServiceBus.Messaging;
using MessageProxyLib.MQ;
using Microsoft.Azure.ServiceBusExtensions;

namespace Evbevik.ASB.Services
{
	public class ASBQueueService : IQueueService, IProgressiveDeleteService, IDisposable
	{
		/// <summary>
		/// Upper bound on messages requested by each ReceiveBatch during a purge.
		/// </summary>
		public const int PURGE_COUNT = 100;
		public static TimeSpan ProcessingReceiveTimeout = TimeSpan.FromMilliseconds(500);
		/// <summary>
		/// Wait allowed for each purge batch, so a batch has time to fill before it returns.
		/// </summary>
		public static TimeSpan PurgingReceiveTimeout = TimeSpan.FromMilliseconds(5000);

		protected ASBMachineItem machine;
		protected ASBDestinationInfo queue;
		protected MessagingFactory messagingFactory;

		private MessageSender messageSender;
		private ASBMessageProcessor messageProcessor;
		protected ASBQueueService requeueService;
		private ASBDestinationInfo requeueDestinationInfo;

		public ASBQueueService(ASBMachineItem machine, ASBDestinationInfo queue) : base()
		{
			this.machine = machine;
			this.queue = queue;
			// The factory is taken once at construction, and the lazily created sender is built
			// from it.
			this.messagingFactory = machine.MessagingFactory;
		}

		/// <summary>
		/// Refreshes the count before reading it, so every call asks the service again.
		/// </summary>
		public long GetCount()
		{
			queue.FetchCount();
			return queue.Count;
		}

		public void LoadFullMessages(MessageGroup messages, IWorker worker)
		{
			// do nothing
		}

		public virtual void Purge(IWorker worker)
		{
			// ReceiveAndDelete removes messages as they are received, so purging needs no
			// completion step.
			var deleter = queue.GetClientAdapter(queue.AzurePath, ReceiveMode.ReceiveAndDelete);
			// Session queues can only be read through an accepted session, so each session is
			// drained until an empty batch. The total is unknown, so progress reports 0 as the
			// total.
			if (queue.RequiresSessions)
			{
                var messageSessions = deleter.GetMessageSessions();
				uint purgedCount = 0;
				foreach (var session in messageSessions)
				{
					if (worker.CancellationPending)
					{
						return;
					}

					using (var sessionDeleter = deleter.AcceptMessageSession(session.SessionId))
					{
						while (!worker.CancellationPending)
						{
							worker.ReportProgress("Purging", purgedCount, 0, null);
							var messages = sessionDeleter.ReceiveBatch(PURGE_COUNT, PurgingReceiveTimeout);
							// A null batch is treated as empty and ends that session's loop.
							var batchCount = (uint)(messages?.Count() ?? 0);
							if (batchCount == 0)
							{
								break;
							}
							purgedCount += batchCount;
						}
					}
				}
			}
			else
			{
				uint purgedCount = 0;
				uint reportEmptyResponseInARow = 0;

				// Get count of messages we should purge
				queue.FetchCount();

				// The target is a snapshot, so messages that arrive later are not counted toward
				// it. For example, a count of 250 gives batches of 100, 100 and 50, and the loop
				// exits once the remainder reaches 0.
				uint purgeTotalCount = (uint)queue.Count;
				int countLeftToPurge = (int)purgeTotalCount;

				while (!worker.CancellationPending)
				{
					worker.ReportProgress("Purging", purgedCount, purgeTotalCount, null);

					int purgeCount = Math.Min(countLeftToPurge, ASBQueueService.PURGE_COUNT);
					var messages = deleter.ReceiveBatch(purgeCount, PurgingReceiveTimeout);
					var receivedCount = messages != null ? messages.Count() : 0;

					countLeftToPurge -= receivedCount;
					if (countLeftToPurge <= 0)
					{
						// if we purge all messages we wanted, exit to avoid waiting for timeout receive
						break;
					}

					// Empty batches are counted only while the refreshed count is below 1000. The
					// loop exits when the queue reports 0 or on the fourth such empty batch.
					if (receivedCount == 0)
					{
						// If we received nothing on this iteration, let's double check with queue count.
						// Sometimes ReceiveBatch returns before timeout without any messages in the queue.
						queue.FetchCount();

						// If queue still contains a lot of messages, we just received empty response somehow. Let's continue.
						if (queue.Count < 1000)
						{
							reportEmptyResponseInARow++;
						}
					
						// If nothing received for couple of tries, exit
						if (queue.Count == 0 || reportEmptyResponseInARow > 3)
						{
							break;
						}
					}

					purgedCount += (uint)receivedCount;
				}
			}
		}

		/// <summary>
		/// Delegates to the virtual DeleteMessages, so subclass overrides also apply to
		/// single-message deletes.
		/// </summary>
		public void DeleteMessage(IMessage message, IWorker worker)
		{
			MessageGroup messageGroup = new MessageGroup();
			messageGroup.Add(message);
			this.DeleteMessages(messageGroup, worker);
		}

		public virtual void DeleteMessages(MessageGroup messageGroup, IWorker worker)
		{
			var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
			// An empty group returns before any processor is created.
			if (messages.Count > 0)
			{
				this.ProcessMessages(messages, worker, m => m.CompleteAsync(), "Deleting");
			}
		}

		public QueueDataInfo MoveToDeadLetter(MessageGroup messageGroup, string deadletterReason, string deadletterErrorDescription, IWorker worker)
		{
			var messages = GetActiveMessages(messageGroup);
			this.ProcessMessages(messages, worker, m => m.DeadLetterAsync(deadletterReason, deadletterErrorDescription), "Moving to deadletter");
			// Returns the dead-letter view of the same machine and queue so the caller can show
			// where the messages went.
			return new ASBDeadletterQueue(machine, queue);
		}

		public void DeferMessages(MessageGroup messageGroup, IWorker worker)
		{
			var messages = GetActiveMessages(messageGroup);
			this.ProcessMessages(messages, worker, m => m.DeferAsync(), "Defering messages");
		}

		public virtual void ScheduleMessages(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
		{
			var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();

			this.ProcessMessages(
				messages, 
				worker, 
				m =>
				{
					// The copy is sent synchronously before the original is completed, so if the
					// send throws, that original is left unsettled.
					var newMessage = ASBMessage.CreateFromBrokeredMessage(m).GetBrokeredMessage(queue, scheduleParams);
					this.SendMessage(newMessage);
					return m.CompleteAsync();
				},
				"Scheduling messages");
		}

		private List<ASBMessage> GetActiveMessages(MessageGroup messageGroup)
		{
			var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
			return messages;
		}

		protected void ProcessMessages(List<ASBMessage> messages, IWorker worker, Func<BrokeredMessage, Task> messageAction, string progressMessage)
		{
			if (messageProcessor == null)
			{
				// Created on first use and kept until Dispose.
				messageProcessor = new ASBMessageProcessor(queue);
			}

			messageProcessor.ProcessMessages(messages, worker, messageAction, progressMessage);
		}

		public int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, IList<IMessage> allMessages)
		{
			int queueMaxDeliveryCount = queue.MaxDeliveryCount;

			// Duplicate sequence numbers in the selection are removed one per match, because
			// Remove takes out a single occurrence.
			var selectedSequenceNumbers = messagesToBeDeleted.Messages.OfType<ASBMessage>().Select(m => m.SequenceNumber).ToList();

			int movedToDeadletter = 0;
			// The scan stops once every selected message is found, so later messages are not
			// counted. For example, with a max delivery count of 10 and messages [A selected, B
			// count 10, C selected, D count 12], the result is 1 because D is never reached.
			foreach (var message in allMessages.Cast<ASBMessage>())
			{
				if(selectedSequenceNumbers.Contains(message.SequenceNumber))
				{
					selectedSequenceNumbers.Remove(message.SequenceNumber);
					if(selectedSequenceNumbers.Count == 0)
					{
						// short-circut if we found all selected messages to be deleted
						break;
					}

					continue;
				}

				if(message.DeliveryCount >= queueMaxDeliveryCount)
				{
					movedToDeadletter++;
				}
			}

			// A partitioned queue with any hit returns -1 instead of the count.
			if(queue.IsPartitioned && movedToDeadletter > 0)
			{
				return -1;
			}

			return movedToDeadletter;
		}

		public string SendMessage(IMessage messageProxy, SendingParams sendingParam)
		{
			var message = (ASBMessage)messageProxy;
			SendMessage(message.GetBrokeredMessage(queue, sendingParam));
			// Returns the proxy's UniqueMessageId, not an id assigned by the service.
			return message.UniqueMessageId;
		}

		private void SendMessage(BrokeredMessage message)
		{
			CreateMessageSender();
			this.messageSender.Send(message);
		}

		public IMessage PeekFirstMessage()
		{
			// A listing service is started just to take the first message and is closed right
			// after.
			var service = new ASBMessageListService();
			service.StartFetchingMessages(queue, null);
			var message = service.GetNextMessage();
			service.Close();
			return message;
		}

		public void SendMessages(IWorker worker, MessageGroup messageGroup, SendingParams sendingParam)
		{
			CreateMessageSender();
			var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
			this.messageSender.SendPartitionedBatch(messages, queue, sendingParam, worker);
		}
		
		private void CreateMessageSender()
		{
			if (this.messageSender == null)
			{
				// Uses DestinationPath, not AzurePath, and the sender is reused for every send
				// until Dispose.
				this.messageSender = messagingFactory.CreateMessageSender(queue.DestinationPath);
			}
		}

		public void SendToBack(IWorker worker, MessageGroup messages)
		{
			throw new System.NotSupportedException();
		}

		public virtual IList<QueueDataInfo> RequeueMessages(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
		{
			List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();

			this.ProcessMessages(messages, worker, msg => this.RequeueMessage(msg, sendingParams), "Requeuing messages");

			// The requeue service exists only if at least one message was processed. Otherwise the
			// method returns null, and after a run it is disposed so the next call builds a fresh
			// one.
			if(this.requeueService != null)
			{
				this.requeueService.Dispose();
				this.requeueService = null;
				return new List<QueueDataInfo>() { this.requeueDestinationInfo };
			}
			return null;
		}

		protected Task RequeueMessage(Microsoft.ServiceBus.Messaging.BrokeredMessage message, SendingParams sendingParams)
		{
			var activeMessage = ASBMessage.CreateFromBrokeredMessage(message);
			// The send happens before CompleteAsync, so a failed send leaves the original
			// unsettled.
			this.GetRequeueService().SendMessage(activeMessage, sendingParams);
			return message.CompleteAsync();
		}

		protected ASBQueueService GetRequeueService()
		{
			if (this.requeueService == null)
			{
				// Casts the destination to ASBSubqueue, so this works only when the service runs
				// on a subqueue.
				requeueDestinationInfo = ((ASBSubqueue)queue).ParentQueue;
				if (requeueDestinationInfo.QueueType == QueueType.Subscription)
				{
					// creating requeue service for subscription would always fail 
					// as sending to subscription is not possible
					// therefore we will get topic service instead

					var parentTopicName = ((ASBSubscriptionInfo)requeueDestinationInfo).ParentTopicName;
					// The topic is found by matching AzurePath against the parent topic name. If
					// none matches, the error is logged and the service is still built with a null
					// destination.
					requeueDestinationInfo = machine.ASBLoadedMachine.Topics.Find(t => t.AzurePath == parentTopicName);
					if (requeueDestinationInfo == null)
					{
						LogFactory.Instance.Error("RequeueMessage - couldn't find destination topic! We searched for topic: {0}, machine currently has {1} loaded topic(s)", parentTopicName, machine.ASBLoadedMachine.Topics.Count);
					}
				}
				this.requeueService = new ASBQueueService(this.machine, requeueDestinationInfo);
			}
			return this.requeueService;
		}

		public void SaveFullMessages(IWorker worker, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
		{
			// right now we assume that all messages queue service works with are already full messages
			// so simply raising delegate
			messages.Messages.ForEach(message => onMessageLoaded(message, true));
		}

		public byte[] LoadSessionState(string sessionId)
		{
			// The session is accepted in PeekLock mode, so reading its state does not remove any
			// messages.
			using (var client = queue.GetClientAdapter(queue.AzurePath, ReceiveMode.PeekLock))
			{
				using (var sessionClient = client.AcceptMessageSession(sessionId))
				{
					try
					{
						return GetState(sessionClient.GetState());
					}
					catch (Exception)
					{
						throw;
					}
				}
			}
		}

		/// <summary>
		/// Gets stream from a state and returns a byte array. Returns empty byte array if stream is null.
		/// </summary>
		public static byte[] GetState(Stream stream)
		{
			// Any exception while reading is swallowed and yields an empty array. Length is read
			// from the stream, so a stream that cannot report its length also ends here.
			try
			{
				if(stream != null)
				{
					using (stream)
					{
						using (BinaryReader reader = new BinaryReader(stream))
						{
							var count = (int)stream.Length;
							return reader.ReadBytes(count);
						}
					}
				}
			}
			catch (Exception)
			{ }

			return new byte[0];
		}

		/// <summary>
		/// The requeue service is not touched here because RequeueMessages already disposes it.
		/// </summary>
		public void Dispose()
		{
			this.messageProcessor?.Dispose();
			this.messageSender?.Close();
		}
	}
}
