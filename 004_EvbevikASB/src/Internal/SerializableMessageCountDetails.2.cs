/*
 * Five per-category message counts for one entity. AddCounts adds another instance's five counts
 * to these field by field, so 3 active plus 2 active gives 5. A null argument throws
 * NullReferenceException.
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
