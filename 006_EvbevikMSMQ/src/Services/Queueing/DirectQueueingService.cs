/*
 * Exposes MSMQ administration as a WCF service: it lists a machine's private, public, outgoing and
 * system queues, reads and saves their properties, and sends, deletes, moves and requeues
 * messages. Each public entry point opens an MSMQImpersonationService for a machine, builds a
 * MachineQueuesLoader or a QueueProxy, and turns the results into QueueDataInfo objects. Queue
 * properties are read by filling QueuePropertyVariants or QueueManagementPropertyVariants with
 * typed placeholder slots, passing them to MSMQProxy and reading the same slots back. The machine
 * field is the shared state: the loading methods overwrite it, and later calls impersonate against
 * whatever machine it last held and attach it to new queue objects.
 */
using Evbevik.Common;
using Evbevik.MSMQ.Contracts.Interfaces;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Utils;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.ServiceModel;
namespace Evbevik.MSMQ.Services.Queueing
{
    /// <summary>
    /// One instance serves every call, so the machine field is shared and is replaced by each
    /// call that loads a machine's queues.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class DirectQueueingService : IMSMQQueueingService, IMSMQRemoteQueueLoadingService
    {
        /// <summary>
        /// MSMQ queue property identifiers. Each is set as a placeholder slot on a
        /// QueuePropertyVariants before MSMQProxy.GetQueueProperties runs, and the same identifier
        /// reads the value back afterwards.
        /// </summary>
        private const int PROPID_Q_INSTANCE = 101;
        private const int PROPID_Q_JOURNAL = 104;
        private const int PROPID_Q_QUOTA = 105;
        private const int PROPID_Q_JOURNAL_QUOTA = 107;
        private const int PROPID_Q_LABEL = 108;
        private const int PROPID_Q_CREATE_TIME = 109;
        private const int PROPID_Q_MODIFY_TIME = 110;
        private const int PROPID_Q_AUTHENTICATE = 111;
        private const int PROPID_Q_PRIV_LEVEL = 112;
        private const int PROPID_Q_TRANSACTION = 113;

        /// <summary>
        /// MSMQ management property identifiers, used the same way with
        /// QueueManagementPropertyVariants and MSMQProxy.GetQueueManagementProperties.
        /// </summary>
        private const int PROPID_MGMT_QUEUE_MESSAGE_COUNT = 7;
        private const int PROPID_MGMT_QUEUE_USED_QUOTA = 8;
        private const int PROPID_MGMT_QUEUE_JOURNAL_MESSAGE_COUNT = 9;
        private const int PROPID_MGMT_QUEUE_JOURNAL_USED_QUOTA = 10;
        private const int PROPID_MGMT_QUEUE_STATE = 11;
        private const int PROPID_MGMT_QUEUE_EOD_NO_READ_COUNT = 19;
        private const int PROPID_MGMT_QUEUE_EOD_NO_ACK_COUNT = 20;
        private const int PROPID_MGMT_QUEUE_SUBQUEUE_NAMES = 27;

        /// <summary>
        /// Read by every method that impersonates or builds a QueueDataInfo. Because the service is
        /// a single instance, a call that does not take a machine acts on the machine from the
        /// constructor or from the most recent loading call.
        /// </summary>
        private MSMQMachineItem machine;

        public DirectQueueingService(MSMQMachineItem machine)
        {
            this.machine = machine;
        }

        #region IMSMQQueueingService

        /// <summary>
        /// Overload that runs the load on a new ForegroundWorker.
        /// </summary>
        public MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine)
        {
            return GetMachineQueues(machine, new ForegroundWorker());
        }
        public MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine, IWorker worker)
        {
            if (worker is null)
                worker = new ForegroundWorker();

            // Must be assigned before the conversions below, because GetUserQueuesDataInfo,
            // GetOutgoingQueuesDataInfo and GetSystemQueuesDataInfo stamp this.machine on every
            // item they create.
            this.machine = machine;

            // Using declarations are disposed in reverse order at the end of the method, so the
            // loader is disposed before the impersonation scope closes and all loading runs inside
            // it.
            using var imp = new MSMQImpersonationService(machine);
            using var loader = new MachineQueuesLoader(machine.MachineName, showNonWritableQueues: true);
            // Fills all four queue categories in one pass. The conversions below then query MSMQ
            // again for each user queue's counts and subqueues, which is why progress is reported
            // separately.
            loader.LoadAll(worker, null);

            worker.ReportProgress("Loading queue properties");
            var isRemote = machine.IsRemote;
            return new MSMQLoadedMachine
            {
                PrivateQueues = GetUserQueuesDataInfo(loader.PrivateQueues, isRemote ? QueueType.PrivateRemote : QueueType.Private),
                PublicQueues = GetUserQueuesDataInfo(loader.PublicQueues, QueueType.Public),
                OutgoingQueues = GetOutgoingQueuesDataInfo(loader.OutgoingQueues),
                SystemQueues = GetSystemQueuesDataInfo(loader.SystemQueues)
            };
        }

        public QueueDataInfo[] LoadQueuesForType(
            MSMQMachineItem machine,
            IWorker worker,
            QueueType queueType
        )
        {
            // Private and PrivateRemote both go to GetPrivateQueues, which picks the type again
            // from machine.IsRemote rather than from the requested value.
            switch (queueType)
            {
                case QueueType.Public:
                    return GetPublicQueues(machine);
                case QueueType.Private:
                case QueueType.PrivateRemote:
                    return GetPrivateQueues(machine);
                case QueueType.Outgoing:
                    return GetOutgoingQueues(machine);
                case QueueType.System:
                    return GetSystemQueues(machine);
            }
            // Any other QueueType yields null, not an empty array.
            return null;
        }

        #region Private/public queues

        /// <summary>
        /// Each of the four category loaders follows the same pattern: replace the machine field,
        /// impersonate, load one category with a fresh loader, then convert.
        /// </summary>
        public UserQueueDataInfo[] GetPrivateQueues(MSMQMachineItem machine)
        {
            this.machine = machine;
            using var imp = new MSMQImpersonationService(machine);
            using var loader = GetLoader(machine.MachineName);
            var queues = loader.LoadPrivateQueues();

            return GetUserQueuesDataInfo(
                queues,
                machine.IsRemote ? QueueType.PrivateRemote : QueueType.Private
            );
        }

        public UserQueueDataInfo[] GetPublicQueues(MSMQMachineItem machine)
        {
            this.machine = machine;
            using var imp = new MSMQImpersonationService(machine);
            using var loader = GetLoader(machine.MachineName);
            var queues = loader.LoadPublicQueues();

            return GetUserQueuesDataInfo(queues, QueueType.Public);
        }

        #endregion

        #region Outgoing queues

        public QueueDataInfo[] GetOutgoingQueues(MSMQMachineItem machine)
        {
            this.machine = machine;
            using var imp = new MSMQImpersonationService(machine);
            using var loader = GetLoader(machine.MachineName);
            var queueProxies = loader.LoadOutgoingQueues();

            return GetOutgoingQueuesDataInfo(queueProxies);
        }

        #endregion

        #region System queues

        public QueueDataInfo[] GetSystemQueues(MSMQMachineItem machine)
        {
            this.machine = machine;
            using var imp = new MSMQImpersonationService(machine);
            using var loader = GetLoader(machine.MachineName);
            var queueProxies = loader.LoadSystemQueues();

            return GetSystemQueuesDataInfo(queueProxies);
        }

        #endregion

        private MachineQueuesLoader GetLoader(string machineName) => new MachineQueuesLoader(machineName, showNonWritableQueues: true);

        #region Get DataInfo from message proxies

        /// <summary>
        /// Null input gives null. Otherwise the result has the same length and order as the
        /// proxies, and each element costs one management query plus one manual count per subqueue.
        /// </summary>
        private UserQueueDataInfo[] GetUserQueuesDataInfo(UserQueueProxy[] queueProxies, QueueType queueType)
        {
            if (queueProxies is null)
                return null;

            var result = new UserQueueDataInfo[queueProxies.Length];

            for (int i = 0; i < queueProxies.Length; i++)
            {
                var queueProxy = queueProxies[i];
                result[i] = GetUserQueueDataInfo(queueProxy, queueType);
            }
            return result;
        }

        private UserQueueDataInfo GetUserQueueDataInfo(UserQueueProxy queueProxy, QueueType queueType)
        {
            // The queue keeps its transactional status from the proxy and records whether MSMQ
            // allowed its properties to be read.
            var queue = new UserQueueDataInfo(
                queueProxy.Path,
                queueProxy.NativeTransactionalStatus,
                queueType,
                this.machine
            )
            {
                CanReadMSMQProperties = queueProxy.CanReadProperties
            };

            // Fills in the counts and subqueues right away, so every listed user queue arrives
            // with them populated.
            LoadBasicUserQueueProperties(queue);
            return queue;
        }

        private QueueDataInfo[] GetOutgoingQueuesDataInfo(QueueProxy[] queueProxies)
        {
            if (queueProxies is null)
                return null;

            var queues = new QueueDataInfo[queueProxies.Length];
            for (int i = 0; i < queueProxies.Length; i++)
            {
                // Each element must be an OutgoingQueueProxy, otherwise the cast throws
                // InvalidCastException and the whole conversion fails. The same holds for
                // SystemQueueProxy in GetSystemQueuesDataInfo.
                var queueProxy = (OutgoingQueueProxy)queueProxies[i];
                var queue = new OutgoingQueueDataInfo(
                    queueProxy.OutgoingQueueFormat,
                    queueProxy.MachineName,
                    this.machine,
                    queueProxy.IsLocal
                )
                {
                    Count = (long)queueProxy.Count
                };

                queues[i] = queue;
            }
            return queues;
        }

        private QueueDataInfo[] GetSystemQueuesDataInfo(QueueProxy[] queueProxies)
        {
            if (queueProxies is null)
                return null;

            var queues = new QueueDataInfo[queueProxies.Length];
            for (int i = 0; i < queueProxies.Length; i++)
            {
                var queueProxy = (SystemQueueProxy)queueProxies[i];
                var queue = new SystemQueueDataInfo(
                    queueProxy.Path,
                    queueProxy.IsJournal,
                    this.machine
                )
                {
                    Count = (long)queueProxy.Count
                };

                queues[i] = queue;
            }
            return queues;
        }
        #endregion

        #region Get queue proxy from queue info
        /// <summary>
        /// Rebuilds a live proxy from the Path stored in a QueueDataInfo by parsing it with
        /// QueueFormatParser. The subtype decides the constructor. Null gives null, and any
        /// unlisted subtype throws ApplicationException.
        /// </summary>
        public static QueueProxy GetQueueProxy(QueueDataInfo queue)
        {
            if (queue is null)
                return null;

            var pf = new QueueFormatParser(queue.Path);

            if (queue is UserQueueDataInfo)
            {
                return new UserQueueProxy(new MessageQueue(pf.PathForMessageQueueConstructor), pf.MachineName);
            }

            if (queue is JournalQueueDataInfo journal)
            {
                // A journal is reached through its parent queue: the parser is rebuilt from
                // ParentPath and the parent proxy's JournalQueueProxy is returned.
                pf = new QueueFormatParser(journal.ParentPath);
                var parent = new UserQueueProxy(new MessageQueue(pf.PathForMessageQueueConstructor), pf.MachineName);
                return parent.JournalQueueProxy;
            }

            if (queue is OutgoingQueueDataInfo)
            {
                return new OutgoingQueueProxy(new MessageQueue(pf.FullFormat, QueueAccessMode.ReceiveAndAdmin), pf.FullFormat, pf.PartialFormat, queue.Machine.MachineName, true);
            }

            if (queue is SystemQueueDataInfo sq)
            {
                return new SystemQueueProxy(new MessageQueue(pf.FullFormat, QueueAccessMode.ReceiveAndAdmin), pf.DisplayName, pf.MachineName, pf.QueueName, sq.IsJournal);
            }

            if (queue is SubQueueDataInfo subqueue)
            {
                // The parent proxy is built from the parsed path, while the subqueue's own
                // MessageQueue opens the unparsed queue.Path.
                var parent = new UserQueueProxy(new MessageQueue(pf.PathForMessageQueueConstructor), pf.MachineName);
                var subqueueName = subqueue.SubQueueName;
                return new SubQueueProxy(new MessageQueue(queue.Path), subqueueName, pf.MachineName, parent);
            }

            throw new System.ApplicationException("Unhandled type of QueueDataInfo: " + queue.GetType());
        }
        #endregion

        #region Queue properties

        /// <summary>
        /// Stops between queues when cancellation is requested, returning the same array with only
        /// the queues processed so far filled in. An exception from any queue ends the loop and
        /// propagates.
        /// </summary>
        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, IWorker worker)
        {
            using var imp = new MSMQImpersonationService(machine);

            foreach (var queue in queues)
            {
                if (worker.CancellationPending)
                    break;

                this.LoadQueueProperties(queue);
            }

            return queues;
        }

        /// <summary>
        /// Only user, outgoing and journal queues get properties here. System queues and subqueues
        /// pass through unchanged.
        /// </summary>
        private void LoadQueueProperties(QueueDataInfo queue)
        {
            if (queue is UserQueueDataInfo userQueue)
            {
                LoadFullUserQueueProperties(userQueue);
                return;
            }

            if (queue is OutgoingQueueDataInfo outgoingQueue)
            {
                LoadOutgoingQueueProperties(outgoingQueue);
                return;
            }

            if (queue is JournalQueueDataInfo journalQueue)
            {
                // A temporary parent is built so the full load can run. Assigning the journal as
                // its Journal makes the journal values (jprops) land in the caller's journal
                // object.
                var parentQueue = new UserQueueDataInfo(journalQueue.ParentPath, QueueTransactionalStatus.Unknown, QueueType.Private, this.machine);
                parentQueue.Journal = journalQueue;
                LoadFullUserQueueProperties(parentQueue);
                return;
            }
        }

        /// <summary>
        /// Impersonates against the shared machine field, not the queue's own Machine.
        /// </summary>
        public UserQueueDataInfo LoadProperties(UserQueueDataInfo queue)
        {
            using var imp = new MSMQImpersonationService(machine);
            LoadFullUserQueueProperties(queue);
            return queue;
        }

        // Called for the UI - all queues
        private void LoadBasicUserQueueProperties(UserQueueDataInfo queue)
        {
            // The path is parsed outside the try, so a malformed path throws to the caller instead
            // of zeroing the counts.
            var pf = new QueueFormatParser(queue.Path);

            try
            {
                var props = new QueueManagementPropertyVariants();
                // The zero and null values only declare the slots and their types;
                // GetQueueManagementProperties overwrites them.
                props.SetUI4(PROPID_MGMT_QUEUE_MESSAGE_COUNT, 0);
                props.SetUI4(PROPID_MGMT_QUEUE_JOURNAL_MESSAGE_COUNT, 0);
                props.SetNull(PROPID_MGMT_QUEUE_SUBQUEUE_NAMES);

                MSMQProxy.GetQueueManagementProperties(pf.MachineName, pf.CountPath, props);

                queue.Count = props.GetUI4(PROPID_MGMT_QUEUE_MESSAGE_COUNT);
                queue.Journal.Count = props.GetUI4(PROPID_MGMT_QUEUE_JOURNAL_MESSAGE_COUNT);

                var subqueueNames = props.GetStringVector(PROPID_MGMT_QUEUE_SUBQUEUE_NAMES);

                // Each subqueue name becomes a SubQueueDataInfo, and its count is read separately
                // through QueueProxy.GetCountManually.
                queue.SubQueues = subqueueNames.Select(name =>
                {
                    var subqueue = new SubQueueDataInfo(queue.Path, name, queue.QueueType, queue.Machine);

                    subqueue.Count = QueueProxy.GetCountManually(subqueue.Path);

                    return subqueue;
                }).ToArray<QueueDataInfo>();
            }
            catch
            {
                // Any failure, including a failing subqueue count, resets all three values. Counts
                // already read in the try are discarded.
                queue.Count = 0;
                queue.Journal.Count = 0;
                queue.SubQueues = new QueueDataInfo[0];
            }

            // Set on success and on failure, so after a basic load Properties holds this one
            // entry. LoadFullUserQueueProperties relies on that.
            queue.Properties["JournalCount"] = (uint)queue.Journal.Count;
        }

        // Called for properties dialog
        private void LoadFullUserQueueProperties(UserQueueDataInfo queue)
        {
            // More than one entry is taken to mean the full set was already loaded, and the call
            // returns without querying MSMQ. Only the JournalCount entry from the basic load still
            // allows the full load.
            var props = queue.Properties;
            if (props.Count > 1)
                return;
            var jprops = queue.Journal.Properties;
            var pf = new QueueFormatParser(queue.Path);

            // Private queues are queried by their partial format. Other queues open a MessageQueue
            // on the local path only to obtain its FormatName.
            var formatName = (pf.isPrivate) ? pf.PartialFormat : new MessageQueue(pf.LocalPath, QueueAccessMode.PeekAndAdmin).FormatName;

            try
            {
                var queueProps = new QueuePropertyVariants();
                queueProps.SetUI4(PROPID_Q_JOURNAL_QUOTA, 0);
                queueProps.SetUI4(PROPID_Q_QUOTA, 0);
                queueProps.SetUI1(PROPID_Q_JOURNAL, 0);
                queueProps.SetNull(PROPID_Q_LABEL);
                queueProps.SetNull(PROPID_Q_INSTANCE);
                queueProps.SetI4(PROPID_Q_CREATE_TIME, 0);
                queueProps.SetI4(PROPID_Q_MODIFY_TIME, 0);
                queueProps.SetUI1(PROPID_Q_AUTHENTICATE, 0);
                queueProps.SetUI4(PROPID_Q_PRIV_LEVEL, 0);
                queueProps.SetUI1(PROPID_Q_TRANSACTION, 0);

                MSMQProxy.GetQueueProperties(formatName, queueProps);

                // GetUI4 returns an int. Casting through uint keeps quotas above int.MaxValue
                // positive, for example -1 becomes 4294967295, and storing a long matches the
                // (long) unboxing in SaveProperties.
                jprops["MaximumJournalSize"] = props["MaximumJournalSize"] = (long)(uint)queueProps.GetUI4(PROPID_Q_JOURNAL_QUOTA);
                props["MaximumQueueSize"] = (long)(uint)queueProps.GetUI4(PROPID_Q_QUOTA);
                props["UseJournalQueue"] = queueProps.GetBool(PROPID_Q_JOURNAL);
                props["Label"] = queueProps.GetString(PROPID_Q_LABEL);
                props["Id"] = queueProps.GetGuid(PROPID_Q_INSTANCE).ToString();
                props["CreateTime"] = queueProps.GetTime(PROPID_Q_CREATE_TIME);
                props["LastModifyTime"] = queueProps.GetTime(PROPID_Q_MODIFY_TIME);
                props["Authenticate"] = queueProps.GetBool(PROPID_Q_AUTHENTICATE);
                // The raw privacy level is stored as the EncryptionRequired enum that
                // SaveProperties casts back.
                props["EncryptionRequired"] = (EncryptionRequired)queueProps.GetUI4(PROPID_Q_PRIV_LEVEL);
                // Updated only when the property read succeeds. When a remote read fails, the
                // queue keeps its previous status.
                queue.TransactionalStatus = queueProps.GetBool(PROPID_Q_TRANSACTION) ? QueueTransactionalStatus.Transactional : QueueTransactionalStatus.NonTransactional;
            }
            // MSMQ may refuse the queue properties of a remote queue (it reads none of a remote
            // private queue); its counts below still load. A local queue's failure is the caller's.
            catch when (RemoteMSMQUtil.IsRemoteMachine(pf.MachineName)) { }

            try
            {
                var managementProps = new QueueManagementPropertyVariants();
                managementProps.SetUI4(PROPID_MGMT_QUEUE_USED_QUOTA, 0);
                managementProps.SetUI4(PROPID_MGMT_QUEUE_JOURNAL_USED_QUOTA, 0);
                managementProps.SetUI4(PROPID_MGMT_QUEUE_MESSAGE_COUNT, 0);
                managementProps.SetUI4(PROPID_MGMT_QUEUE_JOURNAL_MESSAGE_COUNT, 0);
                MSMQProxy.GetQueueManagementProperties(pf.MachineName, pf.CountPath, managementProps);

                int rawSQuota = managementProps.GetUI4(PROPID_MGMT_QUEUE_USED_QUOTA);
                // Used quota comes in bytes and is shown in whole kilobytes rounded up: 1500 bytes
                // gives 1.46, stored as 2. 1024 gives 1, and 0 stays 0.
                props["MessageQuotaUsed"] = (uint)Math.Ceiling(rawSQuota / 1024D);

                int rawSJQuota = managementProps.GetUI4(PROPID_MGMT_QUEUE_JOURNAL_USED_QUOTA);
                jprops["JournalQuotaUsed"] = props["JournalQuotaUsed"] = (uint)Math.Ceiling(rawSJQuota / 1024D);

                queue.Count = managementProps.GetUI4(PROPID_MGMT_QUEUE_MESSAGE_COUNT);
                queue.Journal.Count = managementProps.GetUI4(PROPID_MGMT_QUEUE_JOURNAL_MESSAGE_COUNT);
            }
            catch
            {
                // The quota values fall back to 0, but Count and Journal.Count keep whatever they
                // held before.
                props["MessageQuotaUsed"] = jprops["JournalQuotaUsed"] = props["JournalQuotaUsed"] = 0u;
            }
        }


        private void LoadOutgoingQueueProperties(OutgoingQueueDataInfo queue)
        {
            var properties = queue.Properties;
            var pf = new QueueFormatParser(queue.Path);

            var managementProps = new QueueManagementPropertyVariants();
            managementProps.SetUI4(PROPID_MGMT_QUEUE_MESSAGE_COUNT, 0);
            managementProps.SetUI4(PROPID_MGMT_QUEUE_EOD_NO_ACK_COUNT, 0);
            managementProps.SetUI4(PROPID_MGMT_QUEUE_EOD_NO_READ_COUNT, 0);
            managementProps.SetNull(PROPID_MGMT_QUEUE_STATE);
            managementProps.SetUI4(PROPID_MGMT_QUEUE_USED_QUOTA, 0);
            // There is no try here, so a failure propagates to LoadMultiQueueProperties and stops
            // the remaining queues. The machine comes from the queue itself rather than the parsed
            // path.
            MSMQProxy.GetQueueManagementProperties(queue.MachineName, pf.CountPath, managementProps);

            queue.Count = managementProps.GetUI4(PROPID_MGMT_QUEUE_MESSAGE_COUNT);
            properties["UnacknowledgedMessagesCount"] = managementProps.GetUI4(PROPID_MGMT_QUEUE_EOD_NO_ACK_COUNT);
            properties["UnprocessedMessagesCount"] = managementProps.GetUI4(PROPID_MGMT_QUEUE_EOD_NO_READ_COUNT);
            // The state slot is declared null and read back as a string.
            properties["QueueState"] = managementProps.GetString(PROPID_MGMT_QUEUE_STATE);
            // Bytes, shown in whole kilobytes as for user queues.
            properties["MessageQuotaUsed"] = (uint)Math.Ceiling(managementProps.GetUI4(PROPID_MGMT_QUEUE_USED_QUOTA) / 1024D);
            var hops = MSMQProxy.GetNextHops(queue.MachineName, pf.CountPath);
            // Hops are joined with " | ", so two hops A and B become "A | B". A null result
            // becomes an empty string.
            properties["NextHops"] = hops != null ? string.Join(" | ", hops) : "";
        }
        #endregion

        #region Saving queue properties

        /// <summary>
        /// Expects the six entries stored by LoadFullUserQueueProperties in the same boxed types,
        /// because unboxing needs the exact type: the sizes must be long and the flags bool. Each
        /// MessageQueue setter applies its change as it runs, so a failure partway leaves the
        /// earlier settings applied.
        /// </summary>
        public void SaveProperties(QueueDataInfo queue)
        {
            var props = queue.Properties;

            var pf = new QueueFormatParser(queue.Path);
            using var imp = new MSMQImpersonationService(machine);
            using var mq = new MessageQueue(pf.PathForMessageQueueConstructor, QueueAccessMode.PeekAndAdmin);

            mq.MaximumQueueSize = (long)props["MaximumQueueSize"];
            mq.Authenticate = (bool)props["Authenticate"];
            mq.EncryptionRequired = (EncryptionRequired)props["EncryptionRequired"];
            mq.UseJournalQueue = (bool)props["UseJournalQueue"];
            mq.MaximumJournalSize = (long)props["MaximumJournalSize"];
            mq.Label = (string)props["Label"];
        }

        #endregion

        #endregion

        #region IMSMQRemoteQueueLoadingService

        public int GetCount(QueueDataInfo queue)
        {
            using var imp = new MSMQImpersonationService(machine);

            // The queue is rebuilt from its path on every call, so the count is read live from
            // MSMQ.
            var queueProxy = DirectQueueingService.GetQueueProxy(queue);
            return queueProxy.Count;
        }

        public QueueDataInfo[] GetSubqueues(UserQueueDataInfo queue)
        {
            using var imp = new MSMQImpersonationService(machine);

            // Reruns the basic load, which also refreshes the queue's counts and its JournalCount
            // entry before the subqueues are returned.
            LoadBasicUserQueueProperties(queue);
            return queue.SubQueues;
        }

        #endregion

        #region Queue actions
        public string SendMessage(QueueDataInfo queue, MessageProxy message, QueueTransactionalStatus transactionalStatus)
        {
            using var imp = new MSMQImpersonationService(machine);
            var queueProxy = GetQueueProxy(queue);

            // Unknown means the destination queue's own transactional setting decides how the
            // message is sent.
            if (transactionalStatus == QueueTransactionalStatus.Unknown)
                transactionalStatus = queueProxy.NativeTransactionalStatus;

            var mqMessage = message.Message;
            queueProxy.Send(new ForegroundWorker(), mqMessage, transactionalStatus == QueueTransactionalStatus.Transactional);
            // The message Id is read after the send.
            return mqMessage.Id;
        }

        public void SendMessages(IWorker worker, QueueDataInfo queue, MessageGroup messages, QueueTransactionalStatus transactionalStatus)
        {
            using var imp = new MSMQImpersonationService(machine);

            var queueProxy = GetQueueProxy(queue);

            if (transactionalStatus == QueueTransactionalStatus.Unknown)
                transactionalStatus = queueProxy.NativeTransactionalStatus;

            queueProxy.Send(worker, messages, transactionalStatus == QueueTransactionalStatus.Transactional);
        }

        public void CreateQueue(UserQueueDataInfo queue)
        {
            using var imp = new MSMQImpersonationService(machine);
            var pf = new QueueFormatParser(queue.Path);
            // Only an exact Transactional status creates a transactional queue; Unknown creates a
            // non-transactional one.
            MessageQueue.Create(pf.LocalPath, queue.TransactionalStatus == QueueTransactionalStatus.Transactional);
        }

        public void DeleteQueue(Common.QueueDataInfo queue)
        {
            using var imp = new MSMQImpersonationService(machine);
            var pf = new QueueFormatParser(queue.Path);
            // The parsed local path, not queue.Path, names the queue to delete.
            MessageQueue.Delete(pf.LocalPath);
        }

        public void PurgeQueue(QueueDataInfo queue)
        {
            using var imp = new MSMQImpersonationService(machine);
            var queueProxy = GetQueueProxy(queue);
            queueProxy.Purge();
        }
        #endregion

        #region MessagesControl

        /// <summary>
        /// Both LoadFullMessages overloads rebuild the queue proxy and let it load message bodies.
        /// One fills the given group, the other returns a group for the lookup ids.
        /// </summary>
        public void LoadFullMessages(QueueDataInfo queue, MessageGroup messages, IWorker worker)
        {
            using var imp = new MSMQImpersonationService(machine);
            GetQueueProxy(queue).LoadFullMessages(worker, messages, queue);
        }

        public MessageGroup LoadFullMessages(QueueDataInfo queue, List<long> messageLookupIds, IWorker worker)
        {
            using var imp = new MSMQImpersonationService(machine);
            return GetQueueProxy(queue).LoadFullMessages(worker, messageLookupIds, queue);
        }

        public void DeleteMessage(QueueDataInfo queue, long lookupId)
        {
            using var imp = new MSMQImpersonationService(machine);

            GetQueueProxy(queue).DeleteMessage(lookupId);
        }

        public void DeleteMessages(QueueDataInfo queue, List<long> messageLookups, IWorker worker)
        {
            using var imp = new MSMQImpersonationService(machine);

            GetQueueProxy(queue).Delete(worker, messageLookups);
        }

        public MessageProxy PeekFirstMessage(QueueDataInfo queue)
        {
            using var imp = new MSMQImpersonationService(machine);

            return MessageProxy.Create(GetQueueProxy(queue).PeekFirstMessage());
        }

        public void SendToBack(QueueDataInfo queue, List<long> messageLookups, QueueTransactionalStatus transactionStatus, IWorker worker)
        {
            using var imp = new MSMQImpersonationService(machine);
            var queueProxy = GetQueueProxy(queue);

            // As in SendMessage: Unknown (what the agent passes) means the queue's own setting decides.
            if (transactionStatus == QueueTransactionalStatus.Unknown)
                transactionStatus = queueProxy.NativeTransactionalStatus;

            queueProxy.SendToBack(worker, messageLookups, transactionStatus == QueueTransactionalStatus.Transactional);
        }

        public void MoveToSubqueue(QueueDataInfo queue, List<long> messageLookups, string subqueuePath, IWorker worker)
        {
            using var imp = new MSMQImpersonationService(machine);

            GetQueueProxy(queue).MoveToSubqueue(worker, messageLookups, subqueuePath);
        }

        #endregion

        #region Messages window

        public void SaveFullMessages(IWorker worker, QueueDataInfo queue, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
        {
            using var imp = new MSMQImpersonationService(machine);
            // The caller's callback is passed on as the MessageProxy-typed delegate the proxy
            // overload takes.
            GetQueueProxy(queue).LoadFullMessages(worker, messages, (Action<MessageProxy, bool>)onMessageLoaded, queue);
        }
        #endregion

        #region Requeue messages

        /// <summary>
        /// Resends each message to its recorded destination and then removes it from the source.
        /// The result lists each distinct destination path once, as a UserQueueDataInfo.
        /// </summary>
        public IList<QueueDataInfo> RequeueMessages(IWorker worker, MSMQQueueDataInfo queue, MessageGroup messages)
        {
            var destQueuesByPath = new Dictionary<string, QueueDataInfo>();

            using var imp = new MSMQImpersonationService(machine);

            var queueProxy = GetQueueProxy(queue);

            // Full messages are loaded first so that each resend carries the complete message. The
            // null is cast to select the overload that takes a callback.
            queueProxy.LoadFullMessages(worker, messages, (Action<MessageProxy, bool>)null, queue);

            foreach (MessageProxy messageProxy in messages.Messages.Cast<MessageProxy>())
            {
                // Cancellation is checked between messages. Messages already moved stay moved.
                if (worker.CancellationPending)
                    break;

                var destPath = messageProxy.DestinationQueuePath;
                var pf = new QueueFormatParser(destPath);

                var destQueue = new UserQueueProxy(new MessageQueue(pf.PathForMessageQueueConstructor), pf.MachineName);

                // The destination is recorded only the first time its path appears. A path
                // containing "private$" (case-insensitive) is typed Private, and any other is
                // typed Public.
                if (!destQueuesByPath.ContainsKey(destPath))
                {
                    var type = destPath.IndexOf("private$", StringComparison.OrdinalIgnoreCase) >= 0 ? QueueType.Private : QueueType.Public;
                    destQueuesByPath[destPath] = new UserQueueDataInfo(destQueue.Path, destQueue.NativeTransactionalStatus, type, queue.Machine);
                }

                bool isTransactionalDestinationQueue = false;
                // When the source is a system queue whose name contains "system$;dead", the send
                // is transactional only if the name also contains "deadxact". Otherwise the
                // destination queue's own status decides.
                if (queue is SystemQueueDataInfo
                    && queue.QueueName.IndexOf("system$;dead", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isTransactionalDestinationQueue = queue.QueueName.IndexOf("deadxact", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else
                {
                    isTransactionalDestinationQueue = destQueue.NativeTransactionalStatus == QueueTransactionalStatus.Transactional;
                }

                // Sending comes before deleting, so a message leaves the source only after its
                // send succeeded. A failed send throws before the delete, leaving that message in
                // place.
                destQueue.Send(worker, messageProxy.Message, isTransactionalDestinationQueue);
                queueProxy.DeleteMessage(messageProxy.LookupId);
            }

            // Holds one entry per distinct destination, in whatever order the dictionary returns
            // its values.
            return destQueuesByPath.Values.ToList();
        }
        #endregion
    }
}
