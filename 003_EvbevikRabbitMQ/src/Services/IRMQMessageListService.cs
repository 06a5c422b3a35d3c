/*
 * Adds acking and dead-lettering of a message, picked by delivery tag, to the message list
 * service.
 */
using Evbevik.Common.Services;

namespace Evbevik.RabbitMQ.Services
{
  public interface IRMQMessageListService : IMessageListService
  {
    void AckMessage(ulong deliveryTag);
    void MoveToDeadletter(ulong deliveryTag);
  }
}
