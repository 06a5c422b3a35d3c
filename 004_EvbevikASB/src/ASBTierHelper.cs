/*
 * Maps one ASBTier, fixed at construction, to feature flags and size limits. Every member compares
 * only against Basic or Premium, so any other tier gets the answers for neither of those.
 */
using System;
using Evbevik.ASB.Internal;

namespace Evbevik.ASB
{
    public class ASBTierHelper
    {
        ASBTier tier;
        public ASBTierHelper(ASBTier tier)
        {
            this.tier = tier;
        }

        public bool SupportsTopics => tier != ASBTier.Basic;

        public bool SupportsFullQueueProperties => tier != ASBTier.Basic;

        public bool SupportsExpress => tier != ASBTier.Premium;

        public int MaxMessageSize => tier == ASBTier.Premium ? 1048576 : 262144;

        public ASBTier Tier => tier;


        /// <summary>
        /// Premium ignores isPartitioned. The partitioned list is the plain list multiplied by 16.
        /// </summary>
        public int[] GetAvailableQueueSizes(bool isPartitioned)
        {
            if (tier == ASBTier.Premium)
            {
                return new int[] { 1, 2, 3, 4, 5, 10, 20, 40, 80 };
            }
            else if (!isPartitioned)
            {
                return new int[] { 1, 2, 3, 4, 5 };
            }
            else
            {
                return new int[] { 16, 32, 48, 64, 80 };
            }
        }

        /// <summary>
        /// For partitioned non-Premium entities, converts a chosen size back to the plain scale: 64
        /// becomes 4. Integer division truncates, so 20 would give 1.
        /// </summary>
        public long GetQueueSizeForCreation(long size, bool isPartitioned)
        {
            if (!isPartitioned || tier == ASBTier.Premium)
            {
                return size;
            }
            else
            {
                return size / 16;
            }
        }

        public TimeSpan MaxMessageTTL => tier == ASBTier.Basic ? TimeSpan.FromDays(14) : TimeSpan.MaxValue;


    }
}
