/*
 * Builds a JSON schema document for a machine or for some of its items. A machine-specific
 * exporter from the shared factories repository fills in the content, and a header carrying the
 * resulting SchemaType is added. For a tree selection, the first item decides the path: a machine
 * node exports the whole machine, and anything else lets the exporter report which schema type it
 * produced. Policy and binding exports build an RMQSchemaExporter directly instead.
 * IsExportAvailable gathers the queue types behind a selection and asks the exporter whether it
 * supports each one.
 */
using Evbevik.Common;
using Evbevik.RabbitMQ.Projects;
using Evbevik.RabbitMQ.Services;
using EasyNetQ.Management.Client.Model;
using MQExplorer.Schema.Specific;
using MQExplorer.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MQExplorer.Schema
{
    public class SchemaExporter
    {
        public async Task<JObject> ExportToJsonAsync(MachineItem machine, List<TreeItem> treeItems, IWorker worker)
        {
            var json = new JObject();
            // An empty selection returns an empty object with no header, and no exporter is looked
            // up.
            if (treeItems.Count == 0)
            {
                return json;
            }

            BaseSchemaExporter exporter = Evbevik.GUI.Shared.Schema.SchemaFactoriesRepository.Instance.GetSpecificExporter(machine);
            // Only the first selected item is inspected. If it is the machine node, the whole
            // machine is exported and any further selected items are ignored. The header can be
            // set first because the type is already known to be Machine.
            if (treeItems[0].ItemType == TreeItemType.Machine)
            {
                exporter.SetHeader(json, machine, SchemaType.Machine);
                await exporter.ExportMachineToJsonAsync(json, worker);
            }
            else
            {
                // Here the schema type is known only after the export runs, so the header is
                // written afterwards from the value the exporter returns.
                var exportedSchemaType = await exporter.ExportSelectedItemsToJsonAsync(json, treeItems, worker);
                exporter.SetHeader(json, machine, exportedSchemaType);
            }

            return json;
        }

        public async Task<JObject> ExportToJsonAsync(MachineItem machine, IEnumerable<QueueDataInfo> queues, IWorker worker)
        {
            var json = new JObject();

            BaseSchemaExporter exporter = Evbevik.GUI.Shared.Schema.SchemaFactoriesRepository.Instance.GetSpecificExporter(machine);
            var exportedSchemaType = await exporter.ExportQueuesToJsonAsync(json, queues, worker);

            exporter.SetHeader(json, machine, exportedSchemaType);

            return json;
        }

        public JObject ExportPoliciesToJson(RMQMachineItem machine, RawPolicy[] policies, PolicyType policyType)
        {
            var json = new JObject();
            // These two exports always use the RabbitMQ exporter, which is why they take an
            // RMQMachineItem rather than going through the factories repository.
            var exporter = new RMQSchemaExporter(machine);

            exporter.SetHeader(json, machine, SchemaType.Policies);
            exporter.ExportPolicies(json, policies, policyType);

            return json;
        }

        public JObject ExportBindingsToJson(RMQMachineItem machine, RMQBinding[] bindings, QueueDataInfo exportedFrom)
        {
            var json = new JObject();
            var exporter = new RMQSchemaExporter(machine);

            exporter.SetHeader(json, machine, SchemaType.Bindings);
            exporter.ExportBindings(json, bindings, exportedFrom);

            return json;
        }

        public static bool IsExportAvailable(MachineItem machine, IEnumerable<TreeItem> selectedItems)
        {
            BaseSchemaExporter exporter = Evbevik.GUI.Shared.Schema.SchemaFactoriesRepository.Instance.GetSpecificExporter(machine);

            // The set removes duplicates, so ten selected queues of one type cause a single
            // support check.
            HashSet<QueueType> queueTypes = new HashSet<QueueType>();
            foreach (var selectedItem in selectedItems)
            {
                // The checks run in this order, so a queue group contributes its own QueueType,
                // not the types of its children. Items that match no branch add nothing.
                if (selectedItem.ItemType == TreeItemType.QueueGroup)
                {
                    queueTypes.Add(selectedItem.QueueType);
                }
                else if (selectedItem.IsQueue)
                {
                    queueTypes.Add(selectedItem.Queue.QueueType);
                }
                else if (selectedItem.ItemType == TreeItemType.RMQVhost)
                {
                    var childQueues = selectedItem.GetChildQueuesWithoutSubqueues();
                    foreach (var queueType in childQueues.Select(q => q.QueueType))
                    {
                        queueTypes.Add(queueType);
                    }
                }
            }

            // All over an empty set is true. A selection with no queue-bearing items, such as only
            // a policy group, therefore reports export as available.
            return queueTypes.All(queueType => exporter.IsExportAvailable(queueType));
        }

        public static bool IsExportAvailable(MachineItem machine, QueueType queueType)
        {
            BaseSchemaExporter exporter = Evbevik.GUI.Shared.Schema.SchemaFactoriesRepository.Instance.GetSpecificExporter(machine);

            return exporter.IsExportAvailable(queueType);
        }
    }
}
