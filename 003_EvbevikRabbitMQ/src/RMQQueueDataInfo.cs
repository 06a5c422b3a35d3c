using System;
using EasyNetQ.Management.Client.Model;
using Evbevik.Common;
using Evbevik.RabbitMQ.Services;

namespace Evbevik.RabbitMQ
{
  /// <summary>
  /// RabbitMQ queue (classic, quorum or stream)
  /// </summary>
  [Serializable]
  public class RMQQueueDataInfo : RMQBaseQueueDataInfo
  {
    /// <summary>
    /// Is the queue exclusive to one connection?
    /// </summary>
    public bool Exclusive;

    /// <summary>
    /// Classic, quorum or stream
    /// </summary>
    public RMQQueueSubtype Subtype;

    /// <summary>
    /// Protected default constructor (used with serialization)
    /// </summary>
    protected RMQQueueDataInfo()
    {
    }

    /// <summary>
    /// Queue known only by name and vhost name
    /// </summary>
    public RMQQueueDataInfo(string queueName, string vhost, MachineItem machine)
      : base(queueName, vhost, machine, QueueType.RMQQueue, "queues")
    {
      this.Vhost = new RMQVhost { Name = vhost };
    }

    /// <summary>
    /// Queue loaded with its vhost and the vhost's bindings
    /// </summary>
    public RMQQueueDataInfo(string queueName, RMQVhost vhost, RMQQueueSubtype subtype, MachineItem machine, RMQBindingRepository bindings)
      : base(queueName, vhost.Name, machine, subtype == RMQQueueSubtype.Stream ? QueueType.RMQStream : QueueType.RMQQueue, "queues")
    {
      this.Vhost = vhost;
      this.Subtype = subtype;
      this.Bindings = bindings;
    }

    /// <summary>
    /// Default icon to display
    /// </summary>
    public override QueueIcon DefaultIcon => QueueIcon.Queue;

    /// <summary>
    /// RabbitMQ queue description (vhost and name)
    /// </summary>
    public Queue RMQQueue => new Queue { Vhost = this.VHost, Name = this.QueueName };

    public void SetCount(long count)
    {
      this.Count = count;
    }
  } // class RMQQueueDataInfo
} // namespace Evbevik.RabbitMQ
