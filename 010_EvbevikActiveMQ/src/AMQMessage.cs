using System;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.ActiveMQ
{
    /// <summary>
    /// An ActiveMQ (JMS) message and the columns it offers.
    /// </summary>
    [Serializable]
    public class AMQMessage
    {
        public string Body;
        public string Id;
        public DateTime? SentTime;
        public int Priority;
        public string Destination;
        public string ReplyTo;
        public string JmsType;
        public string DeliveryMode;
        public string CorrelationID;
        public long Expiration;
        public bool Redelivered;
        public int DeliveryCount;
        public string GroupId;
        public int GroupSeq;
        public string TransactionID;
        public long BodySize;
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public AMQMessageType MessageType;

        public static readonly DisplayableField FieldBody = new LambdaField<AMQMessage>("Body", typeof(string), m => m.Body);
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
        public static readonly DisplayableField FieldBodySize = new LambdaField<AMQMessage>("Body Size", typeof(long), new KilobyteFormatterFromBytesToKB(), m => m.BodySize);
        public static readonly DisplayableField FieldAllProperties = new LambdaField<AMQMessage>("Properties", typeof(string), m => DictionaryToStringConverter.Convert(m.Properties));
        public static readonly DisplayableField FieldBodyType = new LambdaField<AMQMessage>("Body Type", typeof(string), m => m.MessageType);
    }
}
