using Evbevik.ActiveMQ.Internal;
using Evbevik.Common;

namespace Evbevik.ActiveMQ.Projects
{
    /// <summary>
    /// One load of a broker: its queue and topic lists (held by BrokerDataInfo).
    /// </summary>
    public class AMQLoadedMachine : BrokerDataInfo, ILoadedMachine
    {
    }
}
