/*
 * Rebuilds a RabbitMQ broker schema from exported JSON and applies chosen schema differences to a
 * live broker. ImportFromJson walks the vhosts and, within each one, its queues, exchanges,
 * bindings, and user and operator policies. It attaches them all to one RMQMachineItem held in a
 * field that each created queue and exchange refers to. During comparison, GetDifferences picks
 * the fields to compare for each kind of item, and the Prepare methods retarget imported items
 * onto the chosen vhost, policy kind or queue. CreateObjectAsync and UpdateObjectAsync resolve an
 * RMQBrokerService on their first call and reuse it afterwards.
 */
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.Services;
using Evbevik.GUI.Shared.Utils;
using Evbevik.RabbitMQ;
using Evbevik.RabbitMQ.Projects;
using Evbevik.RabbitMQ.Services;
using EasyNetQ.Management.Client.Model;
using MQExplorer.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MQExplorer.Schema.Specific
{
    public class RMQSchemaImporter : BaseSchemaImporter
    {
        /// <summary>
        /// Resolved from the target machine on the first CreateObjectAsync or UpdateObjectAsync
        /// call and reused by every later call.
        /// </summary>
        private RMQBrokerService service;
        /// <summary>
        /// One machine per importer: ImportFromJson returns it, queues and exchanges reference it,
        /// and SetMachineName renames it; calling ImportFromJson again replaces its LoadedMachine.
        /// </summary>
        private RMQMachineItem importedMachine = new RMQMachineItem();

        public override MachineItem ImportFromJson(JObject json)
        {
            RMQLoadedMachine loadedMachine = new RMQLoadedMachine();

            // When GetArray returns null for Vhosts, the result is a machine with no loaded vhosts
            // rather than an error.
            JArray vhosts = GetArray(json, "Vhosts");
            if (vhosts != null)
            {
                foreach (JToken vhostJson in vhosts)
                {
                    ImportVhost(vhostJson, loadedMachine);
                }
            }
            ((MachineItem)importedMachine).LoadedMachine = loadedMachine;
            return importedMachine;
        }

        private void ImportVhost(JToken json, RMQLoadedMachine loadedMachine)
        {
            RMQVhost vhost = new RMQVhost();
            // Vhost-level properties are read using the vhost field list that RMQSchemaExporter
            // defines.
            ImportProperties(json, vhost, RMQSchemaExporter.VhostFields);

            RMQLoadedVHost loadedVhost = new RMQLoadedVHost(vhost);
            // Each vhost gets one binding repository that starts empty and is shared by all of its
            // queues and exchanges.
            RMQBindingRepository bindingRepository = new RMQBindingRepository(new List<RMQBinding>());

            // Queues and exchanges are built before bindings, and each array that GetArray returns
            // as null is skipped.
            ImportQueues(GetArray(json, "Queues"), loadedVhost, bindingRepository);
            ImportExchanges(GetArray(json, "Exchanges"), loadedVhost, bindingRepository);
            ImportBindings(GetArray(json, "Bindings"), loadedVhost, bindingRepository);

            loadedVhost.Vhost.UserPolicies = ImportPolicies(GetArray(json, "UserPolicies"), loadedVhost);
            loadedVhost.Vhost.OperatorPolicies = ImportPolicies(GetArray(json, "OperatorPolicies"), loadedVhost);
            // Marked as having operator policies even when that array was absent, in which case
            // OperatorPolicies is an empty array.
            loadedVhost.Vhost.HasOperatorPolicies = true;

            loadedMachine.LoadedVhosts.Add(loadedVhost);
        }

        private void ImportQueues(JArray json, RMQLoadedVHost vhost, RMQBindingRepository bindingRepository)
        {
            if (json != null)
            {
                foreach (JToken queueJson in json)
                {
                    RMQQueueDataInfo queue = CreateQueueFromJson(queueJson, vhost.Vhost, bindingRepository);
                    vhost.Queues.Add(queue);
                }
            }
        }

        private void ImportExchanges(JArray json, RMQLoadedVHost vhost, RMQBindingRepository bindingRepository)
        {
            if (json != null)
            {
                foreach (JToken exchangeJson in json)
                {
                    RMQExchangeDataInfo exchange = CreateExchangeFromJson(exchangeJson, vhost.Vhost, bindingRepository);
                    vhost.Exchanges.Add(exchange);
                }
            }
        }

        private void ImportBindings(JArray json, RMQLoadedVHost vhost, RMQBindingRepository bindingRepository)
        {
            if (json != null)
            {
                foreach (JToken bindingJson in json)
                {
                    // Bindings receive only the vhost name, not the RMQVhost object that queues
                    // and exchanges get.
                    RMQBinding binding = CreateBindingFromJson(bindingJson, vhost.Vhost.Name);
                    vhost.Bindings.Add(binding);
                }
            }
        }

        private RawPolicy[] ImportPolicies(JArray json, RMQLoadedVHost vhost)
        {
            List<RawPolicy> policies = new List<RawPolicy>();

            if (json != null)
            {
                foreach (JToken policyJson in json)
                {
                    RawPolicy policy = CreatePolicyFromJson(policyJson);
                    // Each policy is stamped with its containing vhost's name, replacing whatever
                    // ImportProperties may have set.
                    policy.Vhost = vhost.Vhost.Name;
                    policies.Add(policy);
                }
            }
            return policies.ToArray();
        }

        private RMQQueueDataInfo CreateQueueFromJson(JToken json, RMQVhost vhost, RMQBindingRepository bindingRepository)
        {
            string queueName = GetString(json, "Name");
            // The name is read before the other properties; the subtype is always None, and the
            // queue points at importedMachine and at the vhost's shared binding repository.
            RMQQueueDataInfo queue = new RMQQueueDataInfo(queueName, vhost, RMQQueueSubtype.None, importedMachine, bindingRepository);
            ImportProperties(json, queue, RMQSchemaExporter.QueueFields);

            ImportArguments(json, queue);
            return queue;
        }

        private RMQExchangeDataInfo CreateExchangeFromJson(JToken json, RMQVhost vhost, RMQBindingRepository bindingRepository)
        {
            string exchangeName = GetString(json, "Name");
            // The "Type" value is parsed into RMQExchangeType, and every exchange is created with
            // QueueType.Exchange.
            RMQExchangeType exchangeType = EnumUtil.Parse<RMQExchangeType>(json["Type"]);

            RMQExchangeDataInfo exchange = new RMQExchangeDataInfo(exchangeName, vhost, importedMachine, exchangeType, QueueType.Exchange, bindingRepository);
            ImportProperties(json, exchange, RMQSchemaExporter.ExchangeFields);
            ImportArguments(json, exchange);
            return exchange;
        }

        private RMQBinding CreateBindingFromJson(JToken json, string vhost)
        {
            RMQBinding binding = new RMQBinding { Vhost = vhost };
            ImportProperties(json, binding, RMQSchemaExporter.BindingFields);
            binding.Arguments = GetInputArguments(json);

            // ExportedFrom and its type are read only when ExportedFromType is present; otherwise
            // both keep their defaults.
            var exportedFromTypeJsonValue = json["ExportedFromType"];
            if (exportedFromTypeJsonValue != null)
            {
                binding.ExportedFrom = (string)json["ExportedFrom"];
                binding.ExportedFromType = EnumUtil.Parse<RMQDestinationType>(exportedFromTypeJsonValue);
            }
            return binding;
        }

        private RawPolicy CreatePolicyFromJson(JToken json)
        {
            RawPolicy policy = new RawPolicy();
            ImportProperties(json, policy, RMQSchemaExporter.PolicyFields);
            // A policy's definition is stored under the "Arguments" key, the same key that
            // bindings use for their arguments.
            policy.Definition = GetInputArguments(json);
            return policy;
        }

        private void ImportArguments(JToken json, RMQBaseQueueDataInfo queue)
        {
            // The as-cast yields null when Arguments is missing or is not an object, which leaves
            // the queue's existing Arguments untouched.
            JObject arguments = json["Arguments"] as JObject;
            if (arguments != null)
            {
                queue.Arguments = arguments.ToObject<SerializableDictionary<string, object>>();
            }
        }

        private InputArguments GetInputArguments(JToken json)
        {
            // Unlike ImportArguments, a missing or non-object Arguments yields an empty
            // InputArguments rather than null.
            JObject arguments = json["Arguments"] as JObject;
            if (arguments != null)
            {
                return arguments.ToObject<InputArguments>();
            }
            return new InputArguments();
        }

        public override Task CreateObjectAsync(MachineItem targetMachine, TreeItem treeItem, IWorker worker)
        {
            if (service == null)
            {
                service = (RMQBrokerService)ServiceFactoryRepository.Instance.GetBrokerService(targetMachine);
            }

            // Each supported item kind maps to one broker call; any other kind throws a
            // SchemaComparisonException naming the item's label and type.
            switch (treeItem.ItemType)
            {
                case TreeItemType.Queue:
                    RMQBaseQueueDataInfo queue = (RMQBaseQueueDataInfo)treeItem.Queue;
                    service.CreateQueue(queue);
                    break;
                case TreeItemType.Binding:
                    RMQBinding binding = (RMQBinding)treeItem.Tag;
                    service.CreateBinding(binding);
                    break;
                case TreeItemType.SpecificPolicyUser:
                    RawPolicy userPolicy = (RawPolicy)treeItem.Tag;
                    // User and operator policies both go through CreateUpdatePolicy and differ
                    // only in the PolicyType passed.
                    service.CreateUpdatePolicy(userPolicy, PolicyType.User);
                    break;
                case TreeItemType.SpecificPolicyOperator:
                    RawPolicy opPolicy = (RawPolicy)treeItem.Tag;
                    service.CreateUpdatePolicy(opPolicy, PolicyType.Operator);
                    break;
                case TreeItemType.VHOST:
                    RMQVhost vhost = SpecificTreeItem.GetRMQVhost(treeItem);
                    service.CreateVhost(vhost);
                    break;
                default:
                    throw new SchemaComparisonException(string.Format("Invalid type to be created: {0} - {1}", treeItem.TreeLabel, treeItem.ItemType));
            }
            // Nothing is awaited; a completed task is returned once the broker call returns.
            return Task.CompletedTask;
        }

        public override void RenameQueue(QueueDataInfo queue, string newName)
        {
            // Only the in-memory name changes; no broker call is made.
            queue.QueueName = newName;
        }

        #region Update

        public override Task UpdateObjectAsync(MachineItem targetMachine, SchemaChange change, IWorker worker)
        {
            if (service == null)
            {
                service = (RMQBrokerService)ServiceFactoryRepository.Instance.GetBrokerService(targetMachine);
            }

            TreeItem importedItem = change.Item;

            // Unlike creation, this switch has no queue case, so a queue throws; bindings are sent
            // through CreateBinding, and vhosts go through UpdateVhost.
            switch (importedItem.ItemType)
            {
                case TreeItemType.Binding:
                    RMQBinding binding = (RMQBinding)importedItem.Tag;
                    service.CreateBinding(binding);
                    break;
                case TreeItemType.SpecificPolicyUser:
                    RawPolicy userPolicy = (RawPolicy)importedItem.Tag;
                    service.CreateUpdatePolicy(userPolicy, PolicyType.User);
                    break;
                case TreeItemType.SpecificPolicyOperator:
                    RawPolicy opPolicy = (RawPolicy)importedItem.Tag;
                    service.CreateUpdatePolicy(opPolicy, PolicyType.Operator);
                    break;
                case TreeItemType.VHOST:
                    RMQVhost vhost = SpecificTreeItem.GetRMQVhost(importedItem);
                    service.UpdateVhost(vhost);
                    break;
                default:
                    throw new SchemaComparisonException(string.Format("Invalid type to be created: {0} - {1}", importedItem.TreeLabel, importedItem.ItemType));
            }
            return Task.CompletedTask;
        }

        #endregion

        public override SchemaChange GetDifferences(TreeItem importedItem, TreeItem currentItem)
        {
            if (importedItem != null)
            {
                // Before any field is added, the field list is copied with ToList, so the list
                // obtained from the exporter is never modified.
                List<DisplayableField> fields = RMQSchemaExporter.GetFields(importedItem);
                // Policies and vhosts pass true to CompareFields, while queues, bindings and other
                // items pass false.
                bool propertyOnlyOnTheLeft = false;

                if (importedItem.Queue is RMQBaseQueueDataInfo)
                {
                    fields = fields.ToList();
                    fields.Add(RMQSchemaExporter.ArgumentsField);
                }
                else if (importedItem.Tag is RawPolicy)
                {
                    fields = fields.ToList();
                    fields.Add(RMQSchemaExporter.PolicyDefinitionField);
                    propertyOnlyOnTheLeft = true;
                }
                else if (importedItem.Tag is RMQBinding)
                {
                    fields = fields.ToList();
                    fields.Add(RMQSchemaExporter.BindingArgumentsField);
                    propertyOnlyOnTheLeft = false;
                }
                else if (importedItem.IsRMQVhost)
                {
                    propertyOnlyOnTheLeft = true;
                }
                return SchemaComparer.CompareFields(importedItem, currentItem, fields, propertyOnlyOnTheLeft, null);
            }
            // A null imported item produces no change.
            return null;
        }

        public override void PrepareImportedItemsBeforeCompare(TreeItem importedRoot, TreeItem targetTreeItem, QueueDataInfo additionalTargetQueue)
        {
            // Only for a binding group with an extra target queue: each imported binding is
            // pointed at that queue, and its label is refreshed when ApplyNewTargetQueue reports a
            // change.
            if (importedRoot != null && importedRoot.IsBindingGroup && additionalTargetQueue != null)
            {
                foreach (TreeItem child in importedRoot.GetChildItems())
                {
                    if (child.ItemType == TreeItemType.Binding)
                    {
                        RMQBinding binding = SpecificTreeItem.GetBinding(child);
                        if (binding.ApplyNewTargetQueue(additionalTargetQueue))
                        {
                            child.TreeLabel = binding.SchemaTreeLabel;
                        }
                    }
                }
            }
        }

        public override void PrepareImportedItemsToWorkOnTarget(ComparedTreeItem comparisonItem, TreeItem targetRootItem, QueueDataInfo additionalTargetQueue)
        {
            // Menu roots skip the vhost step entirely.
            if (targetRootItem.ItemType != TreeItemType.Menu)
            {
                RMQVhost parentVhost = SpecificTreeItem.FindParentVhost(targetRootItem);
                // Without a parent vhost (the machine is the target) each item keeps its own
                // vhost, and a missing vhost is created before its items.
                if (parentVhost != null)
                    ApplyVhost(comparisonItem, parentVhost.Vhost);
            }

            if (targetRootItem.IsSpecificPolicyGroup)
            {
                // Imported policies are retyped to match the target folder: the user folder gives
                // user policies, and any other policy group gives operator policies.
                TreeItemType defaultType = targetRootItem.ItemType == TreeItemType.SpecificPolicyFolderUser ? TreeItemType.SpecificPolicyUser : TreeItemType.SpecificPolicyOperator;
                ApplyPolicyType(comparisonItem, defaultType);
            }
            else if (targetRootItem.IsBindingGroup && additionalTargetQueue != null)
            {
                // ToArray takes a snapshot, so removing items from ChildItems inside the loop does
                // not break the enumeration.
                foreach (ComparedTreeItem bindingItem in comparisonItem.ChildItems.ToArray())
                {
                    // Only items whose target-side binding exists are checked, and target bindings
                    // that do not involve the extra queue are dropped from the comparison.
                    if (bindingItem.CurrentItem != null && bindingItem.CurrentItem.ItemType == TreeItemType.Binding)
                    {
                        RMQBinding binding = (RMQBinding)bindingItem.CurrentItem.Tag;
                        if (!binding.IsQueueIncludedInBinding(additionalTargetQueue))
                        {
                            comparisonItem.ChildItems.Remove(bindingItem);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Recursively rewrites the vhost on the imported item and its descendants; a node with no
        /// imported side stops the descent, so its children are not visited.
        /// </summary>
        private void ApplyVhost(ComparedTreeItem comparisonItem, Vhost vhost)
        {
            TreeItem importedItem = comparisonItem.ImportedItem;
            if (importedItem != null)
            {
                switch (importedItem.ItemType)
                {
                    case TreeItemType.Queue:
                        RMQBaseQueueDataInfo queue = (RMQBaseQueueDataInfo)importedItem.Queue;
                        // Both the queue's vhost object and its VHostName string are updated so
                        // that the two stay in agreement.
                        queue.Vhost.Vhost = vhost;
                        queue.VHostName = vhost.Name;
                        break;

                    case TreeItemType.Binding:
                        RMQBinding binding = (RMQBinding)importedItem.Tag;
                        binding.Vhost = vhost.Name;
                        break;

                    case TreeItemType.SpecificPolicyUser:
                    case TreeItemType.SpecificPolicyOperator:
                        // The as-cast skips a policy node whose Tag is not a RawPolicy instead of
                        // throwing.
                        RawPolicy policy = importedItem.Tag as RawPolicy;
                        if (policy != null)
                        {
                            policy.Vhost = vhost.Name;
                        }
                        break;
                }

                if (comparisonItem.ChildItems != null)
                {
                    foreach (ComparedTreeItem child in comparisonItem.ChildItems)
                    {
                        ApplyVhost(child, vhost);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same recursion as ApplyVhost but retypes only policy items; other nodes are
        /// passed through to reach their children.
        /// </summary>
        private void ApplyPolicyType(ComparedTreeItem comparisonItem, TreeItemType targetItemType)
        {
            TreeItem importedItem = comparisonItem.ImportedItem;
            if (importedItem != null)
            {
                if (importedItem.IsSpecificPolicy)
                {
                    importedItem.ItemType = targetItemType;
                }

                if (comparisonItem.ChildItems != null)
                {
                    foreach (ComparedTreeItem child in comparisonItem.ChildItems)
                    {
                        ApplyPolicyType(child, targetItemType);
                    }
                }
            }
        }

        public override void SetMachineName(string name)
        {
            ((MachineItem)importedMachine).MachineName = name;
        }

        /// <summary>
        /// RabbitMQ imports load everything up front but the vhost limits, which the exporter
        /// loads for the schema; they are loaded here so that they compare.
        /// </summary>
        public override Task LoadMissingDataAsync(IBrokerService machineService, MachineItem machine, TreeItem startComparingFromThisItem, IWorker worker)
        {
            // The casts throw InvalidCastException if the machine or the service is not the
            // RabbitMQ kind; limits are loaded for each vhost of the given machine.
            foreach (var loadedVhost in ((RMQMachineItem)machine).RMQLoadedMachine.LoadedVhosts)
                ((RMQBrokerService)machineService).LoadVhostLimits(loadedVhost.Vhost);
            return Task.CompletedTask;
        }

        /// <summary>
        /// RabbitMQ imports offer no exclusion: there is no text to show, and every item reports
        /// that it cannot be excluded.
        /// </summary>
        public override string TextThatCanBeExcluded()
        {
            return null;
        }

        public override bool CanItemBeExcluded(TreeItem importedItem)
        {
            return false;
        }
    }
}
