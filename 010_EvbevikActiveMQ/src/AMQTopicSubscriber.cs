/*
 * Holds a topic subscriber's attributes as a name-to-value map. GetProperties returns that same
 * dictionary, not a copy.
 */
using System;
using System.Collections.Generic;
using Evbevik.Common;

namespace Evbevik.ActiveMQ
{
    [Serializable]
    public class AMQTopicSubscriber : IDisplayableProperties
    {
        public Dictionary<string, object> Properties = new Dictionary<string, object>();
        public Dictionary<string, object> GetProperties() => Properties;
    }
}
