/*
 * Holds the queue lists loaded for one MSMQ machine and answers lookups over them. AllQueues
 * builds a new flat list on every access: public, then private user queues, each followed by its
 * journal and subqueues, then system and outgoing queues. GetQueueByName and JournalQueues build
 * on that list. The KnownType hook gives the serializer every type derived from MachineItem and
 * QueueDataInfo, so polymorphic array elements can deserialize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.MSMQ;

[Serializable]
[DataContract(Namespace = "qe.evbevik.com")]
[System.Xml.Serialization.SerializableExtraType(typeof(Evbevik.Common.Projects.ProjectItem))]
[KnownType("DerivedTypes")]
public class MSMQLoadedMachine : ILoadedMachine
{
    [DataMember] public QueueDataInfo[]    OutgoingQueues;
    [DataMember] public UserQueueDataInfo[] PrivateQueues;
    [DataMember] public UserQueueDataInfo[] PublicQueues;
    [DataMember] public QueueDataInfo[]    SystemQueues;

    private static Type[] DerivedTypes()
    {
        // Called by the data-contract serializer to find the known types, which are gathered by
        // reflection over the derived classes.
        return ReflectionUtil.GetDerivedTypes(new[] { typeof(MachineItem), typeof(QueueDataInfo) });
    }

    public List<QueueDataInfo> AllQueues
    {
        get
        {
            var queuesList = new List<QueueDataInfo>();

            // Only PublicQueues may be null here; a null private, system or outgoing array throws.
            if (PublicQueues != null) AddUserQueues(queuesList, PublicQueues);
            AddUserQueues(queuesList, PrivateQueues);
            queuesList.AddRange(SystemQueues);
            queuesList.AddRange(OutgoingQueues);

            return queuesList;
        }
    }

    private void AddUserQueues(List<QueueDataInfo> allQueues, UserQueueDataInfo[] userQueues)
    {
        foreach (var q in userQueues)
        {
            allQueues.Add(q);
            // Each journal comes right after its queue, so the order is queue, journal, then
            // subqueues.
            allQueues.Add(q.Journal);
            if (q.SubQueues != null) allQueues.AddRange(q.SubQueues);
        }
    }

    public QueueDataInfo GetQueueByName(string queueName)
    {
        // Case-insensitive invariant match; when names repeat, the first entry in AllQueues order
        // wins, so public queues win over private ones.
        return AllQueues.Find(qdi => string.Equals(qdi.QueueName, queueName,
            StringComparison.InvariantCultureIgnoreCase));
    }

    public QueueDataInfo[] JournalQueues
    {
        get
        {
            // Builds the whole flat list and keeps only user queues, so journals come out in
            // public-then-private order.
            var journalQueues = AllQueues.OfType<UserQueueDataInfo>()
                .Select(q => q.Journal)
                .ToArray();
            return journalQueues;
        }
    }

    public QueueDataInfo[] GetSiblingQueues(SubQueueDataInfo subqueue)
    {
        var parentQueue = GetSubQueueParentQueue(subqueue);
        var result = new List<QueueDataInfo>() { parentQueue };
        // The parent comes first, then the other subqueues; the given subqueue is excluded by
        // reference. A missing parent gives null and this line throws.
        result.AddRange(parentQueue.SubQueues.Where(q => q != subqueue));
        return result.ToArray();
    }

    public UserQueueDataInfo GetSubQueueParentQueue(SubQueueDataInfo subqueue)
    {
        var allPublicAndPrivateQueues = new List<UserQueueDataInfo>();
        allPublicAndPrivateQueues.AddRange(PrivateQueues);

        if (PublicQueues != null) allPublicAndPrivateQueues.AddRange(PublicQueues);

        // Parses the subqueue's ParentPath. Unlike GetQueueByName, the match is case-sensitive and
        // searches private queues before public ones.
        var parserForSubQueuePath = new QueueFormatParser(subqueue.ParentPath);
        var parentQueueName       = parserForSubQueuePath.QueueName;

        var parentQueue =
            allPublicAndPrivateQueues.FirstOrDefault(queue => queue.QueueName == parentQueueName);
        return parentQueue;
    }
}
