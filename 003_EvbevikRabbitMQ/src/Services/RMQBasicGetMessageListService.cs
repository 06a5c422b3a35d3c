/*
 * Pulls messages from a queue one at a time with basic.get over the channel that OpenConnection
 * sets up, and returns null when none is ready. Close runs FastCancelReceivedMessages and then
 * closes the channel and the connection.
 */
using Evbevik.Common.Services;
using Evbevik.RabbitMQ.Projects;
using RabbitMQ.Client;
using MessageProxyLib.MQ;

namespace Evbevik.RabbitMQ.Services
{
	public class RMQBasicGetMessageListService : RMQMessageListService
	{
		public RMQBasicGetMessageListService(RMQMachineItem machine, bool reuseConnections)
			: base(machine, reuseConnections)
		{
		}

		public override void StartFetchingMessages(Common.QueueDataInfo queue, System.Collections.Generic.List<Common.DisplayableField> messageFields, IMessageLoadingDetails details = null)
		{
			OpenConnection((RMQQueueDataInfo) queue);
		}

		public override IMessage GetNextMessage()
		{
			// autoAck is false, so each fetched message stays unacknowledged on this channel
			// instead of being removed when it is delivered.
			BasicGetResult result = channel.BasicGet(this.queue.QueueName, false);
			if (result != null)
			{
				++receivedCnt;
				return RMQMessage.CreateFromResult(result);
			}
			else
			{
				return null;
			}
		}



		public override void Close()
		{
			FastCancelReceivedMessages();
			connection?.CloseChannelAndConnection(channel);
			channel = null;
			connection = null;
		}
	}
}
