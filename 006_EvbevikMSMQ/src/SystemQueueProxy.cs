/*
 * Represents a system-level queue as a read-only proxy whose count comes from manual enumeration
 * capped at eleven. The journal flag is only stored for callers to read.
 */
using System.Messaging;

namespace Evbevik.MSMQ
{
    public class SystemQueueProxy : QueueProxy
    {
        public SystemQueueProxy(MessageQueue queue, string displayName, string machineName, string queuePath, bool isJournal)
            : base(queue, displayName, true, machineName, queuePath, new QueueFormatParser(machineName, queuePath).PartialFormat)
        {
            this.isJournal = isJournal;
        }

        public bool IsJournal
        {
            get { return isJournal; }
        }

        public override void LoadCount()
        {
            LoadCountManually();
        }

        bool isJournal;
    }
}
