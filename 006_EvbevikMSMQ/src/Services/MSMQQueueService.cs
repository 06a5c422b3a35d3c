using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.MSMQ.Services.Queueing;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;

namespace Evbevik.MSMQ.Services
{
    /// <summary>
    /// Message operations on one MSMQ queue through its queueing service. Sends take the queue's
    /// stored transactional status; Unknown lets the service use the queue's own.
    /// </summary>
    public class MSMQQueueService : IQueueService
    {
        private readonly MSMQQueueDataInfo queue;
        private readonly IMSMQQueueingService service;

        public MSMQQueueService(MSMQQueueDataInfo queue, IMSMQQueueingService service)
        {
            this.queue = queue;
            this.service = service;
        }

        /// <summary>
        /// Journals, system and outgoing queues are not UserQueueDataInfo, so they get Unknown.
        /// </summary>
        private QueueTransactionalStatus TransactionalStatus => (queue as UserQueueDataInfo)?.TransactionalStatus ?? QueueTransactionalStatus.Unknown;

        public long GetCount() => service.GetCount(queue);

        public void LoadFullMessages(MessageGroup messages, IWorker worker) => service.LoadFullMessages(queue, messages, worker);

        public Task PurgeAsync(IWorker worker) => Task.Run(() => service.PurgeQueue(queue));

        public Task DeleteMessagesAsync(MessageGroup messages, IWorker worker)
        {
            return Task.Run(() => service.DeleteMessages(queue, MessageProxyMapper.GetMSMQLookupIds(messages), worker));
        }

        public Task<string> SendMessageAsync(IMessage message, SendingParams sendingParam)
        {
            // The message must be a MessageProxy, or the cast throws. sendingParam is not used.
            return Task.Run(() => service.SendMessage(queue, (MessageProxy)message, TransactionalStatus));
        }

        public void SendMessages(IWorker worker, MessageGroup messages, SendingParams sendingParam)
        {
            // Runs on the caller's thread, unlike the Async members.
            service.SendMessages(worker, queue, messages, TransactionalStatus);
        }

        public void SendToBack(IWorker worker, MessageGroup messages)
        {
            service.SendToBack(queue, MessageProxyMapper.GetMSMQLookupIds(messages), TransactionalStatus, worker);
        }

        public IMessage PeekFirstMessage() => service.PeekFirstMessage(queue);

        public void SaveFullMessages(IWorker worker, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
        {
            service.SaveFullMessages(worker, queue, messages, onMessageLoaded);
        }

        public Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messages, SendingParams sendingParams)
        {
            // sendingParams is not used.
            return Task.Run(() => service.RequeueMessages(worker, queue, messages));
        }

        /// <summary>Deleting an MSMQ message receives it; nothing goes to a dead-letter queue.</summary>
        public int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, IList<IMessage> allMessages) => 0;
    }
}
