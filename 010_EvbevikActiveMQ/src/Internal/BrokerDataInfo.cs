/*
 * Holds one broker's topic and queue descriptions as two public lists, with no logic.
 */
using System.Collections.Generic;
using Evbevik.Common.Utils;
using Evbevik.Common.Message;
using Evbevik.Common.Utils.ThreadPools;
using Evbevik.Common;
using Newtonsoft.Json;

namespace Evbevik.ActiveMQ.Internal
{
    public class BrokerDataInfo
    {
        /// <summary>
        /// Neither list has an initializer, so each stays null until assigned.
        /// </summary>
        public List<AMQTopicDataInfo> Topics;

        public List<AMQQueueDataInfo> Queues;
    }
}
