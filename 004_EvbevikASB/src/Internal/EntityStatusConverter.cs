/*
 * Translates entity status between the program's EntityStatus and the SDK's administration
 * EntityStatus. It also copies a serializable description's public fields onto an SDK
 * create-options object by reflection. The queue, topic and subscription descriptions call Convert
 * when loading from SDK properties. Their GetCreateOptions methods call CopySettings, which runs
 * Convert on status fields.
 */
using Azure.Messaging.ServiceBus.Administration;
using System;

namespace Evbevik.ASB.Internal
{
    public static class EntityStatusConverter
    {
        /// <summary>
        /// Only Active, SendDisabled, ReceiveDisabled and Disabled have matches; any other SDK
        /// value gives Unknown (99).
        /// </summary>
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
            return EntityStatus.Unknown; 

        }
        /// <summary>
        /// Local statuses with no SDK match, such as Restoring, Creating or Unknown, all map to
        /// Disabled. So an Unknown read from the SDK and written back becomes Disabled.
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
         
            return Azure.Messaging.ServiceBus.Administration.EntityStatus.Disabled;
           
        }

        /// <summary>
        /// Copies the description's fields to the properties of the same name. Status is an enum of
        /// its own on each side, and the SDK names the expiry dead-lettering flag
        /// DeadLetteringOnMessageExpiration. Unset (null) fields are left out, as the SDK refuses them.
        /// </summary>
        public static void CopySettings(object description, object properties)
        {
            // Type.GetFields returns public fields only, so private state is never copied.
            foreach (var field in description.GetType().GetFields())
            {
                var property = properties.GetType().GetProperty(field.Name == "EnableDeadLetteringOnMessageExpiration" ? "DeadLetteringOnMessageExpiration" : field.Name);
                object value = field.GetValue(description);
                // Fields with no property of the same name, or with a getter only, are skipped.
                // Value-type fields are never null, so defaults such as false or 0 are always
                // written.
                if (property != null && property.GetSetMethod() != null && value != null)
                {
                    // The field value must match the property type or SetValue throws;
                    // EntityStatus is the one type converted on the way.
                    property.SetValue(properties, value is EntityStatus status ? EntityStatusConverter.Convert(status) : value);
                }
            }
        }
    }
}
