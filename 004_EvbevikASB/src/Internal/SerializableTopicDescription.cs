/*
 * Keeps a topic's settings and runtime figures in public serializable fields, like the queue
 * description but with topic-only fields such as SubscriptionCount and
 * EnableFilteringMessagesBeforePublishing. CreateFromTopicProperties fills an instance from the
 * SDK's administration and runtime properties of an existing topic; GetCreateOptions turns the
 * stored fields back into CreateTopicOptions.
 */
using System;
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.Common.Utils;

namespace Evbevik.ASB.Internal
{
    [Serializable]
    public class SerializableTopicDescription
    {
        public TimeSpan DefaultMessageTimeToLive = Constants.DefaultAllowedTimeToLive;
        public long MaxSizeInMegabytes = 1024;
        public bool RequiresDuplicateDetection;
        public TimeSpan DuplicateDetectionHistoryTimeWindow = Constants.DefaultDuplicateDetectionHistoryExpiryDuration;
        public long SizeInBytes;
        public bool EnableFilteringMessagesBeforePublishing;
        public bool IsAnonymousAccessible;
        public bool SupportOrdering = true;
        public TimeSpan AutoDeleteOnIdle = Constants.AutoDeleteOnIdleDefaultValue;
        public EntityStatus Status;
        /// <summary>
        /// Starts as an empty counter object so callers can add to it without a null check.
        /// </summary>
        public SerializableMessageCountDetails MessageCountDetails = new SerializableMessageCountDetails();
        public DateTime CreatedAt;
        public DateTime UpdatedAt;
        public DateTime AccessedAt;
        public string UserMetadata;
        public int SubscriptionCount;
        public bool EnablePartitioning;
        public bool EnableBatchedOperations = true;
        public EntityAvailabilityStatus AvailabilityStatus;
        public bool EnableExpress;
        /// <summary>
        /// Entity name; also the path given to CreateTopicOptions.
        /// </summary>
        public string Path;

        public SerializableTopicDescription()
        {
        }

        public SerializableTopicDescription(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Static settings come from properties and figures from runtimeProperties; Status goes
        /// through EntityStatusConverter and timestamps keep the DateTime part of each
        /// DateTimeOffset. Fields missing from the initializer, such as IsAnonymousAccessible,
        /// EnableExpress and AvailabilityStatus, keep their defaults.
        /// </summary>
        public static SerializableTopicDescription CreateFromTopicProperties(TopicProperties properties, TopicRuntimeProperties runtimeProperties)
        {
            return new SerializableTopicDescription(properties.Name)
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
        }

        /// <summary>
        /// Fills only the scheduled count from the topic's runtime properties; the other four
        /// counters stay 0.
        /// </summary>
        public static SerializableMessageCountDetails CreateCounts(TopicRuntimeProperties runtimeProperties)
        {
            return new SerializableMessageCountDetails()
            {
                ScheduledMessageCount = runtimeProperties.ScheduledMessageCount,
            };
        }

        /// <summary>
        /// Produces options for creating a topic with this description's settings.
        /// </summary>
        public CreateTopicOptions GetCreateOptions()
        {
            var description = new CreateTopicOptions(Path);
            // Path goes through the constructor. The other settings are copied by
            // EntityStatusConverter.CopySettings.
            EntityStatusConverter.CopySettings(this, description);
            return description;
        }
    }
}
