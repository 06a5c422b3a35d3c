/*
 * Applies an operation, passed as a callback that takes a delivery tag, to a chosen set of
 * messages. It does this by re-reading the queue through a shared message list service and
 * matching each delivered message against the requested ones. ProcessMessage reads forward until
 * it finds the requested message, and parks other requested messages it passes so that a later
 * call can process them without reading again. The list service is opened lazily on the first call
 * and closed by Dispose; once the queue runs dry, later calls only process parked messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Projects;
using MessageProxyLib.MQ;
using MQExplorer.Utils;

namespace Evbevik.RabbitMQ.Services
{
	class RMQMessageProcessingService : IDisposable
	{
		private List<RMQMessage> messagesToProcess;
		private List<RMQMessage> messagesToProcessLater = new List<RMQMessage>();
		private IRMQMessageListService messageListService;
		private RMQQueueDataInfo queue;
		private bool isLoadingCompleted;
		private Action<IRMQMessageListService, ulong> processingOperation;
		private bool reuseConnections;
		private bool useRMQExclusiveMode;
		private int cntToBeProcessed;

		public RMQMessageProcessingService(RMQQueueDataInfo queue, IEnumerable<IMessage> messages, Action<IRMQMessageListService, ulong> processingOperation, bool reuseConnections, bool useRMQExclusiveMode)
		{
			// Cast throws if any message is not an RMQMessage; cntToBeProcessed keeps the original
			// count for logging.
			messagesToProcess = messages.Cast<RMQMessage>().ToList();
			cntToBeProcessed = messagesToProcess.Count;
			this.queue = queue;
			this.processingOperation = processingOperation;
			this.reuseConnections = reuseConnections;
			this.useRMQExclusiveMode = useRMQExclusiveMode;
		}

		public void ProcessMessage(IMessage message, IWorker worker)
		{
			if (messageListService == null)
			{
				messageListService = new RMQSharedMessageListService((RMQMachineItem)queue.Machine, reuseConnections, useRMQExclusiveMode);
				messageListService.StartFetchingMessages(queue, null, null);
			}

			RMQMessage msgToProcess = (RMQMessage) message;
			bool useDeliveryTag = msgToProcess.UseDeliveryTag;

			// Checked before isLoadingCompleted, so parked messages are still processed after the
			// queue is exhausted.
			if (DidWeAlreadyEncounteredThisMessage(msgToProcess))
				return;

			if (isLoadingCompleted)
				return;

			bool reportedCanceling = false;
			// Example: the requested messages are A and B, and the queue delivers X, B, A. The
			// call for A skips X, parks B and processes A. The next call, for B, finds B parked
			// and processes it without reading.
			do
			{
				if (worker.CancellationPending && !reportedCanceling)
				{
					worker.ReportProgress("Finishing delete of moved message...");
					reportedCanceling = true;
				} 
					
				RMQMessage loadedMessage = (RMQMessage) messageListService.GetNextMessage();

				if (loadedMessage == null)
				{
					isLoadingCompleted = true;
					return;
				}

				// The incoming message's UseDeliveryTag is copied onto each loaded message before
				// the AreEqual comparisons.
				loadedMessage.UseDeliveryTag = useDeliveryTag;

				int idx = messagesToProcess.FindIndex(m => m.AreEqual(loadedMessage));

				if (idx != -1)
				{
					if (loadedMessage.AreEqual(message))
					{
						processingOperation(messageListService, loadedMessage.DeliveryTag);
						messagesToProcess.RemoveAt(idx);
						break;
					}
					else
						messagesToProcessLater.Add(loadedMessage);
				}
			} while (messagesToProcess.Count > 0);
		}

		private bool DidWeAlreadyEncounteredThisMessage(RMQMessage message)
		{
			int idx = messagesToProcessLater.FindIndex(m => m.AreEqual(message));
			if (idx != -1)
			{
				RMQMessage laterMessage = messagesToProcessLater[idx];
				processingOperation(messageListService, laterMessage.DeliveryTag);
				// Removing the requested message lets the loop condition reach zero once every
				// message is handled.
				messagesToProcess.Remove(message);
				messagesToProcessLater.RemoveAt(idx);
				return true;
			}
			else
				return false;
		}


		public void Dispose()
		{
			messageListService?.Close();
		}

		public void DisposeWithLogging(ILogger log)
		{
			log.Debug(">>> Delete completed");
			log.Debug($"We wanted to delete {cntToBeProcessed} msgs");
			// Logs details for whichever service type is in use, and then closes it through
			// Dispose.
			if (messageListService is RMQMessageListService msgList)
				msgList.LogDetails(log);
			else if (messageListService is RMQSharedMessageListService sharedList)
				sharedList.LogDetails(log);
			if (messagesToProcess.Count > 0)
				log.Debug($"{messagesToProcess.Count} messages(s) that should be deleted were not found while processing");
			Dispose();
		}
	}
}
