/*
 * A serializable snapshot of one topic subscription's settings and runtime figures, following the
 * queue description's pattern. CreateFromSubscriptionProperties fills it from the SDK's
 * SubscriptionProperties and SubscriptionRuntimeProperties. GetCreateOptions builds
 * CreateSubscriptionOptions from it with EntityStatusConverter.CopySettings. It reuses the queue
 * class's GetObjectNameWithoutNS to shorten forward targets.
 */
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.Common.Utils;
using System;
using System.Security.Cryptography;

namespace Evbevik.ASB.Internal
{
    [Serializable]
    public class SerializableSubscriptionDescription
    {
        public SerializableSubscriptionDescription()
        {
        }

        /// <summary>
        /// TopicPath holds the topic name as given; no namespace is added.
        /// </summary>
        public SerializableSubscriptionDescription(string topicPath, string name)
        {
            TopicPath = topicPath;
            Name = name;
        }

        public string TopicPath;

        public string Name;

        /// <summary>
        /// Field names must match CreateSubscriptionOptions properties for CopySettings to copy
        /// them; EnableDeadLetteringOnMessageExpiration is mapped to its SDK name there.
        /// </summary>
        public TimeSpan LockDuration = Constants.DefaultLockDuration;

        public bool RequiresSession;

        public TimeSpan DefaultMessageTimeToLive = Constants.DefaultAllowedTimeToLive;


        public bool EnableDeadLetteringOnMessageExpiration;


        /// <summary>
        /// CreateFromSubscriptionProperties does not read this, so a loaded description keeps true.
        /// </summary>
        public bool EnableDeadLetteringOnFilterEvaluationExceptions = true;


        public int MaxDeliveryCount = Constants.DefaultMaxDeliveryCount;


        public bool EnableBatchedOperations = true;

        public long MessageCount;

        public EntityStatus Status;

        public string ForwardTo;

        public DateTime CreatedAt;

        public DateTime UpdatedAt;

        public DateTime AccessedAt;

        public string UserMetadata;

        public TimeSpan AutoDeleteOnIdle = Constants.AutoDeleteOnIdleDefaultValue;

        public string ForwardDeadLetteredMessagesTo;

        /// <summary>
        /// Never set here, so it holds Unknown, the enum's first member.
        /// </summary>
        public EntityAvailabilityStatus AvailabilityStatus;

        public SerializableMessageCountDetails MessageCountDetails = new SerializableMessageCountDetails();

        public static SerializableSubscriptionDescription CreateFromSubscriptionProperties(
            SubscriptionProperties properties,
            SubscriptionRuntimeProperties runtimeProperties
            )
        {
            // Unlike the queue version, MessageCount is filled here, from TotalMessageCount.
            // Forward targets lose their namespace prefix, and times drop their offset.
            return new SerializableSubscriptionDescription(properties.TopicName, properties.SubscriptionName)
            {
                LockDuration = properties.LockDuration,
                RequiresSession = properties.RequiresSession,
                DefaultMessageTimeToLive = properties.DefaultMessageTimeToLive,
                EnableDeadLetteringOnMessageExpiration = properties.DeadLetteringOnMessageExpiration,
                MaxDeliveryCount = properties.MaxDeliveryCount,
                EnableBatchedOperations = properties.EnableBatchedOperations,
                Status = EntityStatusConverter.Convert(properties.Status),
                ForwardTo = SerializableQueueDescription.GetObjectNameWithoutNS(properties.ForwardTo),
                CreatedAt = runtimeProperties.CreatedAt.DateTime,
                UpdatedAt = runtimeProperties.UpdatedAt.DateTime,
                AccessedAt = runtimeProperties.AccessedAt.DateTime,
                UserMetadata = properties.UserMetadata,
                ForwardDeadLetteredMessagesTo = SerializableQueueDescription.GetObjectNameWithoutNS(properties.ForwardDeadLetteredMessagesTo),
                AutoDeleteOnIdle = properties.AutoDeleteOnIdle,
                MessageCount = runtimeProperties.TotalMessageCount,
                MessageCountDetails = CreateCounts(runtimeProperties)
            };
        }

        /// <summary>
        /// ScheduledMessageCount is not set and stays 0.
        /// </summary>
        public static SerializableMessageCountDetails CreateCounts(SubscriptionRuntimeProperties runtimeProperties)
        {
            return new SerializableMessageCountDetails
            {
                ActiveMessageCount = runtimeProperties.ActiveMessageCount,
                DeadLetterMessageCount = runtimeProperties.DeadLetterMessageCount,
                TransferMessageCount = runtimeProperties.TransferMessageCount,
                TransferDeadLetterMessageCount = runtimeProperties.TransferDeadLetterMessageCount
            };
        }

        /// <summary>
        /// The topic and subscription names reach the options through the constructor. CopySettings
        /// then copies only fields whose names match a settable property.
        /// </summary>
        internal CreateSubscriptionOptions GetCreateOptions()
        {
            CreateSubscriptionOptions options = new CreateSubscriptionOptions(TopicPath,Name);
            EntityStatusConverter.CopySettings(this, options);
            return options;
        }
    }
}
