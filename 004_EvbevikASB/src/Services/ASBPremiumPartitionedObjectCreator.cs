/*
 * Creates a queue or topic through a caller-supplied function, first setting the partitioning flag
 * for Premium namespaces. When the machine knows whether Premium partitioning is on, that value is
 * copied into the description. When it is unknown, the first attempt keeps whatever flag the
 * description already has. Any exception then triggers one retry with partitioning enabled. The
 * queue and topic methods follow identical steps.
 */
using System;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public class ASBPremiumPartitionedObjectCreator
    {       
        public static async Task CreateQueueAsync(ASBQueueDataInfo queue, ASBMachineItem machine, Func<ASBQueueDataInfo,Task> createFunction)
        {
            // doubleTap stays false for non-Premium tiers and when partitioning is known, so
            // failures in those cases are rethrown unchanged.
            bool doubleTap = false;
            if (machine.SelectedTier == ASB.ASBTier.Premium)
            {
                if (machine.IsPremiumPartitioned.HasValue)
                {
                    queue.QueueDescription.EnablePartitioning = machine.IsPremiumPartitioned.Value;
                }
                else
                {
                    doubleTap = true;
                }
            }

            try
            {
                await createFunction(queue);
            }
            catch(Exception)
            {
                // Only one retry is made. If the second call throws, the caller sees that
                // exception rather than the first one.
                if(doubleTap)
                {
                    queue.QueueDescription.EnablePartitioning = true;
                    await createFunction(queue);
                }
                else
                {
                    throw;
                }
            }
        }

        public static async Task CreateTopicAsync(ASBTopicDataInfo topic, ASBMachineItem machine, Func<ASBTopicDataInfo,Task> createFunction)
        {
            bool doubleTap = false;
            if (machine.SelectedTier == ASB.ASBTier.Premium)
            {
                if (machine.IsPremiumPartitioned.HasValue)
                {
                    topic.TopicDescription.EnablePartitioning = machine.IsPremiumPartitioned.Value;
                }
                else
                {
                    doubleTap = true;
                }
            }

            try
            {
                await createFunction(topic);
            }
            catch (Exception)
            {
                // Same single retry with partitioning forced on as for queues.
                if (doubleTap)
                {
                    topic.TopicDescription.EnablePartitioning = true;
                    await createFunction(topic);
                }
                else
                {
                    throw;
                }
            }
        }
    }
}
