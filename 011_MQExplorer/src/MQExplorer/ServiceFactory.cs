using System;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Services;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;

namespace MQExplorer
{
	/// <summary>
	/// The services of each messaging system for a machine or a queue. Each system adds its own
	/// branch; a system without a branch does not offer the operation.
	/// </summary>
	public class ServiceFactory
	{
		public IBrokerService GetBrokerService(MachineItem machine)
		{
			switch (machine)
			{
				default:
					throw Unsupported(machine.MessagingSystemType, "browsing");
			}
		}

		public IQueueService GetQueueService(QueueDataInfo queue)
		{
			switch (queue.Machine)
			{
				default:
					throw Unsupported(queue.MessagingSystemType, "this queue operation");
			}
		}

		public IMessageListService GetMessageListService(QueueDataInfo queue)
		{
			switch (queue.Machine)
			{
				default:
					throw Unsupported(queue.MessagingSystemType, "message listing");
			}
		}

		/// <summary>
		/// A new, empty message of the queue's messaging system, for sending.
		/// </summary>
		public IMessage CreateMessage(QueueDataInfo queue)
		{
			switch (queue.Machine)
			{
				default:
					throw Unsupported(queue.MessagingSystemType, "sending");
			}
		}

		/// <summary>
		/// Moves of messages that only some systems have: deadletter, defer, schedule, subqueue.
		/// </summary>
		public void MoveMessages(QueueDataInfo queue, string action, string argument, MessageGroup messages, IWorker worker)
		{
			switch (queue.Machine)
			{
				default:
					throw Unsupported(queue.MessagingSystemType, "move " + action);
			}
		}

		/// <summary>
		/// Creates a queue, topic, subscription, exchange, binding or vhost.
		/// </summary>
		public void Create(MachineItem machine, string kind, string name, Dictionary<string, string> properties)
		{
			switch (machine)
			{
				default:
					throw Unsupported(machine.MessagingSystemType, "create " + kind);
			}
		}

		/// <summary>
		/// Saves settings or the status of a queue.
		/// </summary>
		public void SetQueue(QueueDataInfo queue, Dictionary<string, string> properties)
		{
			switch (queue.Machine)
			{
				default:
					throw Unsupported(queue.MessagingSystemType, "set");
			}
		}

		private static Exception Unsupported(MessagingSystemType system, string operation)
		{
			return new NotSupportedException(system + " does not support " + operation + ".");
		}
	}
}
