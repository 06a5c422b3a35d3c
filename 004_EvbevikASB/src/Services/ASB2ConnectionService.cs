/*
 * Reads the namespace's messaging SKU through a newly created administration client and maps it
 * onto ASBTier.
 */
using Azure;
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.ASB.Internal;
using System;
using System.Threading.Tasks;

namespace Evbevik.ASB.Services
{
    public class ASB2ConnectionService : IASBConnectionService
    {
        public async Task<ASBTier> GetASBTierASync(ASBMachineItem machine)
        {
            ServiceBusAdministrationClient adminClient = ASB2ConnectionFactory.GetAdminClient(machine);

            var response = await adminClient.GetNamespacePropertiesAsync();
            NamespaceProperties namespaceProperties = response.Value;
            var tier = namespaceProperties.MessagingSku;

            // Basic and Standard are matched explicitly; any other SKU value maps to Premium.
            if(tier.Equals(MessagingSku.Basic))
            {
                return ASBTier.Basic;
            }
            if(tier.Equals(MessagingSku.Standard))
            {
                return ASBTier.Standard;
            }

            return ASBTier.Premium;
        }

        /// <summary>
        /// Nothing is held between calls, so there is nothing to close.
        /// </summary>
        public void Close(ASBMachineItem machine)
        {
        }
    }
}
