using System;
using Evbevik.RabbitMQ.Projects;
using RabbitMQ.Client;

namespace Evbevik.RabbitMQ
{
    public class RMQConnection : IDisposable
    {
        private IModel channel;
        private IConnection connection;

        public IModel OpenChannel(RMQMachineItem machine, RMQBaseQueueDataInfo queue)
        {
            // User name and password are escaped so characters like '@' or ':' in them keep the
            // URI parseable; null becomes empty.
            var connectionString = $"{(machine.UseTls ? "amqps" : "amqp")}://{Uri.EscapeDataString(machine.Username ?? string.Empty)}:{Uri.EscapeDataString(machine.Password ?? string.Empty)}@{machine.MachineName}:{machine.AmqpPort}/{queue.VHost}";

            var factory = new ConnectionFactory
            {
                Uri = new Uri(connectionString)
            };

            // Calling this again replaces the stored connection and channel without closing them,
            // so Dispose only closes the last pair.
            connection = factory.CreateConnection();
            channel = connection.CreateModel();

            return channel;
        }

        /// <summary>
        /// Closes the channel before its connection; each close swallows its own failure so the
        /// other still runs.
        /// </summary>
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
