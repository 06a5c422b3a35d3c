/*
 * Rebuilds an ActiveMQ machine from schema JSON and, during a comparison, creates missing queues
 * and topics on the target broker. Each array entry contributes only its Name. The importedMachine
 * field is created with the instance and shared by ImportFromJson, SetMachineName and every
 * imported queue, so one instance serves one import. Updates are not supported: UpdateObjectAsync
 * always throws, and GetDifferences returns null for every pair. The preparation and loading hooks
 * do nothing. Topics whose names start with "ActiveMQ.Advisory." may be excluded from the
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Evbevik.ActiveMQ.Projects;
using Evbevik.Common;
using Evbevik.Common.Services;

using Evbevik.ActiveMQ.Internal;
using MQExplorer.Schema;
using MQExplorer.Utils;

namespace MQExplorer.Schema.Specific
{
    public class AMQSchemaImporter : BaseSchemaImporter
    {
        /// <summary>
        /// Every imported queue and topic is constructed with this instance as its machine, and
        /// SetMachineName renames it.
        /// </summary>
        private AMQMachineItem importedMachine = new AMQMachineItem();
        /// <summary>
        /// Created on the first CreateObjectAsync call from that call's target and reused
        /// afterwards. Later calls keep using the first proxy even if they pass a different
        /// machine.
        /// </summary>
        private AMQBrokerProxy queueService;

        public override MachineItem ImportFromJson(JObject json)
        {
            AMQLoadedMachine loadedMachine = new AMQLoadedMachine();

            loadedMachine.Queues = ImportQueues(GetArray(json, "Queues"));
            loadedMachine.Topics = ImportTopics(GetArray(json, "Topics"));

            // The same importedMachine object is returned on every call, with its loaded data
            // replaced.
            importedMachine.LoadedMachine = loadedMachine;

            return importedMachine;
        }

        private List<AMQQueueDataInfo> ImportQueues(JArray json)
        {
            List<AMQQueueDataInfo> queues = new List<AMQQueueDataInfo>();
            // A null array yields an empty list, so a schema lacking "Queues" or "Topics" imports
            // as having none.
            if (json != null)
                foreach (var jsonQueue in json)
                {
                    queues.Add(CreateQueueFromJSON(jsonQueue, importedMachine));
                }
            return queues;
        }

        private AMQQueueDataInfo CreateQueueFromJSON(JToken json, MachineItem machine)
        {
            return new AMQQueueDataInfo(GetString(json, "Name"), machine);
        }

        private List<AMQTopicDataInfo> ImportTopics(JArray json)
        {
            List<AMQTopicDataInfo> queues = new List<AMQTopicDataInfo>();
            if (json != null)
                foreach (var jsonQueue in json)
                {
                    queues.Add(CreateTopicFromJSON(jsonQueue, importedMachine));
                }
            return queues;
        }

        private AMQTopicDataInfo CreateTopicFromJSON(JToken json, MachineItem machine)
        {
            return new AMQTopicDataInfo(GetString(json, "Name"), machine);
        }

        public override Task CreateObjectAsync(MachineItem targetMachine, TreeItem treeItem, IWorker worker)
        {
            // Only queue items can be created. Groups and other node kinds throw.
            if (!treeItem.IsQueue)
            {
                throw new SchemaComparisonException(
                    string.Format("Invalid type to be created: {0} - {1}", treeItem.TreeLabel, treeItem.ItemType));
            }

            if (queueService == null)
            {
                queueService = new AMQBrokerProxy((AMQMachineItem)targetMachine);
            }

            // Progress is reported before the broker call, so a failing creation has already
            // announced its label.
            worker.ReportProgress("Creating: " + treeItem.TreeLabel);

            var queue = treeItem.Queue;

            switch (queue.QueueType)
            {
                case QueueType.AMQQueue:
                    queueService.CreateQueue(queue.QueueName);
                    break;
                case QueueType.AMQTopic:
                    queueService.CreateTopic(queue.QueueName);
                    break;
                // Only AMQQueue and AMQTopic are supported. Any other queue type throws with the
                // same message as a non-queue item.
                default:
                    throw new SchemaComparisonException(
                        string.Format("Invalid type to be created: {0} - {1}", treeItem.TreeLabel, treeItem.ItemType));
            }

            return Task.CompletedTask;
        }

        public override void RenameQueue(QueueDataInfo queue, string newName)
        {
            // Changes only the in-memory name. Nothing on a broker is renamed.
            queue.QueueName = newName;
        }

        public override Task UpdateObjectAsync(MachineItem targetMachine, SchemaChange change, IWorker worker)
        {
            var importedItem = change.Item;
            // Every update request throws, naming the item's label and type.
            throw new SchemaComparisonException(string.Format(
                "Invalid type to be updated: {0} - {1}", importedItem.TreeLabel, importedItem.ItemType));
        }

        public override SchemaChange GetDifferences(TreeItem importedItem, TreeItem currentItem)
        {
            return null;
        }

        public override void SetMachineName(string name)
        {
            importedMachine.MachineName = name;
        }

        public override void PrepareImportedItemsToWorkOnTarget(ComparedTreeItem comparisonRoot, TreeItem targetRootItem, QueueDataInfo additionalTargetQueue)
        {
            // do nothing
        }

        public override Task LoadMissingDataAsync(IBrokerService machineService, MachineItem machine, TreeItem startComparingFromThisItem, IWorker worker)
        {
            return Task.CompletedTask;
        }

        public override string TextThatCanBeExcluded()
        {
            return "Advisory topics";
        }

        public override bool CanItemBeExcluded(TreeItem importedItem)
        {
            // The cast assumes any AMQTopic item holds an AMQTopicDataInfo. A null item yields
            // false.
            return importedItem != null
                && importedItem.QueueType == QueueType.AMQTopic
                && ((AMQTopicDataInfo)importedItem.Queue).QueueName.StartsWith("ActiveMQ.Advisory.");
        }

        public override void PrepareImportedItemsBeforeCompare(TreeItem importedRoot, TreeItem targetTreeItem, QueueDataInfo additionalTargetQueue)
        {
            // do nothing
        }
    }
}
