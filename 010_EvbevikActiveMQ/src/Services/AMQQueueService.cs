/*
 * Runs the message operations of one ActiveMQ queue or topic through an AMQBrokerProxy that the
 * constructor builds once from the destination's machine. The count comes from AMQBrokerService's
 * property load, while purge, delete by id and text sends go straight to the proxy. Peeking opens
 * a fresh AMQMessageListService and takes its first browsed message. Requeueing and sending back
 * always throw the NotSupportedException that NotSupported builds, and the close methods do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evbevik.ActiveMQ.Internal;
using Evbevik.ActiveMQ.Projects;
using Evbevik.Common;
using Evbevik.Common.Services;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;

namespace Evbevik.ActiveMQ.Services
{
    /// <summary>
    /// The messages of one queue or topic through the destination's MBean: send (text only, since
    /// JMX carries no bytes), delete by message id and purge, where the destination's CanPurge
    /// allows it (a topic's does not; the start checks CanDeleteMessages). Messages are never requeued or sent back.
    /// </summary>
    public class AMQQueueService : IQueueService, IProgressiveDeleteService
    {
        private readonly AMQDestinationInfo destination;
        /// <summary>
        /// Shared by purge, remove and send, so all of them reach the broker through the machine of
        /// the destination given at construction.
        /// </summary>
        private readonly AMQBrokerProxy proxy;

        public AMQQueueService(AMQDestinationInfo destination)
        {
            this.destination = destination;
            proxy = new AMQBrokerProxy((AMQMachineItem)destination.Machine);
        }

        public long GetCount()
        {
            var machine = (AMQMachineItem)destination.Machine;
            // Loads the properties of a one-element array and reads Count from the first result,
            // blocking on Result until the load finishes.
            return new AMQBrokerService(machine).LoadMultiQueuePropertiesAsync(new QueueDataInfo[] { destination }, null).Result[0].Count;
        }

        // Browsed messages come whole.
        public void LoadFullMessages(MessageGroup messages, IWorker worker)
        {
        }

        public Task PurgeAsync(IWorker worker)
        {
            // Checked before any broker call, so a destination that cannot be purged throws
            // without contacting the broker.
            if (!destination.CanPurge)
                throw NotSupported("Purge");
            proxy.Purge(destination);
            return Task.CompletedTask;
        }

        public async Task DeleteMessagesAsync(MessageGroup messages, IWorker worker)
        {
            // Deletes one message at a time in list order, so a message the broker does not remove
            // throws and leaves the later ones in place, while the earlier ones stay removed.
            foreach (var message in messages.Messages)
                await DeleteMessageAsync(message, worker);
        }

        public Task DeleteMessageAsync(IMessage message, IWorker worker)
        {
            // A false result from RemoveMessage becomes an InvalidOperationException naming the
            // message id and the destination.
            if (!proxy.RemoveMessage(destination, message.MessageId))
                throw new InvalidOperationException("ActiveMQ did not remove message " + message.MessageId + " from " + destination.QueueName + ".");
            return Task.CompletedTask;
        }

        public Task<string> SendMessageAsync(IMessage message, SendingParams sendingParam)
        {
            var amqMessage = (AMQMessage)message;
            // Refused before anything reaches the proxy, so nothing is sent for a bytes message.
            if (amqMessage.MessageType == AMQMessageType.BINARY)
                throw new NotSupportedException("ActiveMQ's JMX sends text messages only, so a bytes body (e.g. one compressed by the queue's view) cannot be sent.");
            return Task.FromResult(proxy.SendTextMessage(destination, amqMessage.GetSendingHeaders(), amqMessage.MessageBodyString));
        }

        public void SendMessages(IWorker worker, MessageGroup messages, SendingParams sendingParam)
        {
            // SendMessageAsync is not async, so a bytes message throws its NotSupportedException
            // directly, unwrapped, and stops the loop with the earlier messages already sent.
            foreach (var message in messages.Messages)
                SendMessageAsync(message, sendingParam).Wait();
        }

        public void SendToBack(IWorker worker, MessageGroup messages)
        {
            throw NotSupported("Sending back");
        }

        public IMessage PeekFirstMessage()
        {
            // AMQMessageListService ignores the field list, so null is passed for it; an empty
            // destination yields null.
            var list = new AMQMessageListService();
            list.StartFetchingMessages(destination, null);
            return list.GetNextMessage();
        }

        public void SaveFullMessages(IWorker worker, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
        {
            // Reports each message as loaded with true and saves nothing else.
            messages.Messages.ForEach(message => onMessageLoaded(message, true));
        }

        public Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messages, SendingParams sendingParams)
        {
            throw NotSupported("Requeueing");
        }

        public int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, IList<IMessage> allMessages)
        {
            return 0;
        }

        public Task CloseAsync()
        {
            return Task.CompletedTask;
        }

        public void CloseSync()
        {
        }

        private NotSupportedException NotSupported(string operation)
        {
            // Builds, for example, "Purge is not supported for the ActiveMQ topic X." for a topic
            // named X.
            return new NotSupportedException(operation + " is not supported for the ActiveMQ " + (destination is AMQTopicDataInfo ? "topic " : "queue ") + destination.QueueName + ".");
        }
    }
}
