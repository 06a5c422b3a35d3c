/*
 * Checks the RabbitMQ model's rules on objects built in memory. These cover policy matching and
 * merging on an RMQVhost, dead-letter marking through a binding repository, and which tree nodes
 * the mapper builds for browsing and for schema work. The last two tests use the real broker
 * through the RMQ helpers: deleting one of two identical messages, and the exclusive listing
 * refusing a queue that already has a consumer.
 */
using System.Collections.Generic;
using System.Linq;
using EasyNetQ.Management.Client.Model;
using Evbevik.Common;
using Evbevik.RabbitMQ;
using Evbevik.RabbitMQ.Projects;
using Evbevik.RabbitMQ.Services;
using global::RabbitMQ.Client;
using Xunit;
using static MQExplorer.Tests.RabbitMQ.RMQ;

namespace MQExplorer.Tests.RabbitMQ
{
	/// <summary>
	/// The rules the RabbitMQ jobs rest on.
	/// </summary>
	public class RabbitMQRuleTests
	{
		/// <summary>
		/// Shared by the in-memory tests. The tree test replaces its LoadedMachine.
		/// </summary>
		private static readonly RMQMachineItem Machine = new RMQMachineItem { MachineName = "h" };

		private static RawPolicy Policy(string name, string pattern, ApplyMode applyTo, int priority, params (string Key, object Value)[] definition)
		{
			// Every policy belongs to vhost "/". The definition pairs fill its Definition
			// dictionary, which the merge test reads.
			var policy = new RawPolicy { Vhost = "/", Name = name, Pattern = pattern, ApplyTo = applyTo, Priority = priority };
			foreach (var pair in definition)
				policy.Definition[pair.Key] = pair.Value;
			return policy;
		}

		private static RMQBinding Binding(string source, string destination, RMQDestinationType type) =>
			new RMQBinding { Source = source, Destination = destination, DestinationType = type, Vhost = "/", Arguments = new InputArguments() };

		[Fact]
		public void HighestPriorityMatchingPolicyWinsAndPoliciesForTheOtherKindAreSkipped()
		{
			var vhost = new RMQVhost
			{
				UserPolicies = new[] { Policy("low", "^ord", ApplyMode.All, 1), Policy("high", "ders", ApplyMode.Queues, 5), Policy("ex", "orders", ApplyMode.Exchanges, 9) },
			};
			// Patterns are regexes. For queue "orders", low (^ord, priority 1) and high (ders, 5)
			// both match and high wins, while ex is for exchanges only. For exchange "orders", ex
			// (9) beats low, and for "ord" only low matches.
			Assert.Equal("high", vhost.GetMatchingUserPolicyForQueue("orders").Name);
			Assert.Equal("ex", vhost.GetMatchingUserPolicyForExchange("orders").Name);
			Assert.Equal("low", vhost.GetMatchingUserPolicyForExchange("ord").Name);
			Assert.Null(vhost.GetMatchingUserPolicyForQueue("invoices"));
			// No operator policies are set, so this lookup gives null.
			Assert.Null(vhost.GetMatchingOperatorPolicyForQueue("orders"));
		}

		[Fact]
		public void UserAndOperatorPoliciesMergeToTheSmallerLimit()
		{
			var vhost = new RMQVhost
			{
				UserPolicies = new[] { Policy("u", ".*", ApplyMode.All, 0, ("max-length", 1000L), ("message-ttl", 60000L), ("max-length-bytes", 4000000000L)) },
				OperatorPolicies = new[] { Policy("o", ".*", ApplyMode.All, 0, ("max-length", 500L), ("expires", 100L), ("max-length-bytes", 3000000000L)) },
			};
			// Where both policies set a limit, the smaller one is kept: max-length 1000 against
			// 500 gives 500. message-ttl and expires each come from the one policy that has them.
			var merged = vhost.GetAllDefinitions("u", "o");
			Assert.Equal(500, merged["max-length"]);
			Assert.Equal(60000L, merged["message-ttl"]);
			Assert.Equal(100L, merged["expires"]);
			Assert.Equal(500, vhost.GetDefinition("max-length", "u", "o"));
			// With null as the operator policy only u counts, and u has no expires.
			Assert.Null(vhost.GetDefinition("expires", "u", null));
			// Byte limits above the Int32 range still merge.
			Assert.Equal(3000000000L, merged["max-length-bytes"]);
			Assert.Equal(3000000000L, vhost.GetDefinition("max-length-bytes", "u", "o"));
		}

		[Fact]
		public void DeadLetterTargetsAreMarkedThroughBindingsAndStaleMarksCleared()
		{
			var vhost = new RMQVhost { Name = "/" };
			// The bindings chain dlx to ex2 to the queue parked, with ex2 bound back to dlx as a
			// loop. other to plain stands apart.
			var repository = new RMQBindingRepository(new List<RMQBinding>
			{
				Binding("dlx", "ex2", RMQDestinationType.Exchange), Binding("ex2", "parked", RMQDestinationType.Queue),
				Binding("ex2", "dlx", RMQDestinationType.Exchange), Binding("other", "plain", RMQDestinationType.Queue),
			});
			var queues = new[] { "work", "parked", "plain" }.Select(n => new RMQQueueDataInfo(n, vhost, RMQQueueSubtype.Classic, Machine, repository)
				{ Arguments = new Evbevik.Common.Utils.SerializableDictionary<string, object>() }).ToList();
			// Only work names a dead-letter exchange in its arguments.
			queues[0].Arguments["x-dead-letter-exchange"] = "dlx";
			var exchanges = new[] { "dlx", "ex2", "other", "pdlx" }.Select(n => new RMQExchangeDataInfo(n, vhost, Machine, RMQExchangeType.Direct, QueueType.RMQExchange, repository)).ToList();
			// other is marked beforehand and must end up unmarked.
			exchanges[2].SetDeadletter(true);

			// Pattern "x" matches none of the queue names, yet the policy's dead-letter exchange
			// pdlx must still end up marked.
			RMQDeadletterService.DetermineDeadletters(queues, exchanges, new[] { Policy("p", "x", ApplyMode.Queues, 0, ("dead-letter-exchange", "pdlx")) }, repository);

			Assert.Equal(new[] { "dlx", "ex2", "pdlx" }, exchanges.Where(e => e.IsDeadletter).Select(e => e.QueueName));
			// From dlx the marks follow the bindings to ex2 and parked. plain, reached only from
			// the unmarked other, stays unmarked, as does work, which only points at dlx.
			Assert.Equal(new[] { "parked" }, queues.Where(q => q.IsDeadletter).Select(q => q.QueueName));
		}

		[Fact]
		public void TreeHasAdminNodesWhenBrowsingAndBindingsAndPolicyItemsForSchemas()
		{
			var vhost = new RMQVhost { Name = "/", UserPolicies = new[] { Policy("p1", ".*", ApplyMode.All, 0) }, OperatorPolicies = new RawPolicy[0] };
			var repository = new RMQBindingRepository(new List<RMQBinding> { Binding("events", "orders", RMQDestinationType.Queue) });
			var loaded = new RMQLoadedVHost(vhost) { Bindings = new List<RMQBinding> { Binding("events", "orders", RMQDestinationType.Queue) } };
			loaded.Queues.Add(new RMQQueueDataInfo("orders", vhost, RMQQueueSubtype.Classic, Machine, repository));
			loaded.SystemExchanges.Add(new RMQExchangeDataInfo("amq.direct", vhost, Machine, RMQExchangeType.Direct, QueueType.RMQSystemExchange, repository));
			// One vhost with one queue, one system exchange, one binding and one user policy, and
			// an empty static-shovel list.
			Machine.LoadedMachine = new RMQLoadedMachine { LoadedVhosts = { loaded }, StaticShovels = RMQLoadedShovels.CreateForStaticShovels(new Shovel[0]) };

			// Browsing (false) shows System Exchanges and the policy groups but no Bindings node
			// or policy entries. Schema mode (true) drops System Exchanges and adds Bindings, with
			// "RK: " left empty for the blank routing key, plus p1 under User policies.
			var browse = Labels(new RMQTreeItemMapper(Machine, false).GetQueuesTree());
			Assert.Equal(new[] { "VHost: /", "Queues", "orders", "Exchanges", "System Exchanges", "amq.direct", "Policies", "User policies", "Static shovels" }, browse);
			var schema = Labels(new RMQTreeItemMapper(Machine, true).GetQueuesTree());
			Assert.Equal(new[] { "VHost: /", "Queues", "orders", "Exchanges", "Bindings", "events => orders (Queue), RK: ", "Policies", "User policies", "p1", "Static shovels" }, schema);
		}

		private static List<string> Labels(TreeItem item) =>
			item.GetChildItems().SelectMany(child => new[] { child.TreeLabel }.Concat(Labels(child))).ToList();

		[Fact]
		public void DeleteRemovesOneOfTwoIdenticalMessages()
		{
			string machine = AddMachine("rmq-rules"), q = "twins-" + Run;
			Ok("create", machine, "queue", q);
			Send(machine, Queue(q), "same", "MessageId=t1");
			Send(machine, Queue(q), "same", "MessageId=t1");
			Ok("delete", machine, Queue(q), "t1");
			// Both sends carry MessageId t1. Delete must remove only one of them, so t1 is still
			// listed.
			Assert.Contains("Message Id: t1", Ok("messages", machine, Queue(q)));
		}

		[Fact]
		public void ExclusiveBrowsingRefusesAQueueThatHasAConsumer()
		{
			string machine = AddMachine("rmq-exclusive"), q = "busy-" + Run;
			Ok("create", machine, "queue", q);
			// A direct AMQP client on the same broker and credentials.
			var factory = new ConnectionFactory { HostName = Host, UserName = "test", Password = "test", Port = int.Parse(System.Environment.GetEnvironmentVariable("MQE_RMQ_AMQP_PORT") ?? "5672") };
			using (var connection = factory.CreateConnection())
			using (var channel = connection.CreateModel())
			{
				// Consumes without auto-ack, so the queue has one consumer for as long as the
				// channel stays open.
				channel.BasicConsume(q, false, new DefaultBasicConsumer(channel));
				WithExclusiveConsumers(true, () =>
				{
					var result = Cli.Run("messages", machine, Queue(q));
					// With exclusive consumers on, the listing must exit with code 1 and report
					// the existing consumer count.
					Assert.Equal(1, result.Code);
					Assert.Contains("Cannot open queue in exclusive mode, there is already 1 consumer(s)", result.Output);
				});
			}
		}
	}
}
