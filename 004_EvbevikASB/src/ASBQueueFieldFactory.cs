/*
 * Describes each column a queue can show as a LambdaField, built from a display name, a value
 * type, a getter and, for settings, a setter that writes back into the queue description. Readings
 * come from ASBQueueDataInfo's QueueDescription or CountDetails, except Name and Count, which read
 * QueueDataInfo. Most settable fields take their DefaultValue from a freshly constructed
 * SerializableQueueDescription, so those defaults follow that type's constructor. The instance
 * properties and the static basic-tier list hand out groups of these shared static fields, and no
 * per-queue state is kept here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Utils;

namespace Evbevik.ASB
{
    /// <summary>
    /// Holds no instance state: both instance properties read only the static fields, so every
    /// factory instance hands out the same field objects.
    /// </summary>
    public class ASBQueueFieldFactory : IDisplayableFieldsFactory
    {
        //Get Default values for fields
        private static readonly SerializableQueueDescription Defaults = new SerializableQueueDescription();

        /// <summary>
        /// Bound to QueueDataInfo rather than ASBQueueDataInfo; together with Count, these are the
        /// only fields here that read neither QueueDescription nor CountDetails.
        /// </summary>
        public static readonly DisplayableField DisplayName =
            new LambdaField<QueueDataInfo>("Name", typeof(string), q => q.DisplayName);

        public static readonly DisplayableField Count =
            new LambdaField<QueueDataInfo>("Count", typeof(int), q => q.Count);

        /// <summary>
        /// Getter-only: no setter lambda is given, so this timestamp can be shown but not written
        /// back through the field.
        /// </summary>
        public static readonly DisplayableField AccessedAt =
            new LambdaField<ASBQueueDataInfo>("Accessed", typeof(DateTime),
                q => q.QueueDescription.AccessedAt);

        /// <summary>
        /// Fields given a second lambda are settable. The setter unboxes value to the declared
        /// type, so the caller must pass a boxed TimeSpan here; a boxed value of any other type
        /// throws InvalidCastException.
        /// </summary>
        public static readonly DisplayableField AutoDeleteOnIdle =
            new LambdaField<ASBQueueDataInfo>("Auto Delete On Idle", typeof(TimeSpan),
                q => q.QueueDescription.AutoDeleteOnIdle,
                (q, value) => q.QueueDescription.AutoDeleteOnIdle = (TimeSpan)value)
            {DefaultValue = Defaults.AutoDeleteOnIdle};

        /// <summary>
        /// Read-only like the timestamps, because no setter lambda is supplied.
        /// </summary>
        public static readonly DisplayableField AvailabilityStatus =
            new LambdaField<ASBQueueDataInfo>("Availability Status", typeof(string),
                q => q.QueueDescription.AvailabilityStatus);

        public static readonly DisplayableField CreatedAt =
            new LambdaField<ASBQueueDataInfo>("Created", typeof(DateTime),
                q => q.QueueDescription.CreatedAt);

        public static readonly DisplayableField DefaultMessageTimeToLive =
            new LambdaField<ASBQueueDataInfo>("Default Msg TTL", typeof(TimeSpan),
                q => q.QueueDescription.DefaultMessageTimeToLive,
                (q, value) => q.QueueDescription.DefaultMessageTimeToLive = (TimeSpan)value)
            {DefaultValue = Defaults.DefaultMessageTimeToLive};

        public static readonly DisplayableField DuplicateDetectionHistoryTimeWindow =
            new LambdaField<ASBQueueDataInfo>("Duplicate Detection Window", typeof(TimeSpan),
                q => q.QueueDescription.DuplicateDetectionHistoryTimeWindow,
                (q, value) => q.QueueDescription.DuplicateDetectionHistoryTimeWindow = (TimeSpan)value)
            {DefaultValue = Defaults.DuplicateDetectionHistoryTimeWindow};

        /// <summary>
        /// The bool setters unbox directly, so a string such as "true" cannot be passed in and must
        /// be converted to bool first.
        /// </summary>
        public static readonly DisplayableField EnableBatchedOperations =
            new LambdaField<ASBQueueDataInfo>("Batched Operations", typeof(bool),
                q => q.QueueDescription.EnableBatchedOperations,
                (q, value) => q.QueueDescription.EnableBatchedOperations = (bool)value)
            {DefaultValue = Defaults.EnableBatchedOperations};

        public static readonly DisplayableField EnableDeadLetteringOnMessageExpiration =
            new LambdaField<ASBQueueDataInfo>("Dead Letter On Msg Expiration", typeof(bool),
                q => q.QueueDescription.EnableDeadLetteringOnMessageExpiration,
                (q, value) => q.QueueDescription.EnableDeadLetteringOnMessageExpiration = (bool)value)
            {DefaultValue = Defaults.EnableDeadLetteringOnMessageExpiration};

        public static readonly DisplayableField EnableExpress =
            new LambdaField<ASBQueueDataInfo>("Express", typeof(bool),
                q => q.QueueDescription.EnableExpress,
                (q, value) => q.QueueDescription.EnableExpress = (bool)value)
            {DefaultValue = Defaults.EnableExpress};

        public static readonly DisplayableField EnablePartitioning =
            new LambdaField<ASBQueueDataInfo>("Partitioned", typeof(bool),
                q => q.QueueDescription.EnablePartitioning,
                (q, value) => q.QueueDescription.EnablePartitioning = (bool)value)
            {DefaultValue = Defaults.EnablePartitioning};

        /// <summary>
        /// The default here is a literal rather than a read from Defaults; ForwardTo below is set
        /// up the same way.
        /// </summary>
        public static readonly DisplayableField ForwardDeadLetteredMessagesTo =
            new LambdaField<ASBQueueDataInfo>("Forward Dead Letter Msgs To", typeof(string),
                q => q.QueueDescription.ForwardDeadLetteredMessagesTo,
                (q, value) => q.QueueDescription.ForwardDeadLetteredMessagesTo = (string)value)
            {DefaultValue = ""};

        public static readonly DisplayableField ForwardTo =
            new LambdaField<ASBQueueDataInfo>("Forward To", typeof(string),
                q => q.QueueDescription.ForwardTo,
                (q, value) => q.QueueDescription.ForwardTo = (string)value)
            {DefaultValue = ""};

        public static readonly DisplayableField IsAnonymousAccessible =
            new LambdaField<ASBQueueDataInfo>("Is Anonymous Accessible", typeof(bool),
                q => q.QueueDescription.IsAnonymousAccessible,
                (q, value) => q.QueueDescription.IsAnonymousAccessible = (bool)value)
            {DefaultValue = Defaults.IsAnonymousAccessible};

        public static readonly DisplayableField LockDuration =
            new LambdaField<ASBQueueDataInfo>("Lock Duration", typeof(TimeSpan),
                q => q.QueueDescription.LockDuration,
                (q, value) => q.QueueDescription.LockDuration = (TimeSpan)value)
            {DefaultValue = Defaults.LockDuration};

        /// <summary>
        /// The setter unboxes to int, so a boxed long or short fails the cast even when its number
        /// would fit.
        /// </summary>
        public static readonly DisplayableField MaxDeliveryCount =
            new LambdaField<ASBQueueDataInfo>("Max Delivery Count", typeof(int),
                q => q.QueueDescription.MaxDeliveryCount,
                (q, value) => q.QueueDescription.MaxDeliveryCount = (int)value)
            {DefaultValue = Defaults.MaxDeliveryCount};

        /// <summary>
        /// Stored in megabytes and typed long. It is paired with a different formatter from Size,
        /// which reads bytes, so the two fields format values given in different units.
        /// </summary>
        public static readonly DisplayableField MaxSizeInMegabytes =
            new LambdaField<ASBQueueDataInfo>("Max Size", typeof(long),
                new KilobyteFormatterFromMBToGB(),
                q => q.QueueDescription.MaxSizeInMegabytes,
                (q, value) => q.QueueDescription.MaxSizeInMegabytes = (long)value)
            {DefaultValue = Defaults.MaxSizeInMegabytes};

        /// <summary>
        /// The four count fields read CountDetails rather than QueueDescription, and none has a
        /// setter.
        /// </summary>
        public static readonly DisplayableField DeadLetterMessageCount =
            new LambdaField<ASBQueueDataInfo>("Dead Letter Count", typeof(int),
                q => q.CountDetails.DeadLetterMessageCount);

        public static readonly DisplayableField TransferLetterMessageCount =
            new LambdaField<ASBQueueDataInfo>("Transfer DL Count", typeof(int),
                q => q.CountDetails.TransferDeadLetterMessageCount);

        public static readonly DisplayableField TransferMessageCount =
            new LambdaField<ASBQueueDataInfo>("Transferred Count", typeof(int),
                q => q.CountDetails.TransferMessageCount);

        public static readonly DisplayableField ScheduledMessageCount =
            new LambdaField<ASBQueueDataInfo>("Scheduled Count", typeof(int),
                q => q.CountDetails.ScheduledMessageCount);

        public static readonly DisplayableField RequiresDuplicateDetection =
            new LambdaField<ASBQueueDataInfo>("Requires Duplicate Detection", typeof(bool),
                q => q.QueueDescription.RequiresDuplicateDetection,
                (q, value) => q.QueueDescription.RequiresDuplicateDetection = (bool)value)
            {DefaultValue = Defaults.RequiresDuplicateDetection};

        public static readonly DisplayableField RequiresSession =
            new LambdaField<ASBQueueDataInfo>("Requires Session", typeof(bool),
                q => q.QueueDescription.RequiresSession,
                (q, value) => q.QueueDescription.RequiresSession = (bool)value)
            {DefaultValue = Defaults.RequiresSession};

        /// <summary>
        /// Raw byte count of the queue, getter-only; FreeSpace below compares it against the
        /// megabyte maximum.
        /// </summary>
        public static readonly DisplayableField SizeInBytes =
            new LambdaField<ASBQueueDataInfo>("Size", typeof(long),
                new KilobyteFormatterFromBytesToKB(),
                q => q.QueueDescription.SizeInBytes);

        /// <summary>
        /// Percentage of the maximum size still unused, rounded to one decimal. Megabytes are
        /// turned into bytes (×1024×1024) before dividing, and the 100.0 makes the division
        /// floating-point. Example: SizeInBytes 524288 with MaxSizeInMegabytes 1 gives 100 −
        /// 100·524288/1048576 = 50.0.
        /// </summary>
        public static readonly DisplayableField FreeSpace =
            new LambdaField<ASBQueueDataInfo>("Free Space", typeof(decimal),
                q => Math.Round((decimal)(100.0 - 100.0 * q.QueueDescription.SizeInBytes /
                                           (q.QueueDescription.MaxSizeInMegabytes * 1024 * 1024)), 1))
            {FormatString = @"0.0\%"};

        public static readonly DisplayableField Status =
            new LambdaField<ASBQueueDataInfo>("Status", typeof(EntityStatus),
                q => q.QueueDescription.Status,
                (q, value) => q.QueueDescription.Status = (EntityStatus)value)
            {DefaultValue = Defaults.Status};

        /// <summary>
        /// Unlike the other settable fields, the default is a constant true, not a value taken from
        /// Defaults.
        /// </summary>
        public static readonly DisplayableField SupportOrdering =
            new LambdaField<ASBQueueDataInfo>("Support Ordering", typeof(bool),
                q => q.QueueDescription.SupportOrdering,
                (q, value) => q.QueueDescription.SupportOrdering = (bool)value)
            {DefaultValue = true};

        public static readonly DisplayableField UpdatedAt =
            new LambdaField<ASBQueueDataInfo>("Updated", typeof(DateTime),
                q => q.QueueDescription.UpdatedAt);

        /// <summary>
        /// Settable, but it is the only setter-bearing field given no DefaultValue.
        /// </summary>
        public static readonly DisplayableField UserMetadata =
            new LambdaField<ASBQueueDataInfo>("User Metadata", typeof(string),
                q => q.QueueDescription.UserMetadata,
                (q, value) => q.QueueDescription.UserMetadata = (string)value);

        /// <summary>
        /// Expression-bodied, so each read builds a new array, and replacing entries in it does not
        /// affect other callers. It lists every field declared above exactly once, though
        /// TransferMessageCount comes before TransferLetterMessageCount, which is the reverse of
        /// their declaration order.
        /// </summary>
        public DisplayableField[] AllAvailableFields =>
            new[] {
                DisplayName,
                Count,
                AccessedAt,
                AutoDeleteOnIdle,
                AvailabilityStatus,
                CreatedAt,
                DefaultMessageTimeToLive,
                DuplicateDetectionHistoryTimeWindow,
                EnableBatchedOperations,
                EnableDeadLetteringOnMessageExpiration,
                EnableExpress,
                EnablePartitioning,
                ForwardDeadLetteredMessagesTo,
                ForwardTo,
                IsAnonymousAccessible,
                LockDuration,
                MaxDeliveryCount,
                MaxSizeInMegabytes,
                DeadLetterMessageCount,
                TransferMessageCount,
                TransferLetterMessageCount,
                ScheduledMessageCount,
                RequiresDuplicateDetection,
                RequiresSession,
                SizeInBytes,
                FreeSpace,
                Status,
                SupportOrdering,
                UpdatedAt,
                UserMetadata
            };

        /// <summary>
        /// Ten of the fields, a subset of AllAvailableFields, also built anew on each read.
        /// </summary>
        public DisplayableField[] DefaultFields =>
            new[] {DisplayName, Count, SizeInBytes, MaxSizeInMegabytes, FreeSpace, DeadLetterMessageCount, ScheduledMessageCount, MaxDeliveryCount, EnablePartitioning, RequiresSession};

        /// <summary>
        /// Holds four of the settable fields. Because it is static, it can be read without a
        /// factory instance, and it is rebuilt on each access.
        /// </summary>
        public static IEnumerable<DisplayableField> FieldsNotAllowedInBasicTier =>
            new[]
            {
                ForwardTo,
                ForwardDeadLetteredMessagesTo,
                AutoDeleteOnIdle,
                DuplicateDetectionHistoryTimeWindow
            };
    }
}
