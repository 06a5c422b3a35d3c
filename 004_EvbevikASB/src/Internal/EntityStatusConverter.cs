using Azure.Messaging.ServiceBus.Administration;
using System;

namespace Evbevik.ASB.Internal
{
    /// <summary>
    /// Maps between the library's entity status and the app's own enum, which has more states.
    /// </summary>
    public static class EntityStatusConverter
    {
        public static EntityStatus Convert(Azure.Messaging.ServiceBus.Administration.EntityStatus status)
        {
            if(status == Azure.Messaging.ServiceBus.Administration.EntityStatus.Active)
            {
                return EntityStatus.Active;
            }else if (status == Azure.Messaging.ServiceBus.Administration.EntityStatus.SendDisabled)
            {
                return EntityStatus.SendDisabled;
            }else if (status == Azure.Messaging.ServiceBus.Administration.EntityStatus.ReceiveDisabled)
            {
                return EntityStatus.ReceiveDisabled;
            }
            else if (status == Azure.Messaging.ServiceBus.Administration.EntityStatus.Disabled)
            {
                return EntityStatus.Disabled;
            }
            // States like Restoring, Creating or any new library value become Unknown (99).
            return EntityStatus.Unknown; 

        }
        /// <summary>
        /// Only the four states the library has map directly.
        /// </summary>
        public static Azure.Messaging.ServiceBus.Administration.EntityStatus Convert(EntityStatus status)
        {
            if (status == EntityStatus.Active)
            {
                return Azure.Messaging.ServiceBus.Administration.EntityStatus.Active;
            }
            else if (status == EntityStatus.SendDisabled)
            {
                return Azure.Messaging.ServiceBus.Administration.EntityStatus.SendDisabled;
            }
            else if (status == EntityStatus.ReceiveDisabled)
            {
                return Azure.Messaging.ServiceBus.Administration.EntityStatus.ReceiveDisabled;
            }
            else if (status == EntityStatus.Disabled)
            {
                return Azure.Messaging.ServiceBus.Administration.EntityStatus.Disabled;
            }
         
            // Anything else, including Unknown and Restoring, becomes Disabled, so round-tripping
            // Unknown does not give Unknown back.
            return Azure.Messaging.ServiceBus.Administration.EntityStatus.Disabled;
           
        }
    }
}
