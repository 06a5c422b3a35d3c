/*
 * Models one Service Bus message in memory: broker fields, raw body bytes and a dictionary of user
 * properties. Static LambdaField instances expose each field to the display layer with a caption,
 * a declared type, a getter and, for editable fields, a setter that parses string input.
 * ASBMessageFieldFactory decides which of these fields are offered. The size helpers estimate byte
 * sizes from UTF-8 lengths plus fixed widths. ASBEmptySessionDummyMessage carries nothing but a
 * session id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.Common.Utils.Extensions;
using MessageProxyLib.MQ;

namespace Evbevik.ASB
{
    [Serializable]
    public class ASBMessage : BaseMessage, IMessage, IDisplayableProperties
    {
        public string ContentType;
        public string CorrelationId;
        public int DeliveryCount;
        public DateTime EnqueuedTimeUTC;
        public DateTime ExpiresAtUtc;
        public DateTime? ScheduledTime;
        public string ReplyTo;
        public long SequenceNumber;
        /// <summary>
        /// Defaults to TimeSpan.MaxValue until a real value is set.
        /// </summary>
        public TimeSpan TimeToLive = TimeSpan.MaxValue;

        private const int MaxBufferSize = 1048576;

        #region Asb_propertiesss
        /// <summary>
        /// MessageId mirrors MessageNonuniqueId; identity instead comes from UniqueMessageId, the
        /// sequence number as text (sequence 42 gives "42").
        /// </summary>
        public string MessageId => MessageNonuniqueId;
        public string MessageNonuniqueId { get; set; }
        public string UniqueMessageId => SequenceNumber.ToString();
        #endregion

        public string Destination;
        public MessageState State;
        public string SessionId;
        public string PartitionKey;

        public bool AreAllFieldsLoaded => true;

        public byte[] MessageBody { get; set; }

        /// <summary>
        /// Encodes as UTF-8 without a byte order mark. A new message reads as an empty string
        /// because the constructor sets an empty body.
        /// </summary>
        public string MessageBodyString
        {
            get { return EncodingUtil.UTF8WithoutBOM.GetString(MessageBody); }
            set { MessageBody = EncodingUtil.UTF8WithoutBOM.GetBytes(value); }
        }

        public byte[] MessageExtension { get; set; }
        public string MessageLabel { get; set; }

        public int Size { get; set; }

        /// <summary>
        /// Initializes Properties and the body so property lookups and body reads work on a fresh
        /// instance.
        /// </summary>
        public ASBMessage()
        {
            Properties = new Dictionary<string, object>();
            MessageBody = new byte[0];
        }

        public void RemoveBodyFromMemory()
        {
        }

        public string DeadLetterSource;

        public MessagingSystemType MessagingSystemType => MessagingSystemType.AzureSB;

        public Dictionary<string, object> Properties { get; private set; }

        public Dictionary<string, object> GetProperties()
        {
            return Properties;
        }

        /// <summary>
        /// Two messages match when their sequence-number strings match, for example both "42"; no
        /// other field is compared.
        /// </summary>
        public bool AreEqual(IMessage message2)
        {
            return message2 != null && UniqueMessageId == message2.UniqueMessageId;
        }

        /// <summary>
        /// Setters receive an object and cast it with "as string", so a non-string value is stored
        /// as null.
        /// </summary>
        public static readonly LambdaField<ASBMessage> FieldBody = new LambdaField<ASBMessage>("Body", typeof(string), o => o.MessageBodyString,
            (message, value) => message.MessageBodyString = value as string);
        public static readonly LambdaField<ASBMessage> FieldContentType = new LambdaField<ASBMessage>("Content Type", typeof(string), o => o.ContentType,
            (message, value) => message.ContentType = value as string);
        public static readonly LambdaField<ASBMessage> FieldCorrelationId = new LambdaField<ASBMessage>("Correlation Id", typeof(string), o => o.CorrelationId,
            (message, value) => message.CorrelationId = value as string);
        /// <summary>
        /// Fields without a setter, such as this one, are read-only in the display layer.
        /// </summary>
        public static readonly LambdaField<ASBMessage> FieldDeliveryCount = new LambdaField<ASBMessage>("Delivery Count", typeof(int), o => o.DeliveryCount);
        public static readonly LambdaField<ASBMessage> FieldEnqueuedTimeUTC = new LambdaField<ASBMessage>("Enqueued Time", typeof(DateTime), o => o.EnqueuedTimeUTC);
        /// <summary>
        /// On a parse failure, DateTime.TryParse writes DateTime.MinValue into ExpiresAtUtc.
        /// </summary>
        public static readonly LambdaField<ASBMessage> FieldExpiresAtUtc = new LambdaField<ASBMessage>("Expires At", typeof(DateTime), o => o.ExpiresAtUtc,
            (message, value) => DateTime.TryParse(value as string, out message.ExpiresAtUtc));
        /// <summary>
        /// A message with no scheduled time is shown as default(DateTime).
        /// </summary>
        public static readonly LambdaField<ASBMessage> FieldScheduledAtUtc = new LambdaField<ASBMessage>("Scheduled At", typeof(DateTime), o => o.ScheduledTime ?? default(DateTime),
            (message, value) => message.ScheduledTime = (value as string).TryParse());
        public static readonly LambdaField<ASBMessage> FieldLabel = new LambdaField<ASBMessage>("Label", typeof(string), o => o.MessageLabel,
            (message, value) => message.MessageLabel = value as string);
        public static readonly LambdaField<ASBMessage> FieldId = new LambdaField<ASBMessage>("Msg Id", typeof(string), o => o.MessageNonuniqueId,
            (message, value) => message.MessageNonuniqueId = value as string);
        public static readonly LambdaField<ASBMessage> FieldReplyTo = new LambdaField<ASBMessage>("Reply To", typeof(string), o => o.ReplyTo,
            (message, value) => message.ReplyTo = value as string);
        public static readonly LambdaField<ASBMessage> FieldSequenceNumber = new LambdaField<ASBMessage>("Sequence #", typeof(int), o => o.SequenceNumber);
        public static readonly LambdaField<ASBMessage> FieldSize = new LambdaField<ASBMessage>("Size", typeof(int), o => o.Size)
        {
            Formatter = new KilobyteFormatterFromBytesToKB()
        };
        /// <summary>
        /// On a parse failure, TimeSpan.TryParse writes TimeSpan.Zero into TimeToLive.
        /// </summary>
        public static readonly LambdaField<ASBMessage> FieldTimeToLive = new LambdaField<ASBMessage>("Time to Live", typeof(DateTime), o => o.TimeToLive,
            (message, value) => TimeSpan.TryParse(value as string, out message.TimeToLive));
        public static readonly LambdaField<ASBMessage> FieldDestination = new LambdaField<ASBMessage>("Destination", typeof(string), o => o.Destination,
            (message, value) => message.Destination = value as string);
        /// <summary>
        /// On a parse failure, Enum.TryParse writes the enum's default value into State.
        /// </summary>
        public static readonly LambdaField<ASBMessage> FieldState = new LambdaField<ASBMessage>("State", typeof(MessageState), o => o.State,
            (message, value) => Enum.TryParse(value as string, out message.State));
        public static readonly LambdaField<ASBMessage> FieldSessionId = new LambdaField<ASBMessage>("Session Id", typeof(string), o => o.SessionId,
            (message, value) => message.SessionId = value as string);
        public static readonly LambdaField<ASBMessage> FieldPartitionKey = new LambdaField<ASBMessage>("Partition Key", typeof(string), o => o.PartitionKey,
            (message, value) => message.PartitionKey = value as string);

        /// <summary>
        /// Indexes Properties directly, so reading it throws KeyNotFoundException on a message
        /// without this key; the same holds for the error-description field below.
        /// </summary>
        public static readonly LambdaField<ASBMessage> FieldDeadletterReason = new LambdaField<ASBMessage>("DL Reason", typeof(string), o => o.Properties["DeadLetterReason"]);

        public static readonly LambdaField<ASBMessage> FieldDeadletterErrorDescription = new LambdaField<ASBMessage>("DL Error desc", typeof(string), o => o.Properties["DeadLetterErrorDescription"]);

        public static readonly LambdaField<ASBMessage> FieldDeadLetterSource = new LambdaField<ASBMessage>("DeadLetter Source", typeof(string), o => o.DeadLetterSource,
            (message, value) => message.DeadLetterSource = value as string);

        /// <summary>
        /// The setter replaces the whole Properties dictionary with the parsed JSON instead of
        /// merging into it.
        /// </summary>
        public static readonly LambdaField<ASBMessage> FieldAllProperties = new LambdaField<ASBMessage>("All Properties", typeof(string), o => JsonHelper.ConvertToJSON(o.Properties),
            (message, value) => message.Properties = JsonHelper.GetDictionaryFromJSON(value as string));

        public static readonly LambdaField<ASBMessage> FieldCustomPropertiesSize = new LambdaField<ASBMessage>("Properties Size", typeof(int), o => o.PropertiesSize);




        /// <summary>
        /// Sums the UTF-8 byte counts of every key and every value's ToString, for example
        /// {"k":"ab"} gives 1+2 = 3 and {"n":12} gives 1+2 = 3; a null value counts 0.
        /// </summary>
        public int PropertiesSize => Properties.Sum(property => GetStringSizeInBytes(property.Key) + GetStringSizeInBytes(property.Value));

        /// <summary>
        /// Adds the UTF-8 lengths of the string fields to fixed widths for the other fields; with
        /// every string null the total is 82 bytes.
        /// </summary>
        public long GetEstimateBuiltInPropertiesSize()
        {
            return GetStringSizeInBytes(MessageId) + GetStringSizeInBytes(ContentType) + GetStringSizeInBytes(CorrelationId) +
                   4 + //DeliveryCount
                   8 + //EnqueuedTimeUTC
                   8 + //ExpiresAtUtc
                   8 + //ScheduledTime
                   1 + //Header.IsDurable (1 byte)
                   1 + //Header.Priority (1 byte)
                   GetStringSizeInBytes(MessageLabel) +
                   8 + //SequenceNumber 
                   16 + //MessageLockToken GUID 
                   GetStringSizeInBytes(PartitionKey) +
                   8 + //TimeToLive in milliseconds
                   8 + //LockedUntil in milliseconds
                   GetStringSizeInBytes(SessionId) +
                   4 + //Header.MaxDeliveryCount (int)
                   8 + //MessageLockExpiry in milliseconds
                   GetStringSizeInBytes(Destination) +
                   GetStringSizeInBytes(ReplyTo);
        }

        /// <summary>
        /// Null counts 0; any other value is converted with ToString and measured in UTF-8, so "é"
        /// gives 2 and the number 12 gives 2.
        /// </summary>
        public static int GetStringSizeInBytes(object value)
        {
            var stringValue = value?.ToString();
            return stringValue == null ? 0 : Encoding.UTF8.GetByteCount(stringValue);
        }
    }

    /// <summary>
    /// A placeholder with only SessionId set; its body and properties are the empty ones from the
    /// base constructor.
    /// </summary>
    public class ASBEmptySessionDummyMessage : ASBMessage
    {
        public ASBEmptySessionDummyMessage(string sessionId)
        {
            SessionId = sessionId;
        }
    }
}
