/*
 * Writes ActiveMQ queues and topics into "Queues" and "Topics" arrays of the schema JSON. Both
 * arrays are written even when empty. A whole-machine export reads the lists held by the loaded
 * machine captured at construction. A selection export flattens queue groups and single queues
 * into one list. Both paths build each entry with the inherited ExportQueue. The work is
 * synchronous, and the Task results are already completed.
 */
using Evbevik.ActiveMQ.Internal;
using Evbevik.ActiveMQ.Projects;
using Evbevik.Common;
using MQExplorer.Schema;
using MQExplorer.Utils;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MQExplorer.Schema.Specific
{
    public class AMQSchemaExporter : BaseSchemaExporter
    {
        private readonly AMQLoadedMachine loadedMachine;

        public AMQSchemaExporter(AMQMachineItem machine)
        {
            loadedMachine = machine.AMQLoadedMachine;
        }

        public override Task ExportMachineToJsonAsync(JObject json, IWorker worker)
        {
            ExportQueues(json, loadedMachine.Queues);
            ExportTopics(json, loadedMachine.Topics);

            return Task.CompletedTask;
        }

        private void ExportQueues(JObject json, IEnumerable<AMQQueueDataInfo> queues)
        {
            var queuesJArray = new JArray();
            json["Queues"] = queuesJArray;

            foreach (var queue in queues)
            {
                // The second argument is null for both queues and topics.
                var jsonQueue = ExportQueue(queue, null);
                queuesJArray.Add(jsonQueue);
            }
        }

        private void ExportTopics(JObject json, IEnumerable<AMQTopicDataInfo> topics)
        {
            var queuesJArray = new JArray();
            json["Topics"] = queuesJArray;

            foreach (var topic in topics)
            {
                var jsonTopic = ExportQueue(topic, null);
                queuesJArray.Add(jsonTopic);
            }
        }

        public override async Task<SchemaType> ExportSelectedItemsToJsonAsync(JObject json, List<TreeItem> treeItems, IWorker worker)
        {
            var itemsForExport = new List<QueueDataInfo>();
            foreach (var treeItem in treeItems)
            {
                // Two separate checks rather than else-if. Items that are neither a queue group
                // nor a queue are skipped.
                if (treeItem.ItemType == TreeItemType.QueueGroup)
                {
                    itemsForExport.AddRange(treeItem.GetChildQueuesWithoutSubqueues());
                }

                if (treeItem.IsQueue)
                {
                    itemsForExport.Add(treeItem.Queue);
                }
            }

            return await ExportQueuesToJsonAsync(json, itemsForExport, worker);
        }

        public override bool IsExportAvailable(QueueType queueType)
        {
            return queueType == QueueType.AMQQueue || queueType == QueueType.AMQTopic;
        }

        public override Task<SchemaType> ExportQueuesToJsonAsync(JObject json, IEnumerable<QueueDataInfo> queues, IWorker worker)
        {
            // OfType drops queues of other systems, so they appear in neither array.
            var amqQueues = queues.OfType<AMQQueueDataInfo>();
            var amqTopics = queues.OfType<AMQTopicDataInfo>();

            ExportQueues(json, amqQueues);
            ExportTopics(json, amqTopics);

            // The emptiness of topics is tested first, so a call with no queues and no topics
            // reports Queues. For example, three queues and no topics give Queues, two topics and
            // no queues give Topics, and both together give Machine.
            if (amqTopics.Count() == 0)
            {
                return Task.FromResult(SchemaType.Queues);
            }
            else if (amqQueues.Count() == 0)
            {
                return Task.FromResult(SchemaType.Topics);
            }
            else
            {
                return Task.FromResult(SchemaType.Machine);
            }
        }
    }
}
