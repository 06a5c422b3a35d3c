/*
 * Base class for views that hang off a parent Azure Service Bus destination. It derives its
 * internal path and duplicate-detection settings from the parent. It forwards partitioning,
 * destination path, scheduled queue and status to the parent. By default a subqueue is read-only,
 * cannot be deleted, has no sessions and exposes no properties.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Evbevik.ASB.Internal;
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace Evbevik.ASB
{
    [Serializable]
    public abstract class ASBSubqueue : ASBDestinationInfo
    {
        [DataMember]
        public ASBDestinationInfo ParentQueue;

        protected ASBSubqueue()
        {
        }

        /// <summary>
        /// The internal path is the parent's queue name, then /$, then this subqueue's name. For
        /// example, queues/orders with Deadletter gives queues/orders/$Deadletter.
        /// </summary>
        protected ASBSubqueue(string queueName, string azurePath, MachineItem machine, ASBDestinationInfo parentQueue, QueueType queueType)
            : base(queueName, azurePath, parentQueue.QueueName + "/$" + queueName, machine, queueType, parentQueue.HasDuplicateDetection, parentQueue.DuplicateDetectionWindow)
        {
            ParentQueue = parentQueue;
        }

        public override bool IsPartitioned => ParentQueue.IsPartitioned;

        public override bool RequiresSessions => false;
        public override bool DisplaySessionsView => false;
        public override bool DisplayGroupedSessions => RequiresSessions;

        public override bool CanWrite => false;
        public override bool CanPurge => true;

        public override bool CanDeleteQueue => false;

        public override bool CanReadProperties => false;
        public override bool CanDeadLetter => false;
        public override bool CanDefer => false;
        /// <summary>
        /// Scheduling is offered unless the parent is a subscription.
        /// </summary>
        public override bool CanSchedule => !(ParentQueue is ASBSubscriptionInfo);

        /// <summary>
        /// Subqueues report no delivery limit, expressed as int.MaxValue.
        /// </summary>
        public override int MaxDeliveryCount => int.MaxValue;

        public override string DestinationPath => ParentQueue.DestinationPath;
        /// <summary>
        /// Returns the parent's scheduled queue rather than a link of its own.
        /// </summary>
        public override ASBScheduledQueue ScheduledQueue => ParentQueue.ScheduledQueue;

        /// <summary>
        /// Status is read from and written to the parent, and reads as Unknown when there is no
        /// parent.
        /// </summary>
        public override EntityStatus Status
        {
            get
            {
                if (ParentQueue == null)
                {
                    return EntityStatus.Unknown;
                }
                else
                {
                    return ParentQueue.Status;
                }
            }
            set
            {
                if (ParentQueue != null)
                {
                    ParentQueue.Status = value;
                }
            }
        }

        /// <summary>
        /// Accepts messages in any state unless a derived view narrows the filter.
        /// </summary>
        public override bool IsMessageForThisQueueType(MessageState state) => true;
    }
}
