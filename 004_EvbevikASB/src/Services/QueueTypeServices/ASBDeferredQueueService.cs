/*
 * Handles the deferred-message view of a queue, where messages can only be fetched by sequence
 * number. Deleting receives each deferred message by its sequence number in ReceiveAndDelete mode,
 * through its own session when the queue needs sessions. Purge, schedule and requeue are built
 * from listing or sending followed by that delete.
 */
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Microsoft.ServiceBus.Messaging;
using System.Collections.Generic;
using System.Linq;
using MessageProxyLib.MQ;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services.QueueTypeServices
{
	public class ASBDeferredQueueService : ASBQueueService
	{
		ASBDeferredQueue deferredQueue;

		public ASBDeferredQueueService(ASBMachineItem machine, ASBDeferredQueue queue) : base(machine, queue)
		{
			this.deferredQueue = queue;
		}

		public override void DeleteMessages(MessageGroup messageGroup, IWorker worker)
		{
			// Messages not in the Deferred state are silently skipped.
			var messages = messageGroup.Messages.Cast<ASBMessage>().Where(m => m.State == MessageState.Deferred).ToList();

			if (messages.Count > 0)
			{
				if (queue.RequiresSessions)
				{
					// Messages are grouped by session because a session queue's messages are
					// received through their own accepted session.
					var sessionIds = messages.Select(m => m.SessionId).Distinct();

					using (var receiver = queue.GetClientAdapter(queue.AzurePath, ReceiveMode.ReceiveAndDelete))
					{
						foreach (var sessionId in sessionIds)
						{
							var thisSessionId = sessionId;
							var thisSessionMessages = messages.Where(m => m.SessionId == thisSessionId).ToList();
							using (var session = receiver.AcceptMessageSession(thisSessionId))
							{
								// All receives for one session are started together and awaited
								// before the session is disposed.
								Task.WaitAll(thisSessionMessages.Select(deferredMessage => session.ReceiveAsync(deferredMessage.SequenceNumber)).Cast<Task>().ToArray());
							}
						}
					}
				}
				else
				{
					var receiver = queue.GetClientAdapter(queue.AzurePath, ReceiveMode.ReceiveAndDelete);
					// The client is closed only after every receive has finished, and it is not
					// closed if WaitAll throws.
					Task.WaitAll(messages.Select(deferredMessage => receiver.ReceiveAsync(deferredMessage.SequenceNumber)).Cast<Task>().ToArray());
					receiver.Close();
				}
			}
		}

		/// <summary>
		/// Walks the full listing and collects every deferred message in memory, then deletes them
		/// in a single call.
		/// </summary>
		public override void Purge(IWorker worker)
		{
			var service = new ASBMessageListService();
			service.StartFetchingMessages(queue, null);

			MessageGroup messages = new MessageGroup();

			worker.ReportProgress("Purging messages...");

			while (true)
			{
				var message = service.GetNextMessage() as ASBMessage;
				if (message == null) // no more messages
				{
					break;
				}

				if (message.State == MessageState.Deferred)
				{
					messages.Add(message);
				}
			}

			DeleteMessages(messages, worker);
		}

		public override void ScheduleMessages(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
		{
			var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();
			// A separate queue client on AzurePath is used for the copies. Each original is
			// deleted right after its copy is sent, and the client is closed after the loop.
			var client = messagingFactory.CreateQueueClient(queue.AzurePath);
			MessageGroup aux = new MessageGroup();
			foreach (var message in messages)
			{
				var brMessage = message.GetBrokeredMessage(queue, scheduleParams);
				client.Send(brMessage);

				aux.Messages.Clear();
				aux.Add(message);
				DeleteMessages(aux, worker);
			}
			client.Close();
		}

		public override IList<QueueDataInfo> RequeueMessages(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
		{
			List<ASBMessage> messages = messageGroup.Messages.Cast<ASBMessage>().ToList();

			MessageGroup aux = new MessageGroup();
			foreach (var message in messages)
			{
				// Each message is sent to the parent destination before it is deleted, so a failed
				// send keeps the deferred original.
				this.GetRequeueService().SendMessage(message, sendingParams);

				aux.Messages.Clear();
				aux.Add(message);
				DeleteMessages(aux, worker);
			}

			// Always returns the parent queue, even when the group is empty.
			return new List<QueueDataInfo>() { this.deferredQueue.ParentQueue };
		}
	}
}
