/*
 * Defines the topic columns: a name taken from QueueDataInfo.DisplayName and the broker's topic
 * statistics read as named properties. Every property column is typed as string and has no
 * formatter, unlike the queue list. DefaultFields rebuilds the full list and keeps five columns by
 * property name, so each access yields new field objects, including the name field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.ActiveMQ
{
    public class AMQTopicFieldFactory : IDisplayableFieldsFactory
    {
        /// <summary>
        /// Built anew on each access. MemoryUsageByteCount and the other size counters are strings
        /// here, with no kilobyte conversion set.
        /// </summary>
        public DisplayableField[] AllAvailableFields => new DisplayableField[]
        {
            // standard topic properties
            new LambdaField<QueueDataInfo>("Name", typeof(string), q => q.DisplayName),
            new PropertyField("ProducerFlowControl", "Producer Flow Control", typeof(string)),
            new PropertyField("AlwaysRetroactive", "Always Retroactive", typeof(string)),
            new PropertyField("MemoryUsageByteCount", "Memory Usage", typeof(string)),
            new PropertyField("AverageBlockedTime", "Average Blocked Time", typeof(string)),
            new PropertyField("MemoryPercentUsage", "Memory Percent Usage", typeof(string)),
            new PropertyField("InFlightCount", "In Flight #", typeof(string)),
            new PropertyField("ForwardCount", "Forward #", typeof(string)),
            new PropertyField("DLQ", "DLQ", typeof(string)),
            new PropertyField("StoreMessageSize", "Store Message Size", typeof(string)),
            new PropertyField("AverageEnqueueTime", "Average Enqueue Time", typeof(string)),
            new PropertyField("MaxAuditDepth", "Max Audit Depth", typeof(string)),
            new PropertyField("BlockedSends", "Blocked Sends", typeof(string)),
            new PropertyField("TotalBlockedTime", "Total Blocked Time", typeof(string)),
            new PropertyField("QueueSize", "Queue Size", typeof(string)),
            new PropertyField("MaxPageSize", "Max Page Size", typeof(string)),
            new PropertyField("PrioritizedMessages", "Prioritized Messages", typeof(string)),
            new PropertyField("MemoryUsagePortion", "Memory Usage Portion", typeof(string)),
            new PropertyField("EnqueueCount", "Enqueue #", typeof(string)),
            new PropertyField("ConsumerCount", "Consumer #", typeof(string)),
            new PropertyField("AverageMessageSize", "Average Message Size", typeof(string)),
            new PropertyField("MaxProducersToAudit", "Max Producers To Audit", typeof(string)),
            new PropertyField("ExpiredCount", "Expired #", typeof(string)),
            new PropertyField("MinEnqueueTime", "Min Enqueue Time", typeof(string)),
            new PropertyField("MinMessageSize", "Min Message Size", typeof(string)),
            new PropertyField("MemoryLimit", "Memory Limit", typeof(string)),
            new PropertyField("DispatchCount", "Dispatch #", typeof(string)),
            new PropertyField("MaxEnqueueTime", "Max Enqueue Time", typeof(string)),
            new PropertyField("DequeueCount", "Dequeue #", typeof(string)),
            new PropertyField("BlockedProducerWarningInterval", "Blocked Producer Warning Interval", typeof(string)),
            new PropertyField("ProducerCount", "Producer #", typeof(string)),
            new PropertyField("MaxMessageSize", "Max Message Size", typeof(string)),
            new PropertyField("UseCache", "Use Cache", typeof(string)),
            new PropertyField("SlowConsumerStrategy", "Slow Consumer Strategy", typeof(string)),
        };

        public DisplayableField[] DefaultFields
        {
            get
            {
                // Matched against PropertyName with case-sensitive equality. A name not found in
                // the full list is dropped silently.
                string[] defaultProperties =
                {
                   "Name", "EnqueueCount", "DequeueCount", "ProducerCount", "ConsumerCount"
                };

                // Where keeps the full list's order, so the columns come out as Name,
                // EnqueueCount, ConsumerCount, DequeueCount, ProducerCount, provided each
                // PropertyName equals the first constructor argument. Reordering defaultProperties
                // changes nothing.
                return AllAvailableFields.Where(field => defaultProperties.Contains(field.PropertyName))
                        .ToArray();
            }
        }
    }
}
