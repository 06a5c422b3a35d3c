/*
 * Represents an ordinary writable queue and builds proxies for its journal and subqueues on first
 * use, keeping them afterwards. Dispose releases the journal proxy if one was made. Subqueue
 * lookup goes through MSMQProxy; an MSMQException there marks the queue as lacking subqueue
 * support, so later calls return an empty array.
 */
using System;
using System.Messaging;

namespace Evbevik.MSMQ
{
    public class UserQueueProxy : QueueProxy
    {
        private static readonly char[] PATH_SEPARATORS = new char[] { '\\' };

        private JournalQueueProxy journalQueueProxy;

        private QueueProxy[] subqueues;

        private bool supportsSubQueues = true;

        public UserQueueProxy(MessageQueue queue, string machineName)
            : base(queue, GetDisplayName(queue), false, machineName, queue.QueueName, new QueueFormatParser(machineName, queue.QueueName).PartialFormat)
        {
        }

        /// <summary>
        /// Uses the given format as FormatName instead of deriving one from the machine and queue
        /// name.
        /// </summary>
        public UserQueueProxy(MessageQueue queue, string machineName, string format)
            : base(queue, GetDisplayName(queue), false, machineName, queue.QueueName, format)
        {
        }

        /// <summary>
        /// Drops everything up to the first backslash, so "private$\orders" gives "orders" and a
        /// name without a backslash is kept whole.
        /// </summary>
        private static string GetDisplayName(MessageQueue queue)
        {
            var s = queue.QueueName.Split(PATH_SEPARATORS, 2);
            if (s.Length > 1)
            {
                return s[1];
            }
            else
            {
                return s[0];
            }
        }

        public int SubqueueCount
        {
            get
            {
                // Once subqueues are known to be unsupported this skips the lookup; otherwise
                // GetSubQueues serves its cached array after the first call.
                if (!this.supportsSubQueues)
                {
                    return 0;
                }
                return GetSubQueues().Length;
            }
        }

        public override string NameWithCount
        {
            get
            {
                if (SubqueueCount <= 0)
                {
                    return base.NameWithCount;
                }
                // E.g. "orders (5):2" for five messages and two subqueues.
                return displayName + " (" + Count.ToString() + "):" + SubqueueCount.ToString();
            }
        }

        public JournalQueueProxy JournalQueueProxy
        {
            get
            {
                if (journalQueueProxy == null)
                {
                    // The base constructor closes this MessageQueue. This queue's name is passed
                    // as the parent name, so the journal count is read from this queue's
                    // management data.
                    var q = new MessageQueue(JournalFormat);
                    journalQueueProxy = new JournalQueueProxy(q, "Journal", machineName, JournalQueueName, queueName);
                }
                return journalQueueProxy;
            }
        }

        public string JournalQueueName
        {
            get
            {
                return queueName + ";journal";
            }
        }

        public string JournalFormat
        {
            get
            {
                // E.g. FormatName "DIRECT=OS:MYPC\private$\orders" gives
                // "FormatName:DIRECT=OS:MYPC\private$\orders;journal".
                return "FormatName:" + this.FormatName + ";journal";
            }
        }

        public override void Dispose()
        {
            if (journalQueueProxy != null)
            {
                journalQueueProxy.Dispose();
            }
            base.Dispose();
        }

        public QueueProxy[] GetSubQueues()
        {
            try
            {
                if (subqueues == null)
                {
                    string[] subQueueNames = MSMQProxy.GetMsmqSubQueueNames(machineName, FormatName);
                    if (subQueueNames != null)
                    {
                        subqueues = new QueueProxy[subQueueNames.Length];
                        for (var i = 0; i < subQueueNames.Length; i++)
                        {
                            var q = subQueueNames[i];
                            // Each subqueue opens by Path plus ";" and its name, e.g.
                            // "MYPC\private$\orders;retry".
                            subqueues[i] = new SubQueueProxy(new MessageQueue(Path + ";" + q), q, machineName, this);
                        }
                    }
                    else
                    {
                        subqueues = new QueueProxy[] { };
                    }
                }
            }
            catch (MSMQException)
            {
                this.supportsSubQueues = false;
                subqueues = new QueueProxy[] { };
            }

            return subqueues;
        }

        /// <summary>
        /// Returns a new proxy without adding it to the cached subqueue array.
        /// </summary>
        public QueueProxy GetNewSubqueue(string name)
        {
            return new SubQueueProxy(new MessageQueue(Path + ";" + name), name, machineName, this);
        }
    }
}
