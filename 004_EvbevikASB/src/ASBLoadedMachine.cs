/*
 * Collects the queues and topics loaded for one connection; SingleEntityTypeString reports "queue"
 * whenever any queue was loaded and "topic" otherwise.
 */
using System.Collections.Generic;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using MessageProxyLib.MQ;

namespace Evbevik.ASB
{
    public class ASBLoadedMachine : ILoadedMachine
    {
        public bool IsSingleEntity;
        public string SingleEntityTypeString => Queues.Count > 0 ? "queue" : "topic";
        public List<ASBQueueDataInfo> Queues = new List<ASBQueueDataInfo>();
        public List<ASBTopicDataInfo> Topics = new List<ASBTopicDataInfo>();
    }
}
