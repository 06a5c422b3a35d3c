/*
 * Holds an ActiveMQ message as it is browsed or sent, exposes it through the shared message
 * interface, and defines the columns the program can show for it. The JMS header fields are public
 * fields set by loading code; GetSendingHeaders turns them and the properties into the text map a
 * send takes. Each static field pairs a column title and type with a lambda that reads one member.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;

namespace Evbevik.ActiveMQ
{
    /// <summary>
    /// An ActiveMQ (JMS) message and the columns it offers.
    /// </summary>
    [Serializable]
    public class AMQMessage : BaseMessage, IMessage, IDisplayableProperties
    {
        /// <summary>
        /// Both MessageId and UniqueMessageId return this id, and AreEqual compares by it.
        /// </summary>
        public string Id;
        public DateTime? SentTime;
        /// <summary>
        /// JMS's default priority, which a message to be sent keeps unless it is given another.
        /// </summary>
        public int Priority = 4;
        public string Destination;
        public string ReplyTo;
        public string JmsType;
        public string DeliveryMode;
        public string CorrelationID;
        /// <summary>
        /// Zero means no expiration is sent; any other value goes out as JMSExpiration.
        /// </summary>
        public long Expiration;
        public bool Redelivered;
        public int DeliveryCount;
        public string GroupId;
        public int GroupSeq;
        public string TransactionID;
        public long BodySize;
        /// <summary>
        /// Holds property values as loaded; byte arrays are decoded as UTF-8 text when sent.
        /// </summary>
        public Dictionary<string, object> Properties { get; private set; } = new Dictionary<string, object>();
        public AMQMessageType MessageType;

        public string MessageId => Id;
        public string UniqueMessageId => Id;
        /// <summary>
        /// Every field comes with the message, so there is no second, fuller load.
        /// </summary>
        public bool AreAllFieldsLoaded => true;
        public byte[] MessageBody { get; set; }
        public string MessageBodyString => MessageBody == null ? null : EncodingUtil.UTF8WithoutBOM.GetString(MessageBody);
        public byte[] MessageExtension { get; set; }
        public string MessageLabel { get; set; }
        /// <summary>
        /// Counts the body bytes held in memory, 0 with no body; BodySize is the separate value
        /// shown in the Body Size column.
        /// </summary>
        public int Size => MessageBody?.Length ?? 0;
        public MessagingSystemType MessagingSystemType => MessagingSystemType.ActiveMQ;

        /// <summary>
        /// The body stays in memory; this call does nothing.
        /// </summary>
        public void RemoveBodyFromMemory()
        {
        }

        /// <summary>
        /// Equal by message id, which the broker makes unique.
        /// </summary>
        public bool AreEqual(IMessage message2)
        {
            // A message of another type is never equal, even with the same id string.
            return message2 is AMQMessage other && other.Id == Id;
        }

        public Dictionary<string, object> GetProperties()
        {
            return Properties;
        }

        /// <summary>
        /// The headers of a message to be sent, as the broker's sendTextMessage takes them: the JMS
        /// headers that are set, by their JMS names, and the properties as text.
        /// </summary>
        public Dictionary<string, string> GetSendingHeaders()
        {
            // Properties are copied first, so a JMS header set below replaces a property of the
            // same name; other values become text in the invariant culture, so 1.5 gives "1.5"
            // whatever the machine's locale.
            var headers = Properties.ToDictionary(p => p.Key, p => p.Value is byte[] bytes ? EncodingUtil.UTF8WithoutBOM.GetString(bytes) : Convert.ToString(p.Value, CultureInfo.InvariantCulture));
            // Priority is always sent, 4 unless changed; the other headers go only when set, so
            // null strings and zero numbers are left out.
            headers["JMSPriority"] = Priority.ToString(CultureInfo.InvariantCulture);
            if (CorrelationID != null) headers["JMSCorrelationID"] = CorrelationID;
            if (JmsType != null) headers["JMSType"] = JmsType;
            if (ReplyTo != null) headers["JMSReplyTo"] = ReplyTo;
            if (DeliveryMode != null) headers["JMSDeliveryMode"] = DeliveryMode;
            if (GroupId != null) headers["JMSXGroupID"] = GroupId;
            // Zero counts as unset, so a group sequence of 0 is never sent.
            if (GroupSeq != 0) headers["JMSXGroupSeq"] = GroupSeq.ToString(CultureInfo.InvariantCulture);
            if (Expiration != 0) headers["JMSExpiration"] = Expiration.ToString(CultureInfo.InvariantCulture);
            return headers;
        }

        public static readonly DisplayableField FieldBody = new LambdaField<AMQMessage>("Body", typeof(string), m => m.MessageBodyString);
        public static readonly DisplayableField FieldId = new LambdaField<AMQMessage>("Id", typeof(string), m => m.Id);
        public static readonly DisplayableField FieldSentTime = new LambdaField<AMQMessage>("Sent Time", typeof(DateTime), m => m.SentTime);
        public static readonly DisplayableField FieldPriority = new LambdaField<AMQMessage>("Priority", typeof(int), m => m.Priority);
        public static readonly DisplayableField FieldDestination = new LambdaField<AMQMessage>("Destination", typeof(string), m => m.Destination);
        public static readonly DisplayableField FieldReplyTo = new LambdaField<AMQMessage>("Reply To", typeof(string), m => m.ReplyTo);
        public static readonly DisplayableField FieldJmsType = new LambdaField<AMQMessage>("JMS Type", typeof(string), m => m.JmsType);
        public static readonly DisplayableField FieldDeliveryMode = new LambdaField<AMQMessage>("Delivery Mode", typeof(string), m => m.DeliveryMode);
        public static readonly DisplayableField FieldCorrelationID = new LambdaField<AMQMessage>("Correlation ID", typeof(string), m => m.CorrelationID);
        public static readonly DisplayableField FieldExpiration = new LambdaField<AMQMessage>("Expiration", typeof(long), m => m.Expiration);
        public static readonly DisplayableField FieldRedelivered = new LambdaField<AMQMessage>("Redelivered", typeof(bool), m => m.Redelivered);
        public static readonly DisplayableField FieldDeliveryCount = new LambdaField<AMQMessage>("Delivery Count", typeof(int), m => m.DeliveryCount);
        public static readonly DisplayableField FieldGroupId = new LambdaField<AMQMessage>("Group ID", typeof(string), m => m.GroupId);
        public static readonly DisplayableField FieldGroupSeq = new LambdaField<AMQMessage>("Group Seq", typeof(int), m => m.GroupSeq);
        public static readonly DisplayableField FieldTransactionID = new LambdaField<AMQMessage>("Transaction ID", typeof(string), m => m.TransactionID);
        /// <summary>
        /// Body Size is the only column with a formatter, showing the byte count in kilobytes.
        /// </summary>
        public static readonly DisplayableField FieldBodySize = new LambdaField<AMQMessage>("Body Size", typeof(long), new KilobyteFormatterFromBytesToKB(), m => m.BodySize);
        /// <summary>
        /// All properties go into one text column through DictionaryToStringConverter.
        /// </summary>
        public static readonly DisplayableField FieldAllProperties = new LambdaField<AMQMessage>("Properties", typeof(string), m => DictionaryToStringConverter.Convert(m.Properties));
        public static readonly DisplayableField FieldBodyType = new LambdaField<AMQMessage>("Body Type", typeof(string), m => m.MessageType);
    }
}
