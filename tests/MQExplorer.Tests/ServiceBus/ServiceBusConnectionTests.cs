using Evbevik.ASB;
using Evbevik.ASB.Internal;
using Xunit;

namespace MQExplorer.Tests.ServiceBus
{
	/// <summary>
	/// The connection string parsers the machine relies on.
	/// </summary>
	public class ServiceBusConnectionTests
	{
		const string Plain = "Endpoint=sb://myns.servicebus.windows.net/;SharedAccessKeyName=Root;SharedAccessKey=ab==;";

		[Fact]
		public void MachineNameIsTheNamespaceOfEitherConnectionStringForm()
		{
			var machine = new ASBMachineItem { ConnectionType = ASBConnectionType.ConnectionString, ConnectionString = Plain };
			machine.CalculateMachineName();
			Assert.Equal("myns", machine.MachineName);
			machine.ConnectionString = "amqps://Root:ab%3D%3D@other.servicebus.windows.net:5671";
			machine.CalculateMachineName();
			Assert.Equal("other", machine.MachineName);
		}

		[Fact]
		public void ParsersKeepKeysIntactAndRefuseIncompleteUris()
		{
			var parts = ASBConnectionStringParser.GetConnectionStringParts(Plain);
			Assert.Equal("ab==", parts["sharedaccesskey"]);
			Assert.False(parts.ContainsKey(""));
			Assert.Null(ASBAMQPConnectionStringParser.Parse("amqps://Root:key@myns.servicebus.windows.net"));
			Assert.Null(ASBAMQPConnectionStringParser.Parse("amqps://myns.servicebus.windows.net:5671"));
			var machine = new ASBMachineItem { ConnectionString = Plain, TransportType = ASBTransportType.Amqp };
			Assert.EndsWith("sharedaccesskey=ab==;transporttype=Amqp", machine.ConnectionStringWithTransportType);
			Assert.Null(new ASBMachineItem { ConnectionString = Plain }.SingleEntityPath);
			Assert.Equal("q1", new ASBMachineItem { ConnectionString = Plain + "EntityPath=q1" }.SingleEntityPath);
		}
	}
}
