/*
 * Chooses a queue service by the destination's QueueType. Scheduled and deferred destinations get
 * their specialised subclasses, and every other type gets the base ASBQueueService.
 */
using Evbevik.Common;
using Evbevik.ASB.Services.QueueTypeServices;

namespace Evbevik.ASB.Services
{
	public static class ASBQueueServiceFactory
	{
		public static ASBQueueService GetQueueService(QueueDataInfo queue)
		{
			// These casts throw unless the machine and queue are ASB types.
			ASBMachineItem machine = (ASBMachineItem)queue.Machine;
			ASBDestinationInfo destination = (ASBDestinationInfo)queue;
			switch (queue.QueueType)
			{
				case QueueType.Scheduled:
					return new ASBScheduledQueueService(machine, (ASBScheduledQueue)destination);
				case QueueType.Deferred:
					return new ASBDeferredQueueService(machine, (ASBDeferredQueue)destination);
				default:
					return new ASBQueueService(machine, destination);
			}
		}
	}
}
