using Evbevik.RabbitMQ.Projects;
using RabbitMQ.Client;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;

namespace Evbevik.RabbitMQ.Services
{
    public class RMQMessageListService : IRMQMessageListService
    {
        /// <summary>
        /// False means manual acknowledgement, so fetched messages stay on the queue unacknowledged
        /// until the connection closes, and browsing never removes them.
        /// </summary>
        const bool NoAck = false;
        protected RMQMachineItem machine;
        protected RMQConnection connection;
        protected IModel channel;
        protected QueueDataInfo queue;
        protected bool reuseConnections;
        protected int receivedCnt;
        protected ulong highestFetchedTag;

        public RMQMessageListService(RMQMachineItem machine)
        {
            this.machine = machine;
        }

        public RMQMessageListService(RMQMachineItem machine, bool reuseConnections)
            : this(machine)
        {
            this.reuseConnections = reuseConnections;
        }

        public virtual void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails details = null)
        {
            this.queue = queue;
            this.connection = new RMQConnection(); // yes, must be re-created - see comment inside
            this.channel = connection.OpenChannel(machine, (RMQQueueDataInfo)queue);
        }

        public virtual IMessage GetNextMessage()
        {
            var result = channel.BasicGet(queue.QueueName, NoAck);
            return RMQMessage.CreateFromResult(result);
        }

        /// <summary>
        /// Disposing the connection hands every unacknowledged message back to the queue.
        /// </summary>
        public virtual void Close()
        {
            if (connection != null)
            {
                connection.Dispose();
            }
        }

        /// <summary>
        /// Opens a channel on the machine's shared connection for the vhost, or on a connection of
        /// its own.
        /// </summary>
        protected void OpenConnection(RMQQueueDataInfo queue)
        {
            this.queue = queue;
            connection = reuseConnections
                ? RMQMachineConnectionsRepository.GetForMachine(machine).GetConnection(queue.VHostName, RMQChannelType.Receive)
                : new RMQConnection(machine, queue.VHostName, false);
            channel = connection.CreateChannel();
        }

        /// <summary>
        /// Returns every unacknowledged message of the channel to the queue in one call.
        /// </summary>
        protected void FastCancelReceivedMessages()
        {
            if (channel != null && channel.IsOpen && receivedCnt > 0)
                channel.BasicNack(0, true, true);
        }

        /// <summary>
        /// Returns the received messages up to the highest delivery tag to the queue.
        /// </summary>
        protected void CancelReceivedMessages()
        {
            if (channel != null && channel.IsOpen && highestFetchedTag > 0)
                channel.BasicNack(highestFetchedTag, true, true);
        }

        public void AckMessage(ulong deliveryTag)
        {
            channel.BasicAck(deliveryTag, false);
        }

        /// <summary>
        /// Rejects the message without requeue, so the broker dead-letters it (or drops it when the
        /// queue has no dead-letter exchange).
        /// </summary>
        public void MoveToDeadletter(ulong deliveryTag)
        {
            channel.BasicReject(deliveryTag, false);
        }

        public void LogDetails(ILogger log)
        {
            log.Debug($"Received {receivedCnt} msgs");
        }
    }
}
