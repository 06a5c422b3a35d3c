/*
 * Defines three views on an Azure Service Bus destination that reuse the parent's Azure path
 * unchanged: scheduled messages, deferred messages, and an ungrouped listing of a session-enabled
 * entity. Each view is an ASBSubqueue that picks its count from the parent's breakdown and filters
 * messages by state through IsMessageForThisQueueType. The scheduled and deferred views follow the
 * parent's session requirement. The ungrouped view always requires sessions but turns grouping
 * off, and it inherits the parent's write, dead-letter, defer and schedule abilities.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Evbevik.ASB.Internal;
using Newtonsoft.Json;
using System;

namespace Evbevik.ASB
{
    [Serializable]
    public class ASBScheduledQueue : ASBSubqueue
    {
        [JsonConstructor]
        protected ASBScheduledQueue()
        {
        }

        /// <summary>
        /// Keeps the parent's Azure path as it is; scheduled messages are picked out by state, not
        /// by a separate path.
        /// </summary>
        public ASBScheduledQueue(MachineItem machine, ASBDestinationInfo parentQueue)
            : base("Scheduled", parentQueue.AzurePath, machine, parentQueue, QueueType.AzureSB_Scheduled)
        {
        }
        /// <summary>
        /// Overrides the subqueue default of false, so a session-enabled parent keeps sessions in
        /// this view.
        /// </summary>
        public override bool RequiresSessions => ParentQueue.RequiresSessions;
        public override string NameForTab => ParentQueue.NameForTab + " SCH";

        public override string GetTooltip()
        {
            return ParentQueue.QueueName + " Scheduled";
        }

        /// <summary>
        /// Writing is allowed whenever the parent allows it, overriding the read-only subqueue
        /// default.
        /// </summary>
        public override bool CanWrite => ParentQueue.CanWrite;

        protected override long GetCountFromDetails()
        {
            return CountDetails.ScheduledMessageCount;
        }

        public override bool IsMessageForThisQueueType(MessageState state) => state == MessageState.Scheduled;

        public override QueueIcon DefaultIcon => QueueIcon.AzureSB_Scheduled;

        public override bool CanRequeueMessages => true;
    }

    [Serializable]
    public class ASBDeferredQueue : ASBSubqueue
    {
        [JsonConstructor]
        protected ASBDeferredQueue()
        {
        }

        /// <summary>
        /// Like the scheduled view, it reads the parent's own Azure path and selects messages by
        /// the Deferred state.
        /// </summary>
        public ASBDeferredQueue(MachineItem machine, ASBDestinationInfo parentQueue)
            : base("Deferred", parentQueue.AzurePath, machine, parentQueue, QueueType.AzureSB_Deferred)
        {
        }

        public override bool RequiresSessions => ParentQueue.RequiresSessions;
        public override string NameForTab => ParentQueue.NameForTab + " DEF";

        public override string GetTooltip()
        {
            return ParentQueue.QueueName + " Deferred";
        }

        /// <summary>
        /// No counter is read for deferred messages, so Count is always 0. The tree suffix is
        /// blanked below to match.
        /// </summary>
        protected override long GetCountFromDetails()
        {
            return 0;
        }

        public override string SuffixForTree => "";

        public override bool IsMessageForThisQueueType(MessageState state) => state == MessageState.Deferred;

        public override QueueIcon DefaultIcon => QueueIcon.AzureSB_Deferred;

        public override bool CanRequeueMessages => true;
    }

    [Serializable]
    public class ASBUngroupedSessionsQueue : ASBSubqueue
    {
        [JsonConstructor]
        protected ASBUngroupedSessionsQueue()
        {
        }

        /// <summary>
        /// Reuses the plain queue type and takes the parent's icon and tab name, so it appears
        /// under the same identity as the parent.
        /// </summary>
        public ASBUngroupedSessionsQueue(MachineItem machine, ASBDestinationInfo parentQueue)
            : base("Ungrouped by session", parentQueue.AzurePath, machine, parentQueue, QueueType.AzureSB_Queue)
        {
        }

        /// <summary>
        /// Sessions are required but grouping is off, so messages from every session are listed
        /// together.
        /// </summary>
        public override bool RequiresSessions => true;
        public override bool DisplayGroupedSessions => false;
        public override bool CanWrite => ParentQueue.CanWrite;
        public override bool CanDeadLetter => ParentQueue.CanDeadLetter;
        public override bool CanDefer => ParentQueue.CanDefer;
        public override bool CanSchedule => ParentQueue.CanSchedule;

        public override string NameForTab => ParentQueue.NameForTab;

        public override string GetTooltip()
        {
            return ParentQueue.QueueName + " messages not grouped into sessions";
        }

        /// <summary>
        /// Shows the parent's active count, since this view lists the same active messages.
        /// </summary>
        protected override long GetCountFromDetails()
        {
            return CountDetails.ActiveMessageCount;
        }

        public override bool IsMessageForThisQueueType(MessageState state) => state == MessageState.Active;
        public override QueueIcon DefaultIcon => ParentQueue.DefaultIcon;
    }
}
