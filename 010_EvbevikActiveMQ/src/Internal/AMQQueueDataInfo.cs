/*
 * Describes a broker queue on a given machine, normalizing its name and deriving from it the
 * display name, a machine-qualified path and a broker path.
 */
using System;
using Evbevik.Common;


namespace Evbevik.ActiveMQ.Internal;

[Serializable]
public class AMQQueueDataInfo : AMQDestinationInfo
{
    protected AMQQueueDataInfo() : base() { }

    public AMQQueueDataInfo(string queueName, MachineItem machine) : base(machine, QueueType.queue)
    {
        if (queueName.StartsWith("queue://", StringComparison.InvariantCultureIgnoreCase))
        {
            queueName = queueName.Substring("queue://".Length);
        }

        this.QueueName = this.DisplayName = queueName;
        this.Path = machine.MachineName + "/queue://" + queueName;
        this.AMQPath = "queue://" + queueName;
    }

    public override QueueIcon DefaultIcon
    {
        get { return QueueIcon.ActiveMQBlind; }
    }
}
