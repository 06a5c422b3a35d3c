/*
 * Runs each RabbitMQ command-line job against the local broker through one machine, and checks the
 * printed text. Helpers from RMQ build the item paths ("vhost;queues;name"), send bodies from
 * temporary files, and poll until the lagging broker statistics show. The names of queues,
 * exchanges, vhosts, policies and shovels carry this run's six-character suffix, either directly
 * or through their vhost, so leftovers on the same broker do not clash. Some tests change broker
 * state outside the program with rabbitmqctl, or switch the exclusive-consumer setting for their
 * duration.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;
using static MQExplorer.Tests.RabbitMQ.RMQ;

namespace MQExplorer.Tests.RabbitMQ
{
	/// <summary>
	/// Each RabbitMQ job once, from the program's start, against the local broker.
	/// </summary>
	public class RabbitMQJobTests
	{
		/// <summary>
		/// A static field, so the machine "rmq-jobs - &lt;host&gt; (RabbitMQ)" is added once and
		/// shared by every test of the class.
		/// </summary>
		private static readonly string M = AddMachine("rmq-jobs");

		private static string NewQueue(string name, params string[] properties)
		{
			// Adds the run suffix, so "tree" becomes "tree-<run>". The bare name is returned, and
			// Queue() wraps it into a path.
			name = name + "-" + Run;
			// Extra properties such as Durable=true or x- arguments follow the name.
			Ok(Concat(new[] { "create", M, "queue", name }, properties));
			return name;
		}

		[Fact]
		public void TreeShowsVhostQueuesExchangesPoliciesAndShovels()
		{
			string q = NewQueue("tree");
			string tree = Ok("tree", M);
			// Bracketed paths join the vhost name to the node names, so vhost "/" gives "VHost:
			// //Queues/...".
			foreach (var node in new[] { "VHost: /", "[VHost: //Queues/" + q + "]", "System Exchanges", "amq.topic (Topic)", "User policies", "Shovels" })
				Assert.Contains(node, tree);
		}

		[Fact]
		public void PropertiesShowTheQueueColumns()
		{
			string q = NewQueue("props", "Durable=true", "x-max-length=7");
			string properties = Ok("properties", M, Queue(q));
			Assert.Contains("Durable: True", properties);
			Assert.Contains("Arguments: x-max-length=7", properties);
		}

		[Fact]
		public void PropertiesShowThePolicyAndTheReadyMessages()
		{
			string q = NewQueue("policed"), policy = "capped-" + Run;
			// The policy pattern is the queue's own name read as a regex, and the policy applies
			// to queues.
			Ctl("set_policy", policy, q, "{\"max-length\":9}", "--apply-to", "queues");
			Send(M, Queue(q), "x", "MessageId=r1");
			// Messages Ready comes from lagging broker statistics. OkOnceItShows polls up to 30
			// more times at half-second intervals, and the policy line is checked on that same
			// output.
			Assert.Contains("Policy: " + policy, OkOnceItShows("Messages Ready: 1", "properties", M, Queue(q)));
		}

		[Fact]
		public void PropertiesOfThePoliciesAndShovelsNodesShowEachOne()
		{
			string from = NewQueue("shovel-from"), to = NewQueue("shovel-to"), shovel = "shovel-" + Run, policy = "limit-" + Run;
			// One AMQP URI, with the test credentials and the configured port, serves as both the
			// source and the destination of the shovel.
			string uri = "amqp://test:test@" + Host + ":" + (System.Environment.GetEnvironmentVariable("MQE_RMQ_AMQP_PORT") ?? "5672");
			// A dynamic shovel from the first queue to the second on this broker. Its parameter
			// JSON is built by hand from the names.
			Ctl("set_parameter", "shovel", shovel, "{\"src-uri\":\"" + uri + "\",\"src-queue\":\"" + from + "\",\"dest-uri\":\"" + uri + "\",\"dest-queue\":\"" + to + "\"}");
			// This policy is only checked for its pattern line under User policies.
			Ctl("set_policy", policy, "^none-" + Run, "{\"max-length\":3}");
			// Shovel state lags as well, so the Shovels node is polled until the shovel's name
			// shows.
			string shovels = OkOnceItShows("Name: " + shovel, "properties", M, "VHost: //Shovels");
			Assert.Contains("Src Queue: " + from, shovels);
			Assert.Contains("Dest Queue: " + to, shovels);
			Assert.Contains("Pattern: ^none-" + Run, Ok("properties", M, "VHost: //Policies/User policies"));
		}

		[Fact]
		public void CreateSendsKnownArgumentsAsTheirType()
		{
			string q = NewQueue("solo", "x-single-active-consumer=true", "x-dead-letter-exchange=42");
			// The boolean argument comes back as True and 42 stays as given. Arguments are joined
			// by "; ", with the dead-letter exchange first even though it was passed second.
			Assert.Contains("Arguments: x-dead-letter-exchange=42; x-single-active-consumer=True", Ok("properties", M, Queue(q)));
		}

		[Fact]
		public void ViewAddsAColumnThatMessagesShow()
		{
			string q = NewQueue("view");
			Send(M, Queue(q), "{\"total\":42}", "MessageId=v1");
			// A JSON-path column: view echoes it as "Total (JSON)", and messages then read 42 from
			// the body.
			Assert.Contains("Column: Total (JSON)", Ok("view", M, Queue(q), "Column=Total:json:$.total"));
			Assert.Contains("Total: 42", Ok("messages", M, Queue(q)));
		}

		[Fact]
		public void SendToAQueueAndThroughAnExchange()
		{
			string q = NewQueue("send");
			string ex = "send-ex-" + Run;
			Ok("create", M, "exchange", ex, "ExchangeType=Topic");
			// The topic binding order.* lets the exchange send below, with routing key order.new,
			// reach the queue. Both messages therefore end up there.
			Ok("create", M, "binding", ex, "Destination=" + q, "DestinationType=Queue", "RoutingKey=order.*");
			Assert.Contains("Sent s1", Send(M, Queue(q), "direct", "MessageId=s1", "CorrelationId=c1"));
			Send(M, Exchange(ex), "routed", "MessageId=s2", "RoutingKey=order.new");
			string messages = Ok("messages", M, Queue(q));
			Assert.Contains("Message Id: s1", messages);
			Assert.Contains("Body: direct", messages);
			Assert.Contains("Routing Key: order.new", messages);
		}

		[Fact]
		public void MessagesBrowseByBasicGetWithoutRemovingThem()
		{
			string q = NewQueue("browse");
			Send(M, Queue(q), "one", "MessageId=b1");
			Send(M, Queue(q), "two", "MessageId=b2");
			// Exclusive consumers are switched off for the listing and restored afterward.
			WithExclusiveConsumers(false, () =>
			{
				// With no count the listing reaches b2. The trailing "1" asks for one message,
				// which must be b1 alone. Both listings still find messages, so browsing has not
				// removed them.
				Assert.Contains("Message Id: b2", Ok("messages", M, Queue(q)));
				string again = Ok("messages", M, Queue(q), "1");
				Assert.Contains("Message Id: b1", again);
				Assert.DoesNotContain("Message Id: b2", again);
			});
		}

		[Fact]
		public void MessagesOfAStreamComeWithOffsets()
		{
			// A stream queue, made durable. Three sends get offsets 0, 1 and 2, so the listing
			// holds offset 2 and, with a count of 2, reaches offset 1.
			string s = NewQueue("stream", "Durable=true", "x-queue-type=stream");
			for (int i = 0; i < 3; i++)
				Send(M, Queue(s), "entry " + i, "MessageId=e" + i);
			string messages = Ok("messages", M, Queue(s));
			Assert.Contains("Offset: 2", messages);
			Assert.Contains("Body: entry 2", messages);
			Assert.Contains("Offset: 1", Ok("messages", M, Queue(s), "2"));
		}

		[Fact]
		public void DeleteRemovesOnlyTheChosenMessage()
		{
			string q = NewQueue("delete");
			foreach (var id in new[] { "d1", "d2", "d3" })
				Send(M, Queue(q), "body " + id, "MessageId=" + id);
			// delete picks the message by its MessageId, and must leave d1 and d3.
			Ok("delete", M, Queue(q), "d2");
			string messages = Ok("messages", M, Queue(q));
			Assert.Contains("Message Id: d1", messages);
			Assert.DoesNotContain("Message Id: d2", messages);
			Assert.Contains("Message Id: d3", messages);
		}

		[Fact]
		public void PurgeEmptiesTheQueue()
		{
			string q = NewQueue("purge");
			Send(M, Queue(q), "x", "MessageId=p1");
			Ok("purge", M, Queue(q));
			// The listing prints "---" per message, so its absence means no message remained.
			Assert.DoesNotContain("---", Ok("messages", M, Queue(q)));
		}

		[Fact]
		public void MoveToDeadletterGoesThroughTheDeadLetterExchange()
		{
			string dlx = "dlx-" + Run;
			Ok("create", M, "exchange", dlx, "ExchangeType=Fanout");
			string dead = NewQueue("dead");
			Ok("create", M, "binding", dlx, "Destination=" + dead, "DestinationType=Queue");
			// The work queue names the fanout exchange as its dead-letter exchange, and that
			// exchange is bound to the dead queue.
			string work = NewQueue("work", "x-dead-letter-exchange=" + dlx);
			Send(M, Queue(work), "keep", "MessageId=w1");
			Send(M, Queue(work), "move", "MessageId=w2");
			// Moving w2 to deadletter must take it out of work. The dead queue then lists it with
			// an x-death entry whose reason is "rejected".
			Ok("move", M, Queue(work), "deadletter", "w2");
			Assert.DoesNotContain("Message Id: w2", Ok("messages", M, Queue(work)));
			string deadLettered = Ok("messages", M, Queue(dead));
			Assert.Contains("Message Id: w2", deadLettered);
			Assert.Contains("\"reason\":\"rejected\"", deadLettered);
		}

		[Fact]
		public void CreateVhostExchangeAndBinding()
		{
			string vhost = "vh-" + Run, ex = "made-" + Run;
			Ok("create", M, "vhost", vhost, "Description=made by a test");
			// The queue name "bound" needs no suffix, because the vhost carries one.
			Ok("create", M, "queue", "bound", "Vhost=" + vhost);
			Ok("create", M, "exchange", ex, "Vhost=" + vhost, "ExchangeType=Headers");
			Ok("create", M, "binding", ex, "Vhost=" + vhost, "Destination=bound", "DestinationType=Queue");
			// The exchange must appear under its vhost in the tree, and its properties must count
			// one binding.
			Assert.Contains("[VHost: " + vhost + "/Exchanges/" + ex + "]", Ok("tree", M));
			Assert.Contains("Bindings: 1", Ok("properties", M, Exchange(ex, vhost)));
		}

		[Fact]
		public void PropertiesListTheBindingsThatDeleteBindingRemoves()
		{
			string q = NewQueue("bound"), ex = "bind-ex-" + Run;
			Ok("create", M, "exchange", ex, "ExchangeType=Topic");
			Ok("create", M, "binding", ex, "Destination=" + q, "DestinationType=Queue", "RoutingKey=a.*");
			// The exact binding line both the exchange's and the queue's properties must print. An
			// empty argument list ends it.
			string binding = "Binding: Source: " + ex + ", Destination: " + q + ", Destination Type: Queue, Routing Key: a.*, Arguments: ";
			Assert.Contains(binding, Ok("properties", M, Exchange(ex)));
			Assert.Contains(binding, Ok("properties", M, Queue(q)));
			Ok("delete-binding", M, ex, "Destination=" + q, "DestinationType=Queue", "RoutingKey=a.*");
			Assert.DoesNotContain("Binding:", Ok("properties", M, Queue(q)));
			// A second delete, this time without DestinationType, must report that no such binding
			// exists. Cli.Run is used because this call is not expected to succeed.
			Assert.Contains("No binding " + ex + " => " + q, Cli.Run("delete-binding", M, ex, "Destination=" + q, "RoutingKey=a.*").Output);
		}

		[Fact]
		public void DeleteQueueRemovesIt()
		{
			string q = NewQueue("gone");
			Ok("delete-queue", M, Queue(q));
			Assert.DoesNotContain(q, Ok("tree", M));
		}

		[Fact]
		public void SchemaExportCompareAndImportRoundTrip()
		{
			// Two new vhosts, and a temporary file for the schema.
			string source = "src-" + Run, target = "dst-" + Run, file = Path.GetTempFileName();
			Ok("create", M, "vhost", source);
			Ok("create", M, "vhost", target);
			Ok("create", M, "queue", "orders", "Vhost=" + source, "Durable=true", "x-max-length=5");
			Ok("create", M, "exchange", "events", "Vhost=" + source, "ExchangeType=Topic");
			Ok("create", M, "binding", "events", "Vhost=" + source, "Destination=orders", "DestinationType=Queue", "RoutingKey=o.#");
			// Passing a VHost node exports that vhost alone, reported as "Exported Vhost".
			Assert.Contains("Exported Vhost", Ok("export-schema", M, file, "VHost: " + source));

			// Comparing against the empty target lists what an import would create. After the
			// import there are no differences, down to the queue's x-max-length argument.
			string differences = Ok("compare-schema", M, file, "VHost: " + target);
			Assert.Contains(";queues;orders", differences);
			Assert.Contains("Create: events => orders (Queue), RK: o.#", differences);
			Ok("import-schema", M, file, "VHost: " + target);
			Assert.Contains("No differences.", Ok("compare-schema", M, file, "VHost: " + target));
			Assert.Contains("Arguments: x-max-length=5", Ok("properties", M, Queue("orders", target)));
		}

		[Fact]
		public void MachineSchemaComparesWithAndImportsIntoTheMachine()
		{
			string source = "msrc-" + Run, fresh = "mnew-" + Run, file = Path.GetTempFileName();
			Ok("create", M, "vhost", source);
			Ok("create", M, "queue", "stock", "Vhost=" + source, "Durable=true");
			// With no node given, the whole machine is exported, and it compares equal to the
			// broker right away.
			Assert.Contains("Exported Machine", Ok("export-schema", M, file));
			Assert.Contains("No differences.", Ok("compare-schema", M, file));
			// The same schema with that vhost renamed: one the broker lacks, created first.
			File.WriteAllText(file, File.ReadAllText(file).Replace("\"" + source + "\"", "\"" + fresh + "\""));
			// Import must create the missing vhost and then its queue, which keeps Durable.
			Assert.Contains("Create: VHost: " + fresh, Ok("import-schema", M, file));
			Assert.Contains("No differences.", Ok("compare-schema", M, file));
			Assert.Contains("Durable: True", Ok("properties", M, Queue("stock", fresh)));

			// Items of two vhosts: the same-named queue of the other vhost stays out.
			Ok("create", M, "queue", "spare", "Vhost=" + fresh);
			Ok("export-schema", M, file, "VHost: " + source + "/Queues/stock", "VHost: " + fresh + "/Queues/spare");
			// One match of the quoted name means the export holds a single "stock" entry.
			Assert.Single(Regex.Matches(File.ReadAllText(file), "\"stock\""));
		}
	}
}
