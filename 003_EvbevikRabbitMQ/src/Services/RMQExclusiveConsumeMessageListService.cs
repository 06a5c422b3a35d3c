/*
 * Reads a queue through an exclusive push consumer that must be the queue's only consumer.
 * StartFetchingMessages refuses if the queue already has consumers, records the queue's message
 * count as the number of messages to hand out, and registers a consumer whose deliveries go into a
 * blocking buffer. GetNextMessage drains that buffer, waiting up to ten seconds per message, and
 * stops once the count is used up or the consumer is cancelled or shut down. Close cancels the
 * consumer, runs FastCancelReceivedMessages and closes the connection, logging or ignoring
 * failures instead of throwing.
 */
using System;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Projects;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using RabbitMQ.Util;
using MessageProxyLib.MQ;

namespace Evbevik.RabbitMQ.Services
{
	public class RMQExclusiveConsumeMessageListService : RMQMessageListService
	{
		readonly System.Collections.Concurrent.BlockingCollection<object> bufferQueue = new System.Collections.Concurrent.BlockingCollection<object>();
		EventingBasicConsumer consumer;
		string consumerTag;
		uint countToFetch;

		public RMQExclusiveConsumeMessageListService(RMQMachineItem machine, bool reuseConnections)
			: base(machine, reuseConnections)
		{
		}

		public override void StartFetchingMessages(Common.QueueDataInfo queue, System.Collections.Generic.List<Common.DisplayableField> messageFields, IMessageLoadingDetails details = null)
		{
			OpenConnection((RMQQueueDataInfo) queue);

			//ensure that there are no consumers yet
			uint cntConsumers = channel.ConsumerCount(queue.QueueName);
			if (cntConsumers > 0)
			{
				throw new RMQExclusiveMessageReadingException(String.Format("Cannot open queue in exclusive mode, there {0} already {1} consumer(s)"
					, (cntConsumers == 1 ? "is" : "are"), cntConsumers));
			}

			consumer = new EventingBasicConsumer(channel);
			consumer.Received += ((sender, args) =>
			{
				RMQMessage msg = RMQMessage.CreateFromResult(args.BasicProperties, args.Body, args.RoutingKey, args.Exchange, args.DeliveryTag);
				bufferQueue.Add(msg);
			});
			consumer.ConsumerCancelled += ((sender, args) =>
			{
				// Both cancellation and shutdown zero the remaining count, so GetNextMessage
				// returns null at once instead of waiting for deliveries after the consumer has
				// stopped.
				countToFetch = 0;
			});
			consumer.Shutdown += ((sender,args) =>
			{
				countToFetch = 0;
			});
			// The count is read before consuming starts, so messages published afterwards are not
			// counted. With 5 ready messages, GetNextMessage hands out at most 5 messages and then
			// returns null.
			countToFetch = channel.MessageCount(queue.QueueName);
			// autoAck is false and the exclusive flag is true, which stops other consumers from
			// attaching while this one is active.
			consumerTag = channel.BasicConsume(queue.QueueName, false, "", false, true, null, consumer);
		}


		public override IMessage GetNextMessage()
		{
			if (countToFetch <= 0)
				return null;
			// The count is decremented before waiting, so a timed-out wait also uses up one slot.
			--countToFetch;
			object result;
			if (bufferQueue.TryTake(out result, 10000))
			{
				++receivedCnt;
				return (IMessage) result;
			}
			else
				return null;
		}

		public override void Close()
		{
			// The consumer is cancelled first, so no new deliveries reach the buffer while the
			// channel is being closed.
			if (channel != null && consumerTag != null)
			{
				try
				{
					channel.BasicCancel(consumerTag);
				}
				catch (Exception e)
				{
					LogFactory.Instance.Error("Error during canceling consumer", e);
				}
			}
			try
			{
				FastCancelReceivedMessages();
			}
			catch
			{ }
			try
			{
				connection?.CloseChannelAndConnection(channel);
			}
			catch (Exception e)
			{
				LogFactory.Instance.Error("Error during closing channel", e);
			}
			channel = null;
			connection = null;
		}

		
	}

	public class RMQExclusiveMessageReadingException : Exception
	{
		public RMQExclusiveMessageReadingException(string message)
			:base(message)
		{

		}
	}
}
