using System.Collections.Generic;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Evbevik.AzureSB;

namespace Evbevik.ASB.Internal
{
    /// <summary>
    /// Caches one client and one admin client per machine. Lookups depend on how ASBMachineItem
    /// defines equality.
    /// </summary>
    internal class ASB2ConnectionFactory
    {
        private static Dictionary<ASBMachineItem, ServiceBusClient> serviceBusClientRepository = new Dictionary<ASBMachineItem, ServiceBusClient>();
        private static Dictionary<ASBMachineItem, ServiceBusAdministrationClient> adminClients = new Dictionary<ASBMachineItem, ServiceBusAdministrationClient>();

        public static ServiceBusClient GetClient(ASBMachineItem machine)
        {
            if (serviceBusClientRepository.TryGetValue(machine, out ServiceBusClient client))
            {
                // A cached client that has been closed is replaced instead of being returned.
                if (!client.IsClosed)
                {
                    return client;
                }
                else
                {
                    serviceBusClientRepository.Remove(machine);
                }
            }
            var newClient = CreateClient(machine);
            serviceBusClientRepository[machine] = newClient;
            return newClient;
        }

        public static void CloseServiceBusClient(ASBMachineItem machine)
        {
            if (serviceBusClientRepository.TryGetValue(machine, out ServiceBusClient client))
            {
                // The entry is removed before disposing, so the next GetClient creates a new
                // client even if disposal fails.
                serviceBusClientRepository.Remove(machine);
                try
                {
                    client.DisposeAsync();
                }
                catch { }
            }
        }

        public static ServiceBusAdministrationClient GetAdminClient(ASBMachineItem machine)
        {
            if (!adminClients.TryGetValue(machine, out ServiceBusAdministrationClient adminClient))
            {
                adminClient = CreateAdminClient(machine);
                adminClients[machine] = adminClient;
            }
            return adminClient;
        }

        /// <summary>
        /// Builds a new admin client on every call. GetAdminClient is the cached path.
        /// </summary>
        public static ServiceBusAdministrationClient CreateAdminClient(ASBMachineItem machine)
        {
            return new ServiceBusAdministrationClient(machine.ConnectionString);
        }

        static ServiceBusClient CreateClient(ASBMachineItem machine)
        {
            return new ServiceBusClient(machine.ConnectionString);
        }
    }
}
