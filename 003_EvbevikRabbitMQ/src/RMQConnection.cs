/*
 * Wraps a RabbitMQ client connection for one machine and vhost, in two ways. OpenChannel connects
 * with the given machine and the queue's vhost and keeps the connection and channel in fields so
 * that Dispose can close them. CreateChannel instead reuses the connection, or reopens it from the
 * constructor's machine and vhost, and hands the channel to the caller. The caller gives that
 * channel back through CloseChannelAndConnection. Errors while closing are caught and ignored
 * throughout.
 */
using System;
using Evbevik.RabbitMQ.Projects;
using RabbitMQ.Client;

namespace Evbevik.RabbitMQ
{
    public class RMQConnection : IDisposable
    {
        /// <summary>
        /// Set only by OpenChannel; channels from CreateChannel are not stored here and belong to
        /// the caller.
        /// </summary>
        private IModel channel;
        private IConnection connection;
        private RMQMachineItem machine;
        public string vhost;
        /// <summary>
        /// A shared connection stays open when its channels are closed.
        /// </summary>
        private bool isShared;

        public RMQConnection()
        {
        }

        public RMQConnection(RMQMachineItem machine, string vhost, bool isShared)
        {
            this.machine = machine;
            this.vhost = vhost;
            this.isShared = isShared;
        }

        public bool IsOpen => connection != null && connection.IsOpen;

        /// <summary>
        /// Uses the passed machine and the queue's vhost, not the values given to the constructor.
        /// </summary>
        public IModel OpenChannel(RMQMachineItem machine, RMQBaseQueueDataInfo queue)
        {
            connection = Connect(machine, queue.VHost);
            channel = connection.CreateModel();

            return channel;
        }

        private static IConnection Connect(RMQMachineItem machine, string vhost)
        {
            // User name and password are percent-escaped, so a user "a@b" becomes "a%40b" and
            // cannot break the URI; null credentials become empty. The scheme is amqps when UseTls
            // is set.
            var connectionString = $"{(machine.UseTls ? "amqps" : "amqp")}://{Uri.EscapeDataString(machine.Username ?? string.Empty)}:{Uri.EscapeDataString(machine.Password ?? string.Empty)}@{machine.MachineName}:{machine.AmqpPort}/{vhost}";

            var factory = new ConnectionFactory
            {
                Uri = new Uri(connectionString)
            };

            return factory.CreateConnection();
        }

        /// <summary>
        /// A new channel on this machine and vhost; the connection is (re)opened when needed.
        /// </summary>
        public IModel CreateChannel()
        {
            // The lock stops two threads from both finding the connection closed and each opening
            // a new one.
            lock (this)
            {
                // IsOpen is false both when no connection exists and when it has closed, so either
                // case reconnects.
                if (!IsOpen)
                    connection = Connect(machine, vhost);
                return connection.CreateModel();
            }
        }

        /// <summary>
        /// Closes the channel, and the connection too unless it is shared.
        /// </summary>
        public void CloseChannelAndConnection(IModel channel)
        {
            try
            {
                // A failed channel close is ignored, so the connection step below still runs.
                channel?.Close();
            }
            catch
            {
            }

            // A shared connection is left open for the other channels created from it.
            if (!isShared)
                Close();
        }

        public void Close()
        {
            try
            {
                connection?.Close();
            }
            catch
            {
            }
            // Clearing the field makes IsOpen false, so the next CreateChannel reconnects.
            connection = null;
        }

        public void Dispose()
        {
            try
            {
                if (channel != null)
                    channel.Close();
                channel = null;
            }
            catch
            {
            }

            // The separate try block lets the connection close even when closing the channel
            // threw.
            try
            {
                if (connection != null)
                    connection.Close();
                connection = null;
            }
            catch
            {
            }
        }
    }
}
