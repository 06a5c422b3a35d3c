/*
 * Client-side queue operations for a machine reached through a remote QueueProxy over WCF. Each
 * method opens its own QueueingServiceWCFProxy at the queueing address of the constructor's
 * machine, makes its calls and disposes the proxy with using. Results come out of the InvokeAction
 * lambdas through captured locals. Messages cross as serialized bytes and are rebuilt with
 * MessageProxy.CreateFromBytes, and returned queues are re-pointed at this machine item through
 * SetMachine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ServiceModel;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Utils;
using MessageProxyLib.MQ;
using MQExplorer.MQ;
using MQExplorer.Utils;

namespace Evbevik.MSMQ.Services.Queueing
{
  public class RemoteQueueingService : IMSMQQueueingService
  {
    /// <summary>
    /// Minimum accepted server version; WCFQueueingService.GetVersion reports the same 5.0.38.
    /// </summary>
    private static Version SupportedProxyVersion = new Version(5, 0, 38);
    private MSMQMachineItem machine;

    public RemoteQueueingService(MSMQMachineItem machine)
    {
      this.machine = machine;
    }

    /// <summary>
    /// The machine parameter is what the server is asked about. The proxy address and the Machine
    /// stamped onto the returned queues come from the constructor's machine. Only this method
    /// checks the server version first.
    /// </summary>
    public MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine, IWorker worker)
    {
      MSMQLoadedMachine queues = null;
      worker.ReportProgress("Reading remote queues");
      using (var service = this.CreateServiceProxy())
      {
        CheckProxyCompatibility(service);
        service.InvokeAction(s =>
        {
          queues = s.GetMachineQueues(machine);
        });
      }

      if (queues != null)
        this.SetMachine(queues.AllQueues);
      return queues;
    }

    public QueueDataInfo[] LoadQueuesForType(MSMQMachineItem machine, IWorker worker, QueueType queueType)
    {
      QueueDataInfo[] queues = null;
      worker.ReportProgress("Reading remote queues");
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s =>
        {
          queues = s.LoadQueuesForType(machine, queueType);
        });
      }

      if (queues != null)
        this.SetMachine(queues);
      return queues;
    }

    /// <summary>
    /// Any parse failure, including a null version string, counts as incompatible, and so does a
    /// lower version. For example, "5.0.37" is rejected, while "5.1" passes because its minor part
    /// 1 exceeds 0. The error message gives the version in three parts, "v5.0.38".
    /// </summary>
    private static void CheckProxyCompatibility(QueueingServiceWCFProxy service)
    {
      string versionString = null;
      var isVersionOk = true;
      service.InvokeAction(s => { versionString = s.GetVersion(); });
      try
      {
        if (Version.Parse(versionString).CompareTo(SupportedProxyVersion) < 0)
          isVersionOk = false;
      }
      catch
      {
        isVersionOk = false;
      }

      if (!isVersionOk)
        throw new ApplicationException("Incompatible version of QueueProxy. Please use v" +
                                       SupportedProxyVersion.ToString(3) + " or newer.");
    }

    /// <summary>
    /// The queues parameter is replaced by the server's returned array, and SetMachine tolerates a
    /// null result.
    /// </summary>
    public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, IWorker worker)
    {
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { queues = s.LoadMultiQueueProperties(queues); });
      }

      this.SetMachine(queues);
      return queues;
    }

    public UserQueueDataInfo LoadProperties(UserQueueDataInfo queue)
    {
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { queue = s.LoadProperties(queue); });
      }

      this.SetMachine(new[] { queue });
      return queue;
    }

    public void SaveProperties(QueueDataInfo queue)
    {
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { s.SaveProperties(queue); });
      }
    }

    private QueueingServiceWCFProxy CreateServiceProxy()
    {
      return new QueueingServiceWCFProxy(
        WcfServer.GetQueueingServiceAddress(this.machine.MachineName)
      );
    }

    public int GetCount(QueueDataInfo queue)
    {
      using (var service = this.CreateServiceProxy())
      {
        int count = 0;
        service.InvokeAction(s => { count = s.GetCount(queue); });
        return count;
      }
    }

    public QueueDataInfo[] GetSubqueues(UserQueueDataInfo queue)
    {
      using (var service = this.CreateServiceProxy())
      {
        QueueDataInfo[] subqueues = null;
        service.InvokeAction(s => { subqueues = s.GetSubqueues(queue); });
        this.SetMachine(subqueues);
        return subqueues;
      }
    }

    /// <summary>
    /// The transactional status is not sent; the server side in WCFQueueingService sends with
    /// Unknown.
    /// </summary>
    public string SendMessage(QueueDataInfo queue, MessageProxy message, QueueTransactionalStatus transactionalStatus)
    {
      using (var service = this.CreateServiceProxy())
      {
        string newId = null;
        service.InvokeAction(s => { newId = s.SendMessage(queue, message.GetSerializedObject()); });
        return newId;
      }
    }

    /// <summary>
    /// Cancellation is checked before each send, so stopping leaves the earlier messages already
    /// sent. Progress is reported before each send, starting at 0 of Count.
    /// </summary>
    public void SendMessages(IWorker worker, QueueDataInfo queue, MessageGroup messages,
      QueueTransactionalStatus transactionalStatus)
    {
      using (var service = this.CreateServiceProxy())
      {
        uint progress = 0;
        // The foreach casts each group entry to MessageProxy, so any other IMessage type throws
        // InvalidCastException.
        foreach (MessageProxy message in messages.Messages)
        {
          if (worker.CancellationPending)
            return;
          worker.ReportProgress("Sending message", progress, (uint)messages.Count);
          ++progress;
          service.InvokeAction(s => { s.SendMessage(queue, message.GetSerializedObject()); });
        }
      }
    }

    public void CreateQueue(UserQueueDataInfo queue)
    {
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { s.CreateQueue(queue); });
      }
    }

    public void DeleteQueue(QueueDataInfo queue)
    {
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { s.DeleteQueue(queue); });
      }
    }

    public void PurgeQueue(QueueDataInfo queue)
    {
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { s.PurgeQueue(queue); });
      }
    }

    /// <summary>
    /// Only messages not yet fully loaded make a round trip. The server's copy is written into the
    /// existing object with CopyTo, so references held elsewhere see the full data. Progress is
    /// reported for every index, skipped or not, ending at Count minus 1 of Count.
    /// </summary>
    public void LoadFullMessages(QueueDataInfo queue, MessageGroup messages, IWorker worker)
    {
      using (var service = this.CreateServiceProxy())
      {
        uint progressMax = (uint)messages.Count;
        for (int progress = 0; progress < messages.Count; ++progress)
        {
          var message = (MessageProxy)messages.Messages[progress];
          if (!message.AreAllFieldsLoaded)
          {
            service.InvokeAction(s =>
            {
              MessageProxy.CreateFromBytes(s.LoadFullMessage(queue, message.LookupId)).CopyTo(message);
            });
          }

          worker.ReportProgress("Loading message", (uint)progress, progressMax);
        }
      }
    }

    /// <summary>
    /// Builds a new group in the order of the given lookup ids, with one server call per id over a
    /// single proxy.
    /// </summary>
    public MessageGroup LoadFullMessages(QueueDataInfo queue, List<long> messageLookupIds, IWorker worker)
    {
      MessageGroup messages = new MessageGroup();
      using (var service = this.CreateServiceProxy())
      {
        uint progressMax = (uint)messageLookupIds.Count;
        for (int progress = 0; progress < messageLookupIds.Count; ++progress)
        {
          long lookupId = messageLookupIds[progress];
          service.InvokeAction(s =>
          {
            var message = MessageProxy.CreateFromBytes(s.LoadFullMessage(queue, lookupId));
            messages.Add(message);
          });
          worker.ReportProgress("Loading message", (uint)progress, progressMax);
        }
      }

      return messages;
    }

    public void DeleteMessage(QueueDataInfo queue, long lookupId)
    {
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { s.DeleteMessage(queue, lookupId); });
      }
    }

    /// <summary>
    /// All lookups go in one call, so progress is reported once beforehand rather than per message;
    /// SendToBack and MoveToSubqueue below work the same way.
    /// </summary>
    public void DeleteMessages(QueueDataInfo queue, List<long> messageLookups, IWorker worker)
    {
      worker.ReportProgress("Deleting remote messages...");
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { s.DeleteMessages(queue, messageLookups); });
      }
    }

    /// <summary>
    /// The server's serialized first message is wrapped with MessageProxy.CreateFromBytes inside
    /// the call.
    /// </summary>
    public MessageProxy PeekFirstMessage(QueueDataInfo queue)
    {
      MessageProxy message = null;
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s =>
        {
          var bytes = s.PeekFirstMessage(queue);
          message = MessageProxy.CreateFromBytes(bytes);
        });
      }

      return message;
    }

    /// <summary>
    /// The transactional status argument is not forwarded to the server.
    /// </summary>
    public void SendToBack(QueueDataInfo queue, List<long> messageLookups, QueueTransactionalStatus transactionStatus,
      IWorker worker)
    {
      worker.ReportProgress("Sending messages to back of the queue...");
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { s.SendToBack(queue, messageLookups); });
      }
    }

    public void MoveToSubqueue(QueueDataInfo queue, List<long> messageLookups, string subqueuePath, IWorker worker)
    {
      worker.ReportProgress("Moving messages to subqueue...");
      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s => { s.MoveToSubqueue(queue, messageLookups, subqueuePath); });
      }
    }

    /// <summary>
    /// Full messages are loaded first, then the callback runs once per message, always with false
    /// as its second argument.
    /// </summary>
    public void SaveFullMessages(IWorker worker, QueueDataInfo queue, MessageGroup messages,
      Action<IMessage, bool> onMessageLoaded)
    {
      worker.ReportProgress("Saving messages...");
      this.LoadFullMessages(queue, messages, worker);
      foreach (IMessage message in messages.Messages)
        onMessageLoaded(message, false);
    }

    /// <summary>
    /// Only lookup ids are sent; the server reloads the full messages itself before requeuing.
    /// </summary>
    public IList<QueueDataInfo> RequeueMessages(IWorker worker, MSMQQueueDataInfo queue, MessageGroup messages)
    {
      IList<QueueDataInfo> destinationQueues = null;
      worker.ReportProgress("Requeuing messages...");

      using (var service = this.CreateServiceProxy())
      {
        service.InvokeAction(s =>
        {
          destinationQueues = s.RequeueMessages(queue, MessageProxyMapper.GetMSMQLookupIds(messages));
        });
      }

      return destinationQueues;
    }

    /// <summary>
    /// Sets Machine on every returned queue to this service's machine item; a null sequence is
    /// skipped.
    /// </summary>
    private void SetMachine(IEnumerable<QueueDataInfo> queues)
    {
      if (queues != null)
      {
        foreach (var queue in queues)
          queue.Machine = this.machine;
      }
    }
  }
}
