/*
 * Contract for reporting whether a given queue on a given machine is transactional.
 */
using Evbevik.Common;
using Evbevik.MSMQ.Projects;
using MessageProxyLib.MQ;

namespace Evbevik.MSMQ.Services
{
  public interface ITransactionalStatusService
  {
    QueueTransactionalStatus GetTransactionalStatus(UserQueueDataInfo queue, MachineItem machine);
  }
}
