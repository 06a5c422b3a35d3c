// Stands in for System.Messaging.Message of the .NET Framework: the message properties MQExplorer reads and sets, persisted by MessageQueue in the store folder.
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace System.Messaging
{
    /// <summary>The stored form of a message, one file per message.</summary>
    [Serializable]
    internal sealed class MessageData
    {
        public AcknowledgeTypes AcknowledgeType;
        public Acknowledgment Acknowledgment;
        public string AdministrationQueue, ResponseQueue, TransactionStatusQueue, DestinationQueue;
        public int AppSpecific;
        public DateTime ArrivedTime, SentTime;
        public bool Authenticated, AttachSenderId = true, Recoverable, UseAuthentication, UseEncryption, UseTracing, UseDeadLetterQueue, UseJournalQueue;
        public string AuthenticationProviderName = "Microsoft Base Cryptographic Provider, Ver. 1.0";
        public CryptographicProviderType AuthenticationProviderType = CryptographicProviderType.RsaFull;
        public byte[] Body = new byte[0];
        public int BodyType;
        public Guid ConnectorType;
        public string CorrelationId = "";
        public byte[] DestinationSymmetricKey = new byte[0], DigitalSignature = new byte[0], Extension = new byte[0], SenderCertificate = new byte[0], SenderId = new byte[0];
        public EncryptionAlgorithm EncryptionAlgorithm = EncryptionAlgorithm.Rc2;
        public HashAlgorithm HashAlgorithm = HashAlgorithm.Sha;
        public string Id = "", Label = "", SourceMachine;
        public long LookupId, SenderVersion;
        public MessageType MessageType = MessageType.Normal;
        public MessagePriority Priority = MessagePriority.Normal;
        public TimeSpan TimeToBeReceived = Message.InfiniteTimeout, TimeToReachQueue = Message.InfiniteTimeout;

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, this);
                return ms.ToArray();
            }
        }

        public static MessageData FromFile(string path)
        {
            using (var fs = File.OpenRead(path))
                return (MessageData)new BinaryFormatter().Deserialize(fs);
        }

        public MessageData Clone() => (MessageData)MemberwiseClone();
    }

    public class Message : Component
    {
        public static readonly TimeSpan InfiniteTimeout = TimeSpan.FromSeconds(uint.MaxValue);

        internal MessageData Data;
        private readonly MessagePropertyFilter filter;
        private Stream bodyStream;

        public Message()
        {
            Data = new MessageData { Recoverable = false, UseDeadLetterQueue = false, UseJournalQueue = false };
        }

        public Message(object body) : this()
        {
            Body = body;
        }

        internal Message(MessageData data, MessagePropertyFilter filter)
        {
            Data = data;
            this.filter = filter?.Clone();
        }

        /// <summary>A received message gives only the properties its queue's read filter asked for, as MSMQ does.</summary>
        private T Get<T>(string property, bool retrieved, T value)
        {
            if (filter != null && !retrieved)
                throw new InvalidOperationException("Property " + property + " was not retrieved when receiving the message. Ensure that the PropertyFilter is set correctly.");
            return value;
        }

        private static MessageQueue Queue(string formatName) => formatName == null ? null : new MessageQueue("FORMATNAME:" + formatName);

        private static string FormatOf(MessageQueue queue) => queue?.FormatName;

        public AcknowledgeTypes AcknowledgeType { get => Get("AcknowledgeType", filter?.AcknowledgeType ?? true, Data.AcknowledgeType); set => Data.AcknowledgeType = value; }
        public Acknowledgment Acknowledgment => Get("Acknowledgment", filter?.Acknowledgment ?? true, Data.Acknowledgment);
        public MessageQueue AdministrationQueue { get => Get("AdministrationQueue", filter?.AdministrationQueue ?? true, Queue(Data.AdministrationQueue)); set => Data.AdministrationQueue = FormatOf(value); }
        public int AppSpecific { get => Get("AppSpecific", filter?.AppSpecific ?? true, Data.AppSpecific); set => Data.AppSpecific = value; }
        public DateTime ArrivedTime => Get("ArrivedTime", filter?.ArrivedTime ?? true, Data.ArrivedTime);
        public bool AttachSenderId { get => Get("AttachSenderId", filter?.AttachSenderId ?? true, Data.AttachSenderId); set => Data.AttachSenderId = value; }
        public bool Authenticated => Get("Authenticated", filter?.Authenticated ?? true, Data.Authenticated);
        public string AuthenticationProviderName { get => Get("AuthenticationProviderName", filter?.AuthenticationProviderName ?? true, Data.AuthenticationProviderName); set => Data.AuthenticationProviderName = value; }
        public CryptographicProviderType AuthenticationProviderType { get => Get("AuthenticationProviderType", filter?.AuthenticationProviderType ?? true, Data.AuthenticationProviderType); set => Data.AuthenticationProviderType = value; }
        public int BodyType { get => Get("Body", filter?.Body ?? true, Data.BodyType); set => Data.BodyType = value; }
        public Guid ConnectorType { get => Get("ConnectorType", filter?.ConnectorType ?? true, Data.ConnectorType); set => Data.ConnectorType = value; }
        public string CorrelationId { get => Get("CorrelationId", filter?.CorrelationId ?? true, Data.CorrelationId); set => Data.CorrelationId = value; }
        public MessageQueue DestinationQueue => Get("DestinationQueue", filter?.DestinationQueue ?? true, Queue(Data.DestinationQueue));
        public byte[] DestinationSymmetricKey { get => Get("DestinationSymmetricKey", filter?.DestinationSymmetricKey ?? true, Data.DestinationSymmetricKey); set => Data.DestinationSymmetricKey = value; }
        public byte[] DigitalSignature { get => Get("DigitalSignature", filter?.DigitalSignature ?? true, Data.DigitalSignature); set => Data.DigitalSignature = value; }
        public EncryptionAlgorithm EncryptionAlgorithm { get => Get("EncryptionAlgorithm", filter?.EncryptionAlgorithm ?? true, Data.EncryptionAlgorithm); set => Data.EncryptionAlgorithm = value; }
        public byte[] Extension { get => Get("Extension", filter?.Extension ?? true, Data.Extension); set => Data.Extension = value; }
        public HashAlgorithm HashAlgorithm { get => Get("HashAlgorithm", filter?.HashAlgorithm ?? true, Data.HashAlgorithm); set => Data.HashAlgorithm = value; }
        public string Id => Get("Id", filter?.Id ?? true, Data.Id);
        public string Label { get => Get("Label", filter?.Label ?? true, Data.Label); set => Data.Label = value ?? ""; }
        public long LookupId => Get("LookupId", filter?.LookupId ?? true, Data.LookupId);
        public MessageType MessageType => Get("MessageType", filter?.MessageType ?? true, Data.MessageType);
        public MessagePriority Priority { get => Get("Priority", filter?.Priority ?? true, Data.Priority); set => Data.Priority = value; }
        public bool Recoverable { get => Get("Recoverable", filter?.Recoverable ?? true, Data.Recoverable); set => Data.Recoverable = value; }
        public MessageQueue ResponseQueue { get => Get("ResponseQueue", filter?.ResponseQueue ?? true, Queue(Data.ResponseQueue)); set => Data.ResponseQueue = FormatOf(value); }
        public byte[] SenderCertificate { get => Get("SenderCertificate", filter?.SenderCertificate ?? true, Data.SenderCertificate); set => Data.SenderCertificate = value; }
        public byte[] SenderId => Get("SenderId", filter?.SenderId ?? true, Data.SenderId);
        public long SenderVersion => Get("SenderVersion", filter?.SenderVersion ?? true, Data.SenderVersion);
        public DateTime SentTime => Get("SentTime", filter?.SentTime ?? true, Data.SentTime);
        public string SourceMachine => Get("SourceMachine", filter?.SourceMachine ?? true, Data.SourceMachine);
        public TimeSpan TimeToBeReceived { get => Get("TimeToBeReceived", filter?.TimeToBeReceived ?? true, Data.TimeToBeReceived); set => Data.TimeToBeReceived = value; }
        public TimeSpan TimeToReachQueue { get => Get("TimeToReachQueue", filter?.TimeToReachQueue ?? true, Data.TimeToReachQueue); set => Data.TimeToReachQueue = value; }
        public MessageQueue TransactionStatusQueue { get => Get("TransactionStatusQueue", filter?.TransactionStatusQueue ?? true, Queue(Data.TransactionStatusQueue)); set => Data.TransactionStatusQueue = FormatOf(value); }
        public bool UseAuthentication { get => Get("UseAuthentication", filter?.UseAuthentication ?? true, Data.UseAuthentication); set => Data.UseAuthentication = value; }
        public bool UseDeadLetterQueue { get => Get("UseDeadLetterQueue", filter?.UseDeadLetterQueue ?? true, Data.UseDeadLetterQueue); set => Data.UseDeadLetterQueue = value; }
        public bool UseEncryption { get => Get("UseEncryption", filter?.UseEncryption ?? true, Data.UseEncryption); set => Data.UseEncryption = value; }
        public bool UseJournalQueue { get => Get("UseJournalQueue", filter?.UseJournalQueue ?? true, Data.UseJournalQueue); set => Data.UseJournalQueue = value; }
        public bool UseTracing { get => Get("UseTracing", filter?.UseTracing ?? true, Data.UseTracing); set => Data.UseTracing = value; }

        public Stream BodyStream
        {
            get => Get("Body", filter?.Body ?? true, bodyStream ??= new MemoryStream(Data.Body ?? new byte[0]));
            set { bodyStream = value; Data.Body = ReadAll(value); }
        }

        public IMessageFormatter Formatter { get; set; } = new XmlMessageFormatter();

        public object Body
        {
            // Each read runs the formatter again and returns a new object. A null Formatter gives
            // a NullReferenceException. The .NET Framework Message caches the first body it reads
            // and throws InvalidOperationException when no formatter is set.
            get => Formatter.Read(this);
            set => Formatter.Write(this, value);
        }

        internal static byte[] ReadAll(Stream stream)
        {
            if (stream == null)
                return new byte[0];
            if (stream.CanSeek)
                stream.Position = 0;
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            if (stream.CanSeek)
                stream.Position = 0;
            return ms.ToArray();
        }

        /// <summary>Takes the body stream as it stands at send time.</summary>
        internal MessageData Snapshot()
        {
            if (bodyStream != null)
                Data.Body = ReadAll(bodyStream);
            return Data.Clone();
        }
    }
}
