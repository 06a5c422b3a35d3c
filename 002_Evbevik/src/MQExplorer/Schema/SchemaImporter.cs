/*
 * Turns schema JSON, given as a string or as a parsed JObject, into an ImportedSchema. The
 * ImportedSchema pairs a rebuilt MachineItem with the SchemaType read from the document. The
 * importer is chosen from the JSON and the target machine before the type field is read. The
 * importer then rebuilds the machine.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace MQExplorer.Schema
{
    public static class SchemaImporter
    {
        public static ImportedSchema ImportSchema(string jsonString, MachineItem targetMachine)
        {
            // JObject.Parse throws on text that is not a JSON object, before any importer is
            // chosen.
            return ImportSchema(JObject.Parse(jsonString), targetMachine);
        }

        public static ImportedSchema ImportSchema(JObject json, MachineItem targetMachine)
        {
            var importer = BaseSchemaImporter.GetSpecificImporter(json, targetMachine);

            SchemaType schemaType;
            // The catch takes every exception, so a missing field and an unparsable value both
            // surface as the same SchemaComparisonException.
            try
            {
                schemaType = EnumUtil.Parse<SchemaType>(json["SchemaType"]);
            }
            catch
            {
                throw new SchemaComparisonException("SchemaType is not defined in schema json");
            }

            var machine = importer.ImportFromJson(json);

            return new ImportedSchema
            {
                Machine = machine,
                SchemaType = schemaType
            };
        }

        public static bool IsImportAvailable(System.Collections.Generic.IEnumerable<TreeItem> selectedItems)
        {
            // Count() enumerates the whole sequence. Import is offered only when exactly one item
            // is selected, so zero or several items give false.
            if (selectedItems.Count() != 1)
            {
                return false;
            }

            return true;
        }
    }

    public class ImportedSchema
    {
        public MachineItem Machine;
        public SchemaType SchemaType;
    }
}
