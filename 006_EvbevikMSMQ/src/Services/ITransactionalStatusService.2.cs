/*
 * Declares one lookup of a queue's transactional status on a given machine.
 */
using Evbevik.Common;

namespace Evbevik.MSMQ.Services
{
    public interface ITransactionalStatusService
    {
        QueueTransactionalStatus GetTransactionalStatus(UserQueueDataInfo queue, MachineItem machine);
    }
}
