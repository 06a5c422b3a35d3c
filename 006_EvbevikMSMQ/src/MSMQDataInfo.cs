/*
 * Defines the MSMQ queue descriptors that carry a queue's path, names, machine and capability
 * flags across data-contract serialization. The abstract base parses the path it is given once, in
 * its constructor, to set DisplayName, QueueName and Path. It also derives size and quota figures
 * from the base class's string-keyed property indexer. The derived kinds change the path before
 * parsing (adding a journal or subqueue suffix) or overwrite the parsed names afterwards, and
 * override capability flags and icons. A user queue builds its journal descriptor from its own
 * path and machine.
 */
using System;
using System.Messaging;
using System.Runtime.Serialization;
using Evbevik.Common;
using Evbevik.MSMQ.Utils;
using MessageProxyLib.MQ;
using Newtonsoft.Json;

namespace Evbevik.MSMQ;

[Serializable]
[DataContract(Namespace     = "qe.evbevik.com")]
[KnownType(typeof(EncryptionRequired))]
public abstract class MSMQQueueDataInfo : QueueDataInfo
{
    /// <summary>
    /// Serialized flag behind CanReadProperties and, through it, CanDeleteQueue, so clearing it
    /// turns both off for any subclass that does not override them.
    /// </summary>
    [DataMember] public bool CanReadMSMQProperties;

    /// <summary>
    /// QueueDataInfo.Machine is no data member, yet the agent dereferences it (outgoing queues,
    /// subqueues, requeue), so MSMQ queues carry it over WCF here.
    /// </summary>
    [DataMember(Name = "Machine")]
    private MachineItem MachineOnTheWire
    {
        get => Machine;
        set => Machine = value;
    }

    /// <summary>
    /// Used by deserializers; path, names and machine stay unset until data members are applied.
    /// </summary>
    [JsonConstructor]
    protected MSMQQueueDataInfo()
        : base()
    {
    }

    protected MSMQQueueDataInfo(string path, QueueType queueType, MachineItem machine)
        : base(machine, queueType)
    {
        // Path keeps only the parser's friendly form, and GetMachineName later parses that stored
        // form again.
        var parser = new QueueFormatParser(path);
        DisplayName = parser.DisplayName;
        QueueName   = parser.QueueName;
        Path        = parser.FriendlyPath;

        // Dereferences machine, so a null machine throws here before any subclass constructor body
        // runs.
        IsLocalQueue = !RemoteMSMQUtil.IsRemoteMachine(machine.MachineName);
    }

    /// <summary>
    ///     Make sure the path is correct before using this method
    /// </summary>
    public string GetMachineName()
    {
        // Parses Path again on every call, so the result follows whatever form a subclass stored
        // in Path.
        return new QueueFormatParser(Path).MachineName;
    }

    public override MessagingSystemType MessagingSystemType => MessagingSystemType.MSMQ;
    public override bool                CanReadProperties   => CanReadMSMQProperties;
    public override bool                CanDeleteQueue      => CanReadProperties;
    public override bool                CanSendBack         => true;

    public string LimitedCountString
    {
        get
        {
            // The cap itself prints without "+", so only a Count strictly above MAX_MANUAL_COUNT
            // gets the cap followed by "+".
            if (Count > QueueProxy.MAX_MANUAL_COUNT) return QueueProxy.MAX_MANUAL_COUNT + "+";

            return Count.ToString();
        }
    }

    /// <summary>
    /// Integer division truncates, and an empty queue returns 0 rather than dividing by zero; for
    /// example, QuotaUsed 10 and Count 3 give 3.
    /// </summary>
    public long AverageMessageSize => Count > 0 ? QuotaUsed / Count : 0;

    /// <summary>
    /// 100 * uint widens to long, so the multiply cannot overflow; Math.Round on decimal rounds
    /// halves to even, so 250 used of 1000 gives 25 and 12.5 would give 12.
    /// </summary>
    public decimal MessageQuotaUsedPercent => Math.Round((100 * QuotaUsed) / (Decimal)MaximumSize);

    /// <summary>
    /// Reads the raw indexer entries instead of the virtual QuotaUsed or MaximumSize. The unboxing
    /// casts need the stored objects to be exactly uint and long, or they throw
    /// InvalidCastException.
    /// </summary>
    public decimal JournalQuotaUsedPercent => Math.Round(
        (100 * (uint)this["JournalQuotaUsed"]) / (decimal)(long)this["MaximumJournalSize"]);

    /// <summary>
    /// Virtual so that a journal queue can substitute its journal figures, which makes
    /// MessageQuotaUsedPercent report journal usage for journals.
    /// </summary>
    public virtual uint QuotaUsed => (uint)this["MessageQuotaUsed"];

    public virtual long MaximumSize => (long)this["MaximumQueueSize"];
}

[Serializable]
[DataContract(Namespace = "qe.evbevik.com")]
public class UserQueueDataInfo : MSMQQueueDataInfo
{
    /// <summary>
    /// Set only by the parameterized constructor; the parameterless one leaves it for
    /// deserialization to fill.
    /// </summary>
    [DataMember] public JournalQueueDataInfo     Journal;
    [DataMember] public QueueTransactionalStatus TransactionalStatus;
    /// <summary>
    /// May be null; SubqueueCount treats null as zero subqueues.
    /// </summary>
    [DataMember] public QueueDataInfo[]          SubQueues;

    public UserQueueDataInfo()
    {
    }

    public UserQueueDataInfo(string path, QueueTransactionalStatus transactionalStatus, QueueType queueType,
        MachineItem machine) : base(path, queueType, machine)
    {
        Journal             = new JournalQueueDataInfo(path, machine);
        TransactionalStatus = transactionalStatus;
    }

    public int SubqueueCount
    {
        get
        {
            if (SubQueues == null) return 0;

            return SubQueues.Length;
        }
    }

    public override bool CanWrite => true;

    public override string SuffixForTree
    {
        get
        {
            // Appends " : " and the subqueue count to the base suffix, so two subqueues give base
            // suffix + " : 2".
            if (SubqueueCount > 0) return base.SuffixForTree + " : " + SubqueueCount;

            return base.SuffixForTree;
        }
    }

    /// <summary>
    /// Any status other than the two named ones falls back to the regular queue icon.
    /// </summary>
    public override QueueIcon DefaultIcon => TransactionalStatus switch
    {
        QueueTransactionalStatus.Transactional    => QueueIcon.TransactionalQueue,
        QueueTransactionalStatus.NonTransactional => QueueIcon.NonTransactionalQueue,
        _                                         => QueueIcon.RegularQueue
    };

    public override bool CanRequeueMessages => false;
}

[Serializable]
[DataContract(Namespace = "qe.evbevik.com")]
public class JournalQueueDataInfo : MSMQQueueDataInfo
{
    public JournalQueueDataInfo()
    {
    }

    public JournalQueueDataInfo(string path, MachineItem machine)
        : base(GetJournalPath(path), QueueType.Journal, machine)
    {
    }

    private static string GetJournalPath(string path)
    {
        // Appends the suffix only when it is missing, so an existing journal path is not doubled.
        // EndsWith(string) is case-sensitive and uses the current culture.
        if (!path.EndsWith(";journal")) path += ";journal";

        return path;
    }

    public override string NameForTab => QueueName;

    public override bool CanReadProperties => false;

    public override bool CanDeleteQueue => false;

    public override bool CanWrite => false;

    public override bool CanRequeueMessages => true;

    /// <summary>
    /// Removes every occurrence of ";journal" from the stored Path, not just a trailing one.
    /// </summary>
    public string ParentPath => Path.Replace(";journal", "");

    public override QueueIcon DefaultIcon => QueueIcon.RegularJournalQueue;

    /// <summary>
    /// Reads the journal usage entry, so the inherited MessageQuotaUsedPercent compares journal
    /// usage with MaximumJournalSize.
    /// </summary>
    public override uint QuotaUsed => (uint)Properties["JournalQuotaUsed"];

    public override long MaximumSize => (long)this["MaximumJournalSize"];
}

[Serializable]
[DataContract(Namespace = "qe.evbevik.com")]
public class OutgoingQueueDataInfo : MSMQQueueDataInfo
{
    [DataMember] public string MachineName;

    public OutgoingQueueDataInfo()
    {
    }

    public OutgoingQueueDataInfo(string path, string machineName, MachineItem machine, bool isLocalQueue)
        : base(path, QueueType.Outgoing, machine)
    {
        MachineName = machineName;
        // Parses the path again and overwrites what the base constructor set: both names take the
        // friendly form, Path takes the full format, and the caller's flag replaces the computed
        // IsLocalQueue.
        var parser = new QueueFormatParser(path);
        DisplayName  = parser.FriendlyPath;
        QueueName    = parser.FriendlyPath;
        Path         = parser.FullFormat;
        IsLocalQueue = isLocalQueue;
    }

    public override bool CanWrite => IsLocalQueue;

    public override bool CanPurge => IsLocalQueue;

    public override bool CanRequeueMessages => false;

    public override QueueIcon DefaultIcon => QueueIcon.OutgoingQueue;
}

[Serializable]
[DataContract(Namespace = "qe.evbevik.com")]
public class SystemQueueDataInfo : MSMQQueueDataInfo
{
    [DataMember] public bool IsJournal;

    public SystemQueueDataInfo()
    {
    }

    public SystemQueueDataInfo(string path, bool isJournal, MachineItem machine)
        : base(path, QueueType.System, machine)
    {
        IsJournal = isJournal;
    }

    /// <summary>
    /// Shows the capped count from LimitedCountString instead of the base count text.
    /// </summary>
    protected override string CountString => LimitedCountString;

    public override bool      CanWrite              => false;
    public override bool      CanRequeueMessages    => true;
    public override QueueIcon DefaultIcon => IsJournal ? QueueIcon.RegularJournalQueue : QueueIcon.CriticalQueue;
}

[Serializable]
[DataContract(Namespace = "qe.evbevik.com")]
public class SubQueueDataInfo : MSMQQueueDataInfo
{
    [DataMember] public string    SubQueueName;
    [DataMember] public string    ParentPath;
    [DataMember] public QueueType ParentQueueType;

    public SubQueueDataInfo()
    {
    }

    public SubQueueDataInfo(string parentPath, string subQueueName, QueueType parentQueueType, MachineItem machine)
        : base(parentPath + ";" + subQueueName, QueueType.Subqueue, machine)
    {
        SubQueueName    = subQueueName;
        ParentQueueType = parentQueueType;
        ParentPath      = parentPath;
    }

    public override string NameForTab => QueueName;

    /// <summary>
    /// Strips ";" + SubQueueName from QueueName; if QueueName is "orders;poison", the result is
    /// "orders".
    /// </summary>
    public string ParentQueueName => QueueName.Replace(";" + SubQueueName, "");

    protected override string CountString => LimitedCountString;
    public override    bool   CanWrite    => false;

    public override bool CanRequeueMessages => false;

    public override QueueIcon DefaultIcon => QueueIcon.Subqueue;
}
