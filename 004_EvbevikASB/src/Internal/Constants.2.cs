/*
 * Default entity settings used as field initializers by the serializable queue, topic and
 * subscription descriptions.
 */
using System;

namespace Evbevik.ASB.Internal
{
    public static class Constants
    {
        /// <summary>
        /// The largest TimeSpan, also reused below as the auto-delete-on-idle default.
        /// </summary>
        public static readonly TimeSpan DefaultAllowedTimeToLive = TimeSpan.MaxValue;
        public static readonly TimeSpan DefaultLockDuration = TimeSpan.FromSeconds(60);
        public static readonly TimeSpan AutoDeleteOnIdleDefaultValue = DefaultAllowedTimeToLive;

        public static readonly TimeSpan DefaultDuplicateDetectionHistoryExpiryDuration = TimeSpan.FromMinutes(10);

        public static readonly int DefaultMaxDeliveryCount = 10;
    }
}
