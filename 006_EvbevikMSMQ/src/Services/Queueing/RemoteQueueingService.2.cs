/*
 * Runs MSMQ queue and message operations on a machine reached through the remote queue proxy. Each
 * call is forwarded over WCF to the queueing service at that machine's address. Each public method
 * opens its own proxy, makes one remote call (or one per message in the per-message loops) and
 * disposes the proxy when its using block ends. Results are captured through the lambda passed to
 * InvokeAction. Returned queues are re-pointed at this client's machine item by SetMachine.
 * GetMachineQueues first refuses proxies older than the supported version.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.Security.Principal;
using System.Messaging;
using System.Linq;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Utils;
using MQExplorer.MQ;
using MQExplorer.Utils;
using Evbevik.Common;

namespace Evbevik.MSMQ.Services.Queueing
{
    public class RemoteQueueingService : IMSMQQueueingService
    {
        /// <summary>
        /// This is the lowest remote version CheckProxyCompatibility accepts. ToString(3) renders
        /// it as 5.0.38 in the error text.
        /// </summary>
        private static Version SupportedProxyVersion = new Version(5, 0, 38);

        /// <summary>
        /// The machine name addresses the WCF endpoint, and SetMachine assigns this item to every
        /// returned queue.
        /// </summary>
        private MSMQMachineItem machine;

        public RemoteQueueingService(MSMQMachineItem machine)
        {
            this.machine = machine;
        }

        public MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine, IWorker worker)
        {
            MSMQLoadedMachine queues = null;
            worker.ReportProgress("Reading remote queues");

            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                // Only this method checks the remote version, and it does so before reading any
                // queues. The machine parameter is what the server receives, while SetMachine uses
                // the item given to the constructor.
                CheckProxyCompatibility(service);
                service.InvokeAction(s =>
                {
                    queues = s.GetMachineQueues(machine);
                });
            }

            // The null check is needed because AllQueues is read from the result.
            if (queues != null)
            {
                SetMachine(queues.AllQueues);
            }

            return queues;
        }

        public QueueDataInfo[] LoadQueuesForType(MSMQMachineItem machine, IWorker worker, QueueType queueType)
        {
            QueueDataInfo[] queues = null;
            worker.ReportProgress("Reading remote queues");

            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    queues = s.LoadQueuesForType(machine, queueType);
                });
            }

            if (queues != null)
            {
                SetMachine(queues);
            }

            return queues;
        }

        private static void CheckProxyCompatibility(QueueingServiceWCFProxy service)
        {
            string versionString = null;
            service.InvokeAction(s =>
            {
                versionString = s.GetVersion();
            });

            var compatible = true;

            try
            {
                var remoteVersion = System.Version.Parse(versionString);
                if (remoteVersion.CompareTo(SupportedProxyVersion) < 0)
                {
                    compatible = false;
                }
            }
            catch
            {
                // A null or malformed version string makes Parse throw, which counts as
                // incompatible.
                compatible = false;
            }

            if (!compatible)
            {
                throw new ApplicationException("Incompatible version of QueueProxy. Please use v" + SupportedProxyVersion.ToString(3) + " or newer.");
            }
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, IWorker worker)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    // The array sent is replaced by the array the server returns, and that
                    // returned array is what the caller gets.
                    queues = s.LoadMultiQueueProperties(queues);
                });
            }

            SetMachine(queues);
            return queues;
        }

        public UserQueueDataInfo LoadProperties(UserQueueDataInfo queue)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    queue = s.LoadProperties(queue);
                });
            }

            // Wrapping the single queue in an array lets it reuse SetMachine.
            SetMachine(new[] { queue });
            return queue;
        }

        public void SaveProperties(QueueDataInfo queue)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    s.SaveProperties(queue);
                });
            }
        }

        /// <summary>
        /// This class keeps no proxy between calls, and each operation builds a new one from the
        /// machine name.
        /// </summary>
        private QueueingServiceWCFProxy CreateServiceProxy()
        {
            return new QueueingServiceWCFProxy(WcfServer.GetQueueingServiceAddress(machine.MachineName));
        }

        public int GetCount(QueueDataInfo queue)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                var count = 0;
                service.InvokeAction(s =>
                {
                    count = s.GetCount(queue);
                });
                return count;
            }
        }

        public QueueDataInfo[] GetSubqueues(UserQueueDataInfo queue)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                QueueDataInfo[] subqueues = null;
                service.InvokeAction(s =>
                {
                    subqueues = s.GetSubqueues(queue);
                });
                SetMachine(subqueues);
                return subqueues;
            }
        }

        public string SendMessage(QueueDataInfo queue, MessageProxy message, QueueTransactionalStatus transactionalStatus)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                string newId = null;
                service.InvokeAction(s =>
                {
                    // The message travels as serialized bytes that the server rebuilds. The
                    // returned string is whatever the server's SendMessage returns.
                    newId = s.SendMessage(queue, message.GetSerializedObject());
                });
                return newId;
            }
        }

        /// <summary>
        /// Sends over a single proxy with one remote call per message. Cancellation is checked
        /// before each message, so messages already sent stay sent. Progress reports the count sent
        /// so far, for example 0 of 3 before the first of three messages.
        /// </summary>
        public void SendMessages(IWorker worker, QueueDataInfo queue, MessageGroup messages, QueueTransactionalStatus transactionalStatus)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                uint i = 0;
                // Each element is cast to MessageProxy, so any other IMessage type throws
                // InvalidCastException.
                foreach (MessageProxy currentMessage in messages.Messages)
                {
                    if (worker.CancellationPending)
                    {
                        return;
                    }

                    worker.ReportProgress("Sending message", i, (uint)messages.Count, null);
                    i++;
                    service.InvokeAction(s =>
                    {
                        s.SendMessage(queue, currentMessage.GetSerializedObject());
                    });
                }
            }
        }

        public void CreateQueue(UserQueueDataInfo queue)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    s.CreateQueue(queue);
                });
            }
        }

        public void DeleteQueue(QueueDataInfo queue)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    s.DeleteQueue(queue);
                });
            }
        }

        public void PurgeQueue(QueueDataInfo queue)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    s.PurgeQueue(queue);
                });
            }
        }

        /// <summary>
        /// Fetches by LookupId only the messages that are not yet fully loaded. Each fetched copy
        /// is copied into the existing object, so references held by callers see the full data.
        /// Progress is reported for every index, skipped ones included.
        /// </summary>
        public void LoadFullMessages(QueueDataInfo queue, MessageGroup messages, IWorker worker)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                uint total = (uint)messages.Count;
                for (int i = 0; i < messages.Count; i++)
                {
                    var message = (MessageProxy)messages.Messages[i];
                    if (!message.AreAllFieldsLoaded)
                    {
                        service.InvokeAction(s =>
                        {
                            var fullMessage = MessageProxy.CreateFromBytes(s.LoadFullMessage(queue, message.LookupId));
                            fullMessage.CopyTo(message);
                        });
                    }
                    // Progress uses the zero-based index, so with 4 messages the last report is 3
                    // of 4.
                    worker.ReportProgress("Loading message", (uint)i, total, null);
                }
            }
        }

        /// <summary>
        /// Builds a new group with one fully loaded message per id, in list order. Each id,
        /// duplicates included, costs one remote call.
        /// </summary>
        public MessageGroup LoadFullMessages(QueueDataInfo queue, List<long> messageLookupIds, IWorker worker)
        {
            var result = new MessageGroup();
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                uint total = (uint)messageLookupIds.Count;
                for (int i = 0; i < messageLookupIds.Count; i++)
                {
                    var lookupId = messageLookupIds[i];
                    service.InvokeAction(s =>
                    {
                        var fullMessage = MessageProxy.CreateFromBytes(s.LoadFullMessage(queue, lookupId));
                        result.Add(fullMessage);
                    });
                    worker.ReportProgress("Loading message", (uint)i, total, null);
                }
            }
            return result;
        }

        public void DeleteMessage(QueueDataInfo queue, long lookupId)
        {
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    s.DeleteMessage(queue, lookupId);
                });
            }
        }

        /// <summary>
        /// All lookups go in a single remote call, unlike the per-message loops.
        /// </summary>
        public void DeleteMessages(QueueDataInfo queue, List<long> messageLookups, IWorker worker)
        {
            worker.ReportProgress("Deleting remote messages...");
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    s.DeleteMessages(queue, messageLookups);
                });
            }
        }

        public MessageProxy PeekFirstMessage(QueueDataInfo queue)
        {
            MessageProxy message = null;
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    var bytes = s.PeekFirstMessage(queue);
                    message = MessageProxy.CreateFromBytes(bytes);
                });
            }
            return message;
        }

        public void SendToBack(QueueDataInfo queue, List<long> messageLookups, QueueTransactionalStatus transactionStatus, IWorker worker)
        {
            worker.ReportProgress("Sending messages to back of the queue...");
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    // Only the queue and lookup ids reach the server, which calls its own
                    // SendToBack with status Unknown.
                    s.SendToBack(queue, messageLookups);
                });
            }
        }

        public void MoveToSubqueue(QueueDataInfo queue, List<long> messageLookups, string subqueuePath, IWorker worker)
        {
            worker.ReportProgress("Moving messages to subqueue...");
            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    s.MoveToSubqueue(queue, messageLookups, subqueuePath);
                });
            }
        }

        /// <summary>
        /// Loads every incomplete message first. It then hands each message to the callback with
        /// false as the second argument.
        /// </summary>
        public void SaveFullMessages(IWorker worker, QueueDataInfo queue, MessageGroup messages, Action<IMessage, bool> onMessageLoaded)
        {
            worker.ReportProgress("Saving messages...");
            LoadFullMessages(queue, messages, worker);
            foreach (IMessage message in messages.Messages)
            {
                onMessageLoaded(message, false);
            }
        }

        public IList<QueueDataInfo> RequeueMessages(IWorker worker, MSMQQueueDataInfo queue, MessageGroup messages)
        {
            IList<QueueDataInfo> destinationQueues = null;
            worker.ReportProgress("Requeuing messages...");

            using (QueueingServiceWCFProxy service = CreateServiceProxy())
            {
                service.InvokeAction(s =>
                {
                    // Only lookup ids go over the wire. The server reloads the full messages from
                    // its own queue before requeuing them.
                    destinationQueues = s.RequeueMessages(queue, MessageProxyMapper.GetMSMQLookupIds(messages));
                });
            }
            return destinationQueues;
        }

        /// <summary>
        /// Tolerates null, because some remote calls can return no queues. Each queue's Machine is
        /// overwritten with this service's item, so later operations see the client's machine item
        /// instead of the deserialized one.
        /// </summary>
        private void SetMachine(IEnumerable<QueueDataInfo> queues)
        {
            if (queues != null)
            {
                foreach (var queue in queues)
                {
                    queue.Machine = machine;
                }
            }
        }
    }
}
