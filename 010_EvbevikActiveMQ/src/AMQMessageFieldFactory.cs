/*
 * Supplies the message columns a viewer can show: one static list holding every AMQMessage field
 * plus a row-number field, and a shorter default selection. The defaults reuse the same static
 * AMQMessage field objects that appear in the full list.
 */
using Evbevik.Common;
using MessageProxyLib;

namespace Evbevik.ActiveMQ
{
    public class AMQMessageFieldFactory : IDisplayableFieldsFactory
    {
        private static readonly DisplayableField[] AllFields = {
            AMQMessage.FieldBody,
            AMQMessage.FieldId,
            AMQMessage.FieldSentTime,
            AMQMessage.FieldPriority,
            AMQMessage.FieldDestination,
            AMQMessage.FieldReplyTo,
            AMQMessage.FieldJmsType,
            AMQMessage.FieldDeliveryMode,
            AMQMessage.FieldCorrelationID,
            AMQMessage.FieldExpiration,
            AMQMessage.FieldRedelivered,
            AMQMessage.FieldDeliveryCount,
            AMQMessage.FieldGroupId,
            AMQMessage.FieldGroupSeq,
            AMQMessage.FieldTransactionID,
            AMQMessage.FieldBodySize,
            AMQMessage.FieldAllProperties,
            AMQMessage.FieldBodyType,
            new OrderedNumberMessageField()
        };

        /// <summary>
        /// Hands out the same static array on every call, so a caller that writes into it changes
        /// the list for all later callers.
        /// </summary>
        public DisplayableField[] AllAvailableFields => AllFields;

        /// <summary>
        /// A new array is built on each call, but its five elements are the shared AMQMessage
        /// fields, and the row-number field is not among them.
        /// </summary>
        public DisplayableField[] DefaultFields => new DisplayableField[]
        {
            AMQMessage.FieldId,
            AMQMessage.FieldBody,
            AMQMessage.FieldBodySize,
            AMQMessage.FieldSentTime,
            AMQMessage.FieldPriority
        };
    }
}
