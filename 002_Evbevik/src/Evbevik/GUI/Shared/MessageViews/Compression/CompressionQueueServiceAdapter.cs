/*
 * Wraps a queue service to add body compression. Send operations run the inner call between
 * BodyCompressor.BeforeSending and AfterSending, so the inner service sees compressed bytes and
 * callers get their plain bodies back. SaveFullMessages detaches each message's CompressionInfo
 * while the inner service saves, and OnSaveCompleted, also run by both close methods, reattaches
 * them by index. Other members delegate directly. The progressive-delete members cast the inner
 * service to IProgressiveDeleteService, so it must implement that interface or the cast throws.
 */
using System;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.GUI.Shared.Settings;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System.Threading.Tasks;

namespace Evbevik.GUI.Shared.MessageViews.Compression
{
    public class CompressionQueueServiceAdapter : IQueueService, IProgressiveDeleteService
    {
        private readonly IQueueService queueService;
        private readonly QueueViewSettings viewSettings;
        /// <summary>
        /// State shared between SaveFullMessages and OnSaveCompleted; only the most recent save is
        /// tracked.
        /// </summary>
        private List<CompressedMessageInfo> compressedInfos;
        private MessageGroup savedMessages;

        public CompressionQueueServiceAdapter(IQueueService queueService, QueueViewSettings viewSettings)
        {
            this.queueService = queueService;
            this.viewSettings = viewSettings;
        }

        public async Task CloseAsync()
        {
            // Compression info is reattached before the inner service closes.
            OnSaveCompleted();
            await ((IProgressiveDeleteService)queueService).CloseAsync();
        }

        public void CloseSync()
        {
            OnSaveCompleted();
            ((IProgressiveDeleteService)queueService).CloseSync();
        }

        public async Task DeleteMessageAsync(IMessage message, IWorker worker)
        {
            await ((IProgressiveDeleteService)queueService).DeleteMessageAsync(message, worker);
        }

        public long GetCount()
        {
            return queueService.GetCount();
        }

        public void LoadFullMessages(MessageGroup messages, IWorker worker)
        {
            queueService.LoadFullMessages(messages, worker);
        }

        public async Task PurgeAsync(IWorker worker)
        {
            await queueService.PurgeAsync(worker);
        }

        public async Task DeleteMessagesAsync(MessageGroup messages, IWorker worker)
        {
            await queueService.DeleteMessagesAsync(messages, worker);
        }

        public async Task<string> SendMessageAsync(IMessage message, SendingParams sendingParam)
        {
            // The inner send must see compressed bytes. AfterSending runs even if the send
            // throws, so the message gets its original body back.
            BodyCompressor.BeforeSending(message, viewSettings);
            try
            {
                return await queueService.SendMessageAsync(message, sendingParam);
            }
            finally
            {
                BodyCompressor.AfterSending(message, viewSettings);
            }
        }

        public void SendMessages(IWorker worker, MessageGroup messages, SendingParams sendingParam)
        {
            // Every message in the group is compressed before the send, and the finally restores
            // every body even if the send throws.
            BodyCompressor.BeforeSending(messages, viewSettings);
            try
            {
                queueService.SendMessages(worker, messages, sendingParam);
            }
            finally
            {
                BodyCompressor.AfterSending(messages, viewSettings);
            }
        }

        public void SendToBack(MQExplorer.Utils.IWorker worker, MessageGroup messages)
        {
            // Moving messages to the back re-sends them, so it needs the same compress-and-restore
            // wrapping.
            BodyCompressor.BeforeSending(messages, viewSettings);
            try
            {
                queueService.SendToBack(worker, messages);
            }
            finally
            {
                BodyCompressor.AfterSending(messages, viewSettings);
            }
        }

        public IMessage PeekFirstMessage()
        {
            return queueService.PeekFirstMessage();
        }

        public void SaveFullMessages(IWorker worker, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
        {
            // Reset on every call, even when compression is NONE, which drops the infos of any
            // save not yet completed.
            compressedInfos = new List<CompressedMessageInfo>();
            savedMessages = messages;
            if (viewSettings.BodyCompression != CompressionType.NONE)
            {
                for (var i = 0; i < messages.Count; i++)
                {
                    compressedInfos.Add(messages.Messages[i].CompressionInfo);
                    // Each message carries no compression info while the inner service saves it.
                    messages.Messages[i].CompressionInfo = null;
                }
            }
            queueService.SaveFullMessages(worker, messages, onMessageLoaded);
        }

        public void OnSaveCompleted()
        {
            if (viewSettings.BodyCompression != CompressionType.NONE)
            {
                if (savedMessages != null)
                {
                    for (var i = 0; i < savedMessages.Count; i++)
                    {
                        // Matching is by index, so the group must keep the same order and count
                        // between the save and its completion.
                        savedMessages.Messages[i].CompressionInfo = compressedInfos[i];
                    }
                    // Cleared so that a later close, or a repeated call, does nothing.
                    savedMessages = null;
                }
            }
        }

        public async Task<System.Collections.Generic.IList<QueueDataInfo>> RequeueMessagesAsync(IWorker worker, MessageGroup messages, SendingParams sendingParams)
        {
            return await queueService.RequeueMessagesAsync(worker, messages, sendingParams);
        }

        public int CountUnselectedMessagesMovedToDeadletterDuringDelete(MessageGroup messagesToBeDeleted, System.Collections.Generic.IList<IMessage> allMessages)
        {
            return queueService.CountUnselectedMessagesMovedToDeadletterDuringDelete(messagesToBeDeleted, allMessages);
        }
    }
}
