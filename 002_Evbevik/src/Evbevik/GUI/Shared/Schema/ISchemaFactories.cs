/*
 * Contract that picks a schema importer by messaging system type and target machine, and an
 * exporter by machine.
 */
using MessageProxyLib.MQ;
using MQExplorer.Schema;
using Evbevik.Common;

namespace Evbevik.GUI.Shared.Schema
{
    public interface ISchemaFactories
    {
        BaseSchemaImporter GetSpecificImporter(MessagingSystemType type, MachineItem targetMachine);

        BaseSchemaExporter GetSpecificExporter(MachineItem machine);
    }
}
