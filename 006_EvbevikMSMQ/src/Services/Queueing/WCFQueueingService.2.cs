/*
 * WCF endpoint of the queue proxy on the MSMQ machine, which carries out requests from
 * RemoteQueueingService against its local queues. Messages cross the wire as serialized bytes.
 * Incoming bytes are rebuilt with MessageProxy.CreateFromBytes, and outgoing messages are turned
 * into bytes with GetSerializedObject. Most calls delegate to one DirectQueueingService.
 * Message-level calls instead get a queue proxy for the given queue and act on it directly.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Utils;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Evbevik.Common;

namespace Evbevik.MSMQ.Services.Queueing
{
    /// <summary>
    /// Single instance mode means one object, and so one directService, serves every client and
    /// every call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class WCFQueueingService : MarshalByRefObject, IWCFQueueingService
    {
        /// <summary>
        /// The wrapped service is built for localhost with the current-user connection type.
        /// </summary>
        private DirectQueueingService directService = new DirectQueueingService(new MSMQMachineItem { MachineName = "localhost", ConnectionType = MSMQConnectionType.MSMQCurrentUser });

        public string GetVersion()
        {
            // Clients compare this string with their SupportedProxyVersion and refuse anything
            // lower, so "5.0.37" would fail there.
            return "5.0.38"; 
        }

        public MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine)
        {
            return directService.GetMachineQueues(machine, null);
        }

        public QueueDataInfo[] LoadQueuesForType(MSMQMachineItem machine, QueueType queueType)
        {
            return directService.LoadQueuesForType(machine, new ForegroundWorker(), queueType);
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues)
        {
            return directService.LoadMultiQueueProperties(queues, new ForegroundWorker());
        }

        public UserQueueDataInfo LoadProperties(UserQueueDataInfo queue)
        {
            return directService.LoadProperties(queue);
        }

        public void SaveProperties(QueueDataInfo queue)
        {
            directService.SaveProperties(queue);
        }

        public int GetCount(QueueDataInfo queue)
        {
            return directService.GetCount(queue);
        }

        public QueueDataInfo[] GetSubqueues(UserQueueDataInfo queue)
        {
            return directService.GetSubqueues(queue);
        }

        public string SendMessageDeprecated(UserQueueDataInfo queue, byte[] messageBytes)
        {
            // Forwards to SendMessage, so both operations behave the same.
            return SendMessage(queue, messageBytes);
        }

        public string SendMessage(QueueDataInfo queue, byte[] messageBytes)
        {
            var message = MessageProxy.CreateFromBytes(messageBytes);
            // The client sends no transactional status, so Unknown is passed.
            return directService.SendMessage(queue, message, QueueTransactionalStatus.Unknown);
        }

        public void CreateQueue(UserQueueDataInfo queue)
        {
            directService.CreateQueue(queue);
        }

        public void DeleteQueue(QueueDataInfo queue)
        {
            directService.DeleteQueue(queue);
        }

        public void PurgeQueue(QueueDataInfo queue)
        {
            directService.PurgeQueue(queue);
        }

        public byte[] LoadFullMessage(QueueDataInfo queue, long lookupId)
        {
            var queueProxy = DirectQueueingService.GetQueueProxy(queue);
            // The loaded message goes back as serialized bytes, and the client rebuilds it with
            // CreateFromBytes.
            return queueProxy.LoadFullMessage(lookupId, queue).GetSerializedObject();
        }

        public void DeleteMessage(QueueDataInfo queue, long lookupId)
        {
            var queueProxy = DirectQueueingService.GetQueueProxy(queue);
            queueProxy.DeleteMessage(lookupId);
        }

        public void DeleteMessages(QueueDataInfo queue, List<long> lookupIds)
        {
            var queueProxy = DirectQueueingService.GetQueueProxy(queue);
            queueProxy.Delete(new ForegroundWorker(), lookupIds);
        }

        public byte[] PeekFirstMessage(QueueDataInfo queue)
        {
            var queueProxy = DirectQueueingService.GetQueueProxy(queue);
            return MessageProxy.Create(queueProxy.PeekFirstMessage()).GetSerializedObject();
        }

        public void SendToBackDeprecated(UserQueueDataInfo queue, List<long> lookupIds)
        {
            // Behaves the same as SendToBack, but takes a UserQueueDataInfo.
            directService.SendToBack(queue, lookupIds, QueueTransactionalStatus.Unknown, new ForegroundWorker());
        }

        public void SendToBack(QueueDataInfo queue, List<long> lookupIds)
        {
            directService.SendToBack(queue, lookupIds, QueueTransactionalStatus.Unknown, new ForegroundWorker());
        }

        public void MoveToSubqueue(QueueDataInfo queue, List<long> messageLookups, string subqueuePath)
        {
            var queueProxy = DirectQueueingService.GetQueueProxy(queue);
            queueProxy.MoveToSubqueue(new ForegroundWorker(), messageLookups, subqueuePath);
        }

        public IList<QueueDataInfo> RequeueMessages(MSMQQueueDataInfo queue, List<long> messageLookups)
        {
            var queueProxy = DirectQueueingService.GetQueueProxy(queue);
            // The client sends only lookup ids, so the full messages are reloaded from the local
            // queue before requeuing.
            var messages = queueProxy.LoadFullMessages(new ForegroundWorker(), messageLookups, queue);
            return directService.RequeueMessages(new ForegroundWorker(), queue, messages);
        }
    }
}
