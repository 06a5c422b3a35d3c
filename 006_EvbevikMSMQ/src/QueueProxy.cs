/*
 * Base class wrapping one MSMQ queue, identified by a format name, for counting, peeking, loading,
 * sending, moving, deleting and purging messages. Subclasses pass system status, display name and
 * format through the constructor and may override how counts are loaded and queues opened. Each
 * operation opens a fresh MessageQueue through CreateQueue, which turns FormatName into a usable
 * format name. Bulk operations walk lookup ids or a message group, report progress to an IWorker
 * and stop when it asks to cancel. Writes can run in one MSMQ transaction through
 * PerformMqOperation.
 */
using Evbevik.Common;
using Evbevik.Common.Utils.Extensions;
using Evbevik.MSMQ.Utils;
using MQExplorer;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;

namespace Evbevik.MSMQ
{
    public abstract class QueueProxy : IDisposable
    {
        /// <summary>
        /// Cap for manual counting. Counting stops at one more than this value, so a result of 11
        /// means "more than ten".
        /// </summary>
        public const int MAX_MANUAL_COUNT = 10;

        protected string displayName;

        /// <summary>
        /// -1 marks a count not yet loaded; Count loads it lazily.
        /// </summary>
        protected int messageCount = -1;

        /// <summary>
        /// Set only when reading Transactional on the constructor's queue succeeds. It drives
        /// CanReadProperties, CanDeleteQueue and NativeTransactionalStatus.
        /// </summary>
        protected bool isLocalQueue;

        private bool isSystemQueue;

        private bool isLocalQueueTransactional;

        protected string machineName;

        protected string queueName;

        /// <summary>
        /// Usually a partial format such as "DIRECT=OS:MYPC\private$\orders"; GetAdaptedFormatName
        /// adds the prefix when a queue is opened.
        /// </summary>
        public string FormatName;

        /// <summary>
        /// The passed queue is used only to probe transactional status and is closed before the
        /// constructor returns.
        /// </summary>
        protected QueueProxy(MessageQueue queue, string displayName, bool isSystemQueue, string machineName, string queuePath, string queueFormat)
        {
            this.displayName = displayName;
            this.isSystemQueue = isSystemQueue;
            this.machineName = machineName;
            this.queueName = queuePath;
            this.FormatName = queueFormat;

            DetermineReadWrite(queue);
            queue.Close();
        }

        private void DetermineReadWrite(MessageQueue queue)
        {
            // System queues are never probed, so they stay non-local. For other queues, any
            // exception while reading Transactional is swallowed and leaves the queue marked
            // non-local.
            if (!isSystemQueue)
            {
                // work out if queue is local and is transactional 
                try
                {
                    isLocalQueueTransactional = queue.Transactional;
                    isLocalQueue = true;
                }
                catch { }
            }
        }

        public virtual bool CanReadProperties
        {
            get
            {
                return !isSystemQueue && isLocalQueue;
            }
        }

        public bool CanDeleteQueue
        {
            get
            {
                return CanReadProperties;
            }
        }

        public string Name
        {
            get { return displayName; }
        }

        /// <summary>
        /// Reads the message count as a management property through MSMQProxy using CountPath.
        /// Subclasses that override this count manually instead.
        /// </summary>
        public virtual void LoadCount()
        {
            this.messageCount = (int)MSMQProxy.GetQueueUintInformation(machineName, CountPath, MSMQProxy.PROPID_MGMT_QUEUE_MESSAGE_COUNT);
        }

        public void LoadCountManually()
        {
            this.messageCount = GetCountManually(FormatName);
        }

        /// <summary>
        /// Counts by enumerating without reading any message properties, stopping after
        /// MAX_MANUAL_COUNT + 1, so a queue with 25 messages yields 11. Any failure, including a
        /// bad format, yields 0.
        /// </summary>
        public static int GetCountManually(string format)
        {
            int count = 0;
            try
            {
                format = GetAdaptedFormatName(format);
                var queue = new MessageQueue(format, QueueAccessMode.Peek);
                queue.MessageReadPropertyFilter.ClearAll();
                using (var mEnum = queue.GetMessageEnumerator2())
                {
                    while (mEnum.MoveNext())
                    {
                        count++;
                        if (count > MAX_MANUAL_COUNT)
                        {
                            break;
                        }
                    }
                    mEnum.Close();
                }
            }
            catch
            {
                count = 0;
            }
            return count;
        }

        /// <summary>
        /// Enumerates without reading properties and returns true as soon as the count passes the
        /// threshold. With a threshold of 3 the fourth message returns true, and a threshold of 0
        /// is true for any non-empty queue. Unlike GetCountManually, errors propagate to the
        /// caller.
        /// </summary>
        public bool IsCountBiggerThan(uint countTreshold)
        {
            var queue = CreateQueue(QueueAccessMode.Peek);
            queue.MessageReadPropertyFilter.ClearAll();
            int count = 0;
            using (var mEnum = queue.GetMessageEnumerator2())
            {
                while (mEnum.MoveNext())
                {
                    count++;
                    if (count > countTreshold)
                    {
                        return true;
                    }
                }
                mEnum.Close();
            }
            return false;
        }

        public bool IsCountBiggerThanWithFilter(uint countTreshold, Func<Message, bool> filteringFunction)
        {
            var queue = CreateQueue(QueueAccessMode.Peek);
            // All properties are read because the filter function inspects each message; only
            // messages it accepts count toward the threshold.
            queue.MessageReadPropertyFilter.SetAll();
            int count = 0;
            using (var mEnum = queue.GetMessageEnumerator2())
            {
                while (mEnum.MoveNext())
                {
                    var message = mEnum.Current;
                    if (filteringFunction(message))
                    {
                        count++;
                        if (count > countTreshold)
                        {
                            return true;
                        }
                    }
                }
                mEnum.Close();
            }
            return false;
        }

        /// <summary>
        /// Loads on first read. If LoadCount leaves -1, every later read tries again and returns
        /// -1.
        /// </summary>
        public int Count
        {
            get
            {
                if (this.messageCount == -1)
                {
                    LoadCount();
                }
                return this.messageCount;
            }
        }

        public virtual string NameWithCount
        {
            get
            {
                // E.g. "orders (5)"; reading this can trigger a count load.
                return displayName + " (" + Count.ToString() + ")";
            }
        }

        /// <summary>
        /// Equals and GetHashCode rest on this value, so two proxies with the same machine and
        /// queue names are equal whatever their subclass.
        /// </summary>
        public string Path
        {
            get
            {
                return machineName + "\\" + queueName;
            }
        }

        /// <summary>
        /// E.g. "Queue=DIRECT=OS:MYPC\private$\orders", built from the machine and queue names
        /// rather than from FormatName.
        /// </summary>
        protected virtual string CountPath
        {
            get
            {
                QueueFormatParser p = new QueueFormatParser(machineName, queueName);
                return "Queue=" + p.PartialFormat;
            }
        }

        /// <summary>
        /// Runs as one operation, so with useTransaction the message commits or aborts as a unit.
        /// </summary>
        public void Send(IWorker worker, Message message, bool useTransaction)
        {
            this.PerformMqOperation(worker, Send, new MqOperationDetails(message), useTransaction);
        }

        /// <summary>
        /// The whole group goes into a single transaction when one is requested, so an error on any
        /// message also aborts the ones sent before it.
        /// </summary>
        public void Send(IWorker worker, MessageGroup messages, bool useTransaction)
        {
            this.PerformMqOperation(worker, Send, new MqOperationDetails(messages), useTransaction);
        }

        private delegate void MqOperation(MqOperationDetails operationDetails, MessageQueueTransaction transaction, IWorker worker); 

        /// <summary>
        /// Opens the sending queue once for the whole operation. A single Message takes precedence;
        /// otherwise the group is sent in order.
        /// </summary>
        private void Send(MqOperationDetails details, MessageQueueTransaction transaction, IWorker worker)
        {
            using (var sendingQueue = this.CreateSendingQueue())
            {
                if (details.Message != null)
                {
                    Send(sendingQueue, details.Message, transaction);
                }
                else
                {
                    uint counter = 0;
                    uint total = (uint)details.Group.Count;
                    foreach (MQExplorer.MQ.MessageProxy m in details.Group.Messages)
                    {
                        // Cancelling returns normally, so PerformMqOperation commits the messages
                        // already sent.
                        if (worker.CancellationPending)
                        {
                            return;
                        }
                        // Each message is disposed after sending. Progress reports how many were
                        // sent before this one.
                        using (var msg = m.Message)
                        {
                            worker.ReportProgress("Sending message", counter, total);
                            Send(sendingQueue, msg, transaction);
                        }
                        counter++;
                    }
                }
            }
        }

        /// <summary>
        /// Applies the minimum lifetimes and authentication, then sends inside the transaction when
        /// one is given.
        /// </summary>
        private void Send(MessageQueue sendingQueue, Message message, MessageQueueTransaction transaction)
        {
            // For some reason it says that it times out if it has query time out of less then 60 secs
            if (message.TimeToReachQueue.TotalSeconds < 60)
            {
                // E.g. a 30-second limit is raised to one minute; longer limits are kept as they
                // are.
                message.TimeToReachQueue = new TimeSpan(0, 1, 0);
            }
            if (message.TimeToBeReceived.TotalSeconds < 60)
            {
                message.TimeToBeReceived = new TimeSpan(0, 1, 0);
            }
            // Any exception while reading Authenticate is ignored, and the message is then sent
            // unchanged.
            try
            {
                // Avoid this error: Authenticated message cannot fit into the queue. Maximum authenticated message size is 4194304 bytes
                if (sendingQueue.Authenticate)
                {
                    message.UseAuthentication = true;
                }
            }
            catch (Exception)
            {
            }
            if (transaction != null)
            {
                sendingQueue.Send(message, transaction);
            }
            else
            {
                sendingQueue.Send(message);
            }
        }

        /// <summary>
        /// Unknown for system queues and for queues whose Transactional property could not be read.
        /// </summary>
        public QueueTransactionalStatus NativeTransactionalStatus
        {
            get
            {
                if (isLocalQueue)
                {
                    // native transactional status
                    if (!isLocalQueueTransactional)
                    {
                        return QueueTransactionalStatus.NonTransactional;
                    }
                    else
                    {
                        return QueueTransactionalStatus.Transactional;
                    }
                }

                return QueueTransactionalStatus.Unknown;
            }
        }

        /// <summary>
        /// Peek with no timeout waits until a message arrives. The returned message is handed back
        /// after the queue is disposed.
        /// </summary>
        public Message PeekFirstMessage()
        {
            using (MessageQueue queue = CreateQueue(QueueAccessMode.Receive))
            {
                queue.MessageReadPropertyFilter.SetAll();
                return queue.Peek();
            }
        }

        /// <summary>
        /// Moves each message to the end of this same queue: it sends a full copy through the
        /// sending queue, then receives the original by lookup id. Each message gets its own
        /// transaction when one is requested, so a cancel or failure keeps the earlier moves.
        /// </summary>
        public void SendToBack(IWorker worker, List<long> lookups, bool useTransaction)
        {
            using (MessageQueue queue = CreateQueue(QueueAccessMode.SendAndReceive))
            {
                using (MessageQueue sendingQueue = CreateSendingQueue())
                {
                    int counter = 0;
                    foreach (long lookupId in lookups)
                    {
                        // Progress is reported before the cancellation check and counts messages
                        // already handled.
                        worker.ReportProgress("Moving message " + counter);
                        counter++;
                        if (worker.CancellationPending)
                        {
                            return;
                        }
                        long lookupIdToSend = lookupId;
                        this.PerformMqOperation((transaction) =>
                        {
                            queue.MessageReadPropertyFilter.SetAll();
                            var message = queue.PeekByLookupId(lookupIdToSend);
                            // The copy is sent before the original is removed, so without a
                            // transaction a failure between the two leaves both messages rather
                            // than neither.
                            Send(sendingQueue, message, transaction);
                            // Properties are cleared so the receive that removes the original
                            // reads nothing back.
                            queue.MessageReadPropertyFilter.ClearAll();
                            if (transaction != null)
                            {
                                queue.ReceiveByLookupId(lookupIdToSend, transaction);
                            }
                            else
                            {
                                queue.ReceiveByLookupId(lookupIdToSend);
                            }
                        }, useTransaction);
                    }
                }
            }
        }

        /// <summary>
        /// Progress reports the number already moved; MSMQProxy.MoveToSubQueue performs each move
        /// by lookup id.
        /// </summary>
        public void MoveToSubqueue(IWorker worker, List<long> messageLookups, string subqueuePath)
        {
            var queue = CreateQueue(QueueAccessMode.Receive);
            uint count = 0;
            foreach (long lookupId in messageLookups)
            {
                if (worker.CancellationPending)
                {
                    return;
                }
                worker.ReportProgress("Moving to subqueue", count, (uint)messageLookups.Count);
                count++;
                MSMQProxy.MoveToSubQueue(queue, subqueuePath, lookupId, false);
            }
        }

        /// <summary>
        /// Chooses how much of each message to read. BodyText or a field with a non-None
        /// DisplayableFieldType sets fullBodyNeeded, while BodySize only asks for all properties;
        /// fields Label and BodySize therefore return true with fullBodyNeeded false. Otherwise
        /// only Id, Label, LookupId, SenderId and whatever each MSMQMessageField requests are read,
        /// and the result is false.
        /// </summary>
        public bool InitMessagePropertyReadFilter(MessageQueue queue, List<DisplayableField> messageFields, out bool fullBodyNeeded)
        {
            fullBodyNeeded = false;
            bool filterNeeded = false;

            foreach (DisplayableField messageField in messageFields)
            {
                if (messageField.PropertyName == "BodyText" || messageField.DisplayableFieldType != DisplayableFieldType.None)
                {
                    fullBodyNeeded = true;
                    filterNeeded = true;
                }
                if (messageField.PropertyName == "BodySize")
                {
                    filterNeeded = true;
                }
            }

            if (filterNeeded)
            {
                queue.MessageReadPropertyFilter.SetAll();
                return true;
            }

            queue.MessageReadPropertyFilter.ClearAll();
            queue.MessageReadPropertyFilter.Id = true;
            queue.MessageReadPropertyFilter.Label = true;
            queue.MessageReadPropertyFilter.LookupId = true;
            queue.MessageReadPropertyFilter.SenderId = true;

            foreach (MSMQMessageField messageField in messageFields.OfType<MSMQMessageField>())
            {
                messageField.SetPropertyFilter(queue.MessageReadPropertyFilter);
            }

            return false;
        }

        /// <summary>
        /// Deletes by receiving each lookup id with no properties read and outside any transaction.
        /// Progress counts only successful receives, and any exception other than
        /// InvalidOperationException stops the loop and propagates.
        /// </summary>
        public void Delete(IWorker worker, List<long> messageLookups)
        {
            using (var queue = this.CreateQueue(QueueAccessMode.Receive))
            {
                queue.MessageReadPropertyFilter.ClearAll();
                uint counter = 0;
                uint total = (uint)messageLookups.Count;
                foreach (long lookupId in messageLookups)
                {
                    if (worker.CancellationPending)
                    {
                        return;
                    }
                    try
                    {
                        queue.ReceiveByLookupId(lookupId);
                        counter++;
                        worker.ReportProgress("Deleting message", counter, total);
                    }
                    catch (InvalidOperationException)
                    {
                        // invalid operation can occur if message has already been deleted 
                    }
                }
            }
        }

        public void DeleteMessage(long lookupId)
        {
            // Single-id form of Delete, using a ForegroundWorker as the worker.
            Delete(new ForegroundWorker(), new List<long> { lookupId });
        }

        /// <summary>
        /// Peeks with all properties and maps them into a new MessageProxy marked as fully loaded.
        /// </summary>
        public MessageProxy LoadFullMessage(long lookupId, QueueDataInfo qdi)
        {
            using (var queue = this.CreateQueue(QueueAccessMode.Peek))
            {
                queue.MessageReadPropertyFilter.SetAll();
                var msg = queue.PeekByLookupId(lookupId);
                var messageProxy = new MessageProxy();
                var mapper = new MessageProxyMapper(messageProxy);
                mapper.InitObjectFromMessage(msg, null, queue.MessageReadPropertyFilter, qdi);
                messageProxy.AllFieldsLoaded = true;
                return messageProxy;
            }
        }

        public void LoadFullMessages(IWorker progressReporting, MessageGroup messages, QueueDataInfo qdi)
        {
            this.LoadFullMessages(progressReporting, messages, null, qdi);
        }

        /// <summary>
        /// Proxies already marked fully loaded are not peeked again but still reach
        /// onMessageLoaded, and the flag tells the callback which case it got. Progress counts both
        /// kinds.
        /// </summary>
        public void LoadFullMessages(IWorker worker, MessageGroup messages, Action<MessageProxy, bool> onMessageLoaded, QueueDataInfo qdi)
        {
            uint total = (uint)messages.Count;
            uint counter = 0;
            using (var queue = this.CreateQueue(QueueAccessMode.Peek))
            {
                queue.MessageReadPropertyFilter.SetAll();
                foreach (MQExplorer.MQ.MessageProxy proxy in messages.Messages)
                {
                    if (worker.CancellationPending)
                    {
                        return;
                    }
                    var wasAlreadyLoaded = proxy.AllFieldsLoaded;
                    if (!wasAlreadyLoaded)
                    {
                        var msg = queue.PeekByLookupId(proxy.LookupId);
                        var mapper = new MessageProxyMapper(proxy);
                        mapper.InitObjectFromMessage(msg, null, queue.MessageReadPropertyFilter, qdi);
                        proxy.AllFieldsLoaded = true;
                    }
                    if (onMessageLoaded != null)
                    {
                        onMessageLoaded(proxy, wasAlreadyLoaded);
                    }
                    counter++;
                    worker.ReportProgress("Loading full message", counter, total);
                }
            }
        }

        /// <summary>
        /// Builds a new group. Cancelling stops the loop and returns the messages loaded so far.
        /// </summary>
        public MessageGroup LoadFullMessages(IWorker worker, List<long> messageLookupIds, QueueDataInfo qdi)
        {
            uint total = (uint)messageLookupIds.Count;
            uint counter = 0;
            MessageGroup mg = new MessageGroup();
            using (var queue = this.CreateQueue(QueueAccessMode.Peek))
            {
                queue.MessageReadPropertyFilter.SetAll();
                foreach (long lookupId in messageLookupIds)
                {
                    if (worker.CancellationPending)
                    {
                        break;
                    }
                    var msg = queue.PeekByLookupId(lookupId);
                    var proxy = new MessageProxy();
                    var mapper = new MessageProxyMapper(proxy);
                    mapper.InitObjectFromMessage(msg, null, queue.MessageReadPropertyFilter, qdi);
                    proxy.AllFieldsLoaded = true;
                    mg.Messages.Add(proxy);
                    counter++;
                    worker.ReportProgress("Loading full message", counter, total);
                }
            }
            return mg;
        }

        /// <summary>
        /// Commits only after the operation returns. Any exception aborts the transaction and is
        /// rethrown with its original stack.
        /// </summary>
        private void PerformMqOperation(IWorker worker, MqOperation mqOperation, MqOperationDetails operationsDetails, bool useTransaction)
        {
            MessageQueueTransaction transaction = null;
            if (useTransaction)
            {
                transaction = new MessageQueueTransaction();
                transaction.Begin();
            }
            try
            {
                mqOperation(operationsDetails, transaction, worker);

                if (transaction != null)
                {
                    transaction.Commit();
                }
            }
            catch
            {
                if (transaction != null)
                {
                    transaction.Abort();
                }
                throw;
            }
        }

        /// <summary>
        /// Same commit-or-abort pattern for operations that need only the transaction.
        /// </summary>
        private void PerformMqOperation(Action<MessageQueueTransaction> mqOperation, bool useTransaction)
        {
            MessageQueueTransaction transaction = null;
            if (useTransaction)
            {
                transaction = new MessageQueueTransaction();
                transaction.Begin();
            }
            try
            {
                mqOperation(transaction);

                if (transaction != null)
                {
                    transaction.Commit();
                }
            }
            catch
            {
                if (transaction != null)
                {
                    transaction.Abort();
                }
                throw;
            }
        }

        /// <summary>
        /// False for every subclass that passes isSystemQueue as true, which includes the journal,
        /// system and subqueue proxies.
        /// </summary>
        public virtual bool CanWrite
        {
            get { return !isSystemQueue; }
        }

        public virtual bool CanRead
        {
            get { return true; }
        }

        public void ResetPermissions()
        {
        }

        public virtual MessageQueue CreateQueue(QueueAccessMode accessMode)
        {
            return new MessageQueue(GetAdaptedFormatName(FormatName), accessMode);
        }

        /// <summary>
        /// Normalises a format for the MessageQueue constructor. A value starting with "DIRECT"
        /// gets the "FormatName:" prefix, an existing prefix is kept, and anything else is treated
        /// as an OS direct path. Then "localhost" in the text before the first backslash is
        /// replaced, case-insensitively, by this machine's name, so queue names containing
        /// "localhost" are left alone.
        /// </summary>
        private static string GetAdaptedFormatName(string FormatName)
        {
            var adaptedFormatName = FormatName;
            if (adaptedFormatName.StartsWith("DIRECT", StringComparison.InvariantCultureIgnoreCase))
            {
                adaptedFormatName = "FormatName:" + FormatName;
            }
            else if (!adaptedFormatName.StartsWith("FormatName:", StringComparison.InvariantCultureIgnoreCase))
            {
                adaptedFormatName = "FormatName:DIRECT=OS:" + FormatName;
            }

            var bits = adaptedFormatName.Split(new char[] { '\\' });
            if (bits[0].IndexOf("localhost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                bits[0] = System.Text.RegularExpressions.Regex.Replace(bits[0], "localhost", Environment.MachineName, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                adaptedFormatName = string.Join("\\", bits);
            }
            return adaptedFormatName;
        }

        /// <summary>
        /// Overridable; both Send paths and SendToBack send through the queue this returns.
        /// </summary>
        protected virtual MessageQueue CreateSendingQueue()
        {
            return CreateQueue(QueueAccessMode.Send);
        }

        /// <summary>
        /// Opens the queue with send-and-receive access for the purge and disposes it afterwards.
        /// </summary>
        public void Purge()
        {
            using (MessageQueue queue = CreateQueue(QueueAccessMode.SendAndReceive))
            {
                queue.Purge();
            }
        }

        public override bool Equals(object obj)
        {
            var queue = obj as QueueProxy;
            return queue != null && queue.Path == this.Path;
        }

        public override int GetHashCode()
        {
            return this.Path.GetHashCode();
        }

        public virtual void Dispose()
        {
        }

        public string MachineName
        {
            get { return machineName; }
        }
    }
}
