/*
 * Models the dead-letter subqueue of an Azure Service Bus destination as a child of that
 * destination. Its count is the dead-letter figure from the parent's shared count breakdown, and
 * unlike most subqueues it allows messages to be requeued.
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
    public class ASBDeadletterQueue : ASBSubqueue
    {
        [JsonConstructor]
        protected ASBDeadletterQueue()
        {
        }

        /// <summary>
        /// The Azure path comes from the parent's display name plus /$DeadLetterQueue, so a parent
        /// displayed as orders gives orders/$DeadLetterQueue.
        /// </summary>
        public ASBDeadletterQueue(MachineItem machine, ASBDestinationInfo parentQueue)
            : base("Deadletter", parentQueue.DisplayName + "/$DeadLetterQueue", machine, parentQueue, QueueType.AzureSB_Deadletter)
        {
        }

        public override string NameForTab => ParentQueue.NameForTab + " DL";

        /// <summary>
        /// Called from SetCountDetails, so Count shows dead-lettered messages instead of active
        /// ones.
        /// </summary>
        protected override long GetCountFromDetails()
        {
            return CountDetails.DeadLetterMessageCount;
        }

        public override QueueIcon DefaultIcon => QueueIcon.AzureSB_Deadletter;

        public override string GetTooltip()
        {
            return ParentQueue.QueueName + " Deadletter";
        }

        public override bool CanRequeueMessages => true;
    }
}
