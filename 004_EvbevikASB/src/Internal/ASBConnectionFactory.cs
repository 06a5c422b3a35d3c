/*
 * Builds Azure Service Bus management and messaging clients for one machine entry, with
 * credentials chosen by the connection type. With a connection string, the endpoints are parsed
 * from that string and a shared access key token provider is built from it. Otherwise an AAD token
 * provider is built from the namespace, username and tenant and used with the prefixed namespace.
 * Both factory methods branch the same way.
 */
using Evbevik.ASB.Services;
using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;

namespace Evbevik.ASB.Internal
{
	public static class ASBConnectionFactory
	{
		public static NamespaceManager CreateNamespaceManager(ASBMachineItem machine)
		{
			TokenProvider tokenProvider;

			// Only the ConnectionString type takes this path; every other connection type falls
			// through to AAD.
			if (machine.ConnectionType == AsbConnectionType.ConnectionString)
			{
				var serviceBusConnectionString = new ServiceBusConnectionStringBuilder(machine.ConnectionString);
				tokenProvider = ASBTokenProvider.CreateSharedAccessKeyTokenProvider(machine.ConnectionString);

				return new NamespaceManager(
					serviceBusConnectionString.Endpoints,
					tokenProvider
				);
			}

			// Here the address is NamespaceWithPrefix, not endpoints parsed from a connection
			// string.
			var aadTokenProvider = ASBTokenProvider.CreateAADTokenProvider(machine.Namespace, machine.Username, machine.TenantId);

			return new NamespaceManager(
				machine.NamespaceWithPrefix,
				aadTokenProvider.TokenProvider
			);
		}

		public static MessagingFactory CreateMessagingFactory(ASBMachineItem machine)
		{
			TokenProvider tokenProvider;

			if (machine.ConnectionType == AsbConnectionType.ConnectionString)
			{
				var serviceBusConnectionString = new ServiceBusConnectionStringBuilder(machine.ConnectionString);
				// Same credential choice as CreateNamespaceManager, so the two clients for one
				// machine authenticate alike.
				tokenProvider = ASBTokenProvider.CreateSharedAccessKeyTokenProvider(machine.ConnectionString);

				return MessagingFactory.Create(
					serviceBusConnectionString.Endpoints,
					tokenProvider
				);
			}

			var aadTokenProvider = ASBTokenProvider.CreateAADTokenProvider(machine.Namespace, machine.Username, machine.TenantId);

			return MessagingFactory.Create(
				machine.NamespaceWithPrefix,
				aadTokenProvider.TokenProvider
			);
		}
	}
}
