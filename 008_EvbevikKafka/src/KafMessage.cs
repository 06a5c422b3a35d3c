/*
 * Represents one Kafka record in the common message model, keeping its offset as the id, a string
 * key, raw bytes as the body and headers as properties. The list service fills these in for
 * messages read from a partition, and CreateKafkaMessage turns one back into an outgoing record
 * for sending. Equality and hashing both rest on MessageId alone.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Confluent.Kafka;
using MessageProxyLib.MQ;

namespace Evbevik.Kafka
{
    [Serializable]
    public class KafMessage : BaseMessage, IMessage, IDisplayableProperties
    {
        public KafMessage()
        {
            Properties = new Dictionary<string, object>();
        }

        public string MessageId { get; set; }
        public string UniqueMessageId => MessageId;
        public bool AreAllFieldsLoaded => true;

        public byte[] MessageBody { get; set; }
        public string MessageBodyString
        {
            // Decodes and encodes the body as UTF-8 without a byte order mark, so setting the
            // string replaces MessageBody.
            get => EncodingUtil.UTF8WithoutBOM.GetString(MessageBody);
            set => MessageBody = EncodingUtil.UTF8WithoutBOM.GetBytes(value);
        }

        public byte[] MessageExtension { get; set; }
        public string MessageLabel { get; set; }

        public string Key { get; set; }

        public DateTime TimeStamp { get; set; }

        public int Size { get; private set; }

        public void RemoveBodyFromMemory()
        {
        }

        public MessagingSystemType MessagingSystemType => MessagingSystemType.Kaf;

        /// <summary>
        /// Two messages match only when both are KafMessage instances with the same MessageId; key
        /// and body play no part.
        /// </summary>
        public bool AreEqual(IMessage message2)
        {
            var msg = message2 as KafMessage;
            return msg != null && msg.MessageId == MessageId;
        }

        public override int GetHashCode()
        {
            // A null id hashes to 0, which agrees with AreEqual, where two null ids count as
            // equal.
            if (MessageId == null)
                return 0;
            return MessageId.GetHashCode();
        }

        public Dictionary<string, object> Properties { get; private set; }

        public Dictionary<string, object> GetProperties()
        {
            return Properties;
        }

        /// <summary>
        /// Builds an outgoing message from Key, the body's bytes and Properties as headers.
        /// </summary>
        public Message<string, byte[]> CreateKafkaMessage()
        {
            var message = new Message<string, byte[]>
            {
                Key = Key,
                Value = MessageBody,
                Headers = new Headers(),
            };
            // Every property becomes a header. Each value must be a byte array for the cast to
            // succeed, as it is for messages read by the list service.
            foreach (var kvp in Properties)
            {
                message.Headers.Add(kvp.Key, (byte[])kvp.Value);
            }
            return message;
        }

        ConcurrentDictionary<string, object> IMessage.RenderedValueCache => base.RenderedValueCache;

        CompressedMessageInfo IMessage.CompressionInfo
        {
            get => base.CompressionInfo;
            set => base.CompressionInfo = value;
        }

        void IMessage.ResetCompression()
        {
            base.ResetCompression();
        }
    }
}
