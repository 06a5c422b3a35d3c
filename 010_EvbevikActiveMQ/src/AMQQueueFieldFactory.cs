/*
 * Defines the queue columns a viewer can show: a display name taken from QueueDataInfo, broker
 * queue statistics read as named properties, and a default subset picked from that list by
 * property name. AllAvailableFields is rebuilt on each access. DefaultFields calls it, so it
 * returns new PropertyField objects that are separate from any full list obtained earlier. The
 * static NameField instance is the only object shared between calls.
 */
using System;
using System.Linq;
using Evbevik.Common;
using Evbevik.Common.Utils;

using PropertyField = Evbevik.Common.PropertyField;

namespace Evbevik.ActiveMQ
{
    public class AMQQueueFieldFactory : IDisplayableFieldsFactory
    {
        /// <summary>
        /// Reads the name straight from QueueDataInfo.DisplayName rather than through a named
        /// property. Because it is static, the same object appears in every list this factory
        /// returns.
        /// </summary>
        public static DisplayableField NameField = new LambdaField<QueueDataInfo>("Name", typeof(string), q => q.DisplayName);

        /// <summary>
        /// Each access allocates a new array and new PropertyField objects, so settings changed on
        /// a returned field, such as its Formatter, do not carry over to the next call. The four
        /// long-typed byte counters get a KilobyteFormatterFromBytesToKB; no other field has a
        /// Formatter set here.
        /// </summary>
        public DisplayableField[] AllAvailableFields => new DisplayableField[]
        {
            // standard queue properties
            NameField,
            new PropertyField("QueueSize", "Count", typeof(int)),
            new PropertyField("ProducerFlowControl", "Producer Flow Control", typeof(string)),
            new PropertyField("AlwaysRetroactive", "Always Retroactive", typeof(bool)),
            new PropertyField("MemoryUsageByteCount", "Memory Usage", typeof(long)){Formatter = new KilobyteFormatterFromBytesToKB()},
            new PropertyField("AverageBlockedTime", "Avg Blocked Time", typeof(string)),
            new PropertyField("MemoryPercentUsage", "Mem. % Usage", typeof(string)),
            new PropertyField("CursorMemoryUsage", "Cursor Mem. Usage", typeof(long)){Formatter = new KilobyteFormatterFromBytesToKB()},
            new PropertyField("InFlightCount", "In Flight #", typeof(int)),
            new PropertyField("CacheEnabled", "Cache Enabled", typeof(bool)),
            new PropertyField("ForwardCount", "Forward #", typeof(int)),
            new PropertyField("DLQ", "DLQ", typeof(string)),
            new PropertyField("StoreMessageSize", "Store Msg Size", typeof(long)){Formatter = new KilobyteFormatterFromBytesToKB()},
            new PropertyField("AverageEnqueueTime", "Avg Enqueue Time", typeof(string)),
            new PropertyField("MaxAuditDepth", "Max Audit Depth", typeof(string)),
            new PropertyField("BlockedSends", "Blocked Sends", typeof(string)),
            new PropertyField("TotalBlockedTime", "Total Blocked Time", typeof(string)),
            new PropertyField("MaxPageSize", "Max Page Size", typeof(string)),
            new PropertyField("PrioritizedMessages", "Prioritized Messages", typeof(string)),
            new PropertyField("MemoryUsagePortion", "Mem. Usage Portion", typeof(string)),
            new PropertyField("Paused", "Paused", typeof(string)),
            new PropertyField("EnqueueCount", "Enqueue #", typeof(string)),
            new PropertyField("ConsumerCount", "Consumer #", typeof(string)),
            new PropertyField("AverageMessageSize", "Avg Msg Size", typeof(string)),
            new PropertyField("CursorFull", "Cursor Full", typeof(string)),
            new PropertyField("MaxProducersToAudit", "Max Producers To Audit", typeof(string)),
            new PropertyField("ExpiredCount", "Expired #", typeof(string)),
            new PropertyField("CursorPercentUsage", "Cursor % Usage", typeof(string)),
            new PropertyField("MinEnqueueTime", "Min Enqueue Time", typeof(string)),
            new PropertyField("MinMessageSize", "Min Msg Size", typeof(string)),
            new PropertyField("MemoryLimit", "Memory Limit", typeof(long)){Formatter = new KilobyteFormatterFromBytesToKB()},
            new PropertyField("DispatchCount", "Dispatch #", typeof(string)),
            new PropertyField("MaxEnqueueTime", "Max Enqueue Time", typeof(string)),
            new PropertyField("DequeueCount", "Dequeue #", typeof(string)),
            new PropertyField("BlockedProducerWarningInterval", "Blocked Producer Warning Interval", typeof(string)),
            new PropertyField("ProducerCount", "Producer #", typeof(string)),
            new PropertyField("MessageGroupType", "Msg Group Type", typeof(string)),
            new PropertyField("MaxMessageSize", "Max Msg Size", typeof(string)),
            new PropertyField("UseCache", "Use Cache", typeof(string)),
            new PropertyField("SlowConsumerStrategy", "Slow Consumer Strategy", typeof(string)),
        };

        public DisplayableField[] DefaultFields
        {
            get
            {
                // Names must match PropertyName exactly, because LINQ Contains on a string array
                // uses case-sensitive ordinal equality. A name with no matching field is dropped
                // without error.
                string[] defaultProperties =
                {
                   "Name", "QueueSize", "EnqueueCount", "DequeueCount", "MemoryUsageByteCount",
                   "AverageBlockedTime", "DLQ"
                };

                // Where keeps the order of AllAvailableFields, not of defaultProperties. Provided
                // each PropertyName equals the first constructor argument, the columns come out as
                // Name, QueueSize, MemoryUsageByteCount, AverageBlockedTime, DLQ, EnqueueCount,
                // DequeueCount. Reordering the string list has no effect on column order.
                return AllAvailableFields.Where(field => defaultProperties.Contains(field.PropertyName))
                        .ToArray();
            }
        }
    }
}
