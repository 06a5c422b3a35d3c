/*
 * Defines the transfer subqueue and the transfer dead-letter subqueue of an Azure Service Bus
 * destination. Each builds its Azure path by appending a fixed suffix to the parent's path. Each
 * picks its own counter from the count breakdown that the parent passes down through
 * SetCountDetails.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Newtonsoft.Json;
using System;

namespace Evbevik.ASB
{
    [Serializable]
    public class ASBTransferQueue : ASBSubqueue
    {
        [JsonConstructor]
        protected ASBTransferQueue()
        {
        }

        /// <summary>
        /// For example, a parent at orders gives orders/$Transfer.
        /// </summary>
        public ASBTransferQueue(MachineItem machine, ASBDestinationInfo parentQueue)
            : base("Transfer", parentQueue.AzurePath + "/$Transfer", machine, parentQueue, QueueType.AzureSB_Transfer)
        {
        }

        public override string NameForTab => ParentQueue.NameForTab + " Transfer";

        public override string GetTooltip()
        {
            return ParentQueue.QueueName + " Transfer";
        }

        /// <summary>
        /// Count is the transfer figure from the shared breakdown.
        /// </summary>
        protected override long GetCountFromDetails()
        {
            return CountDetails.TransferMessageCount;
        }

        public override QueueIcon DefaultIcon => QueueIcon.AzureSB_Deadletter;
    }

    [Serializable]
    public class ASBTransferDeadletterQueue : ASBSubqueue
    {
        [JsonConstructor]
        protected ASBTransferDeadletterQueue()
        {
        }

        /// <summary>
        /// For example, a parent at orders gives orders/$Transfer/$DeadLetterQueue.
        /// </summary>
        public ASBTransferDeadletterQueue(MachineItem machine, ASBDestinationInfo parentQueue)
            : base("Transfer Deadletter", parentQueue.AzurePath + "/$Transfer/$DeadLetterQueue", machine, parentQueue, QueueType.AzureSB_TransferDeadletter)
        {
        }

        public override string NameForTab => ParentQueue.NameForTab + " Transfer DL";

        public override string GetTooltip()
        {
            return ParentQueue.QueueName + " Transfer Deadletter";
        }

        protected override long GetCountFromDetails()
        {
            // Count is the transfer dead-letter figure from the shared breakdown.
            return CountDetails.TransferDeadLetterMessageCount;
        }

        public override QueueIcon DefaultIcon => QueueIcon.AzureSB_Deadletter;
    }
}
