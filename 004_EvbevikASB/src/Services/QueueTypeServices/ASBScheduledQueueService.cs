/*
 * Handles a queue's scheduled messages, which are removed by cancelling their schedule by sequence
 * number rather than by receiving them. Each operation opens a client through the parent queue's
 * adapter for AzurePath. It then starts the cancellations together, waits for all of them, and
 * closes the client.
 */
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Services;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Microsoft.ServiceBus.Messaging;
using System.Linq;
using System.Collections.Generic;
using MessageProxyLib.MQ;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services.QueueTypeServices
{
	public class ASBScheduledQueueService : ASBQueueService
	{
		ASBScheduledQueue scheduledQueue;
		public ASBScheduledQueueService(ASBMachineItem machine, ASBScheduledQueue queue) : base(machine, queue)
		{
			this.scheduledQueue = queue;
		}

		/// <summary>
		/// A new client is created on every call, and the caller must close it.
		/// </summary>
		private IReceivingClientAdapter GetQueueClient()
		{
			return scheduledQueue.ParentQueue.GetClientAdapter(queue.AzurePath, ReceiveMode.ReceiveAndDelete);
		}

		public override void DeleteMessages(MessageGroup messageGroup, IWorker worker)
		{
			// Messages not in the Scheduled state are ignored.
			var messages = messageGroup.Messages.Cast<ASBMessage>().Where(m => m.State == MessageState.Scheduled).ToList();

			if (messages.Count > 0)
			{
				var queueClient = GetQueueClient();
				Task.WaitAll(messages.Select(message => queueClient.CancelScheduledMessageAsync(message.SequenceNumber)).ToArray());
				queueClient.Close();
			}
		}

		/// <summary>
		/// Cancellations start while the listing continues, and progress reports the running count.
		/// All of them are awaited only at the end.
		/// </summary>
		public override void Purge(IWorker worker)
		{
			var service = new ASBMessageListService();
			service.StartFetchingMessages(queue, null);
			var queueClient = GetQueueClient();
			int counter = 0;
			var tasks = new List<Task>();
			while (true)
			{
				ASBMessage message = service.GetNextMessage() as ASBMessage;
				if (message == null) // no more messages
				{
					break;
				}

				if (message.State == MessageState.Scheduled)
				{
					tasks.Add(queueClient.CancelScheduledMessageAsync(message.SequenceNumber));
					counter++;
					worker.ReportProgress("Deleting: " + counter.ToString());
				}
			}

			Task.WaitAll(tasks.ToArray());
			queueClient.Close();
		}

		public override void ScheduleMessages(MessageGroup messageGroup, SendingParams scheduleParams, IWorker worker)
		{
			var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();

			var queueClient = GetQueueClient();
			// Send is synchronous, so the new copy exists before the old schedule is cancelled.
			Task.WaitAll(messages.Select(message =>
			{
				var brMessage = message.GetBrokeredMessage(queue, scheduleParams);
				queueClient.Send(brMessage);
				return queueClient.CancelScheduledMessageAsync(message.SequenceNumber);
			}).ToArray());
			queueClient.Close();
		}

		public override IList<QueueDataInfo> RequeueMessages(IWorker worker, MessageGroup messageGroup, SendingParams sendingParams)
		{
			var messages = messageGroup.Messages.Cast<ASBMessage>().ToList();

			var queueClient = GetQueueClient();
			Task.WaitAll(messages.Select(message =>
			{
				// ScheduledTime is cleared on the proxy before the brokered message is built, so
				// the copy carries no schedule.
				message.ScheduledTime = null;
				var brMessage = message.GetBrokeredMessage(queue, sendingParams);
				queueClient.Send(brMessage);
				return queueClient.CancelScheduledMessageAsync(message.SequenceNumber);
			}).ToArray());
			queueClient.Close();

			// Returns the parent queue as the destination that received the messages.
			return new List<QueueDataInfo>() { this.scheduledQueue.ParentQueue };
		}
	}
}
