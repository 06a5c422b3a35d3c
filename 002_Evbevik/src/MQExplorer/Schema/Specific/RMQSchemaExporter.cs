/*
 * Serializes the RabbitMQ structure already loaded in memory into a JObject whose "Vhosts" array
 * holds one object per exported vhost. Each vhost object carries its properties, "Queues" and
 * "Exchanges", plus "Bindings", "UserPolicies" and "OperatorPolicies" depending on the request.
 * The whole-machine, selected-tree-item and queue-list entry points all go through
 * ExportMachineToJson, which picks the vhosts, decides whether each is written whole or filtered,
 * and classifies the result as a SchemaType. The static field lists choose which properties
 * ExportProperties writes for each kind of object.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ;
using Evbevik.RabbitMQ.Projects;
using Evbevik.RabbitMQ.Services;
using Evbevik.GUI.Shared.Utils;
using EasyNetQ.Management.Client.Model;
using MQExplorer.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MQExplorer.Schema.Specific
{
    /// <summary>
    /// Writes the export through the base class's ExportProperties, reading from the loaded machine
    /// and using the broker service only to load vhost limits.
    /// </summary>
    public class RMQSchemaExporter : BaseSchemaExporter
    {
        /// <summary>
        /// Properties written for each vhost object; the limit entries are filled by
        /// LoadVhostLimits, which ExportVhost calls first.
        /// </summary>
        public static List<DisplayableField> VhostFields = new List<DisplayableField>()
        {
            RMQVhostFieldFactory.DisplayName,
            RMQVhostFieldFactory.Description,
            RMQVhostFieldFactory.Tags,
            RMQVhostFieldFactory.DefaultQueueType,
            RMQVhostFieldFactory.Tracing,
            RMQVhostFieldFactory.AreLimitsLoaded,
            RMQVhostFieldFactory.MaxConnections,
            RMQVhostFieldFactory.MaxQueues,
        };

        public static List<DisplayableField> QueueFields = new List<DisplayableField>()
        {
            RMQQueueFieldFactory.QueueType,
            RMQQueueFieldFactory.AutoDelete,
            RMQQueueFieldFactory.Durable
        };

        /// <summary>
        /// Exchange properties reuse the queue factory's AutoDelete and Durable fields next to the
        /// exchange-specific Type and Internal.
        /// </summary>
        public static List<DisplayableField> ExchangeFields = new List<DisplayableField>()
        {
            RMQExchangeFieldFactory.Type,
            RMQQueueFieldFactory.AutoDelete,
            RMQQueueFieldFactory.Durable,
            RMQExchangeFieldFactory.Internal
        };

        /// <summary>
        /// Flattens a queue's or exchange's argument dictionary into one string with "; " between
        /// entries, for display as a single column.
        /// </summary>
        public static DisplayableField ArgumentsField = new LambdaField<RMQBaseQueueDataInfo>(
            "Arguments", typeof(string),
            q => DictionaryToStringConverter.Convert(q.Arguments, "; "));

        public static DisplayableField BindingArgumentsField = new LambdaField<RMQBinding>(
            "Arguments", typeof(string),
            b => DictionaryToStringConverter.Convert(b.Arguments, "; "));

        public static DisplayableField PolicyDefinitionField = new LambdaField<RawPolicy>(
            "Definition", typeof(string),
            p => DictionaryToStringConverter.Convert(p.Definition, "; "));

        /// <summary>
        /// Unlike the read-only Arguments fields above, this field and BindingDestination have a
        /// setter as well as a getter, so the value can be written back into the RMQBinding.
        /// </summary>
        private static readonly DisplayableField BindingSource = new LambdaField<RMQBinding>(
            "Source Exchange", typeof(string),
            bin => bin.Source,
            (bin, value) => bin.Source = (string)value);

        private static readonly DisplayableField BindingDestination = new LambdaField<RMQBinding>(
            "Destination", typeof(string),
            bin => bin.Destination,
            (bin, value) => bin.Destination = (string)value);

        public static List<DisplayableField> BindingFields = new List<DisplayableField>()
        {
            BindingSource,
            BindingDestination,
            RMQBindingFieldFactory.DestinationType,
            RMQBindingFieldFactory.RoutingKey
        };

        public static List<DisplayableField> PolicyFields = new List<DisplayableField>()
        {
            RMQPolicyFieldFactory.Name,
            RMQPolicyFieldFactory.Pattern,
            RMQPolicyFieldFactory.ApplyTo,
            RMQPolicyFieldFactory.Priority
        };

        /// <summary>
        /// Used only to load vhost limits before each vhost is written; queues, exchanges, bindings
        /// and policies come from loadedMachine.
        /// </summary>
        private RMQBrokerService brokerService;
        private RMQLoadedMachine loadedMachine;

        public RMQSchemaExporter(RMQMachineItem machine)
        {
            brokerService = new RMQBrokerService(machine);
            // The export reads this already-loaded snapshot rather than querying the broker for
            // each object.
            loadedMachine = machine.RMQLoadedMachine;
        }

        /// <summary>
        /// Exports every loaded vhost in full and runs synchronously, returning an already
        /// completed task.
        /// </summary>
        public override Task ExportMachineToJsonAsync(JObject json, IWorker worker)
        {
            ExportMachineToJson(json, true, null, null, null, null);
            return Task.CompletedTask;
        }

        /// <summary>
        /// When exportEverythingFromVhost is true, fullVhostsToExport is never read, because the ||
        /// short-circuits; callers pass null for it only in that case. The returned SchemaType
        /// describes the shape of what was written.
        /// </summary>
        private SchemaType ExportMachineToJson(JObject json,
            bool exportEverythingFromVhost,
            HashSet<string> fullVhostsToExport,
            IEnumerable<QueueDataInfo> includedQueues,
            RawPolicy[] includedUserPolicies,
            RawPolicy[] includedOperatorPolicies)
        {
            var vhostArray = new JArray();
            json["Vhosts"] = vhostArray;

            var allRelevantVhosts = new HashSet<string>();
            //переходим по очередям
            bool hasOneInItem = false;
            int numberOfVhosts = 0; //Количество влоствов в JSON
            if (includedQueues != null)
                foreach (RMQBaseQueueDataInfo vhost in includedQueues)
                {
                    // Only the vhost names are collected here; the queues themselves are matched
                    // again inside ExportVhost.
                    allRelevantVhosts.Add(vhost.VHostName);
                }
            //А теперь переходим по политикам. Учтите, что если мы экспортировали политику, то и вхост - тоже (иначе концепция не работает)
            hasOneInItem = false;
            if (includedUserPolicies != null)
                foreach (var policy in includedUserPolicies)
                {
                    allRelevantVhosts.Add(policy.Vhost);
                    hasOneInItem = true;
                }

            if (includedOperatorPolicies != null)
                foreach (var policy in includedOperatorPolicies)
                {
                    allRelevantVhosts.Add(policy.Vhost);
                    hasOneInItem = true;
                }

            foreach (var loadedVhost in loadedMachine.LoadedVhosts)
            {
                // A vhost is written whole either when everything is requested or when it was
                // selected as a whole; otherwise it is written filtered, and only if some selected
                // queue or policy belongs to it.
                if (exportEverythingFromVhost || fullVhostsToExport.Contains(loadedVhost.Vhost.Name))
                {
                    ExportVhost(loadedVhost, vhostArray, true, null, null, null);
                    numberOfVhosts++;
                }
                else
                {
                    if (!allRelevantVhosts.Contains(loadedVhost.Vhost.Name)) continue;
                    ExportVhost(loadedVhost, vhostArray, exportEverythingFromVhost, includedQueues, includedUserPolicies, includedOperatorPolicies);
                    numberOfVhosts++;
                }
            }

            // Example: one vhost holding three selected queues and no policies gives
            // numberOfVhosts 1 and an empty fullVhostsToExport. That skips the Vhost and Policies
            // cases, and all three items are queues or streams, so the result is Queues. A mix of
            // queues and exchanges falls through to Machine.
            if (numberOfVhosts > 1) return SchemaType.Machine;
            // && binds tighter than ||, so this means exactly one fully selected vhost, or a
            // single vhost when everything was requested.
            if (fullVhostsToExport != null && fullVhostsToExport.Count == 1 || numberOfVhosts == 1 && exportEverythingFromVhost) return SchemaType.Vhost;
            if (hasOneInItem) return SchemaType.Policies;
            if (includedQueues != null && includedQueues.Count() > 0)
            {
                int numberOfQueuesAndStreams = includedQueues.Where(q => QueueTypeService.IsRMQQueueOrStream(q.QueueType)).Count();
                int numberOfExchanges = includedQueues.Where(q => q.QueueType == QueueType.Exchange).Count();

                if (numberOfQueuesAndStreams == includedQueues.Count()) return SchemaType.Queues;
                if (numberOfExchanges == includedQueues.Count()) return SchemaType.Exchanges;
                 
            }
            return SchemaType.Machine;
        }

        private bool IsIncludedInSelection(QueueDataInfo targetQueue, IEnumerable<QueueDataInfo> includedQueues)
        {
            // A null selection means everything matches. Matching uses name, type and vhost.
            return includedQueues == null || includedQueues.Any(q => q.QueueName == targetQueue.QueueName && q.QueueType == targetQueue.QueueType
                && ((RMQBaseQueueDataInfo)q).VHostName == ((RMQBaseQueueDataInfo)targetQueue).VHostName);
        }

        private void ExportVhost(RMQLoadedVHost vhost, JArray vhostArray,
            bool exportEverythingFromVhost,
            IEnumerable<QueueDataInfo> includedQueues, RawPolicy[] includedUserPolicies, RawPolicy[] includedOperatorPolicies)
        {
            var json = new JObject();

            // Runs before ExportProperties, so the limit fields in VhostFields are read after the
            // limits have been loaded.
            brokerService.LoadVhostLimits(vhost.Vhost);

            ExportProperties(json, vhost.Vhost, VhostFields);
            vhostArray.Add(json);

            var queuesArray = new JArray();
            json["Queues"] = queuesArray;
            // In a filtered export, only queues present in includedQueues are written; the match
            // covers name, type and vhost.
            ExportQueues(queuesArray, exportEverythingFromVhost, vhost.Queues, QueueFields, includedQueues);
            var exchangesArray = new JArray();

            json["Exchanges"] = exchangesArray;
            //Если мы заказали весь Vhost целиком, то выгружаем все обменники (Exchange). В противном случае, если мы заказали выгрузку конкретных очередей, то выгружаем только их (представленные в includedQueues)
            ExportQueues(exchangesArray, exportEverythingFromVhost, vhost.Exchanges, ExchangeFields, includedQueues);
            if (exportEverythingFromVhost)
            {
                // Bindings are written only for whole-vhost exports; a filtered export gets no
                // "Bindings" key. Passing null here leaves out the ExportedFrom markers.
                ExportBindings(vhost.Bindings, json, null);
                ExportPolicies(vhost.Vhost.UserPolicies, json, PolicyType.User);
                ExportPolicies(vhost.Vhost.OperatorPolicies, json, PolicyType.Operator);
            }
            else
            {
                // Policies are filtered to this vhost by name, since the selected arrays may hold
                // policies from several vhosts.
                if (includedUserPolicies != null)
                    ExportPolicies(includedUserPolicies.Where(p => p.Vhost == vhost.Vhost.Name).ToArray(), json, PolicyType.User);
                if (includedOperatorPolicies != null)
                    ExportPolicies(includedOperatorPolicies.Where(p => p.Vhost == vhost.Vhost.Name).ToArray(), json, PolicyType.Operator);

            }
        }

        private void ExportQueues(JArray queuesArray,
            bool exportEverythingFromVhost,
            IEnumerable<RMQBaseQueueDataInfo> queues, List<DisplayableField> queueFields,
           
            IEnumerable<QueueDataInfo> includedQueues
            )
        { 

            foreach (var queue in queues)
            {
                //Если мы указали экспортировать вообще все очереди из Vhost, или очередь содержится в списке выгружаемых очередей, 
                if (exportEverythingFromVhost || IsIncludedInSelection(queue, includedQueues))
                {
                    // The object is added to the array before its arguments are attached; JObject
                    // is a reference type, so arguments written afterwards still appear in the
                    // array.
                    JObject json = ExportQueue(queue, queueFields);
                    queuesArray.Add(json);

                    ExportArgs(queue.Arguments, json);
                }
            }
        }

        private void ExportBindings(IEnumerable<RMQBinding> bindings, JObject json, QueueDataInfo exportedFrom)
        {
            var bindingsArray = new JArray();
            json["Bindings"] = bindingsArray;

            foreach (var binding in bindings)
            {
                var bindingJson = new JObject();
                bindingsArray.Add(bindingJson);

                ExportProperties(bindingJson, binding, BindingFields);

                ExportArgs(binding.Arguments, bindingJson);
                if (exportedFrom != null)
                {
                    bindingJson["ExportedFrom"] = exportedFrom.QueueName;
                    // Streams count as queues here; anything else, such as an exchange, is
                    // recorded as an Exchange source.
                    RMQDestinationType destinationType = QueueTypeService.IsRMQQueueOrStream(exportedFrom.QueueType) ? RMQDestinationType.Queue : RMQDestinationType.Exchange;
                    bindingJson["ExportedFromType"] = destinationType.ToString();
                }
            }
        }

        private static void ExportArgs(Dictionary<string, object> arguments, JObject json)
        {
            // With an empty dictionary no "Arguments" key is written at all, so a missing key
            // means no arguments.
            if (arguments.Count > 0)
            {
                var argumentsJson = new JObject();
                json["Arguments"] = argumentsJson;

                foreach (var arg in arguments)
                {
                    // Each value goes through the shared JsonUtil serializer, so nested values
                    // such as lists or tables become JSON structures rather than strings.
                    argumentsJson[arg.Key] = JToken.FromObject(arg.Value, JsonUtil.Serializer);
                }
            }
        }

        private void ExportPolicies(RawPolicy[] policies, JObject json, PolicyType policyType)
        {
            if (policies?.Length <= 0) return;

            var policiesArray = new JArray();
            // Any policy type other than User is written under "OperatorPolicies".
            string propertyName = policyType == PolicyType.User ? "UserPolicies" : "OperatorPolicies";
            json[propertyName] = policiesArray;

            foreach (var policy in policies)
            {
                var policyJson = new JObject();
                policiesArray.Add(policyJson);

                ExportProperties(policyJson, policy, PolicyFields);

                // A policy's Definition dictionary is written as its "Arguments" object, alongside
                // the single-string PolicyDefinitionField used for display.
                ExportArgs(policy.Definition, policyJson);
            }
        }

        /// <summary>
        /// Chooses a field list by tree item kind, testing queues or streams, then exchanges, then
        /// vhosts, binding groups and single policies. It returns null when none of these match.
        /// </summary>
        public static List<DisplayableField> GetFields(TreeItem treeItem)
        {
            if (treeItem.IsQueue)
            {
                if (QueueTypeService.IsRMQQueueOrStream(treeItem.Queue.QueueType))
                {
                    return RMQSchemaExporter.QueueFields;
                }
                else if (treeItem.Queue.QueueType == QueueType.Exchange)
                {
                    return RMQSchemaExporter.ExchangeFields;
                }
            }
            else
            {
                if (treeItem.ItemType == TreeItemType.Vhost)
                {
                    return RMQSchemaExporter.VhostFields;
                }
                else if (treeItem.ItemType == TreeItemType.Bindings)
                {
                    return RMQSchemaExporter.BindingFields;
                }
                else if (treeItem.IsSpecificPolicy)
                {
                    return RMQSchemaExporter.PolicyFields;
                }
            }

            return null;
       }
            #region implementation
            /// <summary>
            /// Gathers the vhosts selected as a whole, the individual queues and the policy arrays,
            /// then runs a filtered export; a whole-vhost selection is still written in full
            /// through fullVhostsToExport. One tree item may satisfy several of the checks below.
            /// </summary>
            public override Task<SchemaType> ExportSelectedItemsToJsonAsync(JObject json, List<TreeItem> treeItems, IWorker workers)
        {
            var relevantVhostsToExport = new HashSet<string>();
            var queues = new List<QueueDataInfo>();
            RawPolicy[] userPolicies = null;
            RawPolicy[] operatorPolicies = null;
            foreach (var treeItem in treeItems)
            {
                //Нам нужно проверить все элементы выборки для формирования списка очередей и вхостов
                //Если мы заказали Vhost целиком, то экспортируем все очереди и обменники, привязанные к нему
                if (treeItem.ItemType == TreeItemType.Vhost)
                {
                    string name = ((RMQVhost)(treeItem.Tag)).Name;
                    relevantVhostsToExport.Add(name);
                }
                //Если мы заказали подгруппу очередей, то вносим все очереди из этой подгруппы в ручную
                if (treeItem.ItemType == TreeItemType.QueueSubgroup)
                {
                    // A subgroup adds its child queues but not those of nested subgroups.
                    queues.AddRange(treeItem.GetChildQueuesWithoutSubqueues());
                }

                if (treeItem.IsQueue)
                {
                    RMQBaseQueueDataInfo queue = ((RMQBaseQueueDataInfo)(treeItem.Tag));
                    queues.Add(queue);
                }

                //А теперь проверяем условия, когда указано что в экспорт включены политики
                if (treeItem.ItemType == TreeItemType.Policy)
                {
                    // Selecting a policy takes the whole user-policy array of its parent vhost; a
                    // later Policy item replaces the array taken by an earlier one.
                    userPolicies = SpecificTreeItem.FindParentVhost(treeItem).UserPolicies;
                }

                if (treeItem.ItemType == TreeItemType.OperatorPolicy)
                {
                    operatorPolicies = SpecificTreeItem.FindParentVhost(treeItem).OperatorPolicies;
                }

            }
            // exportEverythingFromVhost is false here, so the non-null relevantVhostsToExport set
            // decides which vhosts are written in full.
            return Task.FromResult(ExportMachineToJson(json, false, relevantVhostsToExport, queues, userPolicies, operatorPolicies));
        }

        public override bool IsExportAvailable(QueueType queueType)
        {
            return queueType != QueueType.DataCube;
        }


        public override Task<SchemaType> ExportQueuesToJsonAsync(JObject json, IEnumerable<QueueDataInfo> queues, IWorker worker)
        {
            // The empty set means no vhost is exported whole, so only vhosts that own one of the
            // queues are written, each filtered to those queues.
            return Task.FromResult(ExportMachineToJson(json, false, new HashSet<string>(), queues, null, null));
        }

        /// <summary>
        /// Reads policies[0], so the array needs at least one element. The written vhost object has
        /// only a "Name" taken from that first policy, followed by the policy array.
        /// </summary>
        public void ExportPolicies(JObject json, RawPolicy[] policies, PolicyType policyType)
        {
            var vhostsArray = new JArray();
            json["Vhosts"] = vhostsArray;

            //Выгрузка политик возможна только для одного Vhost'a, поэтому мы прочитаем первый попавшийся
            string firstVhostName = policies[0].Vhost;
            var vhostJson = new JObject();
            vhostJson["Name"] = firstVhostName;
            vhostsArray.Add(vhostJson);
            ExportPolicies(policies, vhostJson, policyType);
        }

        public void ExportBindings(JObject json, RMQBinding[] bindings, QueueDataInfo exportedFrom)
        {
            var vhostsArray = new JArray();
            json["Vhosts"] = vhostsArray;

            //Выгрузка привязок возможна только для одного Vhost'a, поэтому мы прочитаем первый попавшийся
            string firstVhostName = bindings[0].Vhost;
            var vhostJson = new JObject();
            vhostJson["Name"] = firstVhostName;
            vhostsArray.Add(vhostJson);
            // Unlike the whole-vhost export, a non-null exportedFrom tags every binding with the
            // queue or exchange it was exported from.
            ExportBindings(bindings, vhostJson, exportedFrom);
        }
        #endregion
    }
}
