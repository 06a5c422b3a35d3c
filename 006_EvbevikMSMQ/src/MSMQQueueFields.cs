/*
 * Describes the columns the UI can show for MSMQ queues. Shared static field descriptors sit on
 * the abstract factory, and each concrete factory picks a default set and a full set for one queue
 * kind. MSMQQueueField reads and writes values through QueueDataInfo's string indexer by property
 * name. LambdaField entries compute values from the queue object, such as percentages and average
 * size. QueueQuotaFormatter prints quota values and shows the infinite-size constant as
 * "Unlimited".
 */
using System;
using System.Linq;
using System.Messaging;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.MSMQ;

public abstract class MSMQQueueFieldFactory : IDisplayableFieldsFactory
{
    public abstract DisplayableField[] AllAvailableFields { get; }

    public abstract DisplayableField[] DefaultFields { get; }

    /// <summary>
    /// These static instances are shared: every factory array references the same objects, so
    /// changing one, for example its formatter, affects every queue kind.
    /// </summary>
    public static DisplayableField LabelField = new MSMQQueueField("Label", "Label", typeof(string))
    {
        DefaultValue = ""
    };

    public static DisplayableField AuthenticateField = new MSMQQueueField("Authenticate", "Authenticate", typeof(bool))
    {
        DefaultValue = false
    };

    public static DisplayableField UseJournalField = new MSMQQueueField("UseJournalQueue",
        "Use Journal", typeof(bool)) { DefaultValue = false };

    public static DisplayableField JournalQuotaUsedField = new MSMQQueueField("JournalQuotaUsed",
        "Journal Size", typeof(long)) { Formatter = new KilobyteFormatterFromKBToKB() };

    public static DisplayableField MaximumJournalSizeField =
        new MSMQQueueField("MaximumJournalSize", "Journal Quota", typeof(long))
        {
            Formatter    = new QueueQuotaFormatter(),
            DefaultValue = MessageQueue.InfiniteQueueSize
        };

    public static DisplayableField EncryptionRequiredField = new MSMQQueueField("EncryptionRequired",
        "Privacy Level", typeof(EncryptionRequired)) { DefaultValue = EncryptionRequired.Optional };

    public static DisplayableField MaximumQueueSizeField = new MSMQQueueField("MaximumQueueSize",
        "Quota", typeof(long))
    {
        Formatter    = new QueueQuotaFormatter(),
        DefaultValue = MessageQueue.InfiniteQueueSize
    };

    /// <summary>
    /// Only user queues produce a value; every other kind yields null, so the cell stays blank.
    /// </summary>
    public static DisplayableField TransactionalField = new LambdaField<QueueDataInfo>("Transactional",
        typeof(bool),
        q => q is UserQueueDataInfo userQueue
            ? (object)(userQueue.TransactionalStatus == QueueTransactionalStatus.Transactional)
            : null,
        null);

    public static DisplayableField NameField = new LambdaField<QueueDataInfo>("Name",
        typeof(string), q => q.QueueName);

    /// <summary>
    /// Reads Count from the object directly instead of going through the string indexer.
    /// </summary>
    public static DisplayableField CountField = new LambdaField<QueueDataInfo>("Count", "Msg Count",
        typeof(uint), q => q.Count);

    public static DisplayableField JournalCountField =
        new MSMQQueueField("JournalCount", "Journal Msg Count", typeof(uint));

    public static DisplayableField IdField = new MSMQQueueField("Id", "ID", typeof(string));

    public static DisplayableField MessageQuotaUsedField = new MSMQQueueField("MessageQuotaUsed",
        "Queue Size", typeof(long)) { Formatter = new KilobyteFormatterFromKBToKB() };

    public static DisplayableField CreateTimeField = new MSMQQueueField("CreateTime",
        "Creation Time", typeof(DateTime));

    public static DisplayableField LastModifyTimeField = new MSMQQueueField("LastModifyTime",
        "Last Modified", typeof(DateTime));

    public static DisplayableField AvgMessageSizeField =
        new LambdaField<MSMQQueueDataInfo>("Avg Msg Size", typeof(long),
            q => q.AverageMessageSize) { Formatter = new KilobyteFormatterFromKBToKB() };

    /// <summary>
    /// The escaped percent sign is printed as a literal, so the value is not multiplied by 100; 25
    /// prints as "25%".
    /// </summary>
    public static DisplayableField QuotaUsedField = new LambdaField<MSMQQueueDataInfo>("Quota Used",
        typeof(uint), q => q.MessageQuotaUsedPercent) { FormatString = "0\\%" };

    public static DisplayableField JournalUsedField = new LambdaField<MSMQQueueDataInfo>("Journal Used",
        typeof(uint), q => q.JournalQuotaUsedPercent) { FormatString = "0\\%" };
}

public class QueueQuotaFormatter : IDisplayableFieldFormatter
{
    public object PrepareValue(object value)
    {
        // Passes the value through unchanged; all the work happens in Format.
        return value;
    }

    public string Format(object value)
    {
        // Only decimal and long get the KB format; int or uint values fall through to plain
        // Convert.ToString.
        if (value is decimal || value is long)
        {
            var longValue = Convert.ToDecimal(value);

            // The comparison is done as decimal, so long and decimal inputs both match the
            // infinite-size constant.
            if (longValue == MessageQueue.InfiniteQueueSize) return "Unlimited";

            // The digit placeholder rounds away fractions; 12.6 prints "13 KB" and 1024 prints
            // "1024 KB".
            return longValue.ToString("0 KB");
        }

        return Convert.ToString(value);
    }
}

public class UserQueueFieldFactory : MSMQQueueFieldFactory
{
    public override DisplayableField[] DefaultFields => new[]
    {
        NameField, CountField, MessageQuotaUsedField, MaximumQueueSizeField, QuotaUsedField, JournalCountField,
        JournalQuotaUsedField, MaximumJournalSizeField, JournalUsedField, AvgMessageSizeField
    };

    public override DisplayableField[] AllAvailableFields => new[]
    {
        NameField, LabelField, CountField, AuthenticateField, UseJournalField, JournalQuotaUsedField,
        MaximumJournalSizeField, JournalCountField, EncryptionRequiredField, MaximumQueueSizeField, TransactionalField,
        IdField, MessageQuotaUsedField, CreateTimeField, LastModifyTimeField, AvgMessageSizeField, QuotaUsedField,
        JournalUsedField
    };
}

public class JournalQueueFieldFactory : MSMQQueueFieldFactory
{
    public override DisplayableField[] DefaultFields => new[]
    {
        NameField, CountField, JournalQuotaUsedField, MaximumJournalSizeField
    };

    public override DisplayableField[] AllAvailableFields => new[]
    {
        NameField, CountField, JournalQuotaUsedField, MaximumJournalSizeField
    };
}

public class RemoteQueueFieldFactory : UserQueueFieldFactory
{
    /// <summary>
    /// Overrides both lists, so it shows a smaller set than the user queue factory it derives from.
    /// </summary>
    public override DisplayableField[] DefaultFields => new[]
    {
        NameField, CountField, MessageQuotaUsedField, JournalCountField, JournalQuotaUsedField
    };

    public override DisplayableField[] AllAvailableFields =>
        new[] { NameField, CountField, JournalQuotaUsedField, JournalCountField, MessageQuotaUsedField };
}

public class OutgoingQueueFieldFactory : MSMQQueueFieldFactory
{
    public static DisplayableField UnacknowledgedMessagesCountField =
        new MSMQQueueField("UnacknowledgedMessagesCount", "Unacknowledged Msg Count", typeof(uint));

    public static DisplayableField UnprocessedMessagesCountField =
        new MSMQQueueField("UnprocessedMessagesCount", "Unprocessed Msg Count", typeof(uint));

    public static DisplayableField QueueStateField = new MSMQQueueField("QueueState",
        "State", typeof(string));

    public static DisplayableField NextHopsField = new MSMQQueueField("NextHops", "Next Hop(s)", typeof(string));

    public override DisplayableField[] DefaultFields => new[]
    {
        NameField, QueueStateField, CountField, MessageQuotaUsedField, UnacknowledgedMessagesCountField,
        UnprocessedMessagesCountField
    };

    public override DisplayableField[] AllAvailableFields => new[]
    {
        NameField, CountField, UnacknowledgedMessagesCountField, UnprocessedMessagesCountField,
        QueueStateField, NextHopsField, MessageQuotaUsedField
    };
}

public class SystemQueueFieldFactory : MSMQQueueFieldFactory
{
    /// <summary>
    /// Both lists are the same single Name column, and each call builds a new array.
    /// </summary>
    public override DisplayableField[] DefaultFields => AllAvailableFields;

    public override DisplayableField[] AllAvailableFields => new[]
    {
        NameField
    };
}

public class MSMQQueueField : DisplayableField, ISettableField
{
    public MSMQQueueField(string propertyName, string displayName, Type fieldType) : base(propertyName, displayName,
        fieldType)
    {
    }

    public MSMQQueueField(string propertyName, Type fieldType) : this(propertyName, propertyName, fieldType)
    {
    }

    public override object GetValue(object displayableObject)
    {
        var msmqQueue = displayableObject as QueueDataInfo;
        // A non-queue object gets an empty string, not null.
        if (msmqQueue == null) return "";

        // The PropertyName key must match the keys used elsewhere, for example "MessageQuotaUsed",
        // which QuotaUsed also reads.
        return msmqQueue[PropertyName];
    }

    public void SetValue(object displayableObject, object value)
    {
        var msmqQueue = displayableObject as QueueDataInfo;

        // Non-queue objects are ignored without error.
        if (msmqQueue != null) msmqQueue[PropertyName] = value;
    }

    public override DisplayableFieldType DisplayableFieldType => DisplayableFieldType.MQ;

    public override bool IsSettable => true;

    public static IFormatProvider QueueSizeFormatter;
}
