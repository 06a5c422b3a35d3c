/*
 * Reads a RabbitMQ broker's vhosts, queues, exchanges and bindings through the management HTTP API
 * and builds them into a TreeItem tree, and creates or deletes queues, exchanges, bindings,
 * policies and vhosts on it. One ManagementClient is made in the constructor and used by every
 * call. GetQueuesTree(worker, ...) fetches the four lists once and splits them per vhost in
 * memory. LoadMachine and GetQueuesTree(bool) go through RMQMachineLoader and RMQTreeItemMapper
 * instead. Queue properties are all filled while the tree is built, so the
 * LoadMultiQueueProperties methods hand their input back unchanged.
 */
using Evbevik.RabbitMQ.Projects;
using EasyNetQ.Management.Client;
using EasyNetQ.Management.Client.Model;
using MQExplorer.MQ;
using MQExplorer.Utils;
using System;
using System.Linq;
using System.Threading.Tasks;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;

namespace Evbevik.RabbitMQ.Services
{
    public class RMQBrokerService : IBrokerService
    {
        private RMQMachineItem machine;
        /// <summary>
        /// Created from the machine in the constructor and shared by every method below.
        /// </summary>
        private ManagementClient client;
        /// <summary>
        /// Stays false when the one-argument constructor is used; it is only handed on to
        /// RMQMachineLoader.
        /// </summary>
        private bool reuseConnections;
        /// <summary>
        /// Null when the one-argument constructor is used; passed as is to RMQMachineLoader.
        /// </summary>
        private IQueueRefreshRepository queueRefreshRepository;
        
        public RMQBrokerService(RMQMachineItem machine)
        {
            this.machine = machine;
            client = machine.CreateManagementClient();
        }

        /// <summary>
        /// Chains to the one-argument constructor, so the management client exists before the other
        /// fields are set.
        /// </summary>
        public RMQBrokerService(RMQMachineItem machine, bool reuseConnections, IQueueRefreshRepository queueRefreshRepository, RMQCountMode countMode)
            : this(machine)
        {
            this.reuseConnections = reuseConnections;
            this.queueRefreshRepository = queueRefreshRepository;
        }

        /// <summary>
        /// Loads the whole broker into the machine's RMQLoadedMachine.
        /// </summary>
        public ILoadedMachine LoadMachine(IWorker worker, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // A new loader is made on each call and given the shared client.
            return new RMQMachineLoader(machine, queueRefreshRepository, reuseConnections).LoadMachine(client, worker);
        }

        /// <summary>
        /// The tree of the loaded machine.
        /// </summary>
        public TreeItem GetQueuesTree(bool showNonWritableQueues)
        {
            return new RMQTreeItemMapper(machine, false).GetQueuesTree();
        }

        public TreeItem GetSchemaCompareTree()
        {
            // Differs from GetQueuesTree(bool) only in the true passed to the mapper.
            return new RMQTreeItemMapper(machine, true).GetQueuesTree();
        }

        public TreeItem LoadTreeItem(IWorker worker, TreeItem treeItem, bool showNonWritableQueues, bool isAutoRefresh, QueueDataInfo selectedQueue)
        {
            // The loaded result is discarded and the tree is then mapped from machine, so this
            // call has to run before the mapping.
            LoadMachine(worker, isAutoRefresh, selectedQueue);
            return GetQueuesTree(showNonWritableQueues);
        }

        public TreeItem GetQueuesTree(IWorker worker, bool showNonWritableQueues)
        {
            TreeItem machineTreeItem = TreeItem.CreateForMachine(machine);

            // Four reads, each announced before it starts, so progress goes 0, 1, 2, 3 out of 4.
            uint step = 0, total = 4;
            worker.ReportProgress("Reading VHosts", step++, total);
            // When a vhost to display is set, only a Vhost carrying that name is built, with no
            // call to the broker; queues, exchanges and bindings below are still read for every
            // vhost and filtered per name later.
            var vHosts = machine.VHostToDisplay == null ? client.GetVHosts() : new Vhost[] { new Vhost() { Name = machine.VHostToDisplay } };

            worker.ReportProgress("Reading queues", step++, total);
            var queues = client.GetQueues().ToList();

            worker.ReportProgress("Reading exchanges", step++, total);
            var exchanges = client.GetExchanges().ToList();

            worker.ReportProgress("Reading bindings", step++, total);
            var bindings = client.GetBindings().ToList();
            
            foreach (Vhost vh in vHosts)
            {
                CreateForVhost(vh, machineTreeItem, queues, exchanges, bindings);
            }

            return machineTreeItem;
        }

        /// <summary>
        /// Gives the vhost node three children, Queues, Exchanges and System Exchanges, each
        /// holding only the items whose Vhost equals this vhost's name.
        /// </summary>
        private void CreateForVhost(Vhost vhost, TreeItem machineTreeItem, System.Collections.Generic.List<Queue> queues, 
            System.Collections.Generic.List<Exchange> exchanges, System.Collections.Generic.List<Binding> bindings)
        {
            string vhostName = vhost.Name;
            TreeItem vhostItem = TreeItem.CreateForQueueingGroup("VHost: " + vhostName, machine, QueueIcon.Folder, QueueType.Vhost, vhost);
            machineTreeItem.Add(vhostItem);

            AddQueues(vhostItem, queues.Where(q => q.Vhost == vhostName));
            // Exchanges are split by IsSystemExchange between this group and the next; both groups
            // get the same vhost's bindings.
            AddExchanges("Exchanges", vhostItem, exchanges.Where(ex => ex.Vhost == vhostName && !RMQExchangeDataInfo.IsSystemExchange(ex.Name)), bindings.Where(b => b.Vhost == vhostName));
            AddExchanges("System Exchanges", vhostItem, exchanges.Where(ex => ex.Vhost == vhostName && RMQExchangeDataInfo.IsSystemExchange(ex.Name)), bindings.Where(b => b.Vhost == vhostName));
        }

        private void AddQueues(TreeItem vhostItem, System.Collections.Generic.IEnumerable<Queue> queues)
        {
            var queuesItem = TreeItem.CreateForQueueingGroup("Queues", machine, QueueIcon.Folder, QueueType.PlainRMQQueue, null);
            vhostItem.Add(queuesItem);
            queuesItem.AddRange(queues.Select(this.CreateQueueTreeItem));
        }

        private void AddExchanges(string treeName, TreeItem vhostItem, System.Collections.Generic.IEnumerable<Exchange> exchanges, System.Collections.Generic.IEnumerable<Binding> bindings)
        {
            var queuesItem = TreeItem.CreateForQueueingGroup(treeName, machine, QueueIcon.Folder, QueueType.RMQExchange, null);
            vhostItem.Add(queuesItem);
            // Bindings are matched to an exchange by source name only, which is enough because
            // they were already filtered to this vhost. The Where is lazy, so the binding list is
            // scanned once per exchange.
            queuesItem.AddRange(exchanges.Select(ex => CreateExchangeTreeItem(ex, bindings.Where(b => b.Source == ex.Name))));
        }

        private TreeItem CreateQueueTreeItem(Queue queue)
        {
            // Count takes the queue's total Messages, ready and unacknowledged together; both
            // parts are also stored separately below.
            RMQQueueDataInfo qdi = new RMQQueueDataInfo(queue.Name, queue.Vhost, machine)
            {
                Count = queue.Messages,
                AutoDelete = queue.AutoDelete,
                Durable = queue.Durable,
            };

            // These values have no property on the data info and are stored through the field
            // descriptors of RMQQueueFieldFactory.
            RMQQueueFieldFactory.ActiveConsumers.SetValue(qdi, queue.ActiveConsumers);
            RMQQueueFieldFactory.Consumers.SetValue(qdi, queue.Consumers);
            RMQQueueFieldFactory.ExclusiveConsumerTag.SetValue(qdi, queue.ExclusiveConsumerTag);
            RMQQueueFieldFactory.IdleSince.SetValue(qdi, queue.IdleSince);
            RMQQueueFieldFactory.Memory.SetValue(qdi, queue.Memory);
            RMQQueueFieldFactory.MessagesReady.SetValue(qdi, queue.MessagesReady);
            RMQQueueFieldFactory.MessagesUnacknowledged.SetValue(qdi, queue.MessagesUnacknowledged);
            RMQQueueFieldFactory.Node.SetValue(qdi, queue.Node);
            RMQQueueFieldFactory.Policy.SetValue(qdi, queue.Policy);

            // Copies the broker's queue arguments into a serializable dictionary.
            qdi.Arguments = SerializableDictionary<string, object>.CreateFrom(queue.Arguments);

            return TreeItem.CreateForQueue(qdi);
        }

        private TreeItem CreateExchangeTreeItem(Exchange exchange, System.Collections.Generic.IEnumerable<Binding> bindings)
        {
            string name = exchange.Name;
            // The broker's default exchange has an empty name, so it gets a readable label in the
            // tree.
            if (name == "")
            {
                name = "(AMQP default)";
            }

            // The exchange type string from the API is turned into the RMQExchangeType used by the
            // data info.
            return TreeItem.CreateForQueue(new RMQExchangeDataInfo(name, exchange.Vhost, machine, RMQExchangeDataInfo.GetType(exchange.Type))
            {
                AutoDelete = exchange.AutoDelete,                  
                Durable = exchange.Durable,
                Internal = exchange.Internal,

                Arguments = SerializableDictionary<string, object>.CreateFrom(exchange.Arguments),
                Bindings = new RMQBindingRepository(bindings.Select(RMQBinding.CreateFromNative).ToList())
            });
        }

        public QueueDataInfo[] LoadMultiQueueProperties(QueueDataInfo[] queues, IWorker worker)
        {
            // nothing to do here, all properties have already been loaded in GetQueuesTree method
            return queues;
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, IWorker worker)
        {
            // Runs synchronously on the caller's thread and returns an already completed task.
            return Task.FromResult(LoadMultiQueueProperties(queues, worker));
        }

        public Task<QueueDataInfo[]> LoadMultiQueuePropertiesAsync(QueueDataInfo[] queues, System.Collections.Generic.List<DisplayableField> fields, IWorker worker)
        {
            return Task.FromResult(LoadMultiQueueProperties(queues, worker));
        }

        /// <summary>
        /// Deletes synchronously; the returned task is already complete.
        /// </summary>
        public Task DeleteQueueAsync(QueueDataInfo queue)
        {
            DeleteQueue(queue);
            return Task.CompletedTask;
        }

        public void DeleteQueue(QueueDataInfo queue)
        {
            // Anything that is not a queue or stream is taken to be an exchange, and any other type
            // makes the cast throw.
            if (QueueTypeService.IsRMQQueueOrStream(queue.QueueType))
            {
                RMQQueueDataInfo qdi = (RMQQueueDataInfo)queue;
                // The management client's delete call needs only vhost and name, so a bare Queue
                // model is enough.
                Queue q = new EasyNetQ.Management.Client.Model.Queue()
                {
                    Vhost = qdi.VHost,
                    Name = qdi.QueueName
                };
                
                client.DeleteQueue(q);
            }
            else
            {
                RMQExchangeDataInfo qdi = (RMQExchangeDataInfo)queue;
                Exchange e = new EasyNetQ.Management.Client.Model.Exchange()
                {
                    Vhost = qdi.VHost,
                    Name = qdi.QueueName
                };

                client.DeleteExchange(e);
            }
        }

        public void CreateBinding(RMQExchangeDataInfo sourceExchange, string destinationName, QueueType destinationType, string routingKey, InputArguments arguments)
        {
            // Routing key and arguments travel together in one BindingInfo for either kind of
            // destination.
            BindingInfo info = new BindingInfo(routingKey, arguments);

            // Only PlainRMQQueue makes the destination a queue; any other type makes it an
            // exchange in the source's vhost.
            if (destinationType == QueueType.PlainRMQQueue)
            {
                Queue q = new Queue()
                {
                    Vhost = sourceExchange.VHost,
                    Name = destinationName
                };

                client.CreateBinding(sourceExchange.RMQExchange, q, info);
            }
            else
            {
                Exchange ex = new Exchange()
                {
                    Vhost = sourceExchange.VHost,
                    Name = destinationName
                };

                client.CreateBinding(sourceExchange.RMQExchange, ex, info);
            }
        }

        public void DeleteBinding(Binding binding)
        {
            client.DeleteBinding(binding);
        }

        public void DeleteBindings(Binding[] bindings)
        {
            foreach (var b in bindings)
            {
                client.DeleteBinding(b);
            }
        }

        public Binding[] GetBindings(RMQExchangeDataInfo exchange)
        {
            // Asks the broker on each call; nothing is taken from the loaded tree.
            return client.GetBindingsWithSource(exchange.RMQExchange).ToArray();
        }

        public void CreateQueue(QueueInfo qInfo, Vhost vHost)
        {
            client.CreateQueue(qInfo, vHost);
        }

        public System.Collections.Generic.IEnumerable<string> GetVHosts()
        {
            // Returns only the names, read from the broker each time.
            return client.GetVHosts().Select(vh => vh.Name);
        }

        /// <summary>
        /// Creates a queue, or an exchange when given one; a quorum or stream queue gets its
        /// x-queue-type argument if it lacks it.
        /// </summary>
        public void CreateQueue(RMQBaseQueueDataInfo queue)
        {
            // The arguments are copied, so adding x-queue-type below leaves queue.Arguments
            // untouched; null arguments give an empty set.
            InputArguments arguments = new InputArguments();
            foreach (var pair in queue.Arguments ?? new SerializableDictionary<string, object>())
                arguments[pair.Key] = pair.Value;
            Vhost vhost = new Vhost() { Name = queue.VHostName };

            if (queue is RMQExchangeDataInfo exchange)
            {
                // The enum name is lowercased for the API, so RMQExchangeType.Direct is sent as
                // "direct". The early return keeps exchanges out of the subtype handling below.
                client.CreateExchange(new ExchangeInfo(exchange.QueueName, exchange.ExchangeType.ToString().ToLower(), exchange.AutoDelete, exchange.Durable, exchange.Internal, arguments), vhost);
                return;
            }

            // Anything that reached here and is not an RMQQueueDataInfo makes this cast throw.
            RMQQueueSubtype subtype = ((RMQQueueDataInfo)queue).Subtype;
            // A Quorum subtype with no x-queue-type gets "quorum", a Stream gets "stream"; a value
            // already present is kept as given, and other subtypes get no such argument.
            if ((subtype == RMQQueueSubtype.Quorum || subtype == RMQQueueSubtype.Stream) && !arguments.ContainsKey("x-queue-type"))
                arguments["x-queue-type"] = subtype.ToString().ToLower();
            client.CreateQueue(new QueueInfo(queue.QueueName, queue.AutoDelete, queue.Durable, arguments), vhost);
        }

        public void CreateBinding(RMQBinding binding)
        {
            // A temporary source exchange is built from the binding's source and vhost; a Queue
            // destination maps to PlainRMQQueue and any other to RMQExchange, matching the branch
            // in CreateBinding.
            CreateBinding(new RMQExchangeDataInfo(binding.Source, binding.Vhost, machine, RMQExchangeType.Direct), binding.Destination,
                binding.DestinationType == RMQDestinationType.Queue ? QueueType.PlainRMQQueue : QueueType.RMQExchange, binding.RoutingKey, binding.Arguments);
        }

        public void CreateUpdatePolicy(RawPolicy policy, PolicyType policyType)
        {
            client.CreatePolicy(policy, policyType);
        }

        public void CreateVhost(RMQVhost vhost)
        {
            client.CreateVirtualHost(vhost.Vhost);
        }

        public void UpdateVhost(RMQVhost vhost)
        {
            client.UpdateVirtualHost(vhost.Vhost);
        }

        /// <summary>
        /// Reads max-connections and max-queues; a broker that refuses the call leaves the limits
        /// marked unavailable.
        /// </summary>
        public void LoadVhostLimits(RMQVhost vhost)
        {
            try
            {
                // Convert.ToInt32 copes with whatever boxed numeric type the limits map holds; a
                // missing key leaves the limit null.
                var limits = client.GetVhostLimits(vhost.Vhost);
                vhost.MaxConnections = limits.TryGetValue("max-connections", out object maxConnections) ? Convert.ToInt32(maxConnections) : (int?)null;
                vhost.MaxQueues = limits.TryGetValue("max-queues", out object maxQueues) ? Convert.ToInt32(maxQueues) : (int?)null;
                vhost.AreLimitsLoaded = true;
            }
            catch
            {
                // Any exception, including a failed conversion, ends here; AreLimitsLoaded is then
                // left as it was.
                vhost.AreLimitsAvailable = false;
            }
        }

        /// <summary>
        /// Bindings where the exchange is the source, or the destination of an exchange binding,
        /// read live.
        /// </summary>
        public RMQBinding[] GetBindingsForExchange(RMQExchangeDataInfo exchange)
        {
            // All bindings of the broker are fetched and filtered here. An exchange-to-exchange
            // binding from "a" to "b" appears both for "a", as source, and for "b", as
            // destination.
            return client.GetBindings()
                .Where(b => b.Vhost == exchange.VHostName && (b.Source == exchange.QueueName || (b.DestinationType == "exchange" && b.Destination == exchange.QueueName)))
                .Select(RMQBinding.CreateFromNative).ToArray();
        }

        /// <summary>
        /// Bindings to the queue, read live; those of the default exchange are left out.
        /// </summary>
        public RMQBinding[] GetBindingsForQueue(RMQQueueDataInfo queue)
        {
            // The default exchange, with an empty name, binds every queue by its own name, so
            // leaving it out keeps only explicit bindings.
            return client.GetBindings()
                .Where(b => b.Vhost == queue.VHostName && b.DestinationType == "queue" && b.Destination == queue.QueueName && b.Source != "")
                .Select(RMQBinding.CreateFromNative).ToArray();
        }
    }
}
