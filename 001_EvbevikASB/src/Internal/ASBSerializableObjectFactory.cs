/*
 * Converts Service Bus management descriptions of queues, topics and subscriptions into
 * serializable counterparts, and copies edits back. The Get methods first copy matching properties
 * into fields by reflection, then overwrite the fields that need special handling. Message counts
 * are rebuilt as a SerializableMessageCountDetails, and, for queues and subscriptions, forwarding
 * targets are reduced through GetObjectNameWithoutNS. The Update methods copy fields back onto an
 * existing native description in place.
 */
using Evbevik.Common.Utils;
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
    internal class ASBSerializableObjectFactory
    {
        /// <summary>
        /// Copies the five counters field by field into a new object; the source is not kept.
        /// </summary>
        public static SerializableMessageCountDetails GetMessageCountDetails(MessageCountDetails countDetails)
        {
            return new SerializableMessageCountDetails()
            {
                ActiveMessageCount = countDetails.ActiveMessageCount,
                DeadLetterMessageCount = countDetails.DeadLetterMessageCount,
                ScheduledMessageCount = countDetails.ScheduledMessageCount,
                TransferMessageCount = countDetails.TransferMessageCount,
                TransferDeadLetterMessageCount = countDetails.TransferDeadLetterMessageCount,
            };
        }

        public static SerializableQueueDescription GetQueueDescription(QueueDescription queue)
        {
            var result = new SerializableQueueDescription();
            // The reflection copy must run first, because the explicit assignments below replace
            // what it wrote to those fields.
            ReflectionUtil.CopyObjWithPropsToObjWithFields(queue, result);
            result.MessageCountDetails = GetMessageCountDetails(queue.MessageCountDetails);
            result.ForwardTo = SerializableQueueDescription.GetObjectNameWithoutNS(queue.ForwardTo);
            result.ForwardDeadLetteredMessagesTo = SerializableQueueDescription.GetObjectNameWithoutNS(queue.ForwardDeadLetteredMessagesTo);
            return result;
        }

        /// <summary>
        /// Topics get only the count replacement; no forwarding fields are adjusted here.
        /// </summary>
        public static SerializableTopicDescription GetTopicDescription(TopicDescription topicDescription)
        {
            var result = new SerializableTopicDescription();
            ReflectionUtil.CopyObjWithPropsToObjWithFields(topicDescription, result);
            result.MessageCountDetails = GetMessageCountDetails(topicDescription.MessageCountDetails);
            return result;
        }

        public static SerializableSubscriptionDescription GetSubscriptionDescription(SubscriptionDescription subscriptionDescription)
        {
            var result = new SerializableSubscriptionDescription();
            ReflectionUtil.CopyObjWithPropsToObjWithFields(subscriptionDescription, result);
            result.MessageCountDetails = GetMessageCountDetails(subscriptionDescription.MessageCountDetails);
            result.ForwardTo = SerializableQueueDescription.GetObjectNameWithoutNS(subscriptionDescription.ForwardTo);
            result.ForwardDeadLetteredMessagesTo = SerializableQueueDescription.GetObjectNameWithoutNS(subscriptionDescription.ForwardDeadLetteredMessagesTo);
            return result;
        }

        /// <summary>
        /// Changes the native description in place and returns nothing. The caller then holds the
        /// updated object.
        /// </summary>
        public static void UpdateFromSerializableDescription(SerializableQueueDescription serializableDescription, QueueDescription nativeDescription)
        {
            ReflectionUtil.CopyObjWithFieldsToObjWithProps(serializableDescription, nativeDescription);
        }

        public static void UpdateFromSerializableDescription(SerializableTopicDescription serializableDescription, TopicDescription nativeDescription)
        {
            ReflectionUtil.CopyObjWithFieldsToObjWithProps(serializableDescription, nativeDescription);
        }

        public static void UpdateFromSerializableDescription(SerializableSubscriptionDescription serializableDescription, SubscriptionDescription nativeDescription)
        {
            ReflectionUtil.CopyObjWithFieldsToObjWithProps(serializableDescription, nativeDescription);
        }
    }
}
