/*
 * Wraps a message list service so that each fetched message is decompressed with the compression
 * type taken from the view settings at construction. Starting and closing pass straight through to
 * the wrapped service.
 */
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.GUI.Shared.Settings;
using Evbevik.GUI.Shared.Utils;
using MQExplorer;
using MQExplorer.MQ;

namespace Evbevik.GUI.Shared.MessageViews.Compression
{
    public class CompressionMessageListAdapter : IMessageListService
    {
        private readonly IMessageListService messageListService;
        private readonly MessageProxyLib.MQ.CompressionType compressionType;

        public CompressionMessageListAdapter(IMessageListService messageListService, QueueViewSettings viewSettings)
        {
            this.messageListService = messageListService;
            // Read once, so later changes to the view settings do not affect this adapter.
            compressionType = viewSettings.BodyCompression;
        }

        public void StartFetchingMessages(QueueDataInfo queue, System.Collections.Generic.List<DisplayableField> messageFields, IMessageLoadingDetails details = null)
        {
            messageListService.StartFetchingMessages(queue, messageFields, details);
        }

        public MessageProxyLib.MQ.IMessage GetNextMessage()
        {
            var msg = messageListService.GetNextMessage();
            // A null message passes through untouched.
            if (msg != null)
            {
                BodyCompressor.Decompress(msg, compressionType);
            }
            return msg;
        }

        public void Close()
        {
            messageListService.Close();
        }
    }
}
