using System;
using Evbevik.Common;
using Newtonsoft.Json;

namespace Evbevik.ActiveMQ.Internal
{
    [Serializable]
    public class AMQQueueDataInfo : AMQDestinationInfo
    {
        /// <summary>
        /// Parameterless constructor for JSON deserialization, which fills the properties instead
        /// of deriving them from a name.
        /// </summary>
        [JsonConstructor]
        protected AMQQueueDataInfo()
        { }

        public AMQQueueDataInfo(string queueName, MachineItem machine) : base(machine, QueueType.AMQQueue)
        {

            if (queueName.StartsWith("queue://", StringComparison.InvariantCultureIgnoreCase))
            {
                queueName = queueName.Substring("queue://".Length);
            }

            QueueName = DisplayName = queueName;
            Path = machine.MachineName + "/queue://" + queueName;
            AMQPath = "queue://" + queueName;
        }

        public override QueueIcon DefaultIcon => QueueIcon.Queue;
    }
}
