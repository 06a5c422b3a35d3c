using System;
using System.Xml.Serialization;
using Evbevik.Common;
using Evbevik.Common.Projects;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Services;
using EasyNetQ.Management.Client.Model;
using MessageProxyLib.MQ;

namespace Evbevik.RabbitMQ
{
  /// <summary>
  /// RabbitMQ exchange queue
  /// </summary>
  [Serializable]
  public class RMQExchangeDataInfo : RMQBaseQueueDataInfo
  {
    /// <summary>
    /// Is an internal exchange
    /// </summary>
    public bool                 Internal;

    /// <summary>
    /// Exchange Type
    /// </summary>
    public RMQExchangeType      ExchangeType;

    /// <summary>
    /// Protected default constructor (used with serialization)
    /// </summary>
    protected RMQExchangeDataInfo()
    {
    }

    /// <summary>
    /// Public constructor
    /// </summary>
    /// <param name="exchangeName">Exchange name</param>
    /// <param name="vhost">Virtual host</param>
    /// <param name="machine">Machine item</param>
    /// <param name="exchangeType">Exchange type</param>
    public RMQExchangeDataInfo(string exchangeName, string vhost, MachineItem machine, RMQExchangeType exchangeType)
      : base(exchangeName, vhost, machine, QueueType.RabbitMQExchange, "exchanges")
    {
      // The type is kept separately because the path built by the base class does not record it.
      this.ExchangeType = exchangeType;
    }

    /// <summary>
    /// Exchange loaded with its vhost and the vhost's bindings
    /// </summary>
    public RMQExchangeDataInfo(string exchangeName, RMQVhost vhost, MachineItem machine, RMQExchangeType exchangeType, QueueType queueType, RMQBindingRepository bindings)
      : base(exchangeName, vhost.Name, machine, queueType, "exchanges")
    {
      this.ExchangeType = exchangeType;
      this.Vhost = vhost;
      this.Bindings = bindings;
    }

    /// <summary>
    /// Default icon to display
    /// </summary>
    public override QueueIcon DefaultIcon
    {
      get { return QueueIcon.hub; }
    }

    /// <summary>
    /// RabbitMQ exchange description
    /// </summary>
    public Exchange RMQExchange
    {
      get
      {
        // Only the vhost and name are set; type, durability and the other flags are left at their
        // defaults.
        return new Exchange { Vhost = this.VHost, Name = this.QueueName };
      }
    }

    /// <summary>
    /// Suffix to add to the displayed name in queue browser
    /// </summary>
    public override string SuffixForTree
    {
      get
      {
        // An exchange of type Topic is shown with the suffix " (Topic)".
        return string.Format(" ({0})", this.ExchangeType);
      }
    }

    /// <summary>
    /// Number of bindings
    /// </summary>
    public int  BindingCount { get; set; }

    /*********************************/
    /*** Exchange type description ***/
    /*********************************/

    /// <summary>
    /// Convert a string into a RMQExchangeType value
    /// </summary>
    /// <param name="typeString">String type</param>
    /// <returns>Exchange Type value</returns>
    public static RMQExchangeType GetType(string typeString)
    {
      // Matching is case-sensitive, so "Topic" or "FANOUT" do not match and fall through to
      // Direct.
      switch (typeString)
      {
        case "topic":
          return RMQExchangeType.Topic;
        case "fanout":
          return RMQExchangeType.Fanout;
        case "headers":
          return RMQExchangeType.Headers;
      }

      // Direct exchange or unknwon type
      return RMQExchangeType.Direct;
    }

    /*******************************/
    /*** Exchange classification ***/
    /*******************************/

    /// <summary>
    /// Check for a name corresponding of a system exchange
    /// </summary>
    /// <param name="name">Exchange name</param>
    /// <returns>Is a system exchange?</returns>
    public static bool IsSystemExchange(string name)
    {
      // An empty or null name counts as a system exchange, the same as names with the broker's
      // reserved "amq." prefix. The prefix test uses the current culture's comparison rules.
      return string.IsNullOrEmpty(name) || name.StartsWith("amq.");
    }

  } // class RMQExchangeDataInfo
} // namespace Evbevik.RabbitMQ
