/*
 * Holds the shared state for one Azure Service Bus destination entry: its Azure path, its message
 * counts, links to its subqueue objects and its duplicate-detection settings. Derived types supply
 * the entity-specific flags, the tooltip and the status. SetCountDetails stores the raw counts and
 * derives Count through the overridable GetCountFromDetails. GetCountStringWithSubqueues then
 * turns Count and any non-zero subqueue counts into a compact display string. Fields marked
 * NonSerialized and XmlIgnore are runtime-only and are not written by either serializer.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using MessageProxyLib.MQ;

namespace Evbevik.ASB
{
    [Serializable]         
    public abstract class ASBDestinationInfo : QueueDataInfo, ITooltipProvider
    {
        /// <summary>
        /// Takes the moment this instance was constructed and is kept out of both binary and XML
        /// serialization.
        /// </summary>
        [NonSerialized][XmlIgnore]
        public DateTime LoadedTimestamp = DateTime.Now;
        public string AzurePath;
        public SerializableMessageCountDetails CountDetails;
        /// <summary>
        /// The subqueue links are runtime references outside both serializers, so they are null
        /// after deserialization until assigned again.
        /// </summary>
        [NonSerialized][XmlIgnore]
        private ASBScheduledQueue scheduledQueue;
        [NonSerialized][XmlIgnore]
        private ASBDeadletterQueue deadletterQueue;
        [NonSerialized][XmlIgnore]
        public ASBTransferQueue TransferQueue;
        [NonSerialized][XmlIgnore]
        public ASBTransferDeadletterQueue TransferDeadletterQueue;
        [NonSerialized][XmlIgnore]
        public ASBDeferredQueue DefferedQueue;
        public bool HasDuplicateDetection;
        public TimeSpan DuplicateDetectionWindow;
        
        
        public abstract bool IsPartitioned { get; }
        public abstract bool RequiresSessions { get; }
        public abstract bool DisplaySessionsView { get; }
        public abstract bool DisplayGroupedSessions { get; }
        public abstract bool CanDeadLetter { get; }
        public abstract bool CanDefer { get; }
        public abstract bool CanSchedule { get; }
        public abstract int MaxDeliveryCount { get; }
        public abstract string GetTooltip();
        public abstract EntityStatus Status { get; set; }

        protected ASBDestinationInfo() { }

        /// <summary>
        /// Path is prefixed with the machine name, for example machine "ns1" and path
        /// "queues/orders" give Path "ns1/queues/orders", while QueueName keeps "queues/orders".
        /// </summary>
        protected ASBDestinationInfo(string displayName, string azurePath, string path, MachineItem machine, QueueType queueType, bool hasDuplicateDetection, TimeSpan duplicateDetectionWindow) : base(machine, queueType)
        {
            DisplayName = displayName;
            AzurePath = azurePath;
            QueueName = path;
            Path = Machine.MachineName + "/" + path;
            HasDuplicateDetection = hasDuplicateDetection;
            DuplicateDetectionWindow = duplicateDetectionWindow;
        }

        public override bool CanWrite => true;
        public override bool CanDeleteQueue => true;
        public override bool CanSendBack => false;
        public override bool CanRequeueMessages => false;
        public override MessagingSystemType MessagingSystemType => MessagingSystemType.AzureSB;

        /// <summary>
        /// CountDetails must be assigned before GetCountFromDetails runs, because that method reads
        /// it.
        /// </summary>
        public void SetCountDetails(SerializableMessageCountDetails countDetails)
        {
            CountDetails = countDetails;
            Count = GetCountFromDetails();
        }

        /// <summary>
        /// By default only active messages count, so ActiveMessageCount 5 with
        /// DeadLetterMessageCount 2 gives Count 5; derived types can override this to count another
        /// state.
        /// </summary>
        protected virtual long GetCountFromDetails()
        {
            return CountDetails.ActiveMessageCount;
        }

        public virtual string DestinationPath => AzurePath;

        /// <summary>
        /// The base destination accepts only Active messages; it is virtual so derived types can
        /// match other states.
        /// </summary>
        public virtual bool IsMessageForThisQueueType(MessageState state)
        {
            return state == MessageState.Active;
        }

        [XmlIgnore]
        public virtual ASBScheduledQueue ScheduledQueue
        {
            get { return scheduledQueue; }
            set { scheduledQueue = value; }
        }

        [XmlIgnore]
        public virtual ASBDeadletterQueue DeadletterQueue
        {
            get { return deadletterQueue; }
            set { deadletterQueue = value; }
        }

        /// <summary>
        /// Requires CountDetails to be set. Example: Count 5, dead-letter 2, scheduled 0, transfer
        /// 1, transfer dead-letter 0 gives "5, D:2, T:1"; only non-zero subqueues get a suffix.
        /// </summary>
        protected string GetCountStringWithSubqueues()
        {
            if (CountDetails.DeadLetterMessageCount == 0 &&
                CountDetails.ScheduledMessageCount == 0 &&
                CountDetails.TransferMessageCount == 0 &&
                CountDetails.TransferDeadLetterMessageCount == 0)
            {
                return CountString;
            }

            List<string> countString = new List<string>();
            // Uses Count rather than ActiveMessageCount, so an overridden GetCountFromDetails
            // shapes the first number.
            countString.Add(Count.ToString());

            if (CountDetails.DeadLetterMessageCount > 0)
            {
                countString.Add($"D:{CountDetails.DeadLetterMessageCount}");
            }

            if (CountDetails.ScheduledMessageCount > 0)
            {
                countString.Add($"S:{CountDetails.ScheduledMessageCount}");
            }

            if (CountDetails.TransferMessageCount > 0)
            {
                countString.Add($"T:{CountDetails.TransferMessageCount}");
            }

            if (CountDetails.TransferDeadLetterMessageCount > 0)
            {
                countString.Add($"TD:{CountDetails.TransferDeadLetterMessageCount}");
            }

            return String.Join(", ", countString);
        }
    }
}
