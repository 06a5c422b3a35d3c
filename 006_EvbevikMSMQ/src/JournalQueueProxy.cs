/*
 * Represents a queue's journal as a read-only system queue. Its message count is read as the
 * journal-count management property of the parent queue, not of the journal's own path.
 */
using System.Messaging;

namespace Evbevik.MSMQ
{
    public class JournalQueueProxy : QueueProxy
    {
        private string parentQueueName;

        public JournalQueueProxy(MessageQueue queue, string displayName, string machineName, string queuePath, string parentQueueName)
            : base(queue, displayName, true, machineName, queuePath, new QueueFormatParser(machineName, queuePath).PartialFormat)
        {
            this.parentQueueName = parentQueueName;
        }

        public override void LoadCount()
        {
            // With no parent name the count stays at -1, so each read of Count calls this method
            // again.
            if (parentQueueName != null)
            {
                this.messageCount = (int)MSMQProxy.GetQueueUintInformation(machineName, CountPath, MSMQProxy.PROPID_MGMT_QUEUE_JOURNAL_MESSAGE_COUNT);
            }
        }

        protected override string CountPath
        {
            get
            {
                QueueFormatParser p = new QueueFormatParser(machineName, parentQueueName);
                return "Queue=" + p.PartialFormat;
            }
        }
    }
}
