// Stands in for System.Messaging.MessageQueue of the .NET Framework: create/delete/list queues, queue properties, send, peek, receive, purge and enumerate messages over the store folder.
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.Messaging
{
    public class MessageQueue : Component
    {
        public static readonly long InfiniteQueueSize = uint.MaxValue;

        private readonly string path;
        private readonly QueueAccessMode accessMode;
        private IntPtr readHandle;

        public MessageQueue() : this(null) { }

        public MessageQueue(string path) : this(path, QueueAccessMode.SendAndReceive) { }

        public MessageQueue(string path, QueueAccessMode accessMode)
        {
            this.path = path;
            this.accessMode = accessMode;
        }

        internal QueueAddress Address => QueueAddress.Parse(path);

        public string Path => path;

        public string QueueName => Address.QueueName;

        public string MachineName => Address.MachineName;

        public string FormatName => Address.FormatName;

        public QueueAccessMode AccessMode => accessMode;

        public MessagePropertyFilter MessageReadPropertyFilter { get; set; } = new MessagePropertyFilter();

        public IMessageFormatter Formatter { get; set; } = new XmlMessageFormatter();

        #region Queue properties

        /// <summary>Meta of an existing local queue; remote or missing queues cannot be read, as with MSMQ.</summary>
        private Dictionary<string, string> Meta()
        {
            var address = Address;
            if (!address.IsLocal)
                throw new MessageQueueException(MessageQueueErrorCode.UnsupportedFormatNameOperation);
            return address.Meta ?? throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound);
        }

        private void SetMeta(string key, string value)
        {
            var meta = Meta();
            meta[key] = value;
            meta["modified"] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            MessageStore.WriteMeta(Address.QueueDir, meta);
        }

        public bool Transactional => Meta()["transactional"] == "1";

        public bool Authenticate { get => Meta()["auth"] == "1"; set => SetMeta("auth", value ? "1" : "0"); }

        public EncryptionRequired EncryptionRequired { get => (EncryptionRequired)int.Parse(Meta()["privlevel"]); set => SetMeta("privlevel", ((int)value).ToString()); }

        public string Label { get => Meta()["label"]; set => SetMeta("label", value ?? ""); }

        public long MaximumQueueSize { get => long.Parse(Meta()["quota"]); set => SetMeta("quota", CheckQuota(value)); }

        public long MaximumJournalSize { get => long.Parse(Meta()["jquota"]); set => SetMeta("jquota", CheckQuota(value)); }

        public bool UseJournalQueue { get => Meta()["journal"] == "1"; set => SetMeta("journal", value ? "1" : "0"); }

        public Guid Id => new Guid(Meta()["guid"]);

        private static string CheckQuota(long value)
        {
            if (value < 0 || value > InfiniteQueueSize)
                throw new ArgumentException("Invalid value " + value + " for MaximumQueueSize.");
            return value.ToString();
        }

        /// <summary>A native handle the mqrt stand-in understands: the message folder of this queue.</summary>
        public IntPtr ReadHandle
        {
            get
            {
                CheckAccess(QueueAccessMode.Receive | QueueAccessMode.Peek);
                if (readHandle == IntPtr.Zero)
                {
                    var address = Address;
                    if (!address.IsLocal || address.Meta == null)
                        throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound);
                    Directory.CreateDirectory(address.MessageDir);
                    readHandle = Marshal.StringToHGlobalAnsi(address.MessageDir);
                }
                return readHandle;
            }
        }

        #endregion

        #region Queue administration

        public static bool Exists(string path)
        {
            var address = QueueAddress.Parse(path);
            return address.IsLocal && address.Meta != null;
        }

        public static MessageQueue Create(string path) => Create(path, false);

        public static MessageQueue Create(string path, bool transactional)
        {
            var address = QueueAddress.Parse(path);
            if (address.IsFormatName || address.Suffix != null || address.IsSystem)
                throw new MessageQueueException(MessageQueueErrorCode.IllegalQueuePathName);
            bool isPublic = !address.Name.StartsWith("private$\\", StringComparison.OrdinalIgnoreCase);
            if (!address.IsLocal || (isPublic && Environment.GetEnvironmentVariable("MSMQ_DS_ENABLED") != "1"))
                throw new MessageQueueException(MessageQueueErrorCode.UnsupportedOperation);
            lock (typeof(MessageStore))
            {
                if (address.Meta != null)
                    throw new MessageQueueException(MessageQueueErrorCode.QueueExists);
                MessageStore.WriteMeta(address.QueueDir, MessageStore.NewMeta(address.Name, transactional));
            }
            return new MessageQueue(path);
        }

        public static void Delete(string path)
        {
            var address = QueueAddress.Parse(path);
            if (!address.IsLocal || address.IsSystem || address.Meta == null)
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound);
            Directory.Delete(address.QueueDir, true);
        }

        public static MessageQueue[] GetPrivateQueuesByMachine(string machineName) => QueuesOf(machineName, true);

        public static MessageQueue[] GetPublicQueuesByMachine(string machineName) => QueuesOf(machineName, false);

        public static MessageQueueEnumerator GetMessageQueueEnumerator(MessageQueueCriteria criteria)
            => new MessageQueueEnumerator(QueuesOf(criteria?.MachineName ?? ".", false));

        private static MessageQueue[] QueuesOf(string machineName, bool isPrivate)
        {
            // Another machine always fails here, whereas the .NET Framework asks Message Queuing
            // for that machine's queues.
            if (!MessageStore.IsLocalMachine(machineName))
                throw new MessageQueueException(MessageQueueErrorCode.RemoteMachineNotAvailable);
            return MessageStore.LocalQueueNames()
                .Where(name => !name.Equals("System$", StringComparison.OrdinalIgnoreCase)
                    && name.StartsWith("private$\\", StringComparison.OrdinalIgnoreCase) == isPrivate)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .Select(name => new MessageQueue("FormatName:DIRECT=OS:" + machineName + "\\" + name))
                .ToArray();
        }

        public void Purge()
        {
            CheckAccess(QueueAccessMode.Receive);
            foreach (var file in MessageStore.MessageFiles(ExistingMessageDir()))
                File.Delete(file);
        }

        public void Close()
        {
            if (readHandle != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(readHandle);
                readHandle = IntPtr.Zero;
            }
        }

        protected override void Dispose(bool disposing)
        {
            Close();
            base.Dispose(disposing);
        }

        #endregion

        #region Messages

        private void CheckAccess(QueueAccessMode needed)
        {
            if ((accessMode & needed) == 0)
                throw new MessageQueueException(MessageQueueErrorCode.AccessDenied);
        }

        private string ExistingMessageDir()
        {
            var address = Address;
            // A queue on another machine is read from the local folder where Send leaves its
            // outgoing messages. Peek, receive and purge therefore see only what this machine sent
            // to it, whereas the .NET Framework reaches the queue on the remote machine.
            if (!address.IsLocal && Directory.Exists(address.QueueDir))
                return address.MessageDir;
            if (!address.IsLocal)
                throw new MessageQueueException(MessageQueueErrorCode.RemoteMachineNotAvailable);
            if (address.Meta == null)
                throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound);
            return address.MessageDir;
        }

        public void Send(object obj) => Send(obj, (MessageQueueTransaction)null);

        /// <summary>
        /// Delivers as MSMQ does: a message for another machine waits in the outgoing queue; a missing
        /// queue or a transactional mismatch sends it to the dead-letter queue (deadxact for
        /// transactional messages); with UseJournalQueue a copy goes to the system journal.
        /// </summary>
        public void Send(object obj, MessageQueueTransaction transaction)
        {
            CheckAccess(QueueAccessMode.Send);
            var address = Address;
            if (address.Suffix != null || address.IsSystem)
                throw new MessageQueueException(MessageQueueErrorCode.UnsupportedFormatNameOperation);
            if (transaction != null && transaction.Status != MessageQueueTransactionStatus.Pending)
                throw new InvalidOperationException("Cannot use a transaction that is not pending.");
            var message = obj as Message;
            if (message == null)
            {
                message = new Message { Formatter = Formatter };
                Formatter.Write(message, obj);
            }

            var data = message.Snapshot();
            data.LookupId = MessageStore.NextLookupId();
            data.Id = MessageStore.MachineGuid + "\\" + data.LookupId;
            data.SentTime = data.ArrivedTime = new DateTime(DateTime.Now.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond);
            data.SourceMachine = Environment.MachineName;
            data.DestinationQueue = address.FormatName;
            data.Authenticated = data.UseAuthentication;
            data.SenderId = data.AttachSenderId ? SenderSid() : new byte[0];
            data.SenderVersion = 16;
            data.MessageType = MessageType.Normal;
            message.Data.Id = data.Id;
            message.Data.LookupId = data.LookupId;

            string dir;
            bool delivered = false;
            if (!address.IsLocal)
            {
                var meta = MessageStore.ReadMeta(address.QueueDir);
                if (meta == null)
                    MessageStore.WriteMeta(address.QueueDir, new Dictionary<string, string> { ["name"] = address.FormatName });
                dir = address.MessageDir;
            }
            else
            {
                var meta = address.Meta;
                if (meta == null)
                    data.Acknowledgment = Acknowledgment.BadDestinationQueue;
                else if ((meta["transactional"] == "1") != (transaction != null))
                    data.Acknowledgment = transaction != null ? Acknowledgment.NotTransactionalQueue : Acknowledgment.NotTransactionalMessage;
                delivered = data.Acknowledgment == Acknowledgment.None;
                if (delivered)
                    dir = address.MessageDir;
                else if (transaction != null)
                    dir = QueueAddress.Parse(".\\System$;deadxact").MessageDir;
                else if (data.UseDeadLetterQueue)
                    dir = QueueAddress.Parse(".\\System$;Deadletter").MessageDir;
                else
                    return;
            }

            var file = System.IO.Path.Combine(dir, MessageStore.FileName((int)data.Priority, data.LookupId));
            if (transaction != null)
                transaction.AddSend(file, data.ToBytes());
            else
                MessageStore.WriteAtomically(file, data.ToBytes());
            if (delivered && data.UseJournalQueue)
            {
                var journal = System.IO.Path.Combine(QueueAddress.Parse(".\\System$;Journal").MessageDir, System.IO.Path.GetFileName(file));
                if (transaction != null)
                    transaction.AddSend(journal, data.ToBytes());
                else
                    MessageStore.WriteAtomically(journal, data.ToBytes());
            }
        }

        /// <summary>The sender as a Unix-user security identifier, S-1-22-1-&lt;uid&gt;.</summary>
        private static byte[] SenderSid()
        {
            long uid = 0;
            try
            {
                var line = File.ReadAllLines("/proc/self/status").FirstOrDefault(l => l.StartsWith("Uid:"));
                if (line != null)
                    long.TryParse(line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1], out uid);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            var sid = new List<byte> { 1, 2, 0, 0, 0, 0, 0, 22 };
            sid.AddRange(BitConverter.GetBytes(1));
            sid.AddRange(BitConverter.GetBytes((uint)uid));
            return sid.ToArray();
        }

        public Message Peek() => Peek(Message.InfiniteTimeout);

        public Message Peek(TimeSpan timeout)
        {
            CheckAccess(QueueAccessMode.Peek | QueueAccessMode.Receive);
            var dir = ExistingMessageDir();
            // A negative timeout only puts the deadline in the past, so one scan runs before
            // IOTimeout. The .NET Framework rejects a negative timeout with ArgumentException.
            var deadline = DateTime.UtcNow + (timeout > TimeSpan.FromDays(3650) ? TimeSpan.FromDays(3650) : timeout);
            while (true)
            {
                foreach (var file in MessageStore.MessageFiles(dir))
                {
                    var data = TryRead(file);
                    if (data != null)
                        return new Message(data, MessageReadPropertyFilter);
                }
                if (DateTime.UtcNow >= deadline)
                    throw new MessageQueueException(MessageQueueErrorCode.IOTimeout);
                Thread.Sleep(100);
            }
        }

        internal static MessageData TryRead(string file)
        {
            try
            {
                return MessageData.FromFile(file);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        public Message PeekByLookupId(long lookupId)
        {
            CheckAccess(QueueAccessMode.Peek | QueueAccessMode.Receive);
            var data = MessageStore.FindMessage(ExistingMessageDir(), lookupId) is string file ? TryRead(file) : null;
            if (data == null)
                throw new InvalidOperationException("Message requested was not found in the queue specified.");
            return new Message(data, MessageReadPropertyFilter);
        }

        public Message ReceiveByLookupId(long lookupId) => ReceiveByLookupId(lookupId, null);

        public Message ReceiveByLookupId(long lookupId, MessageQueueTransaction transaction)
        {
            CheckAccess(QueueAccessMode.Receive);
            var file = MessageStore.FindMessage(ExistingMessageDir(), lookupId);
            var data = file == null ? null : TryRead(file);
            if (data == null)
                throw new InvalidOperationException("Message requested was not found in the queue specified.");
            var journal = JournalFolderOnReceive();
            if (transaction != null)
            {
                transaction.AddReceive(file, journal);
            }
            else
            {
                if (journal != null)
                    MessageStore.WriteAtomically(System.IO.Path.Combine(journal, System.IO.Path.GetFileName(file)), File.ReadAllBytes(file));
                File.Delete(file);
            }
            return new Message(data, MessageReadPropertyFilter);
        }

        /// <summary>Target journaling: messages received from a queue with UseJournalQueue are kept in its journal.</summary>
        private string JournalFolderOnReceive()
        {
            var address = Address;
            if (address.Suffix != null || address.IsSystem || !address.IsLocal)
                return null;
            var meta = address.Meta;
            return meta != null && meta["journal"] == "1" ? System.IO.Path.Combine(address.QueueDir, "journal") : null;
        }

        public MessageEnumerator GetMessageEnumerator2()
        {
            CheckAccess(QueueAccessMode.Peek | QueueAccessMode.Receive);
            return new MessageEnumerator(this, MessageStore.MessageFiles(ExistingMessageDir()));
        }

        #endregion
    }
}
