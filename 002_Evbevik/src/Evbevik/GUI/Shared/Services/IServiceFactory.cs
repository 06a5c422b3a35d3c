/*
 * Contract returning a broker service for a machine, with a separate method for ASB machine items.
 */
using Evbevik.ASB;
using Evbevik.ASB.Services;
using Evbevik.Common;
using Evbevik.Common.Services;

namespace Evbevik.GUI.Shared.Services
{
    public interface IServiceFactory
    {
        IBrokerService GetBrokerService(MachineItem machine);
        IASBBrokerService GetASBBrokerService(ASBMachineItem machine);
    }
}
