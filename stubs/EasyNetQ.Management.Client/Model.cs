// Stands in for EasyNetQ.Management.Client.Model: the mutable model classes of the management API as the RabbitMQ
// code uses them (JSON names of the broker's management API, snake_case unless marked).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace EasyNetQ.Management.Client.Model
{
    /// <summary>
    /// Here this is a plain string-to-object dictionary with no behaviour of its own.
    /// </summary>
    public class InputArguments : Dictionary<string, object>
    {
    }

    public class Overview
    {
        public string ManagementVersion { get; set; }
        public string RabbitmqVersion { get; set; }
    }

    public class Vhost
    {
        public string Name { get; set; }
        public bool Tracing { get; set; }
        public string Description { get; set; }
        public string[] Tags { get; set; }
        public string DefaultQueueType { get; set; }
    }

    /// <summary>
    /// The stub's Queue keeps only these fields. The broker's other statistics in the response are
    /// discarded on deserialization, so code reading them through this model gets nothing.
    /// </summary>
    public class Queue
    {
        public string Name { get; set; }
        public string Vhost { get; set; }
        public bool AutoDelete { get; set; }
        public bool Durable { get; set; }
        public bool Exclusive { get; set; }
        public InputArguments Arguments { get; set; } = new InputArguments();
        public long Messages { get; set; }
        public long MessagesReady { get; set; }
        public long MessagesUnacknowledged { get; set; }
        public int Consumers { get; set; }
        public int ActiveConsumers { get; set; }
        public string ExclusiveConsumerTag { get; set; }
        public DateTime? IdleSince { get; set; }
        public long Memory { get; set; }
        public string Node { get; set; }
        public string Policy { get; set; }
        public string OperatorPolicy { get; set; }
    }

    public class QueueInfo
    {
        public string Name { get; }
        public bool AutoDelete { get; }
        public bool Durable { get; }
        public InputArguments Arguments { get; }

        public QueueInfo(string name, bool autoDelete, bool durable, InputArguments arguments)
        {
            Name = name; AutoDelete = autoDelete; Durable = durable; Arguments = arguments;
        }
    }

    public class Exchange
    {
        public string Name { get; set; }
        public string Vhost { get; set; }
        public string Type { get; set; }
        public bool AutoDelete { get; set; }
        public bool Durable { get; set; }
        public bool Internal { get; set; }
        public InputArguments Arguments { get; set; } = new InputArguments();
        public string Policy { get; set; }
    }

    public class ExchangeInfo
    {
        public string Name { get; }
        public string Type { get; }
        public bool AutoDelete { get; }
        public bool Durable { get; }
        public bool Internal { get; }
        public InputArguments Arguments { get; }

        public ExchangeInfo(string name, string type, bool autoDelete, bool durable, bool @internal, InputArguments arguments)
        {
            Name = name; Type = type; AutoDelete = autoDelete; Durable = durable; Internal = @internal; Arguments = arguments;
        }
    }

    public class Binding
    {
        public string Source { get; set; }
        public string Vhost { get; set; }
        public string Destination { get; set; }
        public string DestinationType { get; set; }
        public string RoutingKey { get; set; }
        public InputArguments Arguments { get; set; } = new InputArguments();
        public string PropertiesKey { get; set; }
    }

    public class BindingInfo
    {
        public string RoutingKey { get; }
        public InputArguments Arguments { get; }

        public BindingInfo(string routingKey, InputArguments arguments)
        {
            RoutingKey = routingKey ?? ""; Arguments = arguments ?? new InputArguments();
        }
    }

    public enum ApplyMode
    {
        All,
        Exchanges,
        Queues
    }

    public enum PolicyType
    {
        User,
        Operator
    }

    /// <summary>A policy with its definition kept as the raw key/value pairs the broker stores.</summary>
    public class RawPolicy
    {
        public string Vhost { get; set; }
        public string Name { get; set; }
        public string Pattern { get; set; }
        [JsonProperty("apply-to")]
        public ApplyMode ApplyTo { get; set; }
        public int Priority { get; set; }
        public InputArguments Definition { get; set; } = new InputArguments();
    }

    public enum ShovelType
    {
        Static,
        Dynamic
    }

    public enum ShovelState
    {
        Starting,
        Running,
        Terminated
    }

    public class DynamicShovelData
    {
        public string SrcAddress { get; set; }
        public string DestAddress { get; set; }
    }

    public class Shovel
    {
        public string Name { get; set; }
        public string Vhost { get; set; }
        public DateTime Timestamp { get; set; }
        public ShovelType Type { get; set; }
        public ShovelState State { get; set; }
        public string SrcUri { get; set; }
        public string SrcProtocol { get; set; }
        public string SrcExchange { get; set; }
        public string SrcQueue { get; set; }
        public string DestUri { get; set; }
        public string DestProtocol { get; set; }
        public string DestExchange { get; set; }
        public string DestQueue { get; set; }
        /// <summary>
        /// This is filled by GetShovels from the shovel parameters, not from the shovel status
        /// JSON. A Shovel deserialized in any other way leaves it null.
        /// </summary>
        [JsonIgnore]
        public DynamicShovelData DynamicShovelData { get; set; }
    }

    public class FeatureFlag
    {
        public string Name { get; set; }
        public string State { get; set; }
    }

    public class GetLengthsCriteria
    {
        public int Age { get; }
        public int Increment { get; }

        public GetLengthsCriteria(int age, int increment)
        {
            Age = age; Increment = increment;
        }
    }

    public class GetRatesCriteria
    {
        public int Age { get; }
        public int Increment { get; }

        public GetRatesCriteria(int age, int increment)
        {
            Age = age; Increment = increment;
        }
    }
}
