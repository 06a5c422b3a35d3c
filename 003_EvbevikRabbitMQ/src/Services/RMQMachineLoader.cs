/*
 * Builds a fresh snapshot of a RabbitMQ broker through the management HTTP API. LoadMachine reads
 * the overview, shovels, vhosts, queues, exchanges, bindings and policies as reported progress
 * steps, then groups everything per vhost into RMQLoadedVHost objects and assigns the result to
 * machine.LoadedMachine. JSON token values inside argument dictionaries are turned into plain
 * objects, dictionaries and arrays. If cancellation is detected between steps, the still-empty
 * result is returned without being stored. Failures while reading shovels, feature flags or
 * policies are swallowed and treated as empty; failures for the overview or the vhosts become
 * ApplicationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.RabbitMQ.Projects;
using EasyNetQ.Management.Client;
using EasyNetQ.Management.Client.Model;
using MQExplorer.Utils;
using Newtonsoft.Json.Linq;

namespace Evbevik.RabbitMQ.Services
{
	public class RMQMachineLoader
	{
		private RMQMachineItem machine;
		public const int Timeout = 120;
		private bool reuseConnections;


		public RMQMachineLoader(RMQMachineItem machine, IQueueRefreshRepository queueRefreshRepository,
			bool reuseConnections)
		{
			this.machine = machine;
			this.reuseConnections = reuseConnections;
		}

		public RMQLoadedMachine LoadMachine(ManagementClient client, IWorker worker)
		{
			RMQLoadedMachine prevLoadedMachine = machine.RMQLoadedMachine;

			RMQLoadedMachine newlyLoadedMachine = new RMQLoadedMachine();

			IEnumerable<Shovel> shovels = null;

			uint currentStep = 0;
			uint totalSteps = 8;

			worker.ReportProgress("Reading overview"
				, currentStep++, totalSteps);
			if (worker.CancellationPending)
				return newlyLoadedMachine;

			
			// When the previous load already holds an overview, it is reused and the broker is not
			// asked again.
			Overview overview = GetOverview(client, prevLoadedMachine);

			try
			{
				// Shovels are optional; if the call fails, shovels stays null and that null is
				// passed to the shovel factories below.
				shovels = client.GetShovels();
			}
			catch
			{
			}
			
			worker.ReportProgress("Reading VHosts"
				, currentStep++, totalSteps);
			if (worker.CancellationPending)
				return newlyLoadedMachine;

			IEnumerable<Vhost> vhosts = ReadVHosts(client);
			
			worker.ReportProgress("Reading queues"
				, currentStep++, totalSteps);
			if (worker.CancellationPending)
				return newlyLoadedMachine;

			List<Queue> queues = client.GetQueuesLite().ToList();
	
			worker.ReportProgress("Reading exchanges"
				, currentStep++, totalSteps);
			if (worker.CancellationPending)
				return newlyLoadedMachine;

			List<Exchange> exchanges = client.GetExchanges().ToList();

			worker.ReportProgress("Reading bindings"
				, currentStep++, totalSteps);
			if (worker.CancellationPending)
				return newlyLoadedMachine;

			// Bindings with a null or empty source are dropped; in RabbitMQ these are the implicit
			// default-exchange bindings that every queue has.
			List<RMQBinding> bindings = client.GetBindings()
				.Where(b => b.Source != null && b.Source != "")
				.Select(RMQBinding.CreateFromNative).ToList();

		    // Modifies each binding's Arguments in place, replacing JSON tokens with plain values
		    // before the bindings are shared across vhost objects.
		    RemoveJSONFromBindings(bindings);

			if (worker.CancellationPending)
				return newlyLoadedMachine;

			worker.ReportProgress("Reading policies"
				, currentStep++, totalSteps);

			RawPolicy[] userPolicies;

			try
			{
				userPolicies = client.GetRawPolicies(PolicyType.User).ToArray();
			}
			catch
			{
				userPolicies = new RawPolicy[0];
			}

			RawPolicy[] operatorPolicies;
			// Becomes true only when the operator policy call succeeds, so the vhost data can tell
			// "no operator policies" apart from "operator policies could not be read".
			bool hasOperatorPolicies = false;
			try
			{
				operatorPolicies = client.GetRawPolicies(PolicyType.Operator).ToArray();
				hasOperatorPolicies = true;
			}
			catch
			{
				operatorPolicies = new RawPolicy[0];
			}

			worker.ReportProgress("Reading queue counts"
				, currentStep++, totalSteps);

			// Each per-vhost list is filtered from the broker-wide lists by exact vhost name and
			// sorted by name; bindings are sorted by source and then by destination.
			foreach (var vhost in vhosts.OrderBy(vh => vh.Name))
			{
				List<Queue> queuesForThisVhost = queues
					.Where(q => q.Vhost == vhost.Name)
					.OrderBy(q => q.Name).ToList();

				List<Exchange> exchangesForThisVhost = exchanges
					.Where(q => q.Vhost == vhost.Name)
					.OrderBy(q => q.Name).ToList();

				List<RMQBinding> bindingsForThisVhost = bindings
					.Where(b => b.Vhost == vhost.Name)
					.OrderBy(q => q.Source)
					.ThenBy(q => q.Destination)
					.ToList();

				RawPolicy[] userPoliciesForThisVhost = userPolicies
					.Where(p => p.Vhost == vhost.Name)
					.OrderBy(q => q.Name)
					.ToArray();

				RawPolicy[] operatorPoliciesForThisVhost = operatorPolicies
					.Where(op => op.Vhost == vhost.Name)
					.OrderBy(q => q.Name)
					.ToArray();

			    RMQLoadedShovels sh = RMQLoadedShovels.CreateForVHost(vhost.Name, shovels);

                CreateForVhost(vhost, queuesForThisVhost, exchangesForThisVhost, bindingsForThisVhost
			        ,userPoliciesForThisVhost, operatorPoliciesForThisVhost
			        , sh, hasOperatorPolicies, newlyLoadedMachine);
			}

		    newlyLoadedMachine.Overview = overview;
            // Static shovels are taken from the full shovel list, which may be null if reading
            // shovels failed.
            newlyLoadedMachine.StaticShovels= RMQLoadedShovels.CreateForStaticShovels(shovels);

            machine.LoadedMachine = newlyLoadedMachine;
			return newlyLoadedMachine;
		}

		private Overview GetOverview(ManagementClient client, RMQLoadedMachine prevLoadedMachine)
		{
			try
			{
				if (prevLoadedMachine != null && prevLoadedMachine.Overview != null)
					return prevLoadedMachine.Overview;
				else
					return client.GetOverview(new GetLengthsCriteria(1, 1), new GetRatesCriteria(1, 1));
			}
			catch (Exception e)
			{
				throw new ApplicationException("Could not load machine overview: " + e.Message, e);
			}
		}

		private IEnumerable<Vhost> ReadVHosts(ManagementClient client)
		{
			try
			{
				IEnumerable<FeatureFlag> featureFlags = client.GetFeatureFlags();
				// Feature flags can only switch support on; a failed call or a disabled flag
				// leaves the current values unchanged.
				if (featureFlags.Any(f => f.Name == "quorum_queue" && f.State == "enabled"))
				{
					machine.SupportsQuorumQueues = true;
				}

				if (featureFlags.Any(f => f.Name == "stream_queue" && f.State == "enabled"))
				{
					machine.SupportsStreams = true;
				}
			}
			catch { }


			try
			{
				// When the machine is limited to one vhost, a stub Vhost holding only that name is
				// used and the broker's vhost list is not queried.
				var vhosts = machine.VHostToDisplay != null
					? new[] {new Vhost() {Name = machine.VHostToDisplay}}
					: client.GetVHosts();

				return vhosts;
			}
			catch (Exception e)
			{
				throw new ApplicationException("Cannot load list of virtual hosts: "
				                               + e.Message, e);
			}
		}

		/// <summary>
		/// Queues and exchanges of one vhost share a single binding repository. The loaded vhost is
		/// added to the machine first and then filled in. Exchanges are split into user and system
		/// lists with IsSystemExchange.
		/// </summary>
		private void CreateForVhost(Vhost vhost, IEnumerable<Queue> queues, List<Exchange> exchanges,
			List<RMQBinding> bindings, RawPolicy[] userPolicies, RawPolicy[] operatorPolicies, RMQLoadedShovels shovels, bool hasOperatorPolicies,
			RMQLoadedMachine newlyLoadedMachine)
		{
			string vhostName = vhost.Name;
			RMQVhost rmqVhost = new RMQVhost { Vhost = vhost, UserPolicies = userPolicies, OperatorPolicies = operatorPolicies, HasOperatorPolicies = hasOperatorPolicies };
			RMQBindingRepository bindingRepository = new RMQBindingRepository(bindings);

			RMQLoadedVHost loadedVHost = new RMQLoadedVHost(rmqVhost);
		    loadedVHost.Shovels = shovels;

			newlyLoadedMachine.LoadedVhosts.Add(loadedVHost);

			loadedVHost.Queues = queues.Select(q => CreateQueueDataInfo(q, rmqVhost, bindingRepository)).ToList();
			loadedVHost.Exchanges = exchanges
				.Where(ex => !RMQExchangeDataInfo.IsSystemExchange(ex.Name))
				.Select(ex => CreateExchangeDataInfo(ex, bindingRepository, QueueType.RMQUserExchange, rmqVhost))
				.ToList();

			loadedVHost.SystemExchanges = exchanges
				.Where(ex => RMQExchangeDataInfo.IsSystemExchange(ex.Name))
				.Select(ex => CreateExchangeDataInfo(ex, bindingRepository, QueueType.RMQSystemExchange, rmqVhost))
				.ToList();

			// Runs once Queues and Exchanges exist, and is given only the non-system exchanges and
			// the user policies.
			RMQDeadletterService.DetermineDeadletters(loadedVHost.Queues, loadedVHost.Exchanges, userPolicies, bindingRepository);

			loadedVHost.AllExchanges = new List<RMQExchangeDataInfo>();
			loadedVHost.AllExchanges.AddRange(loadedVHost.Exchanges);
			loadedVHost.AllExchanges.AddRange(loadedVHost.SystemExchanges);
			// Needs system exchanges as well, so it must run after AllExchanges holds both lists.
			bindingRepository.SetQueues(loadedVHost.AllExchanges, loadedVHost.Queues, rmqVhost, machine);

			loadedVHost.Bindings = bindings;
		}


		private RMQQueueDataInfo CreateQueueDataInfo(Queue queue, RMQVhost vhost, RMQBindingRepository bindings)
		{
			RMQQueueSubtype subtype = GetQueueSubtype(queue);
			RMQQueueDataInfo qdi = new RMQQueueDataInfo(queue.Name, vhost, subtype, machine, bindings);

			FillQueueData(qdi, queue);

			// The management API's Messages value counts ready plus unacknowledged messages; for
			// example, 3 ready and 2 unacked give a count of 5.
			qdi.SetCount(queue.Messages);

            return qdi;

		}

		public static void FillQueueData(RMQQueueDataInfo qdi, Queue queue)
		{
            qdi.AutoDelete = queue.AutoDelete;
            qdi.Durable = queue.Durable;
			qdi.Exclusive = queue.Exclusive;

			qdi.UserPolicyName = queue.Policy;
			qdi.OperatorPolicyName = queue.OperatorPolicy;

			RMQQueueFieldFactory.ActiveConsumers.SetValue(qdi, queue.ActiveConsumers);
			RMQQueueFieldFactory.Consumers.SetValue(qdi, queue.Consumers);
			RMQQueueFieldFactory.ExclusiveConsumerTag.SetValue(qdi, queue.ExclusiveConsumerTag);
			RMQQueueFieldFactory.IdleSince.SetValue(qdi, queue.IdleSince);
			RMQQueueFieldFactory.Memory.SetValue(qdi, queue.Memory);
			RMQQueueFieldFactory.MessagesTotal.SetValue(qdi, queue.Messages);
			RMQQueueFieldFactory.MessagesReady.SetValue(qdi, queue.MessagesReady);
			RMQQueueFieldFactory.Policy.SetValue(qdi, queue.Policy);
			RMQQueueFieldFactory.MessagesUnacknowledged.SetValue(qdi, queue.MessagesUnacknowledged);
			RMQQueueFieldFactory.Node.SetValue(qdi, queue.Node);

			// queue.Arguments is converted in place and then copied into a serializable
			// dictionary.
			qdi.Arguments = SerializableDictionary<string, object>.CreateFrom(RemoveJsonObjectsFromArguments(queue.Arguments));

        }

		private static RMQQueueSubtype GetQueueSubtype(Queue queue)
		{
			// The comparison ignores case, so "Quorum" maps to Quorum. A missing key, a value that
			// isn't a string, or another type such as "classic" falls through to Classic.
			if (queue.Arguments.ContainsKey("x-queue-type"))
			{
				var queueType = queue.Arguments["x-queue-type"] as string;
				if (string.Equals(queueType, "quorum", StringComparison.InvariantCultureIgnoreCase))
				{
					return RMQQueueSubtype.Quorum;
				}
				else if (string.Equals(queueType, "stream", StringComparison.InvariantCultureIgnoreCase))
				{
					return RMQQueueSubtype.Stream;
				}
			}

			return RMQQueueSubtype.Classic;
		}

		private RMQExchangeDataInfo CreateExchangeDataInfo(Exchange exchange, RMQBindingRepository bindings, QueueType queueType, RMQVhost vhost)
		{
			string name = exchange.Name;
            // The default exchange has an empty name in the API, and it is given a readable
            // display name here.
            if (name == "")
				name = "(AMQP default)";

			RMQExchangeDataInfo edi = new RMQExchangeDataInfo(name, vhost, machine
				, RMQExchangeDataInfo.GetType(exchange.Type), queueType, bindings);

			edi.AutoDelete = exchange.AutoDelete;
            edi.Durable = exchange.Durable;
			edi.Internal = exchange.Internal;

			edi.Arguments = SerializableDictionary<string, object>.CreateFrom(RemoveJsonObjectsFromArguments(exchange.Arguments));

			// Counted from the vhost's shared binding repository, which already holds every
			// binding of this vhost.
			edi.BindingCount = bindings.GetBindingsForExchange(edi).Length;

			edi.UserPolicyName = exchange.Policy;

			return edi;			
		}

        public static void RemoveJSONFromBindings(IEnumerable<RMQBinding> bindings)
        {
            foreach (RMQBinding binding in bindings)
            {
                RemoveJsonObjectsFromArguments(binding.Arguments);
            }
        }

        /// <summary>
        /// Keys are copied to a list first, because assigning values while enumerating the
        /// dictionary's Keys would throw. The same instance is returned, already modified.
        /// </summary>
        private static Dictionary<string, object> RemoveJsonObjectsFromArguments(InputArguments arguments)
		{
			foreach (string key in arguments.Keys.ToList())
			{
				object newValue = ConvertJsonValue(arguments[key]);
				arguments[key] = newValue;
			}

            return arguments;
		}

		/// <summary>
		/// Works recursively: JProperty becomes a KeyValuePair, JArray becomes object[], JObject
		/// becomes a Dictionary, JValue becomes its primitive, and any other JToken goes through
		/// ToObject. For example, {"a":[1,2]} becomes a dictionary mapping "a" to object[]{1L, 2L}.
		/// The JToken case has to stay last because every other J-type derives from it.
		/// </summary>
		private static object ConvertJsonValue(object value)
		{
			if (value is KeyValuePair<string, object>)
			{
				var pair = (KeyValuePair<string, object>)value;
				return new KeyValuePair<string, object>(pair.Key, ConvertJsonValue(pair.Value));
			}

			if (value is JProperty property)
			{
				return new KeyValuePair<string, object>(property.Name, ConvertJsonValue(property.Value));
			}

			if (value is JArray array)
			{
                List<object> vals = new List<object>();
				foreach (JToken token in array)
				{
					vals.Add(ConvertJsonValue(token));
				}
				return (object[])vals.ToArray();
			}

			if (value is JObject jObject)
			{
				var result = new Dictionary<string, object>();
				foreach (JProperty item in jObject.Properties())
				{
					result[item.Name] = ConvertJsonValue(item.Value);
				}
				return result;
			}

			if (value is JValue jValue)
			{
				return jValue.Value;
			}

			if (value is JToken jToken)
			{
				return jToken.ToObject(typeof(object));
			}

			return value;
		}


	}
}
