/*
 * Decompresses message bodies after they are received and compresses them again before sending,
 * keeping its state in each message's CompressionInfo. Decompress puts the decompressed bytes in
 * MessageBody and keeps the compressed bytes in OriginalBody. BeforeSending stores the editable
 * body in DecompressedBody and puts compressed bytes in MessageBody, and AfterSending swaps the
 * body back. The two must be called as a pair around each send, or the message keeps its
 * compressed body.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.Settings;
using MessageProxyLib.MQ;
using MQExplorer.MQ;

namespace Evbevik.GUI.Shared.MessageViews.Compression
{
    public class BodyCompressor
    {
        public static void Decompress(IMessage message, CompressionType selectedCompression)
        {
            var compressedMessageInfo = message.CompressionInfo;
            // The failure flag is reset on every call, including when compression is NONE.
            compressedMessageInfo.DecompressionFailed = false;
            if (selectedCompression == CompressionType.NONE)
            {
                return;
            }

            // Decompression has not been done yet, process.
            if (compressedMessageInfo.OriginalBody == null)
            {
                try
                {
                    var actualBodyBytes = message.MessageBody;
                    if (actualBodyBytes != null)
                    {
                        var from = new MemoryStream(actualBodyBytes);
                        Stream decompStream = null;
                        switch (selectedCompression)
                        {
                            case CompressionType.GZIP:
                                decompStream = new GZipStream(from, CompressionMode.Decompress);
                                break;
                            case CompressionType.DEFLATE:
                                decompStream = new DeflateStream(from, CompressionMode.Decompress);
                                break;
                            case CompressionType.ZIP:
                                // Only the first archive entry is read; its name is kept so
                                // Compress can reuse it. An empty archive throws here and the
                                // message is marked as failed.
                                var archive = new ZipArchive(@from);
                                var entry = archive.Entries[0];
                                decompStream = entry.Open();
                                compressedMessageInfo.OriginalZippedFileName = entry.Name;
                                break;
                        }
                        using (var original = new MemoryStream())
                        {
                            // A compression type outside the three cases leaves decompStream null,
                            // so CopyTo throws and the catch marks the message as failed.
                            using (decompStream)
                            {
                                decompStream.CopyTo(original);
                                // OriginalBody and MessageBody change only after the full copy
                                // succeeds, so a failure leaves the body as received and
                                // OriginalBody null.
                                compressedMessageInfo.OriginalBody = actualBodyBytes;
                                message.MessageBody = original.ToArray();
                                message.CompressionInfo.CompressionType = selectedCompression;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    compressedMessageInfo.DecompressionFailed = true;
                    LogFactory.Instance.Error("Could not decompress message");
                }
            }
        }

        /// <summary>
        /// Writes the compressed bytes to OriginalBody and the plain bytes to DecompressedBody.
        /// CompressionType is recorded before compressing, so it is set even if compression fails.
        /// </summary>
        private static void Compress(IMessage message, byte[] bytes, CompressionType selectedCompression)
        {
            try
            {
                message.CompressionInfo.CompressionType = selectedCompression;
                if (bytes != null && selectedCompression != CompressionType.NONE)
                {
                    using (var compressedStream = new MemoryStream())
                    {
                        Stream compressingStream = null;
                        ZipArchive archive = null;
                        switch (selectedCompression)
                        {
                            case CompressionType.GZIP:
                                compressingStream = new GZipStream(compressedStream, CompressionMode.Compress);
                                break;
                            case CompressionType.DEFLATE:
                                compressingStream = new DeflateStream(compressedStream, CompressionMode.Compress);
                                break;
                            case CompressionType.ZIP:
                                archive = new ZipArchive(compressedStream, ZipArchiveMode.Create);
                                // When the message never came from a ZIP archive, the single entry
                                // is named "file.txt".
                                compressingStream = archive.CreateEntry(message.CompressionInfo.OriginalZippedFileName ?? "file.txt").Open();
                                break;
                        }
                        using (compressingStream)
                        {
                            compressingStream.Write(bytes, 0, bytes.Length);
                            // Closing flushes the compressor's trailing data, and disposing the
                            // archive writes the ZIP directory. Both must happen before ToArray,
                            // which MemoryStream still allows after its stream is closed.
                            compressingStream.Close();
                            archive?.Dispose();
                            var output = compressedStream.ToArray();
                            message.CompressionInfo.OriginalBody = output;
                            message.CompressionInfo.DecompressedBody = bytes;
                        }
                    }
                }
            }
            catch (Exception)
            {
                LogFactory.Instance.Error("Could not compress message");
            }
        }

        public static void BeforeSending(IMessage message, QueueViewSettings viewSettings)
        {
            if (message != null && viewSettings.BodyCompression != CompressionType.NONE)
            {
                // The current, possibly edited, body is kept so that AfterSending can put it back.
                message.CompressionInfo.DecompressedBody = message.MessageBody;

				// The body becomes compressed bytes, so an ActiveMQ message is switched to the
				// binary type.
				if (message is ActiveMQ.AMQMessage amqMessage)
					amqMessage.MessageType = ActiveMQ.AMQMessageType.BINARY;

				var compressedMessageInfo = message.CompressionInfo;
                // When decompression failed, MessageBody still holds the bytes as received and is
                // sent unchanged.
                if (!compressedMessageInfo.DecompressionFailed)
                {
					// Compression runs when no compressed bytes exist yet, as for a new message,
					// or when the view's compression differs from the recorded one. Example:
					// received as GZIP and viewed as DEFLATE means recompressing. Otherwise the
					// stored OriginalBody is reused as it is.
					if (compressedMessageInfo.OriginalBody == null || viewSettings.BodyCompression != compressedMessageInfo.CompressionType)
					{
						Compress(message, message.MessageBody, viewSettings.BodyCompression);
					}
					message.MessageBody = compressedMessageInfo.OriginalBody;
                }
            }
        }

        public static void AfterSending(IMessage message, QueueViewSettings viewSettings)
        {
            if (message != null && viewSettings.BodyCompression != CompressionType.NONE)
            {
                // Restores the body saved in BeforeSending and clears it, so stale bytes are not
                // reused later.
                message.MessageBody = message.CompressionInfo.DecompressedBody;
                message.CompressionInfo.DecompressedBody = null;
            }
        }

        public static void BeforeSending(MessageGroup messages, QueueViewSettings viewSettings)
        {
            // Applies the single-message logic to each message in the group.
            messages.Messages.ForEach(m => BeforeSending(m, viewSettings));
        }

        public static void AfterSending(MessageGroup messages, QueueViewSettings viewSettings)
        {
            messages.Messages.ForEach(m => AfterSending(m, viewSettings));
        }
    }
}
