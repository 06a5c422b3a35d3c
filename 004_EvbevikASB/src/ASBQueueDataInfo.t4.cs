/*
 * Represents one Service Bus queue built from its name and a SerializableQueueDescription. The
 * constructor takes the duplicate-detection settings from that description. The properties for
 * partitioning, sessions, maximum delivery count and status are answered from it as well. The icon
 * and tooltip combine those flags, and the tooltip adds the per-subqueue counts.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Evbevik.ASB.Internal;
using Evbevik.Common;

namespace Evbevik.ASB
{
    [Serializable]
    public class ASBQueueDataInfo : ASBDestinationInfo
    {
        [DataMember]
        public SerializableQueueDescription QueueDescription;

        protected ASBQueueDataInfo() { }

        /// <summary>
        /// The display name and Azure path are both the bare name, for example "orders", while
        /// QueueName becomes "queues/orders". queueDescription must be non-null because its members
        /// are read in the base call.
        /// </summary>
        public ASBQueueDataInfo(string queueName, MachineItem machine, SerializableQueueDescription queueDescription) : base(queueName, queueName, $@"queues/{queueName}", machine, QueueType.ASBQueue, queueDescription.RequiresDuplicateDetection, queueDescription.DuplicateDetectionHistoryTimeWindow)
        {
            QueueDescription = queueDescription;
        }

        public override bool IsPartitioned => QueueDescription.EnablePartitioning;
        public override bool RequiresSessions => QueueDescription.RequiresSession;
        public override bool DisplaySessionsView => RequiresSessions;
        public override bool DisplayGroupedSessions => RequiresSessions;
        public override bool CanReadProperties => true;
        public override bool CanPurge => true;
        public override bool CanDeadLetter => true;
        public override bool CanDefer => true;
        public override bool CanSchedule => true;

        public override int MaxDeliveryCount => QueueDescription.MaxDeliveryCount;

        public override QueueIcon DefaultIcon
        {
            get
            {
                // The combined case is checked first so that partitioned session queues get the
                // combined icon rather than the partitioned one.
                if (IsPartitioned && RequiresSessions) return QueueIcon.QueueSessionPartitioned;
                if (IsPartitioned) return QueueIcon.QueuePartitioned;
                if (RequiresSessions) return QueueIcon.QueueSessions;

                return QueueIcon.Queue;
            }
        }

        /// <summary>
        /// Reads CountDetails, so SetCountDetails must have run first; the result is the name line,
        /// optional Partitioned and Sessions lines, a blank line, then the five counts.
        /// </summary>
        public override string GetTooltip()
        {
            var tooltip = $"{QueueName} queue";

            if (IsPartitioned) tooltip += "\nPartitioned";
            if (RequiresSessions) tooltip += "\nSessions";

            tooltip += "\n\nActive: " + CountDetails.ActiveMessageCount +
                       "\nDeadletter: " + CountDetails.DeadLetterMessageCount +
                       "\nScheduled: " + CountDetails.ScheduledMessageCount +
                       "\nTransfer: " + CountDetails.TransferMessageCount +
                       "\nTransfer DL: " + CountDetails.TransferDeadLetterMessageCount;

            return tooltip;
        }

        public override EntityStatus Status
        {
            // A missing description reads as Unknown, and setting the status then has no effect.
            get { return QueueDescription?.Status ?? EntityStatus.Unknown; }
            set
            {
                if (QueueDescription != null) 
                    QueueDescription.Status = value;
            }
        }

        /// <summary>
        /// Shows the active count followed by any non-zero subqueue counts, such as "5, D:2".
        /// </summary>
        protected override string CountString => GetCountStringWithSubqueues();
    }
}
