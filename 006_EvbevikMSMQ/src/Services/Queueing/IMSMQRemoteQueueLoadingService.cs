/*
 * Declares WCF operations that load a remote machine's queues. GetMachineQueues returns the whole
 * machine in one call, while each of the other four returns one kind of queue. Private and public
 * queues come back as UserQueueDataInfo, while outgoing and system queues come back only as
 * QueueDataInfo.
 */
using System.ServiceModel;
using Evbevik.Common;
using Evbevik.MSMQ.Projects;

namespace Evbevik.MSMQ.Services.Queueing
{
    [ServiceContract]
    public interface IMSMQRemoteQueueLoadingService
    {
        [OperationContract]
        MSMQLoadedMachine GetMachineQueues(MSMQMachineItem machine);

        [OperationContract]
        UserQueueDataInfo[] GetPrivateQueues(MSMQMachineItem machine);

        [OperationContract]
        UserQueueDataInfo[] GetPublicQueues(MSMQMachineItem machine);

        [OperationContract]
        QueueDataInfo[] GetOutgoingQueues(MSMQMachineItem machine);

        [OperationContract]
        QueueDataInfo[] GetSystemQueues(MSMQMachineItem machine);
    }
}
