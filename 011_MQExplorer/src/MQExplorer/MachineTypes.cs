using System;
using System.Collections.Generic;
using Evbevik.ActiveMQ.Projects;

namespace MQExplorer
{
	/// <summary>
	/// The machine class of each messaging system, by the name add-machine takes.
	/// </summary>
	public static class MachineTypes
	{
		public static readonly Dictionary<string, Type> BySystem = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
		{
			["MSMQ"] = typeof(Evbevik.MSMQ.Projects.MSMQMachineItem),
			["RabbitMQ"] = typeof(Evbevik.RabbitMQ.Projects.RMQMachineItem),
			["ActiveMQ"] = typeof(AMQMachineItem),
			["Kafka"] = typeof(Evbevik.Kafka.KafMachineItem),
			["ServiceBus"] = typeof(Evbevik.ASB.ASBMachineItem),
		};
	}
}
