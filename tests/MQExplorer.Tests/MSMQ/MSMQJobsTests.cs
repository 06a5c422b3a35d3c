/*
 * Drives the program's MSMQ command-line jobs end to end and checks their printed text. The base
 * class registers its machine in the constructor, removing any earlier one of that name first, and
 * every test command goes through Run. The subclass overrides Run so that the same tests reach
 * MSMQ through a separate msmq-agent process. Queue names carry a per-class prefix ("l" or "a"),
 * so the two classes use different queues. MSMQAgent starts the agent and waits for its "Serving"
 * line, then runs commands in a second application domain until Dispose unloads that domain and
 * stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel.Channels;
using System.Text.RegularExpressions;
using Evbevik.Common;
using Evbevik.MSMQ;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Services.Queueing;
using MQExplorer.MQ;
using Xunit;

namespace MQExplorer.Tests.MSMQ
{
	/// <summary>
	/// Every MSMQ job from the program's start, on a machine of its own: run as written for the
	/// local MSMQ (localhost) and, in the subclass below, through a running msmq-agent (127.0.0.1).
	/// </summary>
	public class MSMQLocalJobsTests
	{
		/// <summary>
		/// Name the program knows the machine by: the host and then the description in parentheses,
		/// e.g. "localhost (MSMQ)". Every command takes it as its second argument.
		/// </summary>
		protected readonly string Machine;
		private readonly string prefix;
		/// <summary>
		/// One body file shared by every test and rewritten by each constructor. The listing and
		/// json-column asserts expect its {"a":1}.
		/// </summary>
		private static readonly string Body = Path.Combine(Path.GetTempPath(), "mqe-msmq-body.json");

		public MSMQLocalJobsTests() : this("localhost", "l", "MSMQ") { }

		protected MSMQLocalJobsTests(string machineName, string prefix, string description, params string[] properties)
		{
			this.prefix = prefix;
			Machine = machineName + " (" + description + ")";
			File.WriteAllText(Body, "{\"a\":1}");
			// The constructor calls Cli.Run directly, not the virtual Run. The remove result is
			// ignored, so a machine left by an earlier run is replaced, and a missing one is no
			// failure.
			Cli.Run("remove-machine", Machine);
			// Extra properties follow the host, as the agent subclass's
			// ConnectionType=RemoteQueueProxy does.
			var added = Cli.Run(new[] { "add-machine", "MSMQ", machineName }.Concat(properties).ToArray());
			Assert.True(added.Code == 0, added.Output);
		}

		/// <summary>
		/// Tree path of a private queue: prefix "l" and job "tree" give "Private queues/ltree". The
		/// create command takes the MSMQ form private$\ltree instead.
		/// </summary>
		private string Q(string job) => "Private queues/" + prefix + job;

		/// <summary>
		/// Every test command passes through here. The agent subclass overrides it so that the
		/// command runs in its client domain.
		/// </summary>
		protected virtual (int Code, string Output) Run(params string[] args) => Cli.Run(args);

		private string Ok(params string[] args)
		{
			var result = Run(args);
			Assert.True(result.Code == 0, string.Join(" ", args) + ": " + result.Output);
			return result.Output;
		}

		private string NewQueue(string job, bool transactional = false)
		{
			// The delete result is not checked, so a queue from an earlier run is dropped and a
			// missing one is ignored. The create that follows therefore starts from an empty
			// queue.
			Run("delete-queue", Machine, Q(job));
			// The bool prints as "True" or "False", e.g. "Transactional=True".
			Ok("create", Machine, "queue", "private$\\" + prefix + job, "Transactional=" + transactional);
			return Q(job);
		}

		private string Send(string queue, string label)
		{
			// Takes the id from the "Sent <id>" line. With no such line, the group value is an
			// empty string.
			return Regex.Match(Ok("send", Machine, queue, Body, "Label=" + label), @"Sent (\S+)").Groups[1].Value;
		}

		/// <summary>
		/// Ids in the order the messages listing prints them, one per "Id: " line. The delete and
		/// back tests compare against this order.
		/// </summary>
		private string[] Ids(string queue) => Regex.Matches(Ok("messages", Machine, queue), @"Id: (\S+)").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

		[Fact]
		public void AddMachineListsIt()
		{
			Assert.Contains(Machine, Ok("machines"));
		}

		[Fact]
		public void TreeShowsQueuesJournalsAndSystemQueuesWithCounts()
		{
			var queue = NewQueue("tree");
			Send(queue, "t");
			var local = new MSMQMachineItem { MachineName = "localhost" };
			// Sends one empty message to a private queue on "otherhost", so that the local
			// machine's tree shows an entry for that remote path with a count in parentheses.
			new DirectQueueingService(local).SendMessage(new UserQueueDataInfo(@"otherhost\private$\" + prefix + "far", QueueTransactionalStatus.Unknown, QueueType.PrivateRemote, local), new MessageProxy(), QueueTransactionalStatus.Unknown);
			var tree = Ok("tree", Machine);
			Assert.Contains("otherhost\\private$\\" + prefix + "far (", tree);
			// A label is the name and its message count in parentheses, then a tab and the
			// bracketed tree path. One message sent gives "ltree (1)\t[Private queues/ltree]".
			Assert.Contains(prefix + "tree (1)\t[" + queue + "]", tree);
			Assert.Contains("journal (0)\t[" + queue + "/journal]", tree);
			Assert.Contains("[System queues/Transactional dead-letter messages]", tree);
			Assert.Contains("Public queues", tree);
		}

		[Fact]
		public void PropertiesAndSetChangeTheQueue()
		{
			var queue = NewQueue("props", true);
			Assert.Contains("Transactional: True", Ok("properties", Machine, queue));
			// One set call takes several Name=value pairs. MaximumQueueSize 2048 must read back as
			// a quota of 2048 KB.
			Ok("set", Machine, queue, "Label=Orders", "UseJournalQueue=true", "MaximumQueueSize=2048");
			var properties = Ok("properties", Machine, queue);
			Assert.Contains("Label: Orders", properties);
			Assert.Contains("Use Journal: True", properties);
			Assert.Contains("Quota: 2048 KB", properties);
		}

		[Fact]
		public void QuotaUsedShowsItsPercentage()
		{
			var queue = NewQueue("quota");
			Ok("set", Machine, queue, "MaximumQueueSize=4");
			Send(queue, "q");
			// With a 4 KB quota and one message, the regex needs a whole percentage that starts
			// with a non-zero digit on its own line, so 0% fails.
			Assert.Matches(@"\nQuota Used: [1-9]\d*%\r?\n", Ok("properties", Machine, queue));
		}

		[Fact]
		public void NetBinaryAndWcfBodiesShowAsText()
		{
			var serialized = new MemoryStream();
			// Two bodies the text view must decode: a BinaryFormatter-serialized string, and a WCF
			// message written by the binary message encoder.
			new BinaryFormatter().Serialize(serialized, "order 42");
			var encoded = new MemoryStream();
			new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder.WriteMessage(Message.CreateMessage(MessageVersion.Default, "urn:place", "order 43"), encoded);
			// Each tuple holds the Encoding value for view, the body, one send property
			// (BodyType=768 for the serialized string) and the text the listing must contain.
			foreach (var (encoding, body, property, shown) in new[] { ("NET_BINARY", serialized, "BodyType=768", "Body: order 42\n"), ("WCF", encoded, "Label=wcf", ">order 43</string>") })
			{
				var queue = NewQueue(encoding.ToLowerInvariant());
				string file = Path.GetTempFileName();
				File.WriteAllBytes(file, body.ToArray());
				Ok("send", Machine, queue, file, property);
				Ok("view", Machine, queue, "Encoding=" + encoding);
				// Carriage returns are dropped so that the expected "\n" matches under either line
				// ending.
				Assert.Contains(shown, Ok("messages", Machine, queue).Replace("\r", ""));
			}
		}

		[Fact]
		public void ViewAddsAColumnToMessages()
		{
			var queue = NewQueue("view");
			Send(queue, "v");
			Send(queue, "w");
			// A column is Name:kind:path. The json path a reads the body's field a, which shows as
			// "Field a: 1".
			Ok("view", Machine, queue, "Column=Field a:json:a");
			Assert.Contains("Field a: 1", Ok("messages", Machine, queue));
			// With no column that reads the body, the listing leaves it unread until messages loads it.
			Ok("view", Machine, queue, "Reset=true", "Remove=Body size", "Column=Msg #");
			var messages = Ok("messages", Machine, queue).Replace("\r", "");
			// Both bodies must still print, and Msg # numbers the messages from 1 in listing
			// order.
			Assert.Equal(2, Regex.Matches(messages, "Body: \\{\"a\":1}").Count);
			Assert.Contains("Msg #: 1\n", messages);
			Assert.Contains("Msg #: 2\n", messages);
		}

		[Fact]
		public void SendListsInTransactionalAndPlainQueues()
		{
			// Runs once transactional and once plain, with the queue names ending in "sendTrue"
			// and "sendFalse".
			foreach (var transactional in new[] { true, false })
			{
				var queue = NewQueue("send" + transactional, transactional);
				var id = Send(queue, "hello");
				var messages = Ok("messages", Machine, queue);
				Assert.Contains("Id: " + id, messages);
				Assert.Contains("Label: hello", messages);
				Assert.Contains("Body: {\"a\":1}", messages);
			}
		}

		[Fact]
		public void DeleteRemovesOnlyThatMessage()
		{
			var queue = NewQueue("delete");
			var first = Send(queue, "1");
			var second = Send(queue, "2");
			Ok("delete", Machine, queue, first);
			// Comparing the whole id list proves that exactly the second message is left.
			Assert.Equal(new[] { second }, Ids(queue));
		}

		[Fact]
		public void PurgeEmptiesTheQueue()
		{
			var queue = NewQueue("purge", true);
			Send(queue, "1");
			Ok("purge", Machine, queue);
			Assert.Empty(Ids(queue));
		}

		[Fact]
		public void RequeueSendsAJournalCopyBackToItsQueue()
		{
			var queue = NewQueue("requeue", true);
			var id = Send(queue, "r");
			Ok("delete", Machine, queue, id);
			// The deleted message is looked up by the same id under System queues/Journal
			// messages. Moving it with requeue must report "Moved to ", and Single checks that the
			// queue holds one message again.
			Assert.Contains("Moved to ", Ok("move", Machine, "System queues/Journal messages", "requeue", id));
			Assert.Single(Ids(queue));
		}

		[Fact]
		public void BackMovesTheMessageBehindTheOthers()
		{
			var queue = NewQueue("back", true);
			var first = Send(queue, "1");
			var second = Send(queue, "2");
			// Moving the first message back puts it after the second, so the listing begins with
			// the second.
			Ok("move", Machine, queue, "back", first);
			var ids = Ids(queue);
			Assert.Equal(2, ids.Length);
			Assert.Equal(second, ids[0]);
		}

		[Fact]
		public void SubqueueTakesTheMessage()
		{
			var queue = NewQueue("sub");
			var id = Send(queue, "s");
			// Moving to subqueue=held shows the main queue at 0 and the subqueue's count after " :
			// " in the tree. The subqueue is then read at the queue path plus "/held".
			Ok("move", Machine, queue, "subqueue=held", id);
			Assert.Contains(prefix + "sub (0) : 1", Ok("tree", Machine));
			Assert.Equal(new[] { id }, Ids(queue + "/held"));
		}

		[Fact]
		public void CreateAndDeleteQueue()
		{
			var queue = NewQueue("create");
			// The second create goes through Run, not Ok, because it must fail. Only its output is
			// checked.
			Assert.Contains("already exists", Run("create", Machine, "queue", "private$\\" + prefix + "create").Output);
			Ok("delete-queue", Machine, queue);
			// After the queue is deleted, its bracketed path must be gone from the tree.
			Assert.DoesNotContain("[" + queue + "]", Ok("tree", Machine));
		}
	}

	public class MSMQAgentJobsTests : MSMQLocalJobsTests, IClassFixture<MSMQAgent>
	{
		private readonly MSMQAgent agent;

		public MSMQAgentJobsTests(MSMQAgent agent) : base("127.0.0.1", "a", "MSMQ QueueProxy", "ConnectionType=RemoteQueueProxy")
		{
			this.agent = agent;
		}

		protected override (int Code, string Output) Run(params string[] args) => agent.Run(args);
	}

	public class MSMQAgentStopTests
	{
		[Fact]
		public void AMachineAddedWhileTheAgentRunsStaysAfterItStops()
		{
			string project;
			using (var agent = new MSMQAgent())
			{
				project = agent.Project;
				// The machine is added by a separate Cli.Run against the agent's project file
				// while the agent is running. After Dispose stops the agent, that file must still
				// list it under the description "Remote MSMQ".
				Assert.Equal(0, Cli.Run("-Project=" + project, "add-machine", "MSMQ", "added-meanwhile").Code);
			}
			Assert.Contains("added-meanwhile (Remote MSMQ)", Cli.Run("-Project=" + project, "machines").Output);
		}
	}

	/// <summary>
	/// `MQExplorer.exe msmq-agent` in a process of its own, serving until its input closes. The
	/// commands that reach it run in an application domain of their own: Mono's WCF client leaves
	/// completed TransactionScopes on the threads it uses, which later tests would trip over.
	/// </summary>
	public sealed class MSMQAgent : IDisposable
	{
		/// <summary>
		/// A GUID makes the project file unique for each agent. Tests pass the same path as
		/// -Project= to reach that project.
		/// </summary>
		public readonly string Project = Path.Combine(Path.GetTempPath(), "mqe-msmq-agent-" + Guid.NewGuid().ToString("N") + ".xml");
		private readonly Process process;
		private readonly AppDomain domain;
		private readonly ClientRunner client;

		public MSMQAgent()
		{
			// Path of the program's own assembly, which is then run under mono as the agent.
			var exe = new Uri(typeof(Program).Assembly.CodeBase).LocalPath;
			process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\" -Project=" + Project + " msmq-agent")
			{
				UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
			});
			string line, seen = "";
			// Reads standard output until a line starts with "Serving", collecting earlier lines
			// for the failure message. A null line means the output ended before the agent was
			// ready.
			while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Serving"))
				seen += line + "\n";
			Assert.True(line != null, "msmq-agent did not start: " + seen);
			// The second domain has the same setup, so the client's threads and their
			// TransactionScope state go away when Dispose unloads it.
			domain = AppDomain.CreateDomain("msmq-agent-client", null, AppDomain.CurrentDomain.SetupInformation);
			// ClientRunner derives from MarshalByRefObject, so client is a proxy and each Run call
			// executes inside that domain.
			client = (ClientRunner)domain.CreateInstanceAndUnwrap(typeof(ClientRunner).Assembly.FullName, typeof(ClientRunner).FullName);
		}

		public (int Code, string Output) Run(string[] args)
		{
			var result = client.Run(args);
			// The result comes back as two strings, the exit code and then the output, and is
			// parsed into the tuple.
			return (int.Parse(result[0]), result[1]);
		}

		public void Dispose()
		{
			// The client domain is unloaded first. Closing standard input then ends the agent,
			// which gets 20 seconds before it is killed.
			AppDomain.Unload(domain);
			process.StandardInput.Close();
			if (!process.WaitForExit(20000))
				process.Kill();
		}

		private sealed class ClientRunner : MarshalByRefObject
		{
			public string[] Run(string[] args)
			{
				var result = Cli.Run(args);
				// Packs the code and output into a string array that Run above unpacks by
				// position.
				return new[] { result.Code.ToString(), result.Output };
			}
		}
	}
}
