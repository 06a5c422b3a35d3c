/*
 * Supplies the default columns for messages read from a stream, putting offset and timestamp
 * before the common message fields.
 */
using Evbevik.Common;

namespace Evbevik.RabbitMQ
{
    public class RMQStreamMessageFieldFactory : RMQMessageFieldFactory, IDisplayableFieldsFactory
    {
        public DisplayableField[] DefaultFields => new DisplayableField[] {
                FieldOffset, FieldTimestamp,
                RMQMessage.FieldId, RMQMessage.FieldSize, 
                RMQMessage.FieldBody, RMQMessage.FieldAllHeaders };
    }
}
