/*
 * Acts on one queue or exchange of one machine: a management client counts and purges, while
 * message deletion and sending go over an AMQP channel. Each of these message calls opens its own
 * RMQConnection and disposes it at the end, so no channel is kept between calls. The async methods
 * do their work synchronously and hand back completed tasks.
 */
using Evbevik.RabbitMQ.Projects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RabbitMQ.Client;
using EasyNetQ.Management.Client;
using System.Collections.Concurrent;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Evbevik.Common.Services;
using Evbevik.Common;
using MessageProxyLib.MQ;

namespace Evbevik.RabbitMQ.Services
{
    public class RMQQueueService : IQueueService, IDisposable
    {
        private const bool NoAck = false;
        private RMQMachineItem machine;
        private RMQBaseQueueDataInfo queue;
        private ManagementClient client;

        public RMQQueueService(RMQMachineItem machine, RMQBaseQueueDataInfo queue)
        {
            this.machine = machine;
            this.queue = queue;
            this.client = machine.CreateManagementClient();
        }

        public long GetCount()
        {
            // Looks up the vhost first because GetQueue takes a vhost model; the count is the
            // queue's total Messages.
            var vHost = client.GetVhost(queue.VHost);
            return  client.GetQueue(queue.QueueName, vHost).Messages;
        }

        public void LoadFullMessages(MessageGroup messages, IWorker worker)
        {
        }

        public void Purge(IWorker worker)
        {
            // The cast throws when the service was built for an exchange rather than a queue.
            client.Purge(((RMQQueueDataInfo)queue).RMQQueue);
        }

        public Task PurgeAsync(IWorker worker)
        {
            Purge(worker);
            return Task.CompletedTask;
        }

        public Task DeleteMessagesAsync(MessageGroup messages, IWorker worker)
        {
            DeleteMessages(messages, worker);
            return Task.CompletedTask;
        }

        public Task<string> SendMessageAsync(IMessage message, SendingParams sendingParam)
        {
            SendMessage(message, sendingParam);
            // The message is already sent when the task is returned; its result is the message's
            // own MessageId.
            return Task.FromResult(message.MessageId);
        }

        public Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messages, SendingParams sendingParams)
        {
            throw new NotImplementedException();
        }

        public void DeleteMessage(IMessage message)
        {
            // Wraps the single message in a group and runs the group deletion in the foreground.
            MessageGroup dummyGroup = new MessageGroup();
            dummyGroup.Add(message);
            DeleteMessages(dummyGroup, new ForegroundWorker());
        }

        public void DeleteMessages(MessageGroup messages, IWorker worker)
        {
            // Working copy: each match removes one entry, so a listed message deletes at most one
            // fetched message.
            List<RMQMessage> messagesToBeDeleted = messages.Messages.Cast<RMQMessage>().ToList();

            using (RMQConnection connection = new RMQConnection())
            {
                IModel channel = connection.OpenChannel(machine, queue);

                BasicGetResult result;
                // Messages are fetched without acknowledgement and held unacknowledged, so none
                // returns to the queue during the loop and it ends once BasicGet finds nothing
                // ready. Unmatched messages are never acked, and the broker requeues them when
                // their channel closes.
                while ((result = channel.BasicGet(queue.QueueName, NoAck)) != null)
                {
                    RMQMessage loadedMessage = RMQMessage.CreateFromResult(result);
                    int index = messagesToBeDeleted.FindIndex(m => m.AreEqual(loadedMessage));

                    if (index != -1)
                    {
                        // Only a matched message is acked, which removes it from the queue for
                        // good.
                        channel.BasicAck(result.DeliveryTag, false);
                        messagesToBeDeleted.RemoveAt(index);
                    }
                }
            }
        }

        public void SendMessage(IMessage message, object sendingParam)
        {
            RMQMessage rmqMessage = (RMQMessage)message;
            using (RMQConnection connection = new RMQConnection())
            {
                using (IModel channel = connection.OpenChannel(machine, queue))
                {
                        SendMessage(rmqMessage, channel);
                }
            }
        }

        public void SendMessages(IWorker worker, MessageGroup messages, SendingParams sendingParam)
        {
            using (RMQConnection connection = new RMQConnection())
            {
                using (IModel channel = connection.OpenChannel(machine, queue))
                {
                    foreach (RMQMessage message in messages.Messages)
                    {
                        SendMessage(message, channel);
                    }
                }
            }
        }

        private void SendMessage(RMQMessage message, IModel channel)
        {
            IBasicProperties props = message.FillBasicProperties(channel.CreateBasicProperties());

            // A queue or stream is reached through the default exchange, which routes by queue name.
            // Otherwise the name is an exchange and the message's own routing key is used.
            if (QueueTypeService.IsRMQQueueOrStream(queue.QueueType))
            {
                // mandatory is true, so an unroutable message is returned to the publisher rather
                // than silently dropped.
                channel.BasicPublish("", queue.QueueName, true, props, message.MessageBody);
            }
            else
            {
                channel.BasicPublish(queue.QueueName, message.RoutingKey, true, props, message.MessageBody);
            }
        }

        public IMessage PeekFirstMessage()
        {
            throw new NotImplementedException();
        }

        public void SendToBack(IWorker worker, MessageGroup messages)
        {
            throw new NotImplementedException();
        }
        
        public void SaveFullMessages(IWorker worker, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
        {
            messages.Messages.ForEach(message =>
            {
                // The messages are passed back as already complete; nothing is fetched from the
                // broker.
                onMessageLoaded(message, true);
            });
        }

        public void Dispose()
        {

        }

        public int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, IList<IMessage> allMessages)
        {
            return 0;
        }
    }
}
