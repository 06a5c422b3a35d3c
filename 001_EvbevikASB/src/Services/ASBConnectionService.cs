/*
 * Creates a namespace manager to read the namespace's messaging SKU and map it to an ASBTier, and
 * closes a machine's messaging factory through ASBConnectionFactory.
 */
using Evbevik.ASB.Internal;
using Evbevik.ASB.Services;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public class ASBConnectionService : IASBConnectionService
    {
        public async Task<ASBTier> GetASBTierASync(ASBMachineItem machine)
        {
            return ASBTierConverter.GetFromSKU((await ASBConnectionFactory.CreateNamespaceManager(machine).GetNamespaceInfoAsync()).MessagingSKU);
        }

        public void Close(ASBMachineItem machine)
        {
            ASBConnectionFactory.CloseMessagingFactory(machine);
        }
    }
}
