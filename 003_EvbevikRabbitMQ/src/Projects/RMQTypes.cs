/*
 * Declares the enums shared by the RabbitMQ project and service code, covering TLS,
 * authentication, channel, count mode, binding, destination, stream offset, argument and
 * queue-type choices.
 */
namespace Evbevik.RabbitMQ.Projects
{
  public enum RMQManagementTLS
  {
    SameAsAMQP,
    On,
    Off
  }

  public enum RMQAuthenticationMechanism
  {
    PLAIN,
    EXTERNAL
  }

  public enum RMQChannelType
  {
    Send,
    Receive
  }
}

namespace Evbevik.RabbitMQ.Services
{
  public enum RMQCountMode
  {
    Auto,
    Accurate,
    Fast
  }

  public enum BindingListWhichFieldIsFixed
  {
    Source,
    /// <summary>
    /// SOURCE has the same value as Source, so the two names compare equal.
    /// </summary>
    SOURCE = Source,
    Destination
  }

  public enum RMQDestinationType
  {
    Queue,
    Exchange
  }

  public enum StreamOffsetType
  {
    Offset,
    Timestamp,
    First,
    Last,
    Next
  }
}

namespace Evbevik.RabbitMQ
{
  public enum RMQArgType
  {
    String,
    Number,
    Boolean,
    List
  }

  public enum QueueTypeUsing
  {
    All,
    Classic,
    Quorum,
    ClassicOrQuorum,
    Stream
  }

  public enum RMQQueueSubtype
  {
    Classic,
    Quorum,
    Stream,
    None
  }
}
