/*
 * Describes the columns that can be shown or edited for a topic. Each static LambdaField has a
 * caption, a value type and a getter. Editable settings also get a setter and a default copied
 * from a fresh SerializableTopicDescription. Most values are read from TopicDescription, while the
 * name comes from QueueDataInfo and the two counts come from CountDetails. The two size fields
 * carry formatter objects, and FreeSpace is computed from two description values instead of being
 * read directly. AllAvailableFields lists every field, and DefaultFields a subset centred on
 * capacity.
 */
using System;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.ASB
{
    /// <summary>
    /// Here the array properties come before the static fields. That causes no problem, because
    /// they are instance properties evaluated only when read, which is after static initialization.
    /// </summary>
    public class ASBTopicFieldFactory : IDisplayableFieldsFactory
    {
        /// <summary>
        /// Must stay above the field declarations at the bottom of the class. Its values are read
        /// as DefaultValue during static initialization, which runs in textual order.
        /// </summary>
        static SerializableTopicDescription Defaults = new SerializableTopicDescription();

        /// <summary>
        /// Rebuilt on each read. It contains every field declared below, in this order.
        /// </summary>
        public DisplayableField[] AllAvailableFields => new[]
        {
            DisplayName,
            Count,
            AccessedAt,
            AutoDeleteOnIdle,
            AvailabilityStatus,
            CreatedAt,
            DefaultMessageTimeToLive,
            DuplicateDetectionHistoryTimeWindow,
            EnableBatchedOperations,
            EnableExpress,
            EnableFilteringMessagesBeforePublishing,
            EnablePartitioning,
            IsAnonymousAccessible,
            MaxSizeInMegabytes,
            DeadLetterMessageCount,
            RequiresDuplicateDetection,
            SizeInBytes,
            FreeSpace,
            Status,
            SubscriptionCount,
            SupportOrdering,
            UpdatedAt,
            UserMetadata
        };

        /// <summary>
        /// A subset weighted toward capacity: size, maximum, free space and subscription count,
        /// alongside name, last access and availability.
        /// </summary>
        public DisplayableField[] DefaultFields => new[]
            {
                DisplayName,
                SubscriptionCount,
                SizeInBytes,
                MaxSizeInMegabytes,
                FreeSpace,
                AccessedAt,
                AvailabilityStatus
            };

        /// <summary>
        /// Count reads ActiveMessageCount here, not QueueDataInfo.Count as the subscription factory
        /// does. Setters unbox with a direct cast and need the exact declared type, for example a
        /// long for MaxSizeInMegabytes. FreeSpace is the unused percentage rounded to one decimal.
        /// With a 1024 MB maximum (1,073,741,824 bytes) and a SizeInBytes of 268,435,456, it gives
        /// 100 - 25 = 75.0, which the format string prints as 75.0% with a literal percent sign. A
        /// zero maximum yields an infinite or NaN double, and the cast to decimal then throws
        /// OverflowException.
        /// </summary>
        public static readonly DisplayableField
            DisplayName = new LambdaField<QueueDataInfo>("Name", typeof(string), q => q.DisplayName),
            Count = new LambdaField<ASBTopicDataInfo>("Count", typeof(int), q => q.CountDetails.ActiveMessageCount),
            AccessedAt = new LambdaField<ASBTopicDataInfo>("Accessed", typeof(DateTime), t => t.TopicDescription.AccessedAt),
            AutoDeleteOnIdle = new LambdaField<ASBTopicDataInfo>("Auto Delete On Idle", typeof(TimeSpan), t => t.TopicDescription.AutoDeleteOnIdle, (t, value) => t.TopicDescription.AutoDeleteOnIdle = (TimeSpan)value) { DefaultValue = Defaults.AutoDeleteOnIdle },
            AvailabilityStatus = new LambdaField<ASBTopicDataInfo>("Availability Status", typeof(string), t => t.TopicDescription.AvailabilityStatus),
            CreatedAt = new LambdaField<ASBTopicDataInfo>("Created", typeof(DateTime), t => t.TopicDescription.CreatedAt),
            DefaultMessageTimeToLive = new LambdaField<ASBTopicDataInfo>("Default Msg TTL", typeof(TimeSpan), t => t.TopicDescription.DefaultMessageTimeToLive, (t, value) => t.TopicDescription.DefaultMessageTimeToLive = (TimeSpan)value) { DefaultValue = Defaults.DefaultMessageTimeToLive },
            DuplicateDetectionHistoryTimeWindow = new LambdaField<ASBTopicDataInfo>("Duplicate Detection Window", typeof(TimeSpan), t => t.TopicDescription.DuplicateDetectionHistoryTimeWindow, (t, value) => t.TopicDescription.DuplicateDetectionHistoryTimeWindow = (TimeSpan)value) { DefaultValue = Defaults.DuplicateDetectionHistoryTimeWindow },
            EnableBatchedOperations = new LambdaField<ASBTopicDataInfo>("Batched Operations", typeof(bool), t => t.TopicDescription.EnableBatchedOperations, (t, value) => t.TopicDescription.EnableBatchedOperations = (bool)value) { DefaultValue = Defaults.EnableBatchedOperations },
            EnableExpress = new LambdaField<ASBTopicDataInfo>("Express", typeof(bool), t => t.TopicDescription.EnableExpress, (t, value) => t.TopicDescription.EnableExpress = (bool)value) { DefaultValue = Defaults.EnableExpress },
            EnableFilteringMessagesBeforePublishing = new LambdaField<ASBTopicDataInfo>("Filtering Msg Before Publishing", typeof(bool), t => t.TopicDescription.EnableFilteringMessagesBeforePublishing, (t, value) => t.TopicDescription.EnableFilteringMessagesBeforePublishing = (bool)value) { DefaultValue = Defaults.EnableFilteringMessagesBeforePublishing },
            EnablePartitioning = new LambdaField<ASBTopicDataInfo>("Partitioned", typeof(bool), t => t.TopicDescription.EnablePartitioning, (t, value) => t.TopicDescription.EnablePartitioning = (bool)value) { DefaultValue = Defaults.EnablePartitioning },
            IsAnonymousAccessible = new LambdaField<ASBTopicDataInfo>("Is Anonymous Accessible", typeof(bool), t => t.TopicDescription.IsAnonymousAccessible, (t, value) => t.TopicDescription.IsAnonymousAccessible = (bool)value) { DefaultValue = Defaults.IsAnonymousAccessible },
            MaxSizeInMegabytes = new LambdaField<ASBTopicDataInfo>("Max Size", typeof(long), new KilobyteFormatterFromMBToGB(), t => t.TopicDescription.MaxSizeInMegabytes, (t, value) => t.TopicDescription.MaxSizeInMegabytes = (long)value) { DefaultValue = Defaults.MaxSizeInMegabytes },
            DeadLetterMessageCount = new LambdaField<ASBTopicDataInfo>("Dead Letter Count", typeof(int), t => t.CountDetails.DeadLetterMessageCount),
            RequiresDuplicateDetection = new LambdaField<ASBTopicDataInfo>("Requires Duplicate Detection", typeof(bool), t => t.TopicDescription.RequiresDuplicateDetection, (t, value) => t.TopicDescription.RequiresDuplicateDetection = (bool)value) { DefaultValue = Defaults.RequiresDuplicateDetection },
            SizeInBytes = new LambdaField<ASBTopicDataInfo>("Size", typeof(long), new KilobyteFormatterFromBytesToKB(), t => t.TopicDescription.SizeInBytes),
            FreeSpace = new LambdaField<ASBTopicDataInfo>("Free Space", typeof(decimal), t => Math.Round((decimal)(100d - 100d * t.TopicDescription.SizeInBytes / (t.TopicDescription.MaxSizeInMegabytes * 1024 * 1024)), 1)) { FormatString = "0.0\\%" },
            Status = new LambdaField<ASBTopicDataInfo>("Status", typeof(string), t => t.TopicDescription.Status, (t, value) => t.TopicDescription.Status = (EntityStatus)value) { DefaultValue = Defaults.Status },
            SubscriptionCount = new LambdaField<ASBTopicDataInfo>("Subscriptions Count", typeof(int), t => t.TopicDescription.SubscriptionCount),
            SupportOrdering = new LambdaField<ASBTopicDataInfo>("Support Ordering", typeof(bool), t => t.TopicDescription.SupportOrdering, (t, value) => t.TopicDescription.SupportOrdering = (bool)value) { DefaultValue = Defaults.SupportOrdering },
            UpdatedAt = new LambdaField<ASBTopicDataInfo>("Updated", typeof(DateTime), t => t.TopicDescription.UpdatedAt),
            UserMetadata = new LambdaField<ASBTopicDataInfo>("User Metadata", typeof(string), t => t.TopicDescription.UserMetadata, (t, value) => t.TopicDescription.UserMetadata = (string)value);
    }
}
