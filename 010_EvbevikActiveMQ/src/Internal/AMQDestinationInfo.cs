using System;
using Evbevik.Common;
using MessageProxyLib.MQ;

namespace Evbevik.ActiveMQ.Internal
{
    /// <summary>
    /// Common base of ActiveMQ queues and topics; AMQPath is the broker's own name, e.g. "queue://orders".
    /// </summary>
    [Serializable]
    public abstract class AMQDestinationInfo : QueueDataInfo
    {
        public string AMQPath;

        protected AMQDestinationInfo()
        { }

        protected AMQDestinationInfo(MachineItem machine, QueueType queueType) : base(machine, queueType)
        { }

        public override bool CanWrite => true;
        public override bool CanReadProperties => true;
        public override bool CanDeleteQueue => true;
        public override bool CanRequeueMessages => false;
        public override MessagingSystemType MessagingSystemType => MessagingSystemType.ActiveMQ;
        public override bool CanSendBack => false;
    }
}
