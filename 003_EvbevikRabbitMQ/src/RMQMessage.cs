/*
 * Holds an AMQP 0-9-1 message for display, comparison and republishing. CreateFromResult builds it
 * from a basic.get result or from a consumer's delivery arguments, copying the body and headers.
 * FillBasicProperties writes its set values onto the properties of an outgoing message. AreEqual
 * finds the same message again, either by delivery tag or by content.
 */
using System;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using RabbitMQ.Client;

namespace Evbevik.RabbitMQ
{
    /// <summary>
    /// One AMQP 0-9-1 message with its basic properties, as read by basic.get or a consumer; the
    /// delivery tag is valid only on the channel that delivered it.
    /// </summary>
    [Serializable]
    public class RMQMessage : BaseMessage, IMessage, IDisplayableProperties
    {
        /// <summary>
        /// Columns shared with RMQMessageFieldFactory; each one reads its value through the getters
        /// below.
        /// </summary>
        public static readonly DisplayableField FieldId = new LambdaField<RMQMessage>("Message Id", typeof(string), m => m.MessageId);
        public static readonly DisplayableField FieldSize = new LambdaField<RMQMessage>("Size", typeof(int), m => m.Size);
        public static readonly DisplayableField FieldBody = new LambdaField<RMQMessage>("Body", typeof(string), m => m.MessageBodyString);
        public static readonly DisplayableField FieldAllHeaders = new LambdaField<RMQMessage>("Headers", typeof(string), m => m.Headers.ConvertToJSON());

        public string MessageId { get; set; }
        /// <summary>
        /// Is just MessageId, so it is null when the publisher set no id, and it repeats when
        /// messages share an id.
        /// </summary>
        public string UniqueMessageId => MessageId;
        /// <summary>
        /// Every field is filled when the message is created; nothing is loaded later.
        /// </summary>
        public bool AreAllFieldsLoaded => true;

        public byte[] MessageBody { get; set; }
        public string MessageBodyString => MessageBody == null ? null : EncodingUtil.UTF8WithoutBOM.GetString(MessageBody);
        public byte[] MessageExtension { get; set; }
        public string MessageLabel { get; set; }
        /// <summary>
        /// Body length in bytes, or 0 when there is no body.
        /// </summary>
        public int Size => MessageBody?.Length ?? 0;
        public MessagingSystemType MessagingSystemType => MessagingSystemType.RabbitMQ;

        public string UserId { get; set; }
        public string ReplyTo { get; set; }
        public string CorrelationId { get; set; }
        public string ContentType { get; set; }
        public string ContentEncoding { get; set; }
        public DateTime SentTime { get; set; }
        public string SourceExchange { get; set; }
        public string RoutingKey { get; set; }
        public byte Priority { get; set; }
        public byte DeliveryMode { get; set; }
        public bool Redelivered { get; set; }
        /// <summary>
        /// Never null once built by CreateFromResult, which is why FillBasicProperties can read
        /// Count without a check.
        /// </summary>
        public Dictionary<string, object> Headers { get; set; } = new Dictionary<string, object>();

        public ulong DeliveryTag { get; set; }
        /// <summary>
        /// Compare by delivery tag (same channel) instead of by content.
        /// </summary>
        public bool UseDeliveryTag { get; set; }

        /// <summary>
        /// A null result, as from basic.get on an empty queue, gives null. Redelivered is set here
        /// because the second overload has no such argument.
        /// </summary>
        public static RMQMessage CreateFromResult(BasicGetResult result)
        {
            if (result == null)
                return null;
            RMQMessage message = CreateFromResult(result.BasicProperties, result.Body, result.RoutingKey, result.Exchange, result.DeliveryTag);
            message.Redelivered = result.Redelivered;
            return message;
        }

        /// <summary>
        /// ToArray copies the body out of the delivered memory, and Headers is a new dictionary, so
        /// the message does not share either with the client. An absent AMQP timestamp, which is in
        /// whole seconds, leaves SentTime at default.
        /// </summary>
        public static RMQMessage CreateFromResult(IBasicProperties props, ReadOnlyMemory<byte> body, string routingKey, string exchange, ulong deliveryTag)
        {
            return new RMQMessage
            {
                MessageBody = body.ToArray(),
                RoutingKey = routingKey,
                SourceExchange = exchange,
                DeliveryTag = deliveryTag,
                MessageId = props.MessageId,
                UserId = props.UserId,
                ReplyTo = props.ReplyTo,
                CorrelationId = props.CorrelationId,
                ContentType = props.ContentType,
                ContentEncoding = props.ContentEncoding,
                SentTime = props.IsTimestampPresent() ? DateTimeOffset.FromUnixTimeSeconds(props.Timestamp.UnixTime).UtcDateTime : default,
                Priority = props.Priority,
                DeliveryMode = props.DeliveryMode,
                Headers = props.Headers == null ? new Dictionary<string, object>() : new Dictionary<string, object>(props.Headers),
            };
        }

        /// <summary>
        /// Copies the message's properties onto the properties of a message to be published.
        /// </summary>
        public IBasicProperties FillBasicProperties(IBasicProperties props)
        {
            // Only values that are set are copied, so whatever props already holds is kept.
            // Priority 0 and DeliveryMode 0 count as unset.
            if (MessageId != null) props.MessageId = MessageId;
            if (UserId != null) props.UserId = UserId;
            if (ReplyTo != null) props.ReplyTo = ReplyTo;
            if (CorrelationId != null) props.CorrelationId = CorrelationId;
            if (ContentType != null) props.ContentType = ContentType;
            if (ContentEncoding != null) props.ContentEncoding = ContentEncoding;
            // SentTime from CreateFromResult has Kind Utc, so the round trip gives back the same
            // Unix seconds; an Unspecified time would be read as local time.
            if (SentTime != default) props.Timestamp = new AmqpTimestamp(new DateTimeOffset(SentTime).ToUnixTimeSeconds());
            if (Priority != 0) props.Priority = Priority;
            if (DeliveryMode != 0) props.DeliveryMode = DeliveryMode;
            // A copy, so later changes to this message's headers do not reach the published
            // properties.
            if (Headers.Count > 0) props.Headers = new Dictionary<string, object>(Headers);
            return props;
        }

        /// <summary>
        /// With UseDeliveryTag the delivery tags decide; otherwise id, routing, correlation id,
        /// time and body must all match.
        /// </summary>
        public bool AreEqual(IMessage message2)
        {
            var other = message2 as RMQMessage;
            if (other == null)
                return false;
            // Only this message's UseDeliveryTag flag decides which comparison is used.
            if (UseDeliveryTag)
                return DeliveryTag == other.DeliveryTag;
            return MessageId == other.MessageId && RoutingKey == other.RoutingKey && SourceExchange == other.SourceExchange
                && CorrelationId == other.CorrelationId && SentTime == other.SentTime && BytesComparer.AreEqual(MessageBody, other.MessageBody);
        }

        /// <summary>
        /// Does nothing; the body stays in memory.
        /// </summary>
        public void RemoveBodyFromMemory()
        {
        }

        public Dictionary<string, object> GetProperties()
        {
            // Returns the live Headers dictionary, not a copy, so a change made by the caller
            // changes the message.
            return Headers;
        }
    }
}
