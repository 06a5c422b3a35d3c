/*
 * Caches one MessagingFactory and one NamespaceManager per ASBMachineItem in static dictionaries.
 * Each is built on first request, either from the machine's connection string with a shared access
 * key token provider, or otherwise from its namespace, user name and tenant id with an AAD token
 * provider whose creation is waited on synchronously. A cached factory that is found closed is
 * dropped and rebuilt on the next request. CloseMessagingFactory removes a factory before closing
 * it, so later calls create a fresh one. Nothing in this class removes namespace managers once
 * cached.
 */
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using System.Collections.Generic;

namespace Evbevik.ASB.Internal
{
    internal static class ASBConnectionFactory
    {
        /// <summary>
        /// Keyed by ASBMachineItem, so lookups depend on that type's equality, and at most one
        /// factory is held per machine.
        /// </summary>
        private static Dictionary<ASBMachineItem, MessagingFactory> messagingFactoryRepository = new Dictionary<ASBMachineItem, MessagingFactory>();
        private static Dictionary<ASBMachineItem, NamespaceManager> namespaceManagers = new Dictionary<ASBMachineItem, NamespaceManager>();

        public static MessagingFactory GetMessagingFactory(ASBMachineItem machine)
        {
            // A closed factory is removed rather than returned, and the code then falls through to
            // create a replacement, so callers get a factory that was open at lookup time.
            if (messagingFactoryRepository.TryGetValue(machine, out MessagingFactory factory))
            {
                if (factory.IsClosed)
                {
                    messagingFactoryRepository.Remove(machine);
                }
                else
                {
                    return factory;
                }
            }

            MessagingFactory newFactory = CreateMessagingFactory(machine);

            messagingFactoryRepository[machine] = newFactory;
            return newFactory;
        }

        public static void CloseMessagingFactory(ASBMachineItem machine)
        {
            if (messagingFactoryRepository.TryGetValue(machine, out var factory))
            {
                // The entry is removed before Close, so the next GetMessagingFactory builds a new
                // factory even if Close throws; any exception from Close is swallowed.
                messagingFactoryRepository.Remove(machine);
                try
                {
                    factory.Close();
                }
                catch
                {
                }
            }
        }

        public static NamespaceManager GetNamespaceManager(ASBMachineItem machine)
        {
            // Unlike messaging factories, a cached manager is returned without any closed check.
            if (!namespaceManagers.TryGetValue(machine, out var manager))
            {
                manager = CreateNamespaceManager(machine);
                namespaceManagers[machine] = manager;
            }
            return manager;
        }

        /// <summary>
        /// Public, so callers can also get an uncached manager; GetNamespaceManager uses it to fill
        /// its cache.
        /// </summary>
        public static NamespaceManager CreateNamespaceManager(ASBMachineItem machine)
        {
            if (machine.ConnectionType == ASBConnectionType.ConnectionString)
            {
                // The same connection string supplies both the endpoint list and the shared access
                // key token provider.
                var connectionString = machine.ConnectionStringWithTransportType;
                var connectionStringBuilder = new ServiceBusConnectionStringBuilder(connectionString);
                var tokenProvider = ASBTokenProvider.CreateSharedAccessKeyTokenProvider(connectionString);
                return new NamespaceManager(connectionStringBuilder.Endpoints, tokenProvider);
            }

            // Blocks the calling thread until the asynchronous AAD token provider creation
            // completes.
            var asbTokenProvider = ASBTokenProvider.CreateAADTokenProvider(machine.Namespace, machine.Username, machine.TenantId)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            return new NamespaceManager(machine.NamespaceWithPrefix, asbTokenProvider.TokenProvider);
        }

        private static MessagingFactory CreateMessagingFactory(ASBMachineItem machine)
        {
            if (machine.ConnectionType == ASBConnectionType.ConnectionString)
            {
                var connectionString = machine.ConnectionStringWithTransportType;
                var connectionStringBuilder = new ServiceBusConnectionStringBuilder(connectionString);
                var tokenProvider = ASBTokenProvider.CreateSharedAccessKeyTokenProvider(connectionString);
                // On this path the transport type comes from the connection string itself, as
                // parsed by the builder.
                MessagingFactorySettings settings = new MessagingFactorySettings { TokenProvider = tokenProvider, TransportType = connectionStringBuilder.TransportType };
                return MessagingFactory.Create(connectionStringBuilder.Endpoints, settings);
            }

            var asbTokenProvider = ASBTokenProvider.CreateAADTokenProvider(machine.Namespace, machine.Username, machine.TenantId)
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            // Without a connection string, the transport comes from the machine setting:
            // NetMessaging when it is set so, and Amqp for any other value.
            MessagingFactorySettings messagingFactorySettings = new MessagingFactorySettings
            {
                TokenProvider = asbTokenProvider.TokenProvider,
                TransportType = machine.TransportType == ASBTransportType.NetMessaging ? TransportType.NetMessaging : TransportType.Amqp
            };
            return MessagingFactory.Create(machine.NamespaceWithPrefix, messagingFactorySettings);
        }

        public static bool IsAmqp(ASBDestinationInfo queue)
        {
            // Fetches or creates the cached factory for the destination's machine, so this check
            // may open a connection; the answer is that factory's transport.
            MessagingFactory messagingFactory = GetMessagingFactory((ASBMachineItem)queue.Machine!);
            return messagingFactory.GetSettings().TransportType == TransportType.Amqp;
        }
    }
}
