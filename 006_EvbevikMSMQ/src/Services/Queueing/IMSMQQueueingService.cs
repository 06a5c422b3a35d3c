/*
 * Declares the queue and message operations for a machine: listing and loading queues, changing
 * queue settings, and sending, loading, deleting, moving and requeuing messages. Messages are
 * picked out by long lookup IDs rather than passed whole. Most bulk calls take an IWorker next to
 * the queue. Only the first four members carry OperationContract, so only they become operations
 * if the contract is exposed through WCF.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using MessageProxyLib.MQ;
using Evbevik.Common;
using MQExplorer.MQ;
using Evbevik.MSMQ.Projects;
using MQExplorer.Utils;

namespace Evbevik.MSMQ.Services.Queueing
{
    [ServiceContract]
    public interface IMSMQQueueingService
    {
        [OperationContract]
        MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine, IWorker worker);

        [OperationContract]
        QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, IWorker worker);

        [OperationContract]
        UserQueueDataInfo LoadProperties(UserQueueDataInfo queue);

        [OperationContract]
        void SaveProperties(QueueDataInfo queue);

        /// <summary>
        /// From here on no member is marked as an operation, so WCF sees none of these.
        /// </summary>
        int GetCount(QueueDataInfo queue);

        QueueDataInfo[] GetSubqueues(UserQueueDataInfo queue);

        string SendMessage(QueueDataInfo queue, MessageProxy message, QueueTransactionalStatus transactionalStatus);
        void SendMessages(IWorker worker, QueueDataInfo queue, MessageGroup messages, QueueTransactionalStatus transactionalStatus);

        void CreateQueue(UserQueueDataInfo queue);

        void DeleteQueue(QueueDataInfo queue);

        void PurgeQueue(QueueDataInfo queue);

        /// <summary>
        /// This overload fills a MessageGroup the caller already holds, while the one taking lookup
        /// IDs builds and returns a new group.
        /// </summary>
        void LoadFullMessages(QueueDataInfo queue, MessageGroup messages, IWorker worker);

        QueueDataInfo[] LoadQueuesForType(MSMQMachineItem machine, IWorker worker, QueueType queueType);

        MessageGroup LoadFullMessages(QueueDataInfo queue, List<long> messageLookups, IWorker worker);

        void DeleteMessage(QueueDataInfo queue, long lookupId);

        void DeleteMessages(QueueDataInfo queue, List<long> messageLookups, IWorker worker);

        /// <summary>
        /// Returns the first (oldest) message in the queue without removing the message from the queue
        /// </summary>
        MessageProxy PeekFirstMessage(QueueDataInfo queue);

        /// <summary>
        /// The caller passes the transactional status in, so the choice of transactional or plain
        /// sending is made before the call.
        /// </summary>
        void SendToBack(QueueDataInfo queue, List<long> messageLookups, QueueTransactionalStatus transactionStatus, IWorker worker);

        void MoveToSubqueue(QueueDataInfo queue, List<long> messageLookups, string subqueuePath, IWorker worker);

        /// <summary>
        /// The callback is invoked with each message together with a flag.
        /// </summary>
        void SaveFullMessages(IWorker worker, QueueDataInfo queue, MessageGroup messages, Action<IMessage, bool> onMessageLoaded);

        /// <summary>
        /// Takes the MSMQ-specific queue type rather than the general QueueDataInfo, and returns a
        /// list of queues.
        /// </summary>
        IList<QueueDataInfo> RequeueMessages(IWorker worker, MSMQQueueDataInfo queue, MessageGroup messages);
    }
}
