/*
 * Loads and holds the queue proxies of one machine in four arrays: private, public, system and
 * outgoing. LoadAll runs as a worker job. It first disposes the proxies of any earlier load, then
 * reads the private queues. It reads the public queues only when MSMQProxy.IsADInstalled was true
 * at construction, and the system queues only when non-writable queues are to be shown. It reads
 * the outgoing queues last and checks for cancellation between steps. The getters,
 * GetQueuesForType, AllQueues and GetQueueByName return whatever the last loads stored.
 */
using System;
using System.Messaging;
using Evbevik.Common;
using System.Collections.Generic;
using System.Reflection;
using MQExplorer.Utils;
using MQExplorer.MQ;
using Evbevik.Common.Utils;
using Evbevik.MSMQ.Utils;
using Evbevik.Common.MQ;

namespace Evbevik.MSMQ
{
	
	public class MachineQueuesLoader : IDisposable
	{
		private string machineName;
		private OutgoingQueueProxy[] outgoingQueues;
		private UserQueueProxy[] privateQueues;
		private UserQueueProxy[] publicQueues;
		private SystemQueueProxy[] systemQueues;
		/// <summary>
		/// Fixed at construction. When it is false, LoadPublicQueues returns null and the public
		/// queues are never read.
		/// </summary>
		bool usePublicQueues;
		private readonly bool showNonWritableQueues;

		public MachineQueuesLoader(string machineName, bool showNonWritableQueues)
		{
			this.machineName = machineName;
            usePublicQueues = MSMQProxy.IsADInstalled();
			this.showNonWritableQueues = showNonWritableQueues;
		}

		public string MachineName
		{
			get { return this.machineName; }
		}

		/// <summary>
		/// Returns the loader itself as the worker result. The private queues are always read. A
		/// cancellation seen after any step skips every remaining step.
		/// </summary>
		public object LoadAll(IWorker worker, object argument)
		{
			Dispose();

            worker.ReportProgress("Reading private queues");
            LoadPrivateQueues();

            if (!worker.CancellationPending && usePublicQueues)
			{
                worker.ReportProgress("Reading public queues");
                LoadPublicQueues();
			}

            if (!worker.CancellationPending && showNonWritableQueues)
			{
                worker.ReportProgress("Reading system queues");
                LoadSystemQueues();
			}

            if (!worker.CancellationPending)
			{
                worker.ReportProgress("Reading outgoing queues");
                LoadOutgoingQueues();
			}

			return this;
		}

		/// <summary>
		/// Replaces the stored outgoing array with a fresh read through OutgoingQueues.
		/// </summary>
		public OutgoingQueueProxy[] LoadOutgoingQueues()
		{
			this.outgoingQueues = new OutgoingQueues(this.machineName).LoadOutgoingQueues();
			return this.outgoingQueues;

		}

		public UserQueueProxy[] LoadPrivateQueues()
		{
			privateQueues = ConvertUserQueuesToProxies(System.Messaging.MessageQueue.GetPrivateQueuesByMachine(this.machineName));
			return privateQueues;
		}

		/// <summary>
		/// Builds the same three proxies every time, for the journal, dead-letter and transactional
		/// dead-letter queues. Each is built from the machine name and a System$ queue suffix. The
		/// boolean argument is true only for the journal queue.
		/// </summary>
		public SystemQueueProxy[] LoadSystemQueues()
		{
			this.systemQueues = new SystemQueueProxy[3];
			this.systemQueues[0] = new SystemQueueProxy(new MessageQueue(new QueueFormatParser(this.machineName, "System$;Journal").FullFormat),
                "Journal messages", this.machineName, "System$;Journal", true);
			this.systemQueues[1] = new SystemQueueProxy(new MessageQueue(new QueueFormatParser(this.machineName, "System$;Deadletter").FullFormat),
				"Dead-letter messages", this.machineName, "System$;Deadletter", false);
			this.systemQueues[2] = new SystemQueueProxy(new MessageQueue(new QueueFormatParser(this.machineName, "System$;deadxact").FullFormat),
				"Transactional dead-letter messages", this.machineName, "System$;deadxact", false);

			return this.systemQueues;
		}

		/// <summary>
		/// The enumerator is asked for the named machine when it is remote, and for the local
		/// machine name otherwise. A MessageQueueException whose native error code, read by
		/// reflection, equals the single tested value triggers a retry with
		/// GetPublicQueuesByMachine. Any other MessageQueueException returns null without logging.
		/// Any other exception is logged and returns null.
		/// </summary>
		public UserQueueProxy[] LoadPublicQueues()
		{
			if (!this.usePublicQueues)
            {
                return null;
            }

			// Cleared first, so a failed load returns null rather than an earlier list.
			this.publicQueues = null;
			try
			{
				MessageQueueCriteria mqc = new MessageQueueCriteria();
				mqc.MachineName = RemoteMSMQUtil.IsRemoteMachine(machineName) ? machineName : System.Environment.MachineName;

				List<MessageQueue> queueList = new List<MessageQueue>();

				MessageQueueEnumerator mqe = MessageQueue.GetMessageQueueEnumerator(mqc);
				while(mqe.MoveNext())
					queueList.Add(mqe.Current);

				this.publicQueues = ConvertUserQueuesToProxies(queueList.ToArray());
			}
			catch(MessageQueueException mqe)
			{
				if((int)ReflectionUtil.GetField(mqe, "nativeErrorCode") ==  -1072824177 )
				{
					try
					{
						MessageQueue[] queues = System.Messaging.MessageQueue.GetPublicQueuesByMachine(this.machineName);
						this.publicQueues = ConvertUserQueuesToProxies(queues);
					}
					catch(Exception e)
					{
						LogFactory.Instance.Error("Could not load public queues using MessageQueue.GetPublicQueuesByMachine.", e);
					}
				}
			}
			catch(Exception e)
			{
				LogFactory.Instance.Error("Could not load public queues.", e);
			}

			return this.publicQueues;
		}

		/// <summary>
		/// Wraps each queue together with this machine's name, then sorts by Name with MqComparer.
		/// An empty input gives an empty array.
		/// </summary>
		private UserQueueProxy[] ConvertUserQueuesToProxies(MessageQueue[] messageQueues)
		{
			UserQueueProxy[] queues = new UserQueueProxy[messageQueues.Length];
			for(int i = 0;i < queues.Length;i++)
					queues[i] = new UserQueueProxy(messageQueues[i], this.machineName);

			Array.Sort(queues, new MqComparer());

			return queues;
		}

		/// <summary>
		/// PrivateQueues and Queues both map to the private array. An unknown type, or a group that
		/// was never loaded, gives null.
		/// </summary>
		public QueueProxy[] GetQueuesForType(QueueType queueType)
		{
			switch(queueType)
			{
				case QueueType.PrivateQueues:
				case QueueType.Queues:
					return this.privateQueues;
				case QueueType.PublicQueues:
					return this.publicQueues;
				case QueueType.SystemQueues:
					return this.systemQueues;
				case QueueType.OutgoingQueues:
					return this.outgoingQueues;
			}
			return null;
		}

        /// <summary>
        /// Builds a new list on every call, in the order public, private, system, outgoing, and
        /// skips groups that are null.
        /// </summary>
        public List<QueueProxy> AllQueues
        {
            get
            {
                List<QueueProxy> allQueues = new List<QueueProxy>();
                if(this.PublicQueues != null)
                    allQueues.AddRange(this.PublicQueues);
                if(this.PrivateQueues != null)
                    allQueues.AddRange(this.PrivateQueues);
                if(this.SystemQueues != null)
                    allQueues.AddRange(this.SystemQueues);
                if(this.OutgoingQueues != null)
                    allQueues.AddRange(this.OutgoingQueues);
                return allQueues;
            }
        }

        public virtual UserQueueProxy[] PrivateQueues
		{
			get { return this.privateQueues; }
		}

		public virtual UserQueueProxy[] PublicQueues
		{
			get { return this.publicQueues; }
		}

		public virtual QueueProxy[] SystemQueues
		{
			get
			{
				return this.systemQueues;
			}
		}

		public virtual QueueProxy[] OutgoingQueues
		{
			get
			{
				return this.outgoingQueues;
			}
		}

		/// <summary>
		/// Disposes each held proxy but leaves the arrays in place, so the getters still return
		/// them afterwards.
		/// </summary>
		public void Dispose()
		{
			QueueProxy[] q;
			q = this.privateQueues; ReleaseQueues(q);
			q = this.publicQueues; ReleaseQueues(q);
			q = this.outgoingQueues; ReleaseQueues(q);
			q = this.systemQueues; ReleaseQueues(q);
		}

		private void ReleaseQueues(QueueProxy[] queues)
		{
			// release all objects..
			if(queues == null)
				return;
			foreach(QueueProxy qp in queues)
				qp.Dispose();
		}

        /// <summary>
        /// Returns the first proxy, in AllQueues order, whose Name equals queueName exactly, or
        /// null if none does.
        /// </summary>
        public QueueProxy GetQueueByName(string queueName)
        {
            return AllQueues.Find(qp => qp.Name == queueName);
        }

	}
}
