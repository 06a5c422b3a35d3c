using System;
using Evbevik.ASB;
using Evbevik.ActiveMQ.Projects;
using Evbevik.Common;
using Evbevik.GUI.Shared.Schema;
using MessageProxyLib.MQ;
using MQExplorer.Schema;
using MQExplorer.Schema.Specific;

namespace MQExplorer
{
	/// <summary>
	/// The schema exporter and importer of each messaging system. Each system adds its own
	/// branch; a system without a branch has no schema export or import.
	/// </summary>
	public class SchemaFactories : ISchemaFactories
	{
		public BaseSchemaImporter GetSpecificImporter(MessagingSystemType type, MachineItem targetMachine)
		{
			switch (type)
			{
				case MessagingSystemType.AzureSB:
					return new ASBSchemaImporter((ASBMachineItem)targetMachine);
				case MessagingSystemType.ActiveMQ:
					return new AMQSchemaImporter();
				case MessagingSystemType.RabbitMQ:
					return new RMQSchemaImporter();
				default:
					throw new NotSupportedException(type + " has no schema import.");
			}
		}

		public BaseSchemaExporter GetSpecificExporter(MachineItem machine)
		{
			switch (machine)
			{
				case ASBMachineItem asbMachine:
					return new ASBSchemaExporter(asbMachine);
				case AMQMachineItem amq:
					return new AMQSchemaExporter(amq);
				case Evbevik.RabbitMQ.Projects.RMQMachineItem rmq:
					return new RMQSchemaExporter(rmq);
				default:
					throw new NotSupportedException(machine.MessagingSystemType + " has no schema export.");
			}
		}
	}
}
