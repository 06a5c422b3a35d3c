/*
 * Supplies the RabbitMQ message columns: every available column and the four shown by default.
 * Columns defined on RMQMessage are mixed with the routing, property and stream columns defined
 * here, and each property returns a new array on every read.
 */
using System;
using Evbevik.Common;
using Evbevik.RabbitMQ.Services;

namespace Evbevik.RabbitMQ
{
    /// <summary>
    /// Message columns; the offset and timestamp columns have values for stream messages only.
    /// </summary>
    public class RMQMessageFieldFactory : IDisplayableFieldsFactory
    {
        public static readonly DisplayableField FieldRoutingKey = new LambdaField<RMQMessage>("Routing Key", typeof(string), m => m.RoutingKey);
        public static readonly DisplayableField FieldExchange = new LambdaField<RMQMessage>("Exchange", typeof(string), m => m.SourceExchange);
        public static readonly DisplayableField FieldCorrelationId = new LambdaField<RMQMessage>("Correlation Id", typeof(string), m => m.CorrelationId);
        public static readonly DisplayableField FieldContentType = new LambdaField<RMQMessage>("Content Type", typeof(string), m => m.ContentType);
        public static readonly DisplayableField FieldSentTime = new LambdaField<RMQMessage>("Sent Time", typeof(DateTime), m => m.SentTime);
        public static readonly DisplayableField FieldPriority = new LambdaField<RMQMessage>("Priority", typeof(byte), m => m.Priority);
        public static readonly DisplayableField FieldDeliveryMode = new LambdaField<RMQMessage>("Delivery Mode", typeof(byte), m => m.DeliveryMode);
        public static readonly DisplayableField FieldRedelivered = new LambdaField<RMQMessage>("Redelivered", typeof(bool), m => m.Redelivered);
        /// <summary>
        /// Typed for RMQStreamMessage, so these two columns read their values only from stream
        /// messages.
        /// </summary>
        protected static readonly DisplayableField FieldOffset = new LambdaField<RMQStreamMessage>("Offset", typeof(ulong), m => m.Offset);
        protected static readonly DisplayableField FieldTimestamp = new LambdaField<RMQStreamMessage>("Timestamp", typeof(DateTime), m => m.Timestamp);

        /// <summary>
        /// Lists the columns in display order, from the message id through the headers, with the
        /// two stream-only columns last.
        /// </summary>
        public DisplayableField[] AllAvailableFields => new DisplayableField[]
        {
            RMQMessage.FieldId, FieldRoutingKey, FieldExchange, FieldCorrelationId, FieldContentType, FieldSentTime,
            FieldPriority, FieldDeliveryMode, FieldRedelivered, RMQMessage.FieldSize, RMQMessage.FieldBody, RMQMessage.FieldAllHeaders,
            FieldOffset, FieldTimestamp,
        };

        /// <summary>
        /// Shows id, routing key, size and headers unless the user picks other columns.
        /// </summary>
        public DisplayableField[] DefaultFields => new DisplayableField[]
        {
            RMQMessage.FieldId, FieldRoutingKey, RMQMessage.FieldSize, RMQMessage.FieldAllHeaders,
        };
    }
}
