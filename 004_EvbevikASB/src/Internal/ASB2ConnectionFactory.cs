using System;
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
            if (machine.ConnectionType == ASBConnectionType.Emulator)
                return new ServiceBusAdministrationClient(GetEmulatorConnectionString(machine, machine.EmulatorAdminPort));
            return new ServiceBusAdministrationClient(machine.ConnectionString);
        }

        static ServiceBusClient CreateClient(ASBMachineItem machine, ServiceBusClientOptions options = null)
        {
            string connectionString = machine.ConnectionType == ASBConnectionType.Emulator ? GetEmulatorConnectionString(machine, machine.EmulatorPort) : machine.ConnectionString;
            return options == null ? new ServiceBusClient(connectionString) : new ServiceBusClient(connectionString, options);
        }

        /// <summary>
        /// The emulator serves messaging and administration on separate ports of one host; both
        /// strings carry UseDevelopmentEmulator=true, so the clients use plain AMQP and HTTP.
        /// </summary>
        static string GetEmulatorConnectionString(ASBMachineItem machine, int port)
        {
            string host = string.IsNullOrEmpty(machine.EmulatorHost) ? "localhost" : machine.EmulatorHost;
            return $"Endpoint=sb://{host}:{port};SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=SAS_KEY_VALUE;UseDevelopmentEmulator=true;";
        }

        private static Dictionary<ASBMachineItem, ServiceBusClient> sessionEnumerationClients = new Dictionary<ASBMachineItem, ServiceBusClient>();

        /// <summary>
        /// A client for accepting the next free session while enumerating or draining sessions.
        /// Its accepts are not retried, so "no session left" comes back after one try.
        /// </summary>
        public static ServiceBusClient GetSessionEnumerationClient(ASBMachineItem machine)
        {
            if (!sessionEnumerationClients.TryGetValue(machine, out ServiceBusClient client) || client.IsClosed)
            {
                client = CreateClient(machine, new ServiceBusClientOptions { RetryOptions = new ServiceBusRetryOptions { MaxRetries = 0, TryTimeout = TimeSpan.FromSeconds(10) } });
                sessionEnumerationClients[machine] = client;
            }
            return client;
        }

        /// <summary>
        /// A receiver for a queue, subscription or subqueue. A subscription is reached through its
        /// topic; the subqueues of a subscription carry only the subscription name in AzurePath
        /// ("s1/$DeadLetterQueue", or "s1" for scheduled and deferred), so the topic is put in front.
        /// </summary>
        public static ServiceBusReceiver CreateReceiver(ServiceBusClient client, ASBDestinationInfo queue, ServiceBusReceiveMode receiveMode)
        {
            var options = new ServiceBusReceiverOptions { ReceiveMode = receiveMode };
            if (queue is ASBSubscriptionInfo subscription)
                return client.CreateReceiver(subscription.ParentTopicName, subscription.AzurePath, options);
            if (queue is ASBSubqueue subqueue && subqueue.ParentQueue is ASBSubscriptionInfo parent)
            {
                if (queue.AzurePath == parent.AzurePath)
                    return client.CreateReceiver(parent.ParentTopicName, parent.AzurePath, options);
                return client.CreateReceiver(parent.ParentTopicName + "/Subscriptions/" + queue.AzurePath, options);
            }
            return client.CreateReceiver(queue.AzurePath, options);
        }

        /// <summary>
        /// The namespace name of a connection string (also of an amqps:// one), without its domain:
        /// "Endpoint=sb://myns.servicebus.windows.net/;..." gives "myns".
        /// </summary>
        public static string GetNamespaceFromConnectionString(string connectionString)
        {
            var parts = ASBConnectionStringParser.GetConnectionStringParts(ASBAMQPConnectionStringParser.Parse(connectionString) ?? connectionString);
            if (parts == null || !parts.TryGetValue(ASBConnectionStringParser.ConnectionStringEndpoint, out string endpoint))
                return null;
            return new Uri(endpoint).Host.Split('.')[0];
        }
    }
}
