/*
 * Represents one subqueue of a user queue. It is treated as a system queue, so it is read-only,
 * counted by manual enumeration capped at eleven, and shown by name alone.
 */
using System.Messaging;
using System.Collections.Generic;

namespace Evbevik.MSMQ
{
    public class SubQueueProxy : QueueProxy
    {
        public SubQueueProxy(MessageQueue queue, string displayName, string machineName, UserQueueProxy parentQueue)
            : base(queue, displayName, true, machineName, queue.QueueName, new QueueFormatParser(machineName, queue.QueueName).PartialFormat)
        {
            this.parentQueue = parentQueue;
        }

        public override void LoadCount()
        {
            LoadCountManually();
        }

        /// <summary>
        /// Returns the parent first, then the parent's other subqueues. The test compares
        /// references, so only this exact instance is left out.
        /// </summary>
        public QueueProxy[] GetSiblingQueues()
        {
            var parentSubqueues = parentQueue.GetSubQueues();
            var result = new List<QueueProxy>();
            result.Add(parentQueue);
            foreach (var parentSubqueue in parentSubqueues)
            {
                if ((object)parentSubqueue != (object)this)
                {
                    result.Add(parentSubqueue);
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Omits the count, so showing a subqueue's name never enumerates its messages.
        /// </summary>
        public override string NameWithCount
        {
            get
            {
                return displayName;
            }
        }

        public UserQueueProxy ParentQueue
        {
            get
            {
                return parentQueue;
            }
        }

        private UserQueueProxy parentQueue;
    }
}
