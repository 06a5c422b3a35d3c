/*
 * Holds the topic list gathered by one load of a Kafka cluster.
 */
using Evbevik.Common;
using System.Collections.Generic;

namespace Evbevik.Kafka
{
    public class KafLoadedMachine : ILoadedMachine
    {
        public List<KafTopicDataInfo> Topics = new List<KafTopicDataInfo>();
    }
}
