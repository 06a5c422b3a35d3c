/*
 * Describes an Azure Service Bus queue built from its serializable queue description.
 * Partitioning, sessions, maximum delivery count and status are read directly from that
 * description. The queue supports every message operation here: reading properties, purging,
 * dead-lettering, deferring and scheduling. Its icon and tooltip combine the partition and session
 * flags, and its count text includes any non-zero subqueue counts.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Evbevik.ASB.Internal;
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace Evbevik.ASB
{
    [Serializable]
    public class ASBQueueDataInfo : ASBDestinationInfo
    {
        [DataMember]
        public SerializableQueueDescription QueueDescription;

        [JsonConstructor]
        protected ASBQueueDataInfo()
        {
        }

        /// <summary>
        /// The queue name serves as both display name and Azure path, and the internal path gets a
        /// queues/ prefix, so orders becomes queues/orders. Duplicate-detection settings are taken
        /// from the description.
        /// </summary>
        public ASBQueueDataInfo(string queueName, MachineItem machine, SerializableQueueDescription queueDescription)
            : base(queueName, queueName, "queues/" + queueName, machine, QueueType.AzureSB_Queue, queueDescription.RequiresDuplicateDetection, queueDescription.DuplicateDetectionHistoryTimeWindow)
        {
            QueueDescription = queueDescription;
        }

        [DataMember]
        public override bool IsPartitioned => QueueDescription.EnablePartitioning;

        public override bool RequiresSessions => QueueDescription.RequiresSession;
        public override bool DisplaySessionsView => RequiresSessions;
        /// <summary>
        /// A queue that requires sessions shows both the sessions view and the grouped-sessions
        /// view.
        /// </summary>
        public override bool DisplayGroupedSessions => RequiresSessions;

        public override bool CanReadProperties => true;
        public override bool CanPurge => true;
        public override bool CanDeadLetter => true;
        public override bool CanDefer => true;
        public override bool CanSchedule => true;

        [DataMember]
        public override int MaxDeliveryCount => QueueDescription.MaxDeliveryCount;

        public override QueueIcon DefaultIcon
        {
            get
            {
                // The combined partitioned-and-sessions case is tested first, so it takes
                // precedence over either flag on its own.
                if (IsPartitioned && RequiresSessions) return QueueIcon.AzureSB_QueuePartionedSessions;
                else if (IsPartitioned) return QueueIcon.AzureSB_QueuePartioned;
                else if (RequiresSessions) return QueueIcon.AzureSB_QueueSessions;
                else return QueueIcon.AzureSB_Queue;
            }
        }

        /// <summary>
        /// For example, a partitioned queue named orders gives "orders queue", then "Partitioned",
        /// a blank line, and one line for each of the five counters.
        /// </summary>
        public override string GetTooltip()
        {
            string tooltip = QueueName + " queue";
            if (IsPartitioned) tooltip += "\nPartitioned";
            if (RequiresSessions) tooltip += "\nSessions";
            tooltip += "\n\n" +
                "Active: " + CountDetails.ActiveMessageCount + "\n" +
                "Deadletter: " + CountDetails.DeadLetterMessageCount + "\n" +
                "Scheduled: " + CountDetails.ScheduledMessageCount + "\n" +
                "Transfer: " + CountDetails.TransferMessageCount + "\n" +
                "Transfer DL: " + CountDetails.TransferDeadLetterMessageCount;
            return tooltip;
        }

        /// <summary>
        /// With no description the status reads as Unknown, and assigning a status is ignored.
        /// </summary>
        public override EntityStatus Status
        {
            get
            {
                if (QueueDescription == null)
                {
                    return EntityStatus.Unknown;
                }
                else
                {
                    return QueueDescription.Status;
                }
            }
            set
            {
                if (QueueDescription != null)
                {
                    QueueDescription.Status = value;
                }
            }
        }

        /// <summary>
        /// Appends the non-zero dead-letter, scheduled and transfer counts through the shared
        /// helper.
        /// </summary>
        protected override string CountString => GetCountStringWithSubqueues();
    }
}
