/*
 * Gives the partition service its remaining members: async wrappers that run the synchronous send
 * on the calling thread, a one-message peek, and members for the operations an append-only log
 * does not allow. Unsupported changes throw NotSupportedException naming the operation, while the
 * close calls do nothing.
 */
using Evbevik.Common;
using Evbevik.Common.Services;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Evbevik.Kafka.Services
{
    /// <summary>
    /// A partition is an append-only log: messages cannot be purged, deleted, requeued or sent
    /// back (see the Can* flags of KafPartitionDataInfo).
    /// </summary>
    public partial class KafPartitionService
    {
        public Task<string> SendMessageAsync(IMessage message, SendingParams sendingParam)
        {
            return Task.FromResult(SendMessage(message, sendingParam));
        }

        public IMessage PeekFirstMessage()
        {
            // A separate list service is started on the partition, asked for one message and
            // closed, so the peek leaves no fetch open.
            var service = new KafMessageListService();
            service.StartFetchingMessages(partition, null);
            var message = service.GetNextMessage();
            service.Close();
            return message;
        }

        // Messages are loaded with full body, so each one is reported as loaded.
        public void SaveFullMessages(IWorker worker, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
        {
            messages.Messages.ForEach(message => onMessageLoaded(message, true));
        }

        public int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, IList<IMessage> allMessages)
        {
            // Deleting is not supported on a partition, so no message can be moved to a
            // dead-letter queue by it.
            return 0;
        }

        public Task PurgeAsync(IWorker worker)
        {
            // The exception is thrown when the method is called, not stored in a returned task, so
            // callers see it before any await.
            throw NotSupported("Purge");
        }

        public Task DeleteMessagesAsync(MessageGroup messages, IWorker worker)
        {
            throw NotSupported("Deleting messages");
        }

        public Task DeleteMessageAsync(IMessage message, IWorker worker)
        {
            throw NotSupported("Deleting messages");
        }

        public void SendToBack(IWorker worker, MessageGroup messages)
        {
            throw NotSupported("Sending back");
        }

        public Task<IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messages, SendingParams sendingParams)
        {
            throw NotSupported("Requeueing");
        }

        public Task CloseAsync()
        {
            return Task.CompletedTask;
        }

        public void CloseSync()
        {
        }

        private static NotSupportedException NotSupported(string operation)
        {
            // For example, NotSupported("Purge") gives "Purge is not supported for a Kafka
            // partition."
            return new NotSupportedException(operation + " is not supported for a Kafka partition.");
        }
    }
}
