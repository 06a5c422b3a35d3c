using System;
using System.Collections.Generic;
using Evbevik.Common;
using Evbevik.Common.Projects;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Services;
using MessageProxyLib.MQ;
using System.Xml.Serialization;

namespace Evbevik.RabbitMQ
{
  /// <summary>
  /// Base queue data information
  /// </summary>
  [Serializable]
  public abstract class RMQBaseQueueDataInfo : QueueDataInfo
  {
    /// <summary>
    /// Virtual host
    /// </summary>
    public string     VHost;
    /// <summary>
    /// Is the queue auto-deleted?
    /// </summary>
    public bool       AutoDelete;
    /// <summary>
    /// Is the queue durable?
    /// </summary>
    public bool       Durable;
    /// <summary>
    /// Queue arguments
    /// </summary>
    public SerializableDictionary<string, object>       Arguments;
    /// <summary>
    /// Virtual host with its policies
    /// </summary>
    [ XmlIgnore ]
    public RMQVhost   Vhost;
    /// <summary>
    /// Bindings of the virtual host
    /// </summary>
    [ XmlIgnore ]
    public RMQBindingRepository Bindings;
    /// <summary>
    /// Names of the policies the broker applies
    /// </summary>
    public string     UserPolicyName;
    public string     OperatorPolicyName;

    /// <summary>
    /// Virtual host name
    /// </summary>
    public string VHostName { get { return VHost; } set { VHost = value; } }

    /// <summary>
    /// Is it a dead-letter target?
    /// </summary>
    public bool IsDeadletter { get; private set; }

    public void SetDeadletter(bool isDeadletter)
    {
      IsDeadletter = isDeadletter;
    }

    /// <summary>
    /// The argument, or else the value the policies give for it (policy keys have no "x-").
    /// </summary>
    public object GetArgumentValueIncludingPolicies(string key)
    {
      object value;
      if (Arguments != null && Arguments.TryGetValue(key, out value))
        return value;
      return Vhost?.GetDefinition(key.StartsWith("x-") ? key.Substring(2) : key, UserPolicyName, OperatorPolicyName);
    }

    /// <summary>
    /// Protected default constructor
    /// </summary>
    protected RMQBaseQueueDataInfo()
    {
    }

    /// <summary>
    /// Protected constructor
    /// </summary>
    /// <param name="name">Queue name</param>
    /// <param name="vhost">Virtual host</param>
    /// <param name="machine">Machine item</param>
    /// <param name="queueType">Queue type</param>
    /// <param name="queueTypeName">Queue type name used in the path</param>
    protected RMQBaseQueueDataInfo(string name, string vhost, MachineItem machine, QueueType queueType, string queueTypeName) : base(machine, queueType)
    {
      // The same name serves as both the queue name and the text shown to the user.
      this.QueueName = DisplayName = name;
      // The path has the form "vhost;kind;name", for example "/;queues;orders". CreateFromPath
      // splits on ';', so a vhost or name that contains ';' gives a path that cannot be read back.
      this.Path = string.Format("{0};{1};{2}", vhost, queueTypeName, name);
      this.VHost = vhost;
    }

    /// <summary>
    /// Can write a message into this queue?
    /// </summary>
    public override bool CanWrite { get { return true; } }

    /// <summary>
    /// Can read and edit properties of this queue?
    /// </summary>
    public override bool CanReadProperties { get { return false; } }

    /// <summary>
    /// Can delete this queue?
    /// </summary>
    public override bool CanDeleteQueue { get { return true; } }

    /// <summary>
    /// Can messages be sent back from this queue?
    /// </summary>
    public override bool CanSendBack { get { return false; } }

    /// <summary>
    /// Can messages be requeued?
    /// </summary>
    public override bool CanRequeueMessages { get { return false; } }

    /// <summary>
    /// Get MessagingSystem type
    /// </summary>
    public override MessagingSystemType MessagingSystemType { get { return MessagingSystemType.RabbitMQ; } }

    /// <summary>
    /// Create queue data info from a path and a machine
    /// </summary>
    /// <param name="machine">Machine</param>
    /// <param name="queuePath">Queue path</param>
    /// <returns>Queue data information</returns>
    public static RMQBaseQueueDataInfo CreateFromPath(MachineItem machine, string queuePath)
    {
      // Expects the three parts written by the protected constructor: vhost, kind and name.
      string[] info = queuePath.Split(';');

      // Any other part count, including a name with an extra ';', ends in the exception below.
      if (3 == info.Length)
      {
        // Every kind other than "queues" is rebuilt as an exchange. The path does not carry the
        // exchange type, so Direct is used for all of them.
        if ("queues" == info[1])
          return new RMQQueueDataInfo(info[2], info[0], machine);
        else
          return new RMQExchangeDataInfo(info[2], info[0], machine, RMQExchangeType.Direct);
      }

      // Reached for a path with fewer or more than three parts.
      throw new ApplicationException("Invalid path: " + queuePath);
    }
  } // class RMQBaseQueueDataInfo
} // namespace Evbevik.RabbitMQ
