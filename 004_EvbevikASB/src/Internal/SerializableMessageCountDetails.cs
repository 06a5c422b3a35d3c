/*
 * Holds message counters of an entity as plain serializable fields.
 */
using System;

namespace Evbevik.ASB.Internal
{
    [Serializable]
    public class SerializableMessageCountDetails
    {
        public long ActiveMessageCount;
        public long DeadLetterMessageCount;
        public long ScheduledMessageCount;
        public long TransferMessageCount;
        public long TransferDeadLetterMessageCount;

        /// <summary>
        /// Adds each counter of the argument to the matching counter of this instance, so totals
        /// over several entities can be summed into one object; a null argument throws.
        /// </summary>
        public void AddCounts(SerializableMessageCountDetails countDetails)
        {
            ActiveMessageCount += countDetails.ActiveMessageCount;
            DeadLetterMessageCount += countDetails.DeadLetterMessageCount;
            ScheduledMessageCount += countDetails.ScheduledMessageCount;
            TransferMessageCount += countDetails.TransferMessageCount;
            TransferDeadLetterMessageCount += countDetails.TransferDeadLetterMessageCount;
        }
    }
}
