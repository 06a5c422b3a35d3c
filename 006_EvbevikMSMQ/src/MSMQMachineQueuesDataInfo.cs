/*
 * Holds one machine's outgoing, private, public and system queue arrays as a serializable data
 * contract and answers lookups over them. AllQueues flattens these arrays into one list, putting
 * each user queue's journal and sub-queues right after it, and name lookup and the journal list
 * are rebuilt from that list on every call. The sub-queue helpers find a parent by parsing the
 * sub-queue's parent path and matching names among the private and public queues.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Linq;

using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.Common.Projects;

namespace Evbevik.MSMQ
{
    [Serializable]
    [SerializableExtraType(typeof(ProjectItem))]
    [DataContract(Namespace = "qe.evbevik.com")]
    [KnownType("DerivedTypes")]
    public class MSMQMachineQueuesDataInfo
    {
        [DataMember]
        public QueueDataInfo[] OutgoingQueues;
        [DataMember]
        public UserQueueDataInfo[] PrivateQueues;
        [DataMember]
        public UserQueueDataInfo[] PublicQueues;
        [DataMember]
        public QueueDataInfo[] SystemQueues;

        /// <summary>
        /// Named by the KnownType attribute, so the data contract serializer calls it to learn
        /// which derived types may appear in the queue arrays.
        /// </summary>
        private static Type[] DerivedTypes()
        {
            return ReflectionUtil.GetDerivedTypes
                (new Type[] { typeof(MachineItem), typeof(QueueDataInfo) }, new Type[0]);
        }
        /// <summary>
        /// Builds a new list on every read, in this order: public, private, system, outgoing;
        /// PublicQueues is the only array checked for null first.
        /// </summary>
        public List<QueueDataInfo> AllQueues
        {
            get
            {
                List<QueueDataInfo> all = new List<QueueDataInfo>();
                if (PublicQueues != null)
                {
                    AddUserQueues(all, PublicQueues);
                }
                AddUserQueues(all, PrivateQueues);
                all.AddRange(SystemQueues);
                all.AddRange(OutgoingQueues);
                return all;
            }
        }
        /// <summary>
        /// Each user queue adds its journal right after itself, then any sub-queues.
        /// </summary>
        void AddUserQueues(List<QueueDataInfo> allQueues, UserQueueDataInfo[] userQueues)
        {
            foreach (var q in userQueues)
            {
                allQueues.Add(q);
                allQueues.Add(q.Journal);
                if (q.SubQueues != null)
                {
                    allQueues.AddRange(q.SubQueues);
                }
            }
        }
        /// <summary>
        /// Matches case-insensitively with invariant culture and returns the first match in
        /// AllQueues order, or null if none matches.
        /// </summary>
        public QueueDataInfo GetQueueByName(string queueName)
        {
            return AllQueues.Find
                (qdi => string.Equals(qdi.QueueName, queueName, StringComparison.InvariantCultureIgnoreCase));
        }

        public QueueDataInfo[] JournalQueues
        {
            get
            {
                return AllQueues.OfType<UserQueueDataInfo>().Select(q => q.Journal).ToArray();
            }
        }

        /// <summary>
        /// Compares by reference, so the passed instance is dropped: for a parent P with sub-queues
        /// A, B and C, passing B gives [P, A, C].
        /// </summary>
        public QueueDataInfo[] GetSiblingQueues(SubQueueDataInfo subqueue)
        {
            UserQueueDataInfo parent = GetSubQueueParentQueue(subqueue);
            List<QueueDataInfo> queues = new List<QueueDataInfo>();
            queues.Add(parent);
            queues.AddRange(parent.SubQueues.Where(q => (object)q != (object)subqueue));
            return queues.ToArray();
        }

        /// <summary>
        /// Unlike GetQueueByName, this uses ordinal, case-sensitive string equality, and
        /// FirstOrDefault returns null when no private or public queue matches.
        /// </summary>
        public UserQueueDataInfo GetSubQueueParentQueue(SubQueueDataInfo subqueue)
        {
            List<UserQueueDataInfo> queues = new List<UserQueueDataInfo>();
            queues.AddRange(PrivateQueues);
            if (PublicQueues != null)
                queues.AddRange(PublicQueues);

            string parentQueueName = new QueueFormatParser(subqueue.ParentPath).QueueName;
            return queues.FirstOrDefault(queue => queue.QueueName == parentQueueName);
        }
    }
}
