/*
 * Holds one Service Bus message in memory: the broker metadata fields, a byte body and a
 * properties dictionary. Static LambdaField instances pair a display name and a type with a getter
 * and, for editable fields, a setter. The grid and editors read and write messages through these.
 * Setters that parse text use TryParse and ignore its result, so text that fails to parse stores
 * the type's default value. Size estimates count the UTF-8 bytes of strings, plus fixed widths for
 * the other fields.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.Common.Utils.Extensions;
using MessagePack;
using MessageProxyLib;
using MessageProxyLib.MQ;
using Newtonsoft.Json;

namespace Evbevik.ASB
{
	[Serializable]
	public class ASBMessage : BaseMessage, IMessage, IDisplayableProperties
	{
		/// <summary>
		/// Starts at TimeSpan.MaxValue until something sets it.
		/// </summary>
		public TimeSpan TimeToLive = TimeSpan.MaxValue;
		public string ContentType;
		public string CorrelationId;
		public int DeliveryCount;
		public DateTime EnqueuedTimeUTC;
		public DateTime ExpiresAtUtc;
		public DateTime? ScheduledTime;
		public string ReplyTo;
		public long SequenceNumber;
		public string Destination;
		public MessageState State;
		public string SessionId;
		public string PartitionKey;
		public string DeadLetterSource;


		/// <summary>
		/// Aliases MessageNonuniqueId; identity comes from UniqueMessageId instead.
		/// </summary>
		public string MessageId => MessageNonuniqueId;

		/// <summary>
		/// Added and intialized the Properties dictionary to empty here. Else deserialization into a new instance of this class would not init it, and AddProperty with all such instances would fail.
		/// </summary>
		public ASBMessage()
		{
			// Because the body starts as an empty array, MessageBodyString gives an empty string
			// rather than throwing on a null byte array.
			Properties = new Dictionary<string, object>();
			MessageBody = new byte[0];
		}

		public void RemoveBodyFromMemory()
		{
		}

		public MessagingSystemType MessagingSystemType => MessagingSystemType.AzureSB;

		/// <summary>
		/// Properties are written to and read from JSON through HeadersJsonConverter.
		/// </summary>
		[JsonConverter(typeof(HeadersJsonConverter))]
		public Dictionary<string, object> Properties { get; private set; }

		public string MessageNonuniqueId { get; set; }
		/// <summary>
		/// The sequence number as text; AreEqual compares only this value.
		/// </summary>
		public string UniqueMessageId => SequenceNumber.ToString();
		public bool AreAllFieldsLoaded => true;

		public byte[] MessageBody { get; set; }

		/// <summary>
		/// This property is left out of JSON and MessagePack because it only derives from
		/// MessageBody. Reading decodes the bytes as UTF-8, and setting it replaces the whole body
		/// with the UTF-8 bytes of the text.
		/// </summary>
		[Newtonsoft.Json.JsonIgnore]
		[MessagePack.IgnoreMember]
		public string MessageBodyString
		{
			get => EncodingUtil.UTF8WithoutBOM.GetString(MessageBody);
			set => MessageBody = EncodingUtil.UTF8WithoutBOM.GetBytes(value);
		}

		public byte[] MessageExtension { get; set; }
		public string MessageLabel { get; set; }
		public int Size { get; set; }

		public Dictionary<string, object> GetProperties() => Properties;

		public static readonly LambdaField<ASBMessage> FieldBody = new LambdaField<ASBMessage>("Body", typeof(string), (ASBMessage msg) => msg.MessageBodyString,
			(msg, value) => msg.MessageBodyString = value as string);
		public static readonly LambdaField<ASBMessage> FieldContentType = new LambdaField<ASBMessage>("Content Type", typeof(string), (ASBMessage msg) => msg.ContentType,
			(msg, value) => msg.ContentType = value as string);
		public static readonly LambdaField<ASBMessage> FieldCorrelationId = new LambdaField<ASBMessage>("Correlation Id", typeof(string), (ASBMessage msg) => msg.CorrelationId,
			(msg, value) => msg.CorrelationId = value as string);
		public static readonly LambdaField<ASBMessage> FieldDeliveryCount = new LambdaField<ASBMessage>("Delivery Count", typeof(int), (ASBMessage msg) => msg.DeliveryCount);
		public static readonly LambdaField<ASBMessage> FieldEnqueuedTimeUTC = new LambdaField<ASBMessage>("Enqueued Time", typeof(DateTime), (ASBMessage msg) => msg.EnqueuedTimeUTC);
		/// <summary>
		/// When the text does not parse, DateTime.TryParse writes DateTime.MinValue into
		/// ExpiresAtUtc.
		/// </summary>
		public static readonly LambdaField<ASBMessage> FieldExpiresAtUtc = new LambdaField<ASBMessage>("Expires At", typeof(DateTime), (ASBMessage msg) => msg.ExpiresAtUtc,
			(msg, value) => DateTime.TryParse(value as string, out msg.ExpiresAtUtc));
		// No need for a converter here ... System's ISO 8601 works and doesn't use a custom format.
		public static readonly LambdaField<ASBMessage> FieldScheduledAtUtc = new LambdaField<ASBMessage>("Scheduled At", typeof(DateTime), (ASBMessage msg) => msg.ScheduledTime ?? default,
			(msg, value) => msg.ScheduledTime = (value as string).TryParse());
		public static readonly LambdaField<ASBMessage> FieldLabel = new LambdaField<ASBMessage>("Label", typeof(string), (ASBMessage msg) => msg.MessageLabel,
			(msg, value) => msg.MessageLabel = value as string);
		public static readonly LambdaField<ASBMessage> FieldId = new LambdaField<ASBMessage>("Msg Id", typeof(string), (ASBMessage msg) => msg.MessageNonuniqueId,
			(msg, value) => msg.MessageNonuniqueId = value as string);
		public static readonly LambdaField<ASBMessage> FieldReplyTo = new LambdaField<ASBMessage>("Reply To", typeof(string), (ASBMessage msg) => msg.ReplyTo,
			(msg, value) => msg.ReplyTo = value as string);
		public static readonly LambdaField<ASBMessage> FieldSequenceNumber = new LambdaField<ASBMessage>("Sequence #", typeof(int), (ASBMessage msg) => msg.SequenceNumber);
		/// <summary>
		/// The value is in bytes, and the formatter shows it in kilobytes.
		/// </summary>
		public static readonly LambdaField<ASBMessage> FieldSize = new LambdaField<ASBMessage>("Size", typeof(int), (ASBMessage msg) => msg.Size)
		{
			Formatter = new KilobyteFormatterFromBytesToKB()
		};

		/// <summary>
		/// When the text does not parse, TimeSpan.TryParse leaves TimeToLive at TimeSpan.Zero.
		/// </summary>
		public static readonly LambdaField<ASBMessage> FieldTimeToLive = new LambdaField<ASBMessage>("Time to Live", typeof(DateTime), (ASBMessage msg) => msg.TimeToLive,
			(msg, value) => TimeSpan.TryParse(value as string, out msg.TimeToLive));
		public static readonly LambdaField<ASBMessage> FieldDestination = new LambdaField<ASBMessage>("Destination", typeof(string), (ASBMessage msg) => msg.Destination,
			(msg, value) => msg.Destination = value as string);
		/// <summary>
		/// When the text does not parse, Enum.TryParse leaves State at the enum's default value.
		/// </summary>
		public static readonly LambdaField<ASBMessage> FieldState = new LambdaField<ASBMessage>("State", typeof(MessageState), (ASBMessage msg) => msg.State,
			(msg, value) => Enum.TryParse(value as string, out msg.State));
		public static readonly LambdaField<ASBMessage> FieldSessionId = new LambdaField<ASBMessage>("Session Id", typeof(string), (ASBMessage msg) => msg.SessionId,
			(msg, value) => msg.SessionId = value as string);
		public static readonly LambdaField<ASBMessage> FieldPartitionKey = new LambdaField<ASBMessage>("Partition Key", typeof(string), (ASBMessage msg) => msg.PartitionKey,
			(msg, value) => msg.PartitionKey = value as string);

		/// <summary>
		/// Reads the property through the dictionary indexer, so a message without this key throws
		/// KeyNotFoundException. The factory offers this field only in dead-letter views.
		/// </summary>
		public static readonly LambdaField<ASBMessage> FieldDeadletterReason = new LambdaField<ASBMessage>("DL Reason", typeof(string), (ASBMessage msg) => msg.Properties["DeadLetterReason"]);
		public static readonly LambdaField<ASBMessage> FieldDeadletterErrorDescription = new LambdaField<ASBMessage>("DL Error desc", typeof(string), (ASBMessage msg) => msg.Properties["DeadLetterErrorDescription"]);
		public static readonly LambdaField<ASBMessage> FieldDeadLetterSource = new LambdaField<ASBMessage>("DeadLetter Source", typeof(string), (ASBMessage msg) => msg.DeadLetterSource,
			(msg, value) => msg.DeadLetterSource = value as string);

		/// <summary>
		/// Shows the whole dictionary as JSON. Setting it replaces the dictionary with one parsed
		/// from the text.
		/// </summary>
		public static readonly LambdaField<ASBMessage> FieldAllProperties = new LambdaField<ASBMessage>("All Properties", typeof(string), (ASBMessage msg) => msg.Properties.ConvertToJSON(), (msg, value) => msg.Properties = JsonHelper.GetDictionaryFromJSON(value as string));
		public static readonly LambdaField<ASBMessage> FieldCustomPropertiesSize = new LambdaField<ASBMessage>("Properties Size", typeof(int), (ASBMessage msg) => msg.PropertiesSize);

		#region IMessage implementation

		/// <summary>
		/// Adds the UTF-8 byte counts of each key and of each value's ToString. For example, key
		/// "a" with value 42 counts 1 + 2 = 3.
		/// </summary>
		public int PropertiesSize => Properties.Sum(property => ASBMessage.GetStringSizeInBytes(property.Key) + GetStringSizeInBytes(property.Value));

		ConcurrentDictionary<string, object> IMessage.RenderedValueCache => RenderedValueCache;
		CompressedMessageInfo IMessage.CompressionInfo
		{
			get
			{
				return CompressionInfo;
			}
			set
			{
				CompressionInfo = value;
			}
		}

		void IMessage.ResetCompression()
		{
			ResetCompression();
		}

		/// <summary>
		/// Messages count as equal whenever their sequence numbers match; null gives false.
		/// </summary>
		public bool AreEqual(IMessage message2)
		{
			return message2 != null && UniqueMessageId == message2.UniqueMessageId;
		}
		#endregion

		#region Copied from SB

		// Taken from Azure SDK
		private const int MaxBufferSize/*   */ = 1048576;


		#endregion

		/// <summary>
		/// Each string adds its UTF-8 byte count, and null strings add nothing. The fixed terms add
		/// up to 82, so a message with every string null estimates 82.
		/// </summary>
		public long GetEstimateBuiltInPropertiesSize()
		{
			// Adding sizes of the built-in properties, hard-coding sizeof bool/int/long/float
			return
				GetStringSizeInBytes(MessageId) +
				GetStringSizeInBytes(ContentType) +
				GetStringSizeInBytes(CorrelationId) +
				// DeliveryCount
				4 +
				// EnqueuedTimeUTC
				8 +
				// ExpiresAtUTC
				8 +
				// ScheduledEnqueueTimeUtc
				8 +
				// IsReceived
				1 +
				// IsBodyConsumed
				1 +
				GetStringSizeInBytes(MessageLabel) +
				// TimeToLive
				8 +
				16 +
				// PartitionKey
				GetStringSizeInBytes(PartitionKey) +
				// SequenceNumber
				8 +
				// EnqueuedSequenceNumber
				8 +
				// SessionId
				GetStringSizeInBytes(SessionId) +
				// MessageState
				4 +
				8 +
				// Destination
				GetStringSizeInBytes(Destination) +
				// ReplyTo
				GetStringSizeInBytes(ReplyTo)
				;
		}

		/// <summary>
		/// Null values, and values whose ToString returns null, count as 0. For example, "é" counts
		/// 2 bytes.
		/// </summary>
		public static int GetStringSizeInBytes(object value)
		{
			if (value == null) return 0;
			var str = value.ToString();
			if (str == null) return 0;
			return Encoding.UTF8.GetByteCount(str);
		}
	}
}
