using Evbevik.RabbitMQ.Projects;
using RabbitMQ.Client;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Services;
using MessageProxyLib.MQ;

namespace Evbevik.RabbitMQ.Services
{
    public class RMQMessageListService : IMessageListService
    {
        /// <summary>
        /// False means manual acknowledgement, so fetched messages stay on the queue unacknowledged
        /// until the connection closes, and browsing never removes them.
        /// </summary>
        const bool NoAck = false;
        RMQMachineItem machine;
        RMQConnection connection;
        IModel channel;
        QueueDataInfo queue;

        public RMQMessageListService(RMQMachineItem machine)
        {
            this.machine = machine;
        }

        public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields)
        {
            this.queue = queue;
            this.connection = new RMQConnection(); // yes, must be re-created - see comment inside
            this.channel = connection.OpenChannel(machine, (RMQQueueDataInfo)queue);
        }

        public IMessage GetNextMessage()
        {
            var result = channel.BasicGet(queue.QueueName, NoAck);
            return RMQMessage.CreateFromResult(result);
        }

        /// <summary>
        /// Disposing the connection hands every unacknowledged message back to the queue.
        /// </summary>
        public void Close()
        {
            if (connection != null)
            {
                connection.Dispose();
            }
        }
    }
}
