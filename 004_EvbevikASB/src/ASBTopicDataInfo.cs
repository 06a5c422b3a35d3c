/*
 * Describes an Azure Service Bus topic built from its serializable description. Its count
 * breakdown starts from the description. CalculateSubscriptionSums can replace it with totals over
 * the subscriptions loaded under the topic, storing the result through SetCountDetails. A topic
 * has no sessions and supports none of purge, dead-letter, defer or schedule. Its tooltip presents
 * the counts as totals over all subscriptions.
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
using Newtonsoft.Json;

namespace Evbevik.ASB
{
    [Serializable]
    public class ASBTopicDataInfo : ASBDestinationInfo
    {
        [DataMember]
        public SerializableTopicDescription TopicDescription;

        /// <summary>
        /// Holds the subscriptions loaded under this topic and is not serialized. While it is null,
        /// CalculateSubscriptionSums leaves the stored counts unchanged.
        /// </summary>
        [NonSerialized, XmlIgnore]
        public List<ASBSubscriptionInfo> LoadedSubscriptions;

        [JsonConstructor]
        protected ASBTopicDataInfo()
        {
        }

        public ASBTopicDataInfo(string queueName, MachineItem machine, SerializableTopicDescription topicDescription)
            : base(queueName, queueName, "topics/" + queueName, machine, QueueType.AzureSB_Topic, topicDescription.RequiresDuplicateDetection, topicDescription.DuplicateDetectionHistoryTimeWindow)
        {
            TopicDescription = topicDescription;
            // Seeds CountDetails and Count from the description right away, so a new topic shows a
            // count before any subscription is loaded.
            SetCountDetails(topicDescription.MessageCountDetails);
        }

        public override bool IsPartitioned => TopicDescription.EnablePartitioning;

        public override bool RequiresSessions => false;
        public override bool DisplaySessionsView => false;
        public override bool DisplayGroupedSessions => false;

        public override bool CanReadProperties => true;
        public override bool CanPurge => false;
        public override bool CanDeadLetter => false;
        public override bool CanDefer => false;
        public override bool CanSchedule => false;

        /// <summary>
        /// Passes the given breakdown through AddCounts once for each loaded subscription, then
        /// stores and returns it. When the subscriptions are not loaded, the breakdown is returned
        /// without being stored.
        /// </summary>
        public SerializableMessageCountDetails CalculateSubscriptionSums(SerializableMessageCountDetails countDetails)
        {
            if (LoadedSubscriptions != null)
            {
                LoadedSubscriptions.ForEach(sub =>
                {
                    countDetails.AddCounts(sub.CountDetails);
                });
                // Storing the breakdown also refreshes Count and passes the totals on to any
                // attached subqueues.
                SetCountDetails(countDetails);
                return countDetails;
            }
            else
            {
                return countDetails;
            }
        }

        /// <summary>
        /// Topics report no delivery limit, expressed as int.MaxValue.
        /// </summary>
        public override int MaxDeliveryCount => int.MaxValue;

        public override QueueIcon DefaultIcon
        {
            get
            {
                if (!IsPartitioned) return QueueIcon.AzureSB_Topic;
                else return QueueIcon.AzureSB_TopicPartioned;
            }
        }

        /// <summary>
        /// The subscription total comes from the description, and each counter line is labelled as
        /// a sum over all subscriptions.
        /// </summary>
        public override string GetTooltip()
        {
            string tooltip = QueueName + " topic";
            if (IsPartitioned) tooltip += "\nPartitioned";
            if (RequiresSessions) tooltip += "\nSessions";
            tooltip += "\n\n" + TopicDescription.SubscriptionCount + " subscription(s)" +
                "\n\n" + "Counts from all subscriptions:" +
                "\n- " + "Active: " + CountDetails.ActiveMessageCount +
                "\n- " + "Deadletter: " + CountDetails.DeadLetterMessageCount +
                "\n- " + "Scheduled: " + CountDetails.ScheduledMessageCount +
                "\n- " + "Transfer: " + CountDetails.TransferMessageCount +
                "\n- " + "Transfer DL: " + CountDetails.TransferDeadLetterMessageCount;
            return tooltip;
        }

        protected override string CountString => GetCountStringWithSubqueues();

        /// <summary>
        /// With no description the status reads as Unknown, and assigning a status is ignored.
        /// </summary>
        public override EntityStatus Status
        {
            get
            {
                if (TopicDescription == null)
                {
                    return EntityStatus.Unknown;
                }
                else
                {
                    return TopicDescription.Status;
                }
            }
            set
            {
                if (TopicDescription != null)
                {
                    TopicDescription.Status = value;
                }
            }
        }
    }
}
