/*
 * Keeps a queue's settings and runtime figures in public serializable fields. The field
 * initializers give the values a new queue starts with; CreateFromQueueProperties fills an
 * instance from the SDK's administration properties and runtime properties of an existing queue,
 * and GetCreateOptions goes the other way, producing CreateQueueOptions for creating a queue from
 * the stored fields.
 */
using System;
using System.Text;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.Common.Utils;

namespace Evbevik.ASB.Internal
{
    [Serializable]
    public class SerializableQueueDescription
    
    {
        /// <summary>
        /// Initializers take values from Constants, so a description made by either constructor
        /// starts with those defaults.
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
        public bool SupportOrdering = true;
        /// <summary>
        /// Starts as an empty counter object, so it is never null on a freshly built description.
        /// </summary>
        public SerializableMessageCountDetails MessageCountDetails = new SerializableMessageCountDetails();
        public EntityStatus Status;
        public string ForwardTo;
        public DateTime CreatedAt;
        public DateTime UpdatedAt;
        public DateTime AccessedAt;
        public string UserMetadata;
        public TimeSpan AutoDeleteOnIdle = Constants.AutoDeleteOnIdleDefaultValue;
        public bool EnablePartitioning;
        public EntityAvailabilityStatus AvailabilityStatus;
        public string ForwardDeadLetteredMessagesTo;
        public bool EnableExpress;
        /// <summary>
        /// Entity name; also passed to CreateQueueOptions as the queue path.
        /// </summary>
        public string Path;

        public SerializableQueueDescription()
        {
        }

        public SerializableQueueDescription(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Combines the static settings from properties with runtime figures. Status goes through
        /// EntityStatusConverter, forwarding targets are cut to their last path segment, and the
        /// timestamps keep the DateTime part of each DateTimeOffset. Fields missing from the
        /// initializer, such as MessageCount, SupportOrdering or EnableExpress, keep their field
        /// defaults (0, true, false).
        /// </summary>
        public static SerializableQueueDescription CreateFromQueueProperties(QueueProperties properties, QueueRuntimeProperties runtimeProperties)
        {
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
            if (string.IsNullOrEmpty(objectPath)) return objectPath;
            var objNameParts = objectPath.Split('/');
            return objNameParts[objNameParts.Length - 1];
        }

        /// <summary>
        /// Copies all five counters from the queue's runtime properties.
        /// </summary>
        public static SerializableMessageCountDetails CreateCounts(QueueRuntimeProperties runtimeProperties)
        {
            return new SerializableMessageCountDetails()
            {
                ActiveMessageCount = runtimeProperties.ActiveMessageCount,
                DeadLetterMessageCount = runtimeProperties.DeadLetterMessageCount,
                ScheduledMessageCount = runtimeProperties.ScheduledMessageCount,
                TransferMessageCount = runtimeProperties.TransferMessageCount,
                TransferDeadLetterMessageCount = runtimeProperties.TransferDeadLetterMessageCount
            };
        }
        
        /// <summary>
        /// Produces options for creating a queue with this description's settings.
        /// </summary>
        public CreateQueueOptions GetCreateOptions()
        {
            var description = new CreateQueueOptions(Path);
            // Path goes through the constructor. The other settings are copied by
            // EntityStatusConverter.CopySettings, which knows the SDK's names.
            EntityStatusConverter.CopySettings(this, description);
            return description;
        }
    }
}
