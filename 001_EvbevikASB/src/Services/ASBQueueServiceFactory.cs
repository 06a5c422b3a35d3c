/*
 * Picks the queue service for a queue by its QueueType: scheduled and deferred views get their own
 * services, and every other type gets the plain ASBQueueService; the casts throw
 * InvalidCastException when the object is not the matching ASB type.
 */
using Evbevik.ASB.Services.QueueTypeServices;
using Evbevik.Common;

namespace Evbevik.ASB.Services
{
    public static class ASBQueueServiceFactory
    {
        public static IASBQueueService GetQueueService(QueueDataInfo queue)
        {
            ASBMachineItem machine = (ASBMachineItem)queue.Machine;
            ASBDestinationInfo asbQueue = (ASBDestinationInfo)queue;
            return queue.QueueType switch
            {
                QueueType.ScheduledMessage => new ASBScheduledQueueService(machine,
                    (ASBScheduledQueue)asbQueue),
                QueueType.Deferred => new ASBDeferredQueueService(machine,
                    (ASBDeferredQueue)asbQueue),
                _ => new ASBQueueService(machine, asbQueue)
            };
        }
    }
}
