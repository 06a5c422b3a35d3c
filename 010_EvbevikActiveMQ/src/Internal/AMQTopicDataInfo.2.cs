using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evbevik.Common;
using Newtonsoft.Json;

namespace Evbevik.ActiveMQ.Internal
{
    [Serializable]
    public class AMQTopicDataInfo : AMQDestinationInfo
    {
        /// <summary>
        /// Skipped by XML serialization, and starts empty rather than null.
        /// </summary>
        [XmlIgnore]
        public List<AMQTopicSubscriber> Subscribers = new List<AMQTopicSubscriber>();
        [JsonConstructor]
        protected AMQTopicDataInfo()
        { }

        public AMQTopicDataInfo(string topicName, MachineItem machine) : base(machine, QueueType.AMQTopic)
        {
            if (topicName.StartsWith("topic://", StringComparison.InvariantCultureIgnoreCase))
            {
                topicName = topicName.Substring("topic://".Length);
            }

            QueueName = DisplayName = topicName;
            Path = machine.MachineName + "/topic://" + topicName;
            AMQPath = "topic://" + topicName;
        }


        public override bool CanPurge => false;

        public override string SuffixForTree => "";

        public override bool IsSubscription => true;

        public override bool CanDeleteMessages => false;

        public override QueueIcon DefaultIcon => QueueIcon.Topic;

    }
}
