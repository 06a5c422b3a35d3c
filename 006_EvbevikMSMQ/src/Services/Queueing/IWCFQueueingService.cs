/*
 * Declares the WCF queueing contract a client calls on a remote machine, with GetVersion to ask
 * the service's version. Messages cross the wire as byte arrays, never as message objects, and
 * they are picked out by long lookup IDs. Unlike IMSMQQueueingService, no operation here takes an
 * IWorker, and every member is marked as an operation.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Evbevik.Common;
using Evbevik.MSMQ.Projects;

namespace Evbevik.MSMQ.Services.Queueing
{
    [ServiceContract]
    public interface IWCFQueueingService
    {
        [OperationContract]
        string GetVersion();

        [OperationContract]
        MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine);

        [OperationContract]
        QueueDataInfo[] LoadQueuesForType(MSMQMachineItem machine, QueueType queueType);

        [OperationContract]
        QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues);

        [OperationContract]
        UserQueueDataInfo LoadProperties(UserQueueDataInfo queue);

        [OperationContract]
        void SaveProperties(QueueDataInfo queue);

        /// <returns>number of messages</returns>
        [OperationContract]
        int GetCount(QueueDataInfo queue);

        [OperationContract]
        QueueDataInfo[] GetSubqueues(UserQueueDataInfo queue);

        /// <summary>
        /// The wire name "SendMessage" belongs to this overload that takes UserQueueDataInfo, so
        /// clients calling that name reach this method.
        /// </summary>
        [OperationContract(Name = "SendMessage")]
        string SendMessageDeprecated(UserQueueDataInfo queue, byte[] messageBytes);

        /// <summary>
        /// This method is exposed under the separate wire name "SendMessage2" and accepts any
        /// QueueDataInfo.
        /// </summary>
        [OperationContract(Name = "SendMessage2")]
        string SendMessage(QueueDataInfo queue, byte[] messageBytes);

        [OperationContract]
        void CreateQueue(UserQueueDataInfo queue);

        [OperationContract]
        void DeleteQueue(QueueDataInfo queue);

        [OperationContract]
        void PurgeQueue(QueueDataInfo queue);

        /// <summary>
        /// Returns one message as bytes per call, so a batch needs one call for each lookup ID.
        /// </summary>
        [OperationContract]
        byte[] LoadFullMessage(QueueDataInfo queue, long lookupId);

        [OperationContract]
        void DeleteMessage(QueueDataInfo queue, long lookupId);

        [OperationContract]
        void DeleteMessages(QueueDataInfo queue, List<long> lookupIds);

        [OperationContract]
        byte[] PeekFirstMessage(QueueDataInfo queue);

        /// <summary>
        /// As with SendMessage, the plain wire name "SendToBack" maps to this UserQueueDataInfo
        /// form, and "SendToBack2" maps to the QueueDataInfo form.
        /// </summary>
        [OperationContract(Name = "SendToBack")]
        void SendToBackDeprecated(UserQueueDataInfo queue, List<long> lookupIds);

        [OperationContract(Name = "SendToBack2")]
        void SendToBack(QueueDataInfo queue, List<long> lookupIds);

        [OperationContract]
        void MoveToSubqueue(QueueDataInfo queue, List<long> messageLookups, string subqueuePath);

        [OperationContract]
        IList<QueueDataInfo> RequeueMessages(MSMQQueueDataInfo queue, List<long> messageLookups);
    }
}
