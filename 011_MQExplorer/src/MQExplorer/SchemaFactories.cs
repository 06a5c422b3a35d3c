using System;
using Evbevik.ASB;
using Evbevik.Common;
using Evbevik.GUI.Shared.Schema;
using MessageProxyLib.MQ;
using MQExplorer.Schema;
using MQExplorer.Schema.Specific;

namespace MQExplorer
{
	/// <summary>
	/// The schema exporter and importer of each messaging system. Each system adds its own branch.
	/// </summary>
	public class SchemaFactories : ISchemaFactories
	{
		public BaseSchemaImporter GetSpecificImporter(MessagingSystemType type, MachineItem targetMachine)
		{
			switch (type)
			{
				case MessagingSystemType.AzureSB:
					return new ASBSchemaImporter((ASBMachineItem)targetMachine);
				default:
					throw new NotSupportedException(type + " does not support schema import.");
			}
		}

		public BaseSchemaExporter GetSpecificExporter(MachineItem machine)
		{
			switch (machine)
			{
				case ASBMachineItem asbMachine:
					return new ASBSchemaExporter(asbMachine);
				default:
					throw new NotSupportedException(machine.MessagingSystemType + " does not support schema export.");
			}
		}
	}
}
