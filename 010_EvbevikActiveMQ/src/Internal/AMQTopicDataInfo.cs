/*
 * Describes a broker topic on a machine, normalizing its name and paths the way queues are. It
 * reports no support for purging or deleting messages and marks itself as a subscription.
 */
using System;
using System.Collections.Generic;
using Evbevik.Common;


namespace Evbevik.ActiveMQ.Internal;

[Serializable]
public class AMQTopicDataInfo : AMQDestinationInfo
{
    /// <summary>
    /// Left out of XML serialization, so a deserialized topic starts with an empty subscriber list.
    /// </summary>
    [System.Xml.Serialization.XmlIgnore]
    public List<AMQTopicSubscriber> Subscribers = new();

    protected AMQTopicDataInfo() : base() { }

    public AMQTopicDataInfo(string topicName, MachineItem machine) : base(machine, QueueType.topic)
    {
        if (topicName.StartsWith("topic://", StringComparison.InvariantCultureIgnoreCase))
        {
            topicName = topicName.Substring("topic://".Length);
        }

        this.QueueName = this.DisplayName = topicName;
        this.Path = machine.MachineName + "/topic://" + topicName;
        this.AMQPath = "topic://" + topicName;
    }

    public override bool CanPurge => false;

    public override string SuffixForTree => "";

    public override bool IsSubscription => true;

    public override bool CanDeleteMessages => false;

    public override QueueIcon DefaultIcon
    {
        get { return QueueIcon.ActiveMQTopicBlind; }
    }
}
