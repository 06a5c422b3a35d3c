/*
 * Drives the command-line program through Cli.Run against a local ActiveMQ broker and checks each
 * command's exit code and output. Jmx calls the broker's Jolokia HTTP endpoint directly, either to
 * do what the program has no command for or to confirm what a command did. xUnit runs the
 * constructor before every test, so each test starts with a freshly registered machine. QueueWith
 * adds a per-run suffix to queue names, so messages left by earlier runs stay out of listings.
 * Fixed names such as t.orders are shared across runs. The last test checks destination naming and
 * advisory-topic exclusion on in-memory objects only.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Evbevik.ActiveMQ.Internal;
using Evbevik.ActiveMQ.Projects;
using Evbevik.Common;
using MQExplorer.Schema.Specific;
using Xunit;

namespace MQExplorer.Tests.ActiveMQ
{
	/// <summary>
	/// The ActiveMQ jobs from the program's start, against the local broker (.ci/hosts/activemq.sh).
	/// </summary>
	public class ActiveMQTests
	{
		/// <summary>
		/// Name under which the broker is registered as a machine; every command below addresses
		/// it.
		/// </summary>
		private const string M = "amqtests";
		/// <summary>
		/// The same port serves both the registered machine and Jmx, so one environment override
		/// moves both.
		/// </summary>
		private static readonly string Port = Environment.GetEnvironmentVariable("AMQ_JOLOKIA_PORT") ?? "8161";
		/// <summary>
		/// The first six of the 32 hex digits of a new GUID, fixed for the process: all tests in
		/// one run share the suffix, while separate runs get different queue names.
		/// </summary>
		private static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 6);

		public ActiveMQTests()
		{
			// Added anew each time: a machine kept from an earlier run may lack the user.
			Cli.Run("remove-machine", M);
			// Ok asserts, so a refused registration fails the constructor and with it every test.
			Ok("add-machine", "ActiveMQ", M, "Host=127.0.0.1", "Port=" + Port, "Username=admin", "Password=admin");
		}

		/// <summary>
		/// Calls the broker's JMX directly (as the stand-in's user admin), for what the program has
		/// no command for or to check what it did.
		/// </summary>
		private static string Jmx(string mbean, string operation, string arguments = "")
		{
			// The mbean text is appended to the broker's object name: an empty string targets the
			// broker itself, and ",destinationType=Queue,destinationName=x" targets queue x. The
			// arguments text is placed as-is inside the JSON array, so callers pass strings
			// already quoted.
			string request = "{\"type\":\"exec\",\"mbean\":\"org.apache.activemq:type=Broker,brokerName=localhost" + mbean + "\",\"operation\":\"" + operation
			                 + "\",\"arguments\":[" + arguments + "]}";
			using (var web = new WebClient())
			{
				web.Headers[HttpRequestHeader.ContentType] = "application/json";
				// Basic authentication: the user:password pair in UTF-8, then Base64.
				web.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:admin"));
				// UploadString posts the JSON request, and a failing HTTP status throws before the
				// status check below.
				string response = web.UploadString("http://127.0.0.1:" + Port + "/api/jolokia", request);
				// Fails the test unless the JSON reply carries status 200. The raw reply is
				// returned so callers can search it, as SendSetsHeadersAndProperties does with
				// browse().
				Assert.Contains("\"status\":200", response);
				return response;
			}
		}

		/// <summary>
		/// A new queue of this run holding text messages with the given bodies; returns its path.
		/// </summary>
		private static string QueueWith(string name, params string[] bodies)
		{
			// Example: "t.list" with Run "a1b2c3" becomes "t.list.a1b2c3", and the returned path
			// is "Queues/t.list.a1b2c3".
			name = name + "." + Run;
			// The queue is created through the program but filled through JMX, so listing tests do
			// not depend on the program's own send.
			Ok("create", M, "queue", name);
			foreach (var body in bodies)
				Jmx(",destinationType=Queue,destinationName=" + name, "sendTextMessage(java.lang.String)", "\"" + body + "\"");
			// The seven-character "Queues/" prefix is what SendSetsHeadersAndProperties strips
			// with Substring(7) to get the bare queue name back.
			return "Queues/" + name;
		}

		/// <summary>
		/// Writes the text to a new temporary file and returns its path, since send takes the
		/// message body from a file argument.
		/// </summary>
		private static string Body(string text)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, text);
			return file;
		}

		/// <summary>
		/// Runs one command and fails the test with the command's output as the message unless the
		/// exit code is 0. Returns the output for content checks.
		/// </summary>
		private static string Ok(params string[] args)
		{
			var result = Cli.Run(args);
			Assert.True(result.Code == 0, result.Output);
			return result.Output;
		}

		[Fact]
		public void AddMachineTakesHostAndPort()
		{
			// A machine listing line is the name, the system in parentheses, then a tab.
			Assert.Contains(M + " (ActiveMQ)\t", Ok("machines"));
			// Adding a machine on the unreachable port 1 still exits 0. The failure only appears
			// once tree contacts the broker and exits 1.
			var result = Cli.Run("add-machine", "ActiveMQ", "amqbad", "Host=127.0.0.1", "Port=1");
			Assert.Equal(0, result.Code);
			Assert.Equal(1, Cli.Run("tree", "amqbad").Code);
			Ok("remove-machine", "amqbad");
		}

		[Fact]
		public void CreateQueueTopicAndTreeWithSubscribers()
		{
			Ok("create", M, "queue", "t.orders");
			Ok("create", M, "topic", "t.news");
			// Creates a durable subscriber through JMX with client ID c1 and subscription s1 on
			// t.news; the tree shows it as "s1 (c1)" under the topic.
			Jmx("", "createDurableSubscriber", "\"c1\",\"s1\",\"t.news\",null");
			string tree = Ok("tree", M);
			// Queues show their message count in parentheses and topics show none. Each line ends
			// with the item's path in brackets.
			Assert.Contains("t.orders (0)\t[Queues/t.orders]", tree);
			Assert.Contains("t.news\t[Topics/t.news]", tree);
			Assert.Contains("s1 (c1)\t[Topics/t.news/s1 (c1)]", tree);
		}

		[Fact]
		public void PropertiesAreTheBrokerStatistics()
		{
			Ok("create", M, "queue", "t.stats");
			// t.stats has a fixed name and may keep a message from an earlier run. Purging first
			// makes the count exactly 1 after the next send.
			Jmx(",destinationType=Queue,destinationName=t.stats", "purge");
			// A 3000-character body gives a memory usage of at least 1 KB, which the Memory Usage
			// pattern below needs.
			Jmx(",destinationType=Queue,destinationName=t.stats", "sendTextMessage(java.lang.String)", "\"" + new string('x', 3000) + "\"");
			Assert.Contains("t.stats (1)", Ok("tree", M));
			string queue = Ok("properties", M, "Queues/t.stats");
			// Carriage returns are stripped so the line end matches on any platform, and the
			// newline stops "Count: 1" from also matching "Count: 10".
			Assert.Contains("Count: 1\n", queue.Replace("\r", ""));
			Assert.Contains("DLQ: False", queue);
			Assert.Matches("Memory Usage: [1-9][0-9]* KB", queue);

			Ok("create", M, "topic", "t.subs");
			Jmx("", "createDurableSubscriber", "\"c2\",\"s2\",\"t.subs\",null");
			// Topic properties count consumers, and the one durable subscriber gives 1.
			Assert.Contains("Consumer #: 1", Ok("properties", M, "Topics/t.subs"));
			// A subscriber's path is the topic path plus "subscription (client ID)".
			string subscriber = Ok("properties", M, "Topics/t.subs/s2 (c2)");
			Assert.Contains("Client ID: c2", subscriber);
			Assert.Contains("Destination: t.subs", subscriber);
		}

		[Fact]
		public void SchemaExportCompareImportRoundTrip()
		{
			Ok("create", M, "queue", "t.schema");
			string file = Path.GetTempFileName();
			// The export is limited to the one queue path given.
			Ok("export-schema", M, file, "Queues/t.schema");
			Assert.Contains("\"Name\": \"t.schema\"", File.ReadAllText(file));
			// Comparing the file against the broker it was just exported from finds nothing to
			// change.
			Assert.Contains("No differences.", Ok("compare-schema", M, file));

			Ok("delete-queue", M, "Queues/t.schema");
			// With the queue deleted, an advisory topic is written into the file's empty Topics
			// list so the import has something to exclude. The assertion on the import output
			// depends on the export writing exactly "\"Topics\": []".
			File.WriteAllText(file, File.ReadAllText(file).Replace("\"Topics\": []", "\"Topics\": [{\"Name\": \"ActiveMQ.Advisory.t\"}]"));
			Assert.Contains("Create: " + M + "/queue://t.schema", Ok("compare-schema", M, file));
			Assert.DoesNotContain("t.schema", Ok("tree", M));

			string import = Ok("import-schema", M, file);
			// The import recreates the queue but skips the advisory topic and reports it as
			// excluded, so the tree below shows the queue and not the topic.
			Assert.Contains("Excluded (Advisory topics): " + M + "/topic://ActiveMQ.Advisory.t", import);
			string tree = Ok("tree", M);
			Assert.Contains("[Queues/t.schema]", tree);
			Assert.DoesNotContain("ActiveMQ.Advisory.t\t", tree);
		}

		[Fact]
		public void MessagesListsEachMessageWithItsColumns()
		{
			string messages = Ok("messages", M, QueueWith("t.list", "first", "second"));
			// Each message starts with a "--- n" line, so counting those at line starts counts the
			// messages.
			Assert.Equal(2, Regex.Matches(messages, "^--- ", RegexOptions.Multiline).Count);
			// The pattern fixes the column order Id, Body, Body Size, Sent Time, Priority. A
			// five-character body still shows as 1 KB.
			Assert.Matches("--- 1\\s+Id: ID:\\S+\\s+Body: first\\s+Body Size: 1 KB\\s+Sent Time: \\S+ \\S+\\s+Priority: 0", messages);
			Assert.Contains("Body: second", messages);
		}

		[Fact]
		public void SendSetsHeadersAndProperties()
		{
			string queue = QueueWith("t.send");
			// Adds a column that reads the message property "region", given as display name,
			// source kind and property name.
			Ok("view", M, queue, "Column=Region:property:region");
			// Send options are Name=value pairs: JMS priority, correlation ID, and a string
			// property named after the "Properties." prefix.
			Assert.Matches("Sent ID:", Ok("send", M, queue, Body("order"), "Priority=7", "CorrelationID=c-1", "Properties.region=north"));
			string messages = Ok("messages", M, queue);
			Assert.Contains("Priority: 7", messages);
			Assert.Contains("Region: north", messages);
			// The correlation ID is checked through JMX browse() because this view shows no column
			// for it; Substring(7) drops the "Queues/" prefix.
			Assert.Contains("\"JMSCorrelationID\":\"c-1\"", Jmx(",destinationType=Queue,destinationName=" + queue.Substring(7), "browse()"));
		}

		/// <summary>
		/// Built-in columns picked and removed by name are kept in the view for the next run; an
		/// unknown name is refused with the names there are.
		/// </summary>
		[Fact]
		public void ViewPicksBuiltInColumns()
		{
			string queue = QueueWith("t.columns");
			Ok("send", M, queue, Body("order"), "CorrelationID=c-2", "JmsType=order");
			// Before any change, view lists the built-in columns not yet shown under "Can add".
			Assert.Contains("Can add: Correlation ID", Ok("view", M, queue));
			// Column names match regardless of case: "jms type" picks JMS Type, as the listing
			// below shows.
			Ok("view", M, queue, "Column=Correlation ID", "Column=jms type", "Remove=Body Size");
			string messages = Ok("messages", M, queue);
			Assert.Contains("Correlation ID: c-2\nJMS Type: order\nBody: order", messages.Replace("\r", ""));
			Assert.DoesNotContain("Body Size", messages);
			var unknown = Cli.Run("view", M, queue, "Column=Colour");
			// One tuple assertion checks both the exit code 1 and that the error lists the
			// available column names.
			Assert.Equal((1, true), (unknown.Code, unknown.Output.Contains("No column Colour; columns: Body, Id, Sent Time")));
		}

		[Fact]
		public void DeleteRemovesOnlyTheGivenId()
		{
			string queue = QueueWith("t.delete", "keep", "drop");
			// Takes the "drop" message's ID from the listing, where each Id line comes just before
			// that message's Body line.
			string drop = Regex.Match(Ok("messages", M, queue), "Id: (\\S+)\\s+Body: drop").Groups[1].Value;
			Ok("delete", M, queue, drop);
			string messages = Ok("messages", M, queue);
			Assert.Contains("Body: keep", messages);
			// "drop" appears nowhere, so both the message and its ID are gone, while "keep" stays.
			Assert.DoesNotContain("drop", messages);
		}

		[Fact]
		public void PurgeEmptiesTheQueue()
		{
			string queue = QueueWith("t.purge", "a", "b");
			Ok("purge", M, queue);
			// No "---" header means no message was listed.
			Assert.DoesNotContain("---", Ok("messages", M, queue));
		}

		[Fact]
		public void RequestWithoutTheUserIsRefused()
		{
			// This machine is registered without Username or Password.
			Ok("add-machine", "ActiveMQ", "amqnouser", "Host=127.0.0.1", "Port=" + Port);
			var result = Cli.Run("tree", "amqnouser");
			// Removed before the assertions, so a failing assertion does not leave the machine
			// registered.
			Ok("remove-machine", "amqnouser");
			Assert.Equal(1, result.Code);
			// The broker's HTTP 401 text is passed through to the output.
			Assert.Contains("401 (Unauthorized)", result.Output);
		}

		/// <summary>
		/// What JMX or the destination's flags don't allow is refused with the reason.
		/// </summary>
		[Fact]
		public void TopicPurgeAndBytesBodyAreRefused()
		{
			Ok("create", M, "topic", "t.refused");
			var purge = Cli.Run("purge", M, "Topics/t.refused");
			// Purge on a topic exits 1 with a message naming the topic; deleting a message from a
			// topic is refused the same way.
			Assert.Equal((1, true), (purge.Code, purge.Output.Contains("Purge is not supported for the ActiveMQ topic t.refused.")));
			var delete = Cli.Run("delete", M, "Topics/t.refused", "ID:any");
			Assert.Equal((1, true), (delete.Code, delete.Output.Contains("Deleting messages is not supported for Topics/t.refused.")));

			string queue = QueueWith("t.zipped");
			// A GZIP view would make the body binary, and send for ActiveMQ sends text messages
			// only, so the send below exits 1.
			Ok("view", M, queue, "Compression=GZIP");
			var send = Cli.Run("send", M, queue, Body("x"));
			Assert.Equal((1, true), (send.Code, send.Output.Contains("sends text messages only")));
		}

		[Fact]
		public void DestinationNamesAndPaths()
		{
			var machine = new AMQMachineItem { MachineName = "m" };
			var queue = new AMQQueueDataInfo("QUEUE://orders", machine);
			Assert.Equal(("orders", "m/queue://orders", "queue://orders", QueueType.AMQQueue), (queue.QueueName, queue.Path, queue.AMQPath, queue.QueueType));
			var topic = new AMQTopicDataInfo("topic://ActiveMQ.Advisory.Queue", machine);
			Assert.Equal(("ActiveMQ.Advisory.Queue", "m/topic://ActiveMQ.Advisory.Queue", QueueType.AMQTopic), (topic.QueueName, topic.Path, topic.QueueType));

			var importer = new AMQSchemaImporter();
			// Only a topic with the advisory name can be excluded. The same name as a queue, or an
			// ordinary topic, cannot.
			Assert.True(importer.CanItemBeExcluded(TreeItem.CreateForQueue(topic)));
			Assert.False(importer.CanItemBeExcluded(TreeItem.CreateForQueue(new AMQQueueDataInfo("ActiveMQ.Advisory.Queue", machine))));
			Assert.False(importer.CanItemBeExcluded(TreeItem.CreateForQueue(new AMQTopicDataInfo("news", machine))));
		}
	}
}
