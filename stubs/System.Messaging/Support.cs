// Stands in for the rest of the .NET Framework System.Messaging surface MQExplorer calls: property filter, enumerators, criteria, transactions, exceptions, formatters and enums.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace System.Messaging
{
    public class MessagePropertyFilter
    {
        public MessagePropertyFilter() { SetAll(); }

        public bool AcknowledgeType { get; set; }
        public bool Acknowledgment { get; set; }
        public bool AdministrationQueue { get; set; }
        public bool AppSpecific { get; set; }
        public bool ArrivedTime { get; set; }
        public bool AttachSenderId { get; set; }
        public bool Authenticated { get; set; }
        public bool AuthenticationProviderName { get; set; }
        public bool AuthenticationProviderType { get; set; }
        public bool Body { get; set; }
        public bool ConnectorType { get; set; }
        public bool CorrelationId { get; set; }
        public bool DestinationQueue { get; set; }
        public bool DestinationSymmetricKey { get; set; }
        public bool DigitalSignature { get; set; }
        public bool EncryptionAlgorithm { get; set; }
        public bool Extension { get; set; }
        public bool HashAlgorithm { get; set; }
        public bool Id { get; set; }
        public bool Label { get; set; }
        public bool LookupId { get; set; }
        public bool MessageType { get; set; }
        public bool Priority { get; set; }
        public bool Recoverable { get; set; }
        public bool ResponseQueue { get; set; }
        public bool SenderCertificate { get; set; }
        public bool SenderId { get; set; }
        public bool SenderVersion { get; set; }
        public bool SentTime { get; set; }
        public bool SourceMachine { get; set; }
        public bool TimeToBeReceived { get; set; }
        public bool TimeToReachQueue { get; set; }
        public bool TransactionStatusQueue { get; set; }
        public bool UseAuthentication { get; set; }
        public bool UseDeadLetterQueue { get; set; }
        public bool UseEncryption { get; set; }
        public bool UseJournalQueue { get; set; }
        public bool UseTracing { get; set; }

        public void SetAll() => SetEvery(true);

        public void ClearAll() => SetEvery(false);

        private void SetEvery(bool value)
        {
            foreach (var p in typeof(MessagePropertyFilter).GetProperties())
                p.SetValue(this, value, null);
        }

        internal MessagePropertyFilter Clone() => (MessagePropertyFilter)MemberwiseClone();
    }

    public class MessageEnumerator : MarshalByRefObject, IEnumerator, IDisposable
    {
        private readonly MessageQueue queue;
        /// <summary>
        /// The file list is fixed when the enumerator is made, so messages sent to the queue
        /// afterwards are never returned. The framework's MessageEnumerator is a dynamic cursor
        /// that can also reach messages that arrive while it is in use.
        /// </summary>
        private readonly string[] files;
        private int index = -1;
        private Message current;

        internal MessageEnumerator(MessageQueue queue, string[] files)
        {
            this.queue = queue;
            this.files = files;
        }

        public Message Current => current ?? throw new InvalidOperationException("Cursor is not positioned on a message.");

        object IEnumerator.Current => Current;

        /// <summary>Skips messages received by someone else since the enumerator was made.</summary>
        public bool MoveNext()
        {
            while (++index < files.Length)
            {
                var data = MessageQueue.TryRead(files[index]);
                if (data != null)
                {
                    current = new Message(data, queue.MessageReadPropertyFilter);
                    return true;
                }
            }
            current = null;
            return false;
        }

        public void Reset()
        {
            index = -1;
            current = null;
        }

        public void Close() => current = null;

        public void Dispose() => Close();
    }

    public class MessageQueueEnumerator : MarshalByRefObject, IEnumerator, IDisposable
    {
        private readonly MessageQueue[] queues;
        private int index = -1;

        internal MessageQueueEnumerator(MessageQueue[] queues) { this.queues = queues; }

        public MessageQueue Current => index >= 0 && index < queues.Length ? queues[index] : throw new InvalidOperationException("Cursor is not positioned on a queue.");

        object IEnumerator.Current => Current;

        public bool MoveNext() => ++index < queues.Length;

        public void Reset() => index = -1;

        public void Close() { }

        public void Dispose() { }
    }

    public class MessageQueueCriteria
    {
        public string MachineName { get; set; }
    }

    public enum MessageQueueTransactionStatus { Aborted = 0, Committed = 1, Initialized = 2, Pending = 3 }

    /// <summary>
    /// Sends are written under a temporary name and renamed on Commit; receives are hidden under a
    /// temporary name and deleted on Commit (copied to the journal folder when one is given) or restored on Abort.
    /// </summary>
    public class MessageQueueTransaction : IDisposable
    {
        private readonly List<Tuple<string, string>> sends = new List<Tuple<string, string>>();
        private readonly List<Tuple<string, string, string>> receives = new List<Tuple<string, string, string>>();
        private readonly string id = Guid.NewGuid().ToString("N");

        public MessageQueueTransactionStatus Status { get; private set; } = MessageQueueTransactionStatus.Initialized;

        public void Begin()
        {
            if (Status == MessageQueueTransactionStatus.Pending)
                throw new InvalidOperationException("Cannot start a transaction while a different transaction is pending.");
            Status = MessageQueueTransactionStatus.Pending;
        }

        internal void AddSend(string file, byte[] data)
        {
            var temp = file + "." + id + ".tx";
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(temp, data);
            sends.Add(Tuple.Create(temp, file));
        }

        internal void AddReceive(string file, string journalDir)
        {
            var temp = file + "." + id + ".rx";
            File.Move(file, temp);
            receives.Add(Tuple.Create(temp, file, journalDir));
        }

        public void Commit()
        {
            CheckPending();
            foreach (var s in sends)
                File.Move(s.Item1, s.Item2);
            foreach (var r in receives)
            {
                if (r.Item3 != null)
                    MessageStore.WriteAtomically(Path.Combine(r.Item3, Path.GetFileName(r.Item2)), File.ReadAllBytes(r.Item1));
                File.Delete(r.Item1);
            }
            Clear(MessageQueueTransactionStatus.Committed);
        }

        public void Abort()
        {
            CheckPending();
            foreach (var s in sends)
                File.Delete(s.Item1);
            foreach (var r in receives)
                File.Move(r.Item1, r.Item2);
            Clear(MessageQueueTransactionStatus.Aborted);
        }

        private void CheckPending()
        {
            if (Status != MessageQueueTransactionStatus.Pending)
                throw new InvalidOperationException("Cannot commit or roll back a transaction that has not started.");
        }

        private void Clear(MessageQueueTransactionStatus status)
        {
            sends.Clear();
            receives.Clear();
            Status = status;
        }

        public void Dispose()
        {
            if (Status == MessageQueueTransactionStatus.Pending)
                Abort();
        }
    }

    [Serializable]
    public class MessageQueueException : ExternalException, ISerializable
    {
        private int nativeErrorCode;

        internal MessageQueueException(MessageQueueErrorCode error) : this((int)error) { }

        internal MessageQueueException(int error) : base(null, error)
        {
            nativeErrorCode = error;
        }

        protected MessageQueueException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            nativeErrorCode = info.GetInt32("NativeErrorCode");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("NativeErrorCode", nativeErrorCode);
            base.GetObjectData(info, context);
        }

        public MessageQueueErrorCode MessageQueueErrorCode => (MessageQueueErrorCode)nativeErrorCode;

        public override string Message
        {
            get
            {
                switch (MessageQueueErrorCode)
                {
                    case MessageQueueErrorCode.QueueNotFound: return "The queue does not exist or you do not have sufficient permissions to perform the operation.";
                    case MessageQueueErrorCode.QueueExists: return "A queue with the same path name already exists.";
                    case MessageQueueErrorCode.IllegalQueuePathName: return "The queue path name specified is invalid.";
                    case MessageQueueErrorCode.IllegalFormatName: return "The given format name is invalid.";
                    case MessageQueueErrorCode.IOTimeout: return "Timeout for the requested operation has expired.";
                    case MessageQueueErrorCode.UnsupportedFormatNameOperation: return "The requested operation for the specified format name is not supported.";
                    case MessageQueueErrorCode.RemoteMachineNotAvailable: return "The remote computer is not available.";
                    case MessageQueueErrorCode.AccessDenied: return "Access to Message Queuing system is denied.";
                    case MessageQueueErrorCode.UnsupportedOperation: return "The operation is not supported for a WORKGROUP installation computer.";
                    default: return "Message Queuing error 0x" + nativeErrorCode.ToString("X8") + ".";
                }
            }
        }
    }

    public enum MessageQueueErrorCode
    {
        Base = -1072824320,
        QueueNotFound = -1072824317,
        QueueExists = -1072824315,
        IllegalQueuePathName = -1072824300,
        IOTimeout = -1072824293,
        IllegalFormatName = -1072824290,
        UnsupportedFormatNameOperation = -1072824288,
        AccessDenied = -1072824283,
        TransactionUsage = -1072824240,
        RemoteMachineNotAvailable = -1072824215,
        UnsupportedOperation = -1072824214,
        MessageNotFound = -1072824184,
    }

    public enum QueueAccessMode { Receive = 1, Send = 2, SendAndReceive = 3, Peek = 32, ReceiveAndAdmin = 129, PeekAndAdmin = 160 }

    [Flags]
    public enum AcknowledgeTypes { None = 0, PositiveArrival = 1, PositiveReceive = 2, NotAcknowledgeReachQueue = 4, FullReachQueue = 5, NegativeReceive = 8, NotAcknowledgeReceive = 12, FullReceive = 14 }

    public enum Acknowledgment
    {
        None = 0, ReachQueue = 2, Receive = 0x4000, BadDestinationQueue = 0x8000, Purged = 0x8001, ReachQueueTimeout = 0x8002,
        QueueExceedMaximumSize = 0x8003, AccessDenied = 0x8004, HopCountExceeded = 0x8005, BadSignature = 0x8006, BadEncryption = 0x8007,
        CouldNotEncrypt = 0x8008, NotTransactionalQueue = 0x8009, NotTransactionalMessage = 0x800A, QueueDeleted = 0xC000, QueuePurged = 0xC001, ReceiveTimeout = 0xC002,
    }

    public enum CryptographicProviderType { None = 0, RsaFull = 1, RsqSig = 2, Dss = 3, Fortress = 4, MicrosoftExchange = 5, Ssl = 6, SttMer = 7, SttAcq = 8, SttBrnd = 9, SttRoot = 10, SttIss = 11 }

    public enum EncryptionAlgorithm { None = 0, Rc2 = 0x6602, Rc4 = 0x6801 }

    public enum EncryptionRequired { None = 0, Optional = 1, Body = 2 }

    public enum HashAlgorithm { None = 0, Md2 = 0x8001, Md4 = 0x8002, Md5 = 0x8003, Sha = 0x8004, Mac = 0x8005, Sha256 = 0x800c, Sha384 = 0x800d, Sha512 = 0x800e }

    public enum MessagePriority { Lowest = 0, VeryLow = 1, Low = 2, Normal = 3, AboveNormal = 4, High = 5, VeryHigh = 6, Highest = 7 }

    public enum MessageType { Acknowledgment = 1, Normal = 2, Report = 3 }

    public interface IMessageFormatter : ICloneable
    {
        bool CanRead(Message message);
        object Read(Message message);
        void Write(Message message, object obj);
    }

    /// <summary>Body type 768: a BinaryFormatter stream.</summary>
    public class BinaryMessageFormatter : IMessageFormatter
    {
        public bool CanRead(Message message) => message.BodyType == 768;

        public object Read(Message message)
        {
            if (!CanRead(message))
                throw new InvalidOperationException("Cannot deserialize the message passed as an argument. Cannot recognize the serialization format.");
            return new BinaryFormatter().Deserialize(message.BodyStream);
        }

        public void Write(Message message, object obj)
        {
            var ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, obj);
            message.BodyStream = ms;
            message.BodyType = 768;
        }

        public object Clone() => new BinaryMessageFormatter();
    }

    /// <summary>Body types of the COM variants: strings (BSTR/LPWSTR as UTF-16, LPSTR as ANSI) and byte arrays.</summary>
    public class ActiveXMessageFormatter : IMessageFormatter
    {
        private const int VT_BSTR = 8, VT_LPSTR = 30, VT_LPWSTR = 31, VT_UI1_ARRAY = 0x2011;

        public bool CanRead(Message message)
        {
            var type = message.BodyType;
            return type == VT_BSTR || type == VT_LPSTR || type == VT_LPWSTR || type == VT_UI1_ARRAY;
        }

        public object Read(Message message)
        {
            var bytes = Message.ReadAll(message.BodyStream);
            switch (message.BodyType)
            {
                case VT_BSTR:
                case VT_LPWSTR: return Encoding.Unicode.GetString(bytes);
                case VT_LPSTR: return Encoding.Default.GetString(bytes);
                case VT_UI1_ARRAY: return bytes;
            }
            throw new InvalidOperationException("Cannot deserialize the message passed as an argument. Cannot recognize the serialization format.");
        }

        /// <summary>
        /// Only strings and byte arrays are written, and only string and byte-array body types are
        /// read. The framework's ActiveXMessageFormatter also handles primitive types such as
        /// integers, booleans, characters, dates and decimals.
        /// </summary>
        public void Write(Message message, object obj)
        {
            if (obj is string text)
            {
                message.BodyStream = new MemoryStream(Encoding.Unicode.GetBytes(text));
                message.BodyType = VT_BSTR;
            }
            else if (obj is byte[] bytes)
            {
                message.BodyStream = new MemoryStream(bytes);
                message.BodyType = VT_UI1_ARRAY;
            }
            else
                throw new InvalidOperationException("The type " + obj?.GetType() + " is not supported.");
        }

        public object Clone() => new ActiveXMessageFormatter();
    }

    /// <summary>XML bodies read into one of the target types; with none set it refuses, as the framework's does.</summary>
    public class XmlMessageFormatter : IMessageFormatter
    {
        public XmlMessageFormatter() { }

        public XmlMessageFormatter(Type[] targetTypes) { TargetTypes = targetTypes; }

        public Type[] TargetTypes { get; set; } = new Type[0];

        private void CheckTypes()
        {
            if (TargetTypes == null || TargetTypes.Length == 0)
                throw new InvalidOperationException("Target type is not set. Set the TargetTypes or TargetTypeNames of the formatter.");
        }

        public bool CanRead(Message message)
        {
            CheckTypes();
            using (var reader = XmlReader.Create(new MemoryStream(Message.ReadAll(message.BodyStream))))
            {
                try
                {
                    foreach (var type in TargetTypes)
                        if (new XmlSerializer(type).CanDeserialize(reader))
                            return true;
                }
                catch (XmlException) { }
            }
            return false;
        }

        public object Read(Message message)
        {
            CheckTypes();
            var bytes = Message.ReadAll(message.BodyStream);
            foreach (var type in TargetTypes)
            {
                using (var reader = XmlReader.Create(new MemoryStream(bytes)))
                {
                    var serializer = new XmlSerializer(type);
                    if (serializer.CanDeserialize(reader))
                        return serializer.Deserialize(reader);
                }
            }
            throw new InvalidOperationException("Cannot deserialize the message passed as an argument. Cannot recognize the serialization format.");
        }

        public void Write(Message message, object obj)
        {
            var ms = new MemoryStream();
            new XmlSerializer(obj.GetType()).Serialize(ms, obj);
            ms.Position = 0;
            message.BodyStream = ms;
            message.BodyType = 0;
        }

        public object Clone() => new XmlMessageFormatter(TargetTypes);
    }
}
