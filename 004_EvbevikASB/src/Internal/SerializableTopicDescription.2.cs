/*
 * A serializable snapshot of one topic's settings and runtime figures. CreateFromTopicProperties
 * reads the SDK's TopicProperties and TopicRuntimeProperties. GetCreateOptions turns the snapshot
 * into CreateTopicOptions through EntityStatusConverter.CopySettings, which copies fields by
 * matching name. Unlike the queue and subscription versions, it has no forward targets, lock
 * duration or delivery count.
 */
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.Common.Utils;
using System;
using System.Text;

namespace Evbevik.ASB.Internal
{
    [Serializable]
    public class SerializableTopicDescription
    {
        public SerializableTopicDescription()
        {
        }

        public SerializableTopicDescription(string path)
        {
            Path = path;
        }

        public TimeSpan DefaultMessageTimeToLive = Constants.DefaultAllowedTimeToLive;

        /// <summary>
        /// 1024 is the default for a description built by hand; loading replaces it with the SDK
        /// value.
        /// </summary>
        public long MaxSizeInMegabytes = 1024;

        public bool RequiresDuplicateDetection;

        public TimeSpan DuplicateDetectionHistoryTimeWindow = Constants.DefaultDuplicateDetectionHistoryExpiryDuration;

        public bool EnableBatchedOperations = true;
        public long SizeInBytes;

        /// <summary>
        /// Not read from the SDK, so a loaded description keeps false. The same holds for
        /// IsAnonymousAccessible, EnableExpress and AvailabilityStatus.
        /// </summary>
        public bool EnableFilteringMessagesBeforePublishing;

        public bool IsAnonymousAccessible;

        public EntityStatus Status;

        public DateTime CreatedAt;

        public DateTime UpdatedAt;

        public DateTime AccessedAt;

        public string UserMetadata;

        public bool SupportOrdering = true;

        public int SubscriptionCount;

        public TimeSpan AutoDeleteOnIdle = Constants.AutoDeleteOnIdleDefaultValue;

        public bool EnablePartitioning;

        /// <summary>
        /// Never assigned here, so it holds Unknown, the enum's first member.
        /// </summary>
        public EntityAvailabilityStatus AvailabilityStatus;

        public bool EnableExpress;

        public SerializableMessageCountDetails MessageCountDetails = new SerializableMessageCountDetails();

        public string Path;

        public static SerializableTopicDescription CreateFromTopicProperties(
            TopicProperties properties,
            TopicRuntimeProperties runtimeProperties
            )
        {
            // SupportOrdering is taken from the SDK here, whereas the queue version leaves it at
            // its initializer.
            var description = new SerializableTopicDescription(properties.Name)
            {
                DefaultMessageTimeToLive = properties.DefaultMessageTimeToLive,
                MaxSizeInMegabytes = properties.MaxSizeInMegabytes,
                RequiresDuplicateDetection = properties.RequiresDuplicateDetection,
                DuplicateDetectionHistoryTimeWindow = properties.DuplicateDetectionHistoryTimeWindow,
                EnableBatchedOperations = properties.EnableBatchedOperations,
                Status = EntityStatusConverter.Convert(properties.Status),
                CreatedAt = runtimeProperties.CreatedAt.DateTime,
                UpdatedAt = runtimeProperties.UpdatedAt.DateTime,
                AccessedAt = runtimeProperties.AccessedAt.DateTime,
                UserMetadata = properties.UserMetadata,
                SupportOrdering = properties.SupportOrdering,
                SubscriptionCount = runtimeProperties.SubscriptionCount,
                AutoDeleteOnIdle = properties.AutoDeleteOnIdle,
                EnablePartitioning = properties.EnablePartitioning,
                Path = properties.Name,
                SizeInBytes = runtimeProperties.SizeInBytes,
                MessageCountDetails = CreateCounts(runtimeProperties)

            };
            return description;
        }

        /// <summary>
        /// Only the scheduled count is filled; the other four stay 0.
        /// </summary>
        public static SerializableMessageCountDetails CreateCounts(TopicRuntimeProperties runtimeProperties)
        {
            return new SerializableMessageCountDetails
            {
                ScheduledMessageCount = runtimeProperties.ScheduledMessageCount
            };
        }

        /// <summary>
        /// The constructor sets the path. CopySettings then writes each matching non-null field
        /// over the options' defaults.
        /// </summary>
        public CreateTopicOptions GetCreateOptions()
        {
            CreateTopicOptions options = new CreateTopicOptions(Path);
            EntityStatusConverter.CopySettings(this, options);
            return options;
        }

    }

}
