/*
 * Describes a subscription of an Azure Service Bus topic, built from its serializable description
 * and linked to the parent topic object. Sessions, maximum delivery count and status come from the
 * description, while partitioning is copied from the topic once, at construction. Messages cannot
 * be written or scheduled here but can be dead-lettered and deferred, and the destination path is
 * the topic's path. ApplyRules turns the subscription's rules into a display filter text and,
 * unless only the default rule is present, a compact JSON copy.
 */
using MessageProxyLib;
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Evbevik.ASB.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Evbevik.ASB
{
    [Serializable]
    public class ASBSubscriptionInfo : ASBDestinationInfo, ITooltipProvider
    {
        [DataMember]
        public SerializableSubscriptionDescription SubsDescription;

        [DataMember]
        public string FilterText;

        /// <summary>
        /// Holds the rules as JSON. It is left null when the rule list is null or holds only the
        /// default rule.
        /// </summary>
        public string RulesJson;

        [NonSerialized, XmlIgnore]
        public ASBTopicDataInfo ParentTopic;

        /// <summary>
        /// Copied from the topic in the constructor, because the parent link itself is not
        /// serialized.
        /// </summary>
        private bool isPartitioned;

        [JsonConstructor]
        protected ASBSubscriptionInfo()
        {
        }

        /// <summary>
        /// For example, topic orders and subscription audit give the path
        /// topics/orders/Subscriptions/audit. Duplicate detection follows the topic.
        /// </summary>
        public ASBSubscriptionInfo(MachineItem machine, SerializableSubscriptionDescription subsDescription, ASBTopicDataInfo topic)
            : base(subsDescription.Name, subsDescription.Name, $"topics/{subsDescription.TopicPath}/Subscriptions/{subsDescription.Name}", machine, QueueType.AzureSB_Subscription, topic.HasDuplicateDetection, topic.DuplicateDetectionWindow)
        {
            SubsDescription = subsDescription;
            ParentTopic = topic;
            isPartitioned = ParentTopic.IsPartitioned;
        }

        /// <summary>
        /// Relinks the subscription to another topic object and updates the stored topic path,
        /// which both DestinationPath and ParentTopicName read.
        /// </summary>
        public void SetNewParentTopic(ASBTopicDataInfo newParent)
        {
            ParentTopic = newParent;
            SubsDescription.TopicPath = newParent.AzurePath;
        }

        public override bool IsPartitioned => isPartitioned;

        public override bool RequiresSessions => SubsDescription.RequiresSession;
        public override bool DisplaySessionsView => RequiresSessions;
        public override bool DisplayGroupedSessions => RequiresSessions;

        public override bool CanWrite => false;
        public override bool CanReadProperties => true;
        public override bool CanPurge => true;
        public override bool CanDeleteQueue => true;
        public override bool CanDeadLetter => true;
        public override bool CanDefer => true;
        public override bool CanSchedule => false;
        public override MessagingSystemType MessagingSystemType => MessagingSystemType.AzureSB;

        /// <summary>
        /// Messages intended for this subscription are addressed to its topic path.
        /// </summary>
        public override string DestinationPath => SubsDescription.TopicPath;

        public string ParentTopicName => SubsDescription.TopicPath;

        public override int MaxDeliveryCount => SubsDescription.MaxDeliveryCount;

        public override QueueIcon DefaultIcon
        {
            get
            {
                if (!RequiresSessions) return QueueIcon.AzureSB_SubscriptionNoSessions;
                else return QueueIcon.AzureSB_SubscriptionSessions;
            }
        }

        /// <summary>
        /// For example, subscription audit with sessions gives "audit subscription", then
        /// "Sessions", a blank line, and the five counter lines.
        /// </summary>
        public override string GetTooltip()
        {
            string tooltip = QueueName + " subscription";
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
                if (SubsDescription == null)
                {
                    return EntityStatus.Unknown;
                }
                else
                {
                    return SubsDescription.Status;
                }
            }
            set
            {
                if (SubsDescription != null)
                {
                    SubsDescription.Status = value;
                }
            }
        }

        protected override string CountString => GetCountStringWithSubqueues();

        /// <summary>
        /// Updates both the filter text and the rules JSON from the same rule list, so the two
        /// always describe the same rules.
        /// </summary>
        public void ApplyRules(IEnumerable<ASBRuleInfo> rules)
        {
            FilterText = GetFilterText(rules);

            // A single default rule leaves RulesJson null. An empty list is still serialized,
            // giving an empty JSON array, because its count is 0 and not 1.
            if (rules != null && (rules.Count() != 1 || !rules.First().IsDefaultRule()))
            {
                RulesJson = JArray.FromObject(rules, JsonUtil.CompactSerializer).ToString();
            }
            else
            {
                RulesJson = null;
            }
        }

        /// <summary>
        /// Joins each rule's text with "; ", so two rules A and B give "A; B". A null or empty list
        /// gives an empty string.
        /// </summary>
        private static string GetFilterText(IEnumerable<ASBRuleInfo> rules)
        {
            if (rules == null || rules.Count() == 0)
            {
                return "";
            }

            return string.Join("; ", rules.Select(rule => rule.GetText()));
        }
    }
}
