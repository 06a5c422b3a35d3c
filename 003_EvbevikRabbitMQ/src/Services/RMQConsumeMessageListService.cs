/*
 * Reads a RabbitMQ queue through an exclusive push consumer whose delivery handler fills an
 * in-memory buffer, while GetNextMessage drains that buffer one message per call.
 * StartFetchingMessages must run first: it opens the connection, refuses to start if the queue
 * already has consumers, and records how many messages to hand out. Close then cancels the
 * consumer and closes the channel and connection.
 */
using System;
using Evbevik.Common.Services;
using RabbitMQ.Client.Events;
using RabbitMQ.Util;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Projects;
using MessageProxyLib.MQ;

namespace Evbevik.RabbitMQ.Services
{
    public class RMQConsumeMessageListService : RMQMessageListService
    {
        EventingBasicConsumer consumer;
        string consumerTag;

        /// <summary>
        /// Messages still allowed out of GetNextMessage; the consumer's cancel and shutdown events
        /// set it to zero.
        /// </summary>
        uint countToFetch;
        System.Collections.Concurrent.BlockingCollection<object> bufferQueue = new System.Collections.Concurrent.BlockingCollection<object>();

        public RMQConsumeMessageListService(RMQMachineItem machine, bool reuseConnections)
            : base(machine, reuseConnections)
        {
        }

        public override void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails details = null)
        {
            OpenConnection((RMQQueueDataInfo)queue);

            // Exclusive consumption fails when another consumer is attached, so this check turns
            // that case into a clear error first.
            var consumerCount = channel.ConsumerCount(queue.QueueName);
            if (consumerCount > 0)
            {
                throw new RMQExclusiveMessageReadingException($"Cannot open queue in exclusive mode, there {(consumerCount == 1 ? "is" : "are")} already {consumerCount} consumer(s)");
            }

            consumer = new EventingBasicConsumer(channel);
            consumer.Received += (sender, args) =>
            {
                highestFetchedTag = args.DeliveryTag;
                var message = RMQMessage.CreateFromResult(args.BasicProperties, args.Body, args.RoutingKey, args.Exchange, args.DeliveryTag);
				bufferQueue.Add(message);
            };
            consumer.ConsumerCancelled += (sender, args) => { countToFetch = 0; };

            consumer.Shutdown += (sender, args) =>
            {
                countToFetch = 0;
            };

            // The count is taken before consuming starts, so later arrivals are not counted: with
            // 3 messages queued, at most 3 are returned.
            countToFetch = channel.MessageCount(queue.QueueName);
            
            // Messages are not auto-acknowledged and the consumer is exclusive.
            consumerTag = channel.BasicConsume(queue.QueueName, false, "", false, true, null, consumer);
        }

        public override IMessage GetNextMessage()
        {
            if (countToFetch <= 0)
            {
                return null;
            }
            // The count drops before the wait, so a timed-out wait still uses up one message.
            countToFetch--;

            // Waits up to 10 seconds for the consumer thread to buffer a delivery.
            if (bufferQueue.TryTake(out var res, 10000))
            {
                receivedCnt++;
                return (IMessage) res;
            }
            return null;
        }

        public override void Close()
        {
            if (channel != null && consumerTag != null)
            {
                try
                {
                    channel.BasicCancel(consumerTag);
                }
                catch (Exception ex)
                {
                    LogFactory.Instance.Error("Error during canceling consumer", ex);
                }
            }

            try
            {
                CancelReceivedMessages();
                connection?.CloseChannelAndConnection(channel);
            }
            catch (Exception ex)
            {
                LogFactory.Instance.Error("Error during closing channel", ex);
            }

            channel = null;
            connection = null;
        }
    }
}
