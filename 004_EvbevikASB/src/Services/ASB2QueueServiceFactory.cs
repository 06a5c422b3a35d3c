/*
 * Picks the queue service that matches a queue's type and opens session receivers on the right
 * Service Bus entity. GetQueueService casts the generic queue data to the ASB machine and
 * destination types, so it only works with ASB objects. Scheduled and deferred queues get their
 * own services; every other type gets the base ASB2QueueService.
 */
using System.Threading.Tasks;
using Azure.Messaging.ServiceBus;
using Evbevik.Common;

namespace Evbevik.ASB.Services
{
    public static class ASB2QueueServiceFactory
    {
        public static ASB2QueueService GetQueueService(QueueDataInfo queue)
        {
            ASBMachineItem machine = (ASBMachineItem)queue.Machine;        
            ASBDestinationInfo asbQueue = (ASBDestinationInfo)queue;
            QueueType queueType = queue.QueueType;

            // The Scheduled and Deferred arms cast the queue again, so it must really be an
            // ASBScheduledQueue or ASBDeferredQueue, or an InvalidCastException follows.
            return queueType switch
            {
                QueueType.Scheduled => new QueueTypeServices.ASB2ScheduledQueueService(machine, (ASBScheduledQueue)asbQueue),
                QueueType.Deferred => new QueueTypeServices.ASB2DeferredQueueService(machine, (ASBDeferredQueue)asbQueue),
                _ => new ASB2QueueService(machine, asbQueue),
            };
        }

        public static async Task<ServiceBusSessionReceiver> AcceptSessionAsync(ServiceBusClient client, ASBDestinationInfo queue, string sessionId, ServiceBusSessionReceiverOptions options = null)
        {
            // A subscription is addressed by its parent topic name plus its own AzurePath; every
            // other destination uses AzurePath alone.
            if (queue.QueueType == QueueType.Subscription)
            {
                ASBSubscriptionInfo subscription = (ASBSubscriptionInfo)queue;

                // Null options picks the overload without options, so the client's default
                // receiver settings apply.
                return options != null
                    ? await client.AcceptSessionAsync(subscription.ParentTopicName, subscription.AzurePath, sessionId, options)
                    : await client.AcceptSessionAsync(subscription.ParentTopicName, subscription.AzurePath, sessionId);
            }
            else
            {
                return options != null
                    ? await client.AcceptSessionAsync(queue.AzurePath, sessionId, options)
                    : await client.AcceptSessionAsync(queue.AzurePath, sessionId);
            }
        }
    }
}
