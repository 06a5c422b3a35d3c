/*
 * Holds the state shared by every Azure Service Bus destination view: queues, topics,
 * subscriptions and the subqueues under them. The constructor sets the names, paths and
 * duplicate-detection settings. SetCountDetails later stores the server's count breakdown, derives
 * Count through the overridable GetCountFromDetails, and passes the same breakdown on to any
 * attached scheduled, dead-letter and transfer subqueues. Subclasses supply the capability flags,
 * status, icon and tooltip. The subqueue links are excluded from serialization, so they are null
 * after loading until they are attached again.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Evbevik.ASB.Internal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Evbevik.ASB
{
    [Serializable]
    public abstract class ASBDestinationInfo : QueueDataInfo, ITooltipProvider
    {
        [DataMember]
        public string AzurePath;
        
        [DataMember]
        public SerializableMessageCountDetails CountDetails;

        /// <summary>
        /// Not serialized, so this is null after deserialization until it is set again;
        /// SetCountDetails skips null links.
        /// </summary>
        [NonSerialized, XmlIgnore]
        private ASBScheduledQueue scheduledQueue;

        [NonSerialized, XmlIgnore]
        private ASBDeadletterQueue deadletterQueue;

        [NonSerialized, XmlIgnore]
        public ASBTransferQueue TransferQueue;

        [NonSerialized, XmlIgnore]
        public ASBTransferDeadletterQueue TransferDeadletterQueue;

        [NonSerialized, XmlIgnore]
        public ASBDeferredQueue DefferedQueue;

        [DataMember]
        public bool HasDuplicateDetection;

        [DataMember]
        public TimeSpan DuplicateDetectionWindow;

        [JsonConstructor]
        protected ASBDestinationInfo()
        {
        }

        /// <summary>
        /// QueueName keeps the unprefixed path, and Path adds the machine name in front of it.
        /// </summary>
        protected ASBDestinationInfo(string displayName, string azurePath, string path, MachineItem machine, QueueType queueType, bool hasDuplicateDetection, TimeSpan duplicateDetectionWindow)
            : base(machine, queueType)
        {
            DisplayName = displayName;
            AzurePath = azurePath;
            QueueName = path;
            // For example, machine ns1 and path queues/orders give the Path ns1/queues/orders.
            Path = base.Machine.MachineName + "/" + path;
            HasDuplicateDetection = hasDuplicateDetection;
            DuplicateDetectionWindow = duplicateDetectionWindow;
        }

        public override bool CanWrite => true;

        public override bool CanDeleteQueue => true;
        public override bool CanSendBack => false;
        public override bool CanRequeueMessages => false;

        public override MessagingSystemType MessagingSystemType => MessagingSystemType.AzureSB;
        /// <summary>
        /// CountDetails must be stored before Count is computed, because GetCountFromDetails reads
        /// it.
        /// </summary>
        public void SetCountDetails(SerializableMessageCountDetails countDetails)
        {
            CountDetails = countDetails;
            Count = GetCountFromDetails();
            // Each child receives the whole breakdown and picks its own figure through its
            // GetCountFromDetails override.
            scheduledQueue?.SetCountDetails(countDetails);
            deadletterQueue?.SetCountDetails(countDetails);
            TransferQueue?.SetCountDetails(countDetails);
            TransferDeadletterQueue?.SetCountDetails(countDetails);
        }
        /// <summary>
        /// Plain destinations count only active messages. Subqueues override this to return their
        /// own counter, or zero.
        /// </summary>
        protected virtual long GetCountFromDetails()
        {
            return CountDetails.ActiveMessageCount;
        }

        [DataMember]
        public virtual string DestinationPath => AzurePath;
        public abstract bool IsPartitioned { get; }
        [DataMember]
        public abstract bool RequiresSessions { get; }

        [DataMember]
        public abstract bool DisplaySessionsView { get; }

        public abstract bool DisplayGroupedSessions { get; }

        [JsonProperty]
        public abstract bool CanDeadLetter { get; }

        [JsonProperty]
        public abstract bool CanDefer { get; }

        [JsonProperty]
        public abstract bool CanSchedule { get; }

        /// <summary>
        /// Filters which message states belong in this view; the base view accepts only active
        /// messages.
        /// </summary>
        public virtual bool IsMessageForThisQueueType(MessageState state) => state == MessageState.Active;

        /// <summary>
        /// Records when this object was created and is excluded from serialization.
        /// </summary>
        [XmlIgnore]
        [NonSerialized]
        public DateTime LoadedTimestamp = DateTime.Now;

        public abstract int MaxDeliveryCount { get; }

        public abstract string GetTooltip();

        [XmlIgnore]
        public virtual ASBScheduledQueue ScheduledQueue
        {
            get => scheduledQueue;
            set => scheduledQueue = value;
        }

        [XmlIgnore]
        public virtual ASBDeadletterQueue DeadletterQueue
        {
            get => deadletterQueue;
            set => deadletterQueue = value;
        }

        public abstract EntityStatus Status { get; set; }

        /// <summary>
        /// Builds the count text shown for destinations that own subqueues. Only the non-zero
        /// subqueue counters are appended.
        /// </summary>
        protected string GetCountStringWithSubqueues()
        {
            // When every subqueue counter is zero, the plain base count string is used unchanged.
            bool onlyActive = CountDetails.DeadLetterMessageCount == 0 && CountDetails.ScheduledMessageCount == 0 && CountDetails.TransferMessageCount == 0 && CountDetails.TransferDeadLetterMessageCount == 0;
            if (onlyActive)
            {
                return base.CountString;
            }

            // For example, Count 5 with 2 dead-lettered and 1 transfer message gives "5, D:2,
            // T:1".
            List<string> parts = new List<string>() { Count.ToString() };
            if (CountDetails.DeadLetterMessageCount > 0) parts.Add($"D:{CountDetails.DeadLetterMessageCount}");
            if (CountDetails.ScheduledMessageCount > 0) parts.Add($"S:{CountDetails.ScheduledMessageCount}");
            if (CountDetails.TransferMessageCount > 0) parts.Add($"T:{CountDetails.TransferMessageCount}");
            if (CountDetails.TransferDeadLetterMessageCount > 0) parts.Add($"TD:{CountDetails.TransferDeadLetterMessageCount}");
            return string.Join(", ", parts);
        }
    }
}
