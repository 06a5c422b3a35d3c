/*
 * A serializable snapshot of one queue's settings and runtime figures. CreateFromQueueProperties
 * fills it from the SDK's QueueProperties and QueueRuntimeProperties. GetCreateOptions turns it
 * back into CreateQueueOptions through EntityStatusConverter.CopySettings. The field initializers,
 * mostly taken from Constants, are the values a description built by hand starts with.
 */
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.Common.Utils;
using System;

namespace Evbevik.ASB.Internal
{
    [Serializable]
    public class SerializableQueueDescription
    {
        /// <summary>
        /// CopySettings matches fields to options properties by name, so renaming a field stops it
        /// being copied when the queue is created.
        /// </summary>
        public TimeSpan LockDuration = Constants.DefaultLockDuration;
        public long MaxSizeInMegabytes = 1024;
        public bool RequiresDuplicateDetection;
        public bool RequiresSession;

        public TimeSpan DefaultMessageTimeToLive = Constants.DefaultAllowedTimeToLive;

        public bool EnableDeadLetteringOnMessageExpiration;
        public TimeSpan DuplicateDetectionHistoryTimeWindow = Constants.DefaultDuplicateDetectionHistoryExpiryDuration;
        public int MaxDeliveryCount = Constants.DefaultMaxDeliveryCount;

        public bool EnableBatchedOperations = true;

        public long SizeInBytes;

        public long MessageCount;

        public bool IsAnonymousAccessible;

        public EntityStatus Status;

        public string ForwardTo;

        public DateTime CreatedAt;

        public DateTime UpdatedAt;

        public DateTime AccessedAt;

        public string UserMetadata;

        public bool EnablePartitioning;

        /// <summary>
        /// Starts as an empty count set, so a new instance never has null counts.
        /// </summary>
        public SerializableMessageCountDetails MessageCountDetails = new SerializableMessageCountDetails();

        public string ForwardDeadLetteredMessagesTo;

        public bool SupportOrdering = true;

        public bool EnableExpress;

        public TimeSpan AutoDeleteOnIdle = Constants.AutoDeleteOnIdleDefaultValue;

        /// <summary>
        /// CreateFromQueueProperties leaves this at Available.
        /// </summary>
        public EntityAvailabilityStatus AvailabilityStatus = EntityAvailabilityStatus.Available;


        public string Path;

        /// <summary>
        /// Leaves Path null.
        /// </summary>
        public SerializableQueueDescription()
        {
        }

        public SerializableQueueDescription(string path)
        {
            this.Path = path;
        }

        public static SerializableQueueDescription CreateFromQueueProperties(
            QueueProperties properties,
            QueueRuntimeProperties runtimeProperties
            )
        {
             // Path is set by both the constructor and the initializer, from the same Name.
             // Forward targets are cut to their last path segment, and times keep the
             // DateTimeOffset's clock time with the offset dropped. MessageCount,
             // IsAnonymousAccessible, SupportOrdering and EnableExpress keep their initializer
             // values.
             return new SerializableQueueDescription(properties.Name)
             {
                LockDuration = properties.LockDuration,
                MaxSizeInMegabytes = properties.MaxSizeInMegabytes,
                RequiresDuplicateDetection = properties.RequiresDuplicateDetection,
                RequiresSession = properties.RequiresSession,
                DefaultMessageTimeToLive = properties.DefaultMessageTimeToLive,
                EnableDeadLetteringOnMessageExpiration = properties.DeadLetteringOnMessageExpiration,
                DuplicateDetectionHistoryTimeWindow = properties.DuplicateDetectionHistoryTimeWindow,
                MaxDeliveryCount = properties.MaxDeliveryCount,
                EnableBatchedOperations = properties.EnableBatchedOperations,
                Status = EntityStatusConverter.Convert(properties.Status),
                ForwardTo = GetObjectNameWithoutNS(properties.ForwardTo),
                CreatedAt = runtimeProperties.CreatedAt.DateTime,
                UpdatedAt = runtimeProperties.UpdatedAt.DateTime,
                AccessedAt = runtimeProperties.AccessedAt.DateTime,
                UserMetadata = properties.UserMetadata,
                AutoDeleteOnIdle = properties.AutoDeleteOnIdle,
                EnablePartitioning = properties.EnablePartitioning,
                ForwardDeadLetteredMessagesTo = GetObjectNameWithoutNS(properties.ForwardDeadLetteredMessagesTo),
                Path = properties.Name,
                SizeInBytes = runtimeProperties.SizeInBytes,
                MessageCountDetails = CreateCounts(runtimeProperties)

            };
        }

        public static string GetObjectNameWithoutNS(string objectPath)
        {
            if (string.IsNullOrEmpty(objectPath))
            {
                return objectPath;
            }
            string[] parts = objectPath.Split('/');
            return parts[parts.Length-1];
        }

        /// <summary>
        /// All five counts come from the runtime properties.
        /// </summary>
        public static SerializableMessageCountDetails CreateCounts(QueueRuntimeProperties runtimeProperties)
        {
            return new SerializableMessageCountDetails
            {
                ActiveMessageCount = runtimeProperties.ActiveMessageCount,
                DeadLetterMessageCount = runtimeProperties.DeadLetterMessageCount,
                ScheduledMessageCount = runtimeProperties.ScheduledMessageCount,
                TransferMessageCount = runtimeProperties.TransferMessageCount,
                TransferDeadLetterMessageCount = runtimeProperties.TransferDeadLetterMessageCount
            };
        }

        /// <summary>
        /// The constructor sets the path. CopySettings then writes each matching non-null field,
        /// overwriting the options' own defaults with this description's values.
        /// </summary>
        public CreateQueueOptions GetCreateOptions()
        {
            CreateQueueOptions options = new CreateQueueOptions(Path);
            EntityStatusConverter.CopySettings(this, options);
            return options;
        }
    }
}
