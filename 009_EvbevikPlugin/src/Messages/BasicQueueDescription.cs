/*
 * Plain queue identifiers passed to transform plugins so IsApplicable can decide whether they
 * handle that queue.
 */
namespace Evbevik.Plugin.Messages
{
    public class BasicQueueDescription
    {
        public string MachineName;
        public string QueueName;
        public string QueuePath;
    }
}
