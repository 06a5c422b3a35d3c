/*
 * Server side of the remote queue operations: a WCF service that RemoteQueueingService calls and
 * that forwards each request to local MSMQ. Requests go through one shared DirectQueueingService
 * or through the per-queue proxy from DirectQueueingService.GetQueueProxy. With
 * InstanceContextMode.Single, one instance, and so one DirectQueueingService, serves every client.
 * Messages arrive and leave as byte arrays made by GetSerializedObject and read with
 * MessageProxy.CreateFromBytes. A new ForegroundWorker is passed wherever an IWorker is required.
 */
using System.Collections.Generic;
using System.ServiceModel;
using Evbevik.Common;
using Evbevik.MSMQ.Projects;
using MQExplorer.MQ;
using MQExplorer.Utils;

namespace Evbevik.MSMQ.Services.Queueing
{
  [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.Single,
    IncludeExceptionDetailInFaults = true)]
  public class WCFQueueingService : System.MarshalByRefObject, IWCFQueueingService
  {
    /// <summary>
    /// Created once for the service's lifetime and bound to localhost with the current-user
    /// connection type.
    /// </summary>
    private DirectQueueingService directService =
      new DirectQueueingService(new MSMQMachineItem
        { MachineName = "localhost", ConnectionType = MSMQConnectionType.MSMQCurrentUser });

    /// <summary>
    /// This must not fall below RemoteQueueingService.SupportedProxyVersion, or clients reject this
    /// server when listing machine queues.
    /// </summary>
    public string GetVersion()
    {
      return "5.0.38";
    }

    public MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine)
    {
      // Passes a null worker, unlike the other calls, which pass a ForegroundWorker.
      return this.directService.GetMachineQueues(machine, null);
    }

    public QueueDataInfo[] LoadQueuesForType(MSMQMachineItem machine, QueueType queueType)
    {
      return this.directService.LoadQueuesForType(machine, new ForegroundWorker(), queueType);
    }

    public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues)
    {
      return this.directService.LoadMultiQueueProperties(queues, new ForegroundWorker());
    }

    public UserQueueDataInfo LoadProperties(UserQueueDataInfo queue)
    {
      return this.directService.LoadProperties(queue);
    }

    public void SaveProperties(QueueDataInfo queue)
    {
      this.directService.SaveProperties(queue);
    }

    public int GetCount(QueueDataInfo queue)
    {
      return this.directService.GetCount(queue);
    }

    public QueueDataInfo[] GetSubqueues(UserQueueDataInfo queue)
    {
      return this.directService.GetSubqueues(queue);
    }

    /// <summary>
    /// Deprecated entry points forward to the same code as their current counterparts, so both
    /// behave alike.
    /// </summary>
    public string SendMessageDeprecated(UserQueueDataInfo queue, byte[] messageBytes)
    {
      return this.SendMessage(queue, messageBytes);
    }

    /// <summary>
    /// The wire contract carries no transactional status, so sends use Unknown.
    /// </summary>
    public string SendMessage(QueueDataInfo queue, byte[] messageBytes)
    {
      var message = MessageProxy.CreateFromBytes(messageBytes);
      return this.directService.SendMessage(queue, message, QueueTransactionalStatus.Unknown);
    }

    public void CreateQueue(UserQueueDataInfo queue)
    {
      this.directService.CreateQueue(queue);
    }

    public void DeleteQueue(QueueDataInfo queue)
    {
      this.directService.DeleteQueue(queue);
    }

    public void PurgeQueue(QueueDataInfo queue)
    {
      this.directService.PurgeQueue(queue);
    }

    /// <summary>
    /// Single-message operations here go straight to the queue's proxy rather than through the
    /// shared DirectQueueingService.
    /// </summary>
    public byte[] LoadFullMessage(QueueDataInfo queue, long lookupId)
    {
      return DirectQueueingService.GetQueueProxy(queue).LoadFullMessage(lookupId, queue).GetSerializedObject();
    }

    public void DeleteMessage(QueueDataInfo queue, long lookupId)
    {
      DirectQueueingService.GetQueueProxy(queue).DeleteMessage(lookupId);
    }

    public void DeleteMessages(QueueDataInfo queue, List<long> lookupIds)
    {
      DirectQueueingService.GetQueueProxy(queue).Delete(new ForegroundWorker(), lookupIds);
    }

    public byte[] PeekFirstMessage(QueueDataInfo queue)
    {
      return MessageProxy.Create(DirectQueueingService.GetQueueProxy(queue).PeekFirstMessage()).GetSerializedObject();
    }

    public void SendToBackDeprecated(UserQueueDataInfo queue, List<long> lookupIds)
    {
      this.directService.SendToBack(queue, lookupIds, QueueTransactionalStatus.Unknown, new ForegroundWorker());
    }

    public void SendToBack(QueueDataInfo queue, List<long> lookupIds)
    {
      this.directService.SendToBack(queue, lookupIds, QueueTransactionalStatus.Unknown, new ForegroundWorker());
    }

    public void MoveToSubqueue(QueueDataInfo queue, List<long> messageLookups, string subqueuePath)
    {
      DirectQueueingService.GetQueueProxy(queue)
        .MoveToSubqueue(new ForegroundWorker(), messageLookups, subqueuePath);
    }

    /// <summary>
    /// Rebuilds the full messages from their lookup ids on this side, then requeues them through
    /// the shared service and returns the destination queues.
    /// </summary>
    public IList<QueueDataInfo> RequeueMessages(MSMQQueueDataInfo queue, List<long> messageLookups)
    {
      var messages = DirectQueueingService.GetQueueProxy(queue)
        .LoadFullMessages(new ForegroundWorker(), messageLookups, queue);
      return this.directService.RequeueMessages(new ForegroundWorker(), queue, messages);
    }
  }
}
