/*
 * Builds the receiving adapter for a destination. Queues, topics and subscriptions get clients
 * from the machine's messaging factory. Ungrouped-session entities are resolved through their
 * parent by a recursive call. Any other type is treated as a subqueue: it is read by a
 * MessageReceiver on the given path, or by a subscription client when its parent is a
 * subscription.
 */
using Microsoft.ServiceBus.Messaging;
using System.Collections.Generic;

namespace Evbevik.ASB.Internal
{
    internal static class ReceivingAdapterFactory
    {
        public static IReceivingClientAdapter GetClientAdapter(ASBDestinationInfo queue, string azurePath, ReceiveMode receiveMode)
        {
            // The recursion passes the wrapper's own AzurePath, not the azurePath argument.
            if (queue is ASBUngroupedSessionsQueue bqueue)
            {
                return GetClientAdapter(bqueue.ParentQueue, bqueue.AzurePath, receiveMode);
            }

            // Requires the destination's Machine to be an ASBMachineItem; otherwise the cast
            // throws InvalidCastException.
            var mfactory = ASBConnectionFactory.GetMessagingFactory((ASBMachineItem)queue.Machine);
            switch (queue.QueueType)
            {
                case Evbevik.Common.QueueType.Queue:
                    return new QueueClientAdapter(mfactory.CreateQueueClient(azurePath, receiveMode));
                case Evbevik.Common.QueueType.Topic:
                    // Topic clients take no receive mode, so receiveMode is ignored here.
                    return new TopicClientAdapter(mfactory.CreateTopicClient(azurePath));
                case Evbevik.Common.QueueType.Subscription:
                    var scriptionQueue = (ASBSubscriptionInfo)queue;
                    // The subscription is opened by DisplayName under its parent topic; azurePath
                    // is not used in this case.
                    return new SubscriptionClientAdapter(mfactory.CreateSubscriptionClient(scriptionQueue.ParentTopicName, scriptionQueue.DisplayName, receiveMode));
                case Evbevik.Common.QueueType.UngroupedSessionsQueue:
                case Evbevik.Common.QueueType.UngroupedSessionsSubscription:
                    var subQueue = (ASBSubqueue)queue;
                    return GetClientAdapter(subQueue.ParentQueue, subQueue.AzurePath, receiveMode);
            }

            // Any type not handled above must be an ASBSubqueue, or this cast throws
            // InvalidCastException.
            ASBSubqueue subqueue = (ASBSubqueue)queue;

            if (subqueue.ParentQueue is ASBSubscriptionInfo subscriptionInfo)
            {
                // For a subscription parent, the subqueue path is used as the subscription name.
                return new SubscriptionClientAdapter(mfactory.CreateSubscriptionClient(subscriptionInfo.ParentTopicName, azurePath, receiveMode));
            }
            return new SubqueueClientAdapter(mfactory.CreateMessageReceiver(azurePath, receiveMode), azurePath, subqueue.ParentQueue);
        }
    }
}
