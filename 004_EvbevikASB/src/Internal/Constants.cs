/*
 * Default entity settings used as field initializers for new queue and topic descriptions.
 */
using System;

namespace Evbevik.ASB.Internal
{
    public static class Constants
    {
        /// <summary>
        /// TimeSpan.MaxValue, also reused as the auto-delete-on-idle default below.
        /// </summary>
        public static readonly TimeSpan DefaultAllowedTimeToLive = TimeSpan.MaxValue;

        public static readonly TimeSpan DefaultLockDuration = TimeSpan.FromSeconds(60);

        public static readonly TimeSpan AutoDeleteOnIdleDefaultValue = DefaultAllowedTimeToLive;
        
        public static readonly TimeSpan DefaultDuplicateDetectionHistoryExpiryDuration = TimeSpan.FromMinutes(10);
        public static readonly int DefaultMaxDeliveryCount = 10;
    }
}
