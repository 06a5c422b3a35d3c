/*
 * Describes the columns that can be shown or edited for a subscription. Each static LambdaField
 * pairs a caption and value type with a getter that reads from a QueueDataInfo or an
 * ASBSubscriptionInfo. Editable fields also get a setter and a DefaultValue copied from a freshly
 * built description. Most values come from SubsDescription. The name, both counts and the filter
 * text are read elsewhere on the info object. AllAvailableFields and DefaultFields both hand out
 * the same static instances, so a field from either list is the same object.
 */
using System;
using System.Linq;
using Evbevik.ASB.Internal;
using Evbevik.Common;

namespace Evbevik.ASB
{
    /// <summary>
    /// Implements IDisplayableFieldsFactory with stateless instance properties over shared static
    /// fields, so every factory instance returns identical field objects.
    /// </summary>
    public class ASBSubscriptionFieldFactory : IDisplayableFieldsFactory
    {
        /// <summary>
        /// A fresh description whose property values are read once, as DefaultValue, while the
        /// static fields below are initialized. It has to stay above those fields: static
        /// initializers run in textual order, so placing it lower would leave it null when they
        /// read it, and the type initializer would fail.
        /// </summary>
        static SerializableSubscriptionDescription Defaults = new SerializableSubscriptionDescription();
        /// <summary>
        /// Fields without a setter, such as timestamps, availability, status, counts and name, are
        /// display-only. Each setter unboxes value with a direct cast, so callers must pass the
        /// exact declared type; for example, an int handed to a TimeSpan field throws
        /// InvalidCastException. Both forwarding fields default to an empty string rather than a
        /// Defaults value. UserMetadata and Filters are editable but have no DefaultValue. Filters
        /// reads and writes FilterText on the info object itself, not on SubsDescription.
        /// </summary>
        public static readonly DisplayableField
            DisplayName = new LambdaField<QueueDataInfo>("Name", typeof(string), q => q.DisplayName),
            Count = new LambdaField<QueueDataInfo>("Count", typeof(int), q => q.Count),
            AccessedAt = new LambdaField<ASBSubscriptionInfo>("Accessed", typeof(DateTime), q => q.SubsDescription.AccessedAt),
            AutoDeleteOnIdle = new LambdaField<ASBSubscriptionInfo>("Auto Delete On Idle", typeof(TimeSpan), q => q.SubsDescription.AutoDeleteOnIdle, (q, value) => q.SubsDescription.AutoDeleteOnIdle = (TimeSpan)value) { DefaultValue = Defaults.AutoDeleteOnIdle },
            AvailabilityStatus = new LambdaField<ASBSubscriptionInfo>("Availability Status", typeof(string), q => q.SubsDescription.AvailabilityStatus),
            CreatedAt = new LambdaField<ASBSubscriptionInfo>("Created At", typeof(DateTime), q => q.SubsDescription.CreatedAt),
            DefaultMessageTimeToLive = new LambdaField<ASBSubscriptionInfo>("Default Msg TTL", typeof(TimeSpan), q => q.SubsDescription.DefaultMessageTimeToLive, (q, value) => q.SubsDescription.DefaultMessageTimeToLive = (TimeSpan)value) { DefaultValue = Defaults.DefaultMessageTimeToLive },
            EnableBatchedOperations = new LambdaField<ASBSubscriptionInfo>("Batched Operations", typeof(bool), q => q.SubsDescription.EnableBatchedOperations, (q, value) => q.SubsDescription.EnableBatchedOperations = (bool)value) { DefaultValue = Defaults.EnableBatchedOperations },
            EnableDeadLetteringOnFilterEvaluationExceptions = new LambdaField<ASBSubscriptionInfo>("Dead Lettering on Filter Exception", typeof(bool), q => q.SubsDescription.EnableDeadLetteringOnFilterEvaluationExceptions, (q, value) => q.SubsDescription.EnableDeadLetteringOnFilterEvaluationExceptions = (bool)value) { DefaultValue = Defaults.EnableDeadLetteringOnFilterEvaluationExceptions },
            EnableDeadLetteringOnMessageExpiration = new LambdaField<ASBSubscriptionInfo>("Dead Lettering On Msg Expiration", typeof(bool), q => q.SubsDescription.EnableDeadLetteringOnMessageExpiration, (q, value) => q.SubsDescription.EnableDeadLetteringOnMessageExpiration = (bool)value) { DefaultValue = Defaults.EnableDeadLetteringOnMessageExpiration },
            ForwardDeadLetteredMessagesTo = new LambdaField<ASBSubscriptionInfo>("Forward Dead Letter Msgs To", typeof(string), q => q.SubsDescription.ForwardDeadLetteredMessagesTo, (q, value) => q.SubsDescription.ForwardDeadLetteredMessagesTo = (string)value) { DefaultValue = "" },
            ForwardTo = new LambdaField<ASBSubscriptionInfo>("Forward To", typeof(string), q => q.SubsDescription.ForwardTo, (q, value) => q.SubsDescription.ForwardTo = (string)value) { DefaultValue = "" },
            LockDuration = new LambdaField<ASBSubscriptionInfo>("Lock Duration", typeof(TimeSpan), q => q.SubsDescription.LockDuration, (q, value) => q.SubsDescription.LockDuration = (TimeSpan)value) { DefaultValue = Defaults.LockDuration },
            MaxDeliveryCount = new LambdaField<ASBSubscriptionInfo>("Max Delivery Count", typeof(int), q => q.SubsDescription.MaxDeliveryCount, (q, value) => q.SubsDescription.MaxDeliveryCount = (int)value) { DefaultValue = Defaults.MaxDeliveryCount },
            DeadLetterMessageCount = new LambdaField<ASBSubscriptionInfo>("Dead Letter Count", typeof(int), q => q.CountDetails.DeadLetterMessageCount),
            RequiresSession = new LambdaField<ASBSubscriptionInfo>("Requires Session", typeof(bool), q => q.SubsDescription.RequiresSession, (q, value) => q.SubsDescription.RequiresSession = (bool)value) { DefaultValue = Defaults.RequiresSession },
            Status = new LambdaField<ASBSubscriptionInfo>("Status", typeof(string), q => q.SubsDescription.Status),
            UpdatedAt = new LambdaField<ASBSubscriptionInfo>("Updated", typeof(DateTime), q => q.SubsDescription.UpdatedAt),
            UserMetadata = new LambdaField<ASBSubscriptionInfo>("User Metadata", typeof(string), q => q.SubsDescription.UserMetadata, (q, value) => q.SubsDescription.UserMetadata = (string)value),
            Filters = new LambdaField<ASBSubscriptionInfo>("Filters/Rules", typeof(string), q => q.FilterText, (q, value) => q.FilterText = (string)value);

        /// <summary>
        /// A new array is built on every read, so a caller can reorder or change it without
        /// affecting the static fields or later results. It holds every field declared above, in
        /// this order.
        /// </summary>
        public DisplayableField[] AllAvailableFields => new[] {
            DisplayName,
            Count,
            AccessedAt,
            AutoDeleteOnIdle,
            AvailabilityStatus,
            CreatedAt,
            DefaultMessageTimeToLive,
            EnableBatchedOperations,
            EnableDeadLetteringOnFilterEvaluationExceptions,
            EnableDeadLetteringOnMessageExpiration,
            ForwardDeadLetteredMessagesTo,
            ForwardTo,
            LockDuration,
            MaxDeliveryCount,
            DeadLetterMessageCount,
            RequiresSession,
            Status,
            UpdatedAt,
            UserMetadata,
            Filters
        };

        /// <summary>
        /// A five-field subset of AllAvailableFields, also rebuilt on each read.
        /// </summary>
        public DisplayableField[] DefaultFields => new[] {
            DisplayName,
            Count,
            DeadLetterMessageCount,
            RequiresSession,
            Filters
        };
    }
}
