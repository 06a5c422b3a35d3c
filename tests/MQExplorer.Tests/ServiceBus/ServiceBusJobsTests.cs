using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MQExplorer.Tests.ServiceBus
{
	/// <summary>
	/// Each Service Bus job from the program's start, against the stand-in namespace.
	/// </summary>
	public class ServiceBusJobsTests
	{
		static readonly string M = "sb-" + Guid.NewGuid().ToString("N").Substring(0, 8);
		// Entity names are new on every run, as the stand-in keeps its entities while it runs.
		static readonly string S = M.Substring(3, 4);
		static readonly string Body = Path.GetTempFileName();

		static ServiceBusJobsTests()
		{
			File.WriteAllText(Body, "hello");
			Ok("add-machine", "ServiceBus", M, "ConnectionType=Emulator", "EmulatorHost=127.0.0.1",
				"EmulatorPort=" + (Environment.GetEnvironmentVariable("MQE_ASB_AMQP_PORT") ?? "5682"),
				"EmulatorAdminPort=" + (Environment.GetEnvironmentVariable("MQE_ASB_ADMIN_PORT") ?? "5310"));
		}

		internal static string Ok(params string[] args)
		{
			var result = Cli.Run(args);
			Assert.True(result.Code == 0, string.Join(" ", args) + ": " + result.Output);
			return result.Output;
		}

		static void Send(string queue, string id, params string[] properties) =>
			Ok(new[] { "send", M, queue, Body, "MessageNonuniqueId=" + id }.Concat(properties).ToArray());

		static string Ids(string queue) =>
			string.Join(",", Ok("messages", M, queue).Split('\n').Where(l => l.StartsWith("Msg Id: ")).Select(l => l.Substring(8).Trim()));

		static string TreeLine(string path) => Ok("tree", M).Split('\n').First(l => l.Contains("[" + path + "]")).Trim();

		[Fact]
		public void TreeShowsEntitiesSubqueuesAndTheirCounts()
		{
			Ok("create", M, "queue", S + "tree-q");
			Ok("create", M, "queue", S + "tree-qs", "RequiresSession=true");
			Ok("create", M, "topic", S + "tree-t");
			Ok("create", M, "subscription", S + "tree-t/s");
			Send("Queues/" + S + "tree-q", "a");
			Send("Queues/" + S + "tree-q", "b");
			Ok("move", M, "Queues/" + S + "tree-q", "deadletter=why", "b");
			var tree = Ok("tree", M);
			foreach (var path in new[] { "Queues/" + S + "tree-q/Transfer", "Queues/" + S + "tree-q/Transfer Deadletter", "Queues/" + S + "tree-q/Scheduled", "Queues/" + S + "tree-q/Deferred",
				"Queues/" + S + "tree-qs/Ungrouped by session", "Topics/" + S + "tree-t/s/Deadletter", "Topics/" + S + "tree-t/Scheduled" })
				Assert.Contains("[" + path + "]", tree);
			Assert.StartsWith("Deadletter (1)", TreeLine("Queues/" + S + "tree-q/Deadletter"));
			Assert.StartsWith(S + "tree-q (1", TreeLine("Queues/" + S + "tree-q"));
			Assert.Equal("b", Ids("Queues/" + S + "tree-q/Deadletter"));
			Assert.Equal("", Ids("Queues/" + S + "tree-q/Transfer"));
		}

		[Fact]
		public void AddMachineTakesTheTierFromTheNamespace()
		{
			Ok("add-machine", "ServiceBus", M + "-basic", "ConnectionType=Emulator", "EmulatorHost=127.0.0.1",
				"EmulatorPort=" + (Environment.GetEnvironmentVariable("MQE_ASB_BASIC_AMQP_PORT") ?? "5683"),
				"EmulatorAdminPort=" + (Environment.GetEnvironmentVariable("MQE_ASB_BASIC_ADMIN_PORT") ?? "5311"));
			Assert.Contains(M + "-basic (Azure SB Emulator)\tAzure\tAzure Service Bus - Basic", Ok("machines"));
		}

		[Fact]
		public void CreateQueueTopicAndSubscriptionWithRules()
		{
			Ok("create", M, "queue", S + "create-q", "MaxDeliveryCount=7");
			Ok("create", M, "topic", S + "create-t");
			Ok("create", M, "subscription", S + "create-t/red", "Rule=red:sys.Label = 'red'");
			Assert.Contains("Max Delivery Count: 7", Ok("properties", M, "Queues/" + S + "create-q"));
			Assert.Contains("SQL: sys.Label = 'red'", Ok("properties", M, "Topics/" + S + "create-t/red"));
			Send("Topics/" + S + "create-t", "r", "MessageLabel=red");
			Send("Topics/" + S + "create-t", "b", "MessageLabel=blue");
			Assert.Equal("r", Ids("Topics/" + S + "create-t/red"));
		}

		[Fact]
		public void ARuleOnAUserPropertyRoutesTheMessage()
		{
			Ok("create", M, "topic", S + "user-t");
			Ok("create", M, "subscription", S + "user-t/high", "Rule=high:severity = 'high'");
			Send("Topics/" + S + "user-t", "h", "Properties.severity=high");
			Send("Topics/" + S + "user-t", "l", "Properties.severity=low");
			Assert.Equal("h", Ids("Topics/" + S + "user-t/high"));
		}

		[Fact]
		public void PropertiesShowTheEntitySettingsAndCounts()
		{
			Ok("create", M, "queue", S + "props-q", "LockDuration=00:00:45");
			Send("Queues/" + S + "props-q", "p");
			var properties = Ok("properties", M, "Queues/" + S + "props-q");
			Assert.Contains("Lock Duration: 00:00:45", properties);
			Assert.Contains("Count: 1", properties);
		}

		[Fact]
		public void ViewAddsAColumnToTheListing()
		{
			Ok("create", M, "queue", S + "view-q");
			Send("Queues/" + S + "view-q", "v");
			Assert.Contains("Column: Word (Regex)", Ok("view", M, "Queues/" + S + "view-q", "Column=Word:regex:h\\w+"));
			Assert.Contains("Word: hello", Ok("messages", M, "Queues/" + S + "view-q"));
		}

		[Fact]
		public void SendScheduledWithASessionAndListPerSession()
		{
			Ok("create", M, "queue", S + "send-qs", "RequiresSession=true");
			Send("Queues/" + S + "send-qs", "a1", "SessionId=A");
			Send("Queues/" + S + "send-qs", "b1", "SessionId=B");
			Send("Queues/" + S + "send-qs", "a2", "SessionId=A", "ScheduledTime=" + DateTime.Now.AddDays(1).ToString("s"));
			Assert.Equal("a1,b1", Ids("Queues/" + S + "send-qs"));
			Assert.Equal("a1,b1", Ids("Queues/" + S + "send-qs/Ungrouped by session"));
			// Each session is listed; B has no scheduled message and shows as an empty entry.
			Assert.Equal("a2,", Ids("Queues/" + S + "send-qs/Scheduled"));
		}

		[Fact]
		public void DeleteTakesOnlyTheChosenMessages()
		{
			Ok("create", M, "queue", S + "delete-q");
			foreach (var id in new[] { "d1", "d2", "d3" })
				Send("Queues/" + S + "delete-q", id);
			Ok("delete", M, "Queues/" + S + "delete-q", "d2");
			Assert.Equal("d1,d3", Ids("Queues/" + S + "delete-q"));
			// d1 was received and abandoned on the way to d2; d3 was never received.
			var counts = Ok("messages", M, "Queues/" + S + "delete-q").Split('\n').Where(l => l.StartsWith("Delivery Count")).Select(l => l.Trim());
			Assert.Equal(new[] { "Delivery Count: 2", "Delivery Count: 1" }, counts);

			Ok("create", M, "queue", S + "delete-qs", "RequiresSession=true");
			Send("Queues/" + S + "delete-qs", "s1", "SessionId=A");
			Send("Queues/" + S + "delete-qs", "s2", "SessionId=B");
			Ok("delete", M, "Queues/" + S + "delete-qs", "s2");
			Assert.Equal("s1", Ids("Queues/" + S + "delete-qs"));
		}

		[Fact]
		public void PurgeEmptiesQueuesAndSubscriptionSubqueues()
		{
			Ok("create", M, "queue", S + "purge-q");
			Send("Queues/" + S + "purge-q", "p1");
			Send("Queues/" + S + "purge-q", "p2");
			Ok("purge", M, "Queues/" + S + "purge-q");
			Assert.Equal("", Ids("Queues/" + S + "purge-q"));

			Ok("create", M, "topic", S + "purge-t");
			Ok("create", M, "subscription", S + "purge-t/s");
			Send("Topics/" + S + "purge-t", "t1");
			Ok("move", M, "Topics/" + S + "purge-t/s", "deadletter=x", "t1");
			Assert.Equal("t1", Ids("Topics/" + S + "purge-t/s/Deadletter"));
			Ok("purge", M, "Topics/" + S + "purge-t/s/Deadletter");
			Assert.Equal("", Ids("Topics/" + S + "purge-t/s/Deadletter"));
		}

		[Fact]
		public void MoveToDeadletterRequeueDeferAndSchedule()
		{
			Ok("create", M, "queue", S + "move-q");
			Send("Queues/" + S + "move-q", "m1");
			Send("Queues/" + S + "move-q", "m2");
			Ok("move", M, "Queues/" + S + "move-q", "deadletter=broken", "m1");
			Assert.Contains("DL Reason: broken", Ok("messages", M, "Queues/" + S + "move-q/Deadletter"));
			Assert.Contains("Moved to", Ok("move", M, "Queues/" + S + "move-q/Deadletter", "requeue", "m1"));
			Ok("move", M, "Queues/" + S + "move-q", "defer", "m2");
			Assert.Equal("m2", Ids("Queues/" + S + "move-q/Deferred"));
			Ok("move", M, "Queues/" + S + "move-q/Deferred", "schedule=" + DateTime.Now.AddDays(1).ToString("s"), "m2");
			Assert.Equal("", Ids("Queues/" + S + "move-q/Deferred"));
			Assert.Equal("m2", Ids("Queues/" + S + "move-q/Scheduled"));
			Assert.Equal("m1", Ids("Queues/" + S + "move-q"));
		}

		[Fact]
		public void SetSavesSettingsAndStatus()
		{
			Ok("create", M, "queue", S + "set-q");
			Ok("set", M, "Queues/" + S + "set-q", "MaxDeliveryCount=3", "EnableDeadLetteringOnMessageExpiration=true", "Status=ReceiveDisabled");
			var properties = Ok("properties", M, "Queues/" + S + "set-q");
			Assert.Contains("Max Delivery Count: 3", properties);
			Assert.Contains("Dead Letter On Msg Expiration: True", properties);
			Assert.Contains("Status: ReceiveDisabled", properties);

			Ok("create", M, "topic", S + "set-t");
			Ok("create", M, "subscription", S + "set-t/s");
			Ok("set", M, "Topics/" + S + "set-t/s", "Rule=blue:sys.Label = 'blue'");
			Assert.Contains("SQL: sys.Label = 'blue'", Ok("properties", M, "Topics/" + S + "set-t/s"));
		}

		[Fact]
		public void DeleteQueueRemovesQueuesAndSubscriptions()
		{
			Ok("create", M, "queue", S + "gone-q");
			Ok("create", M, "topic", S + "gone-t");
			Ok("create", M, "subscription", S + "gone-t/s");
			Ok("delete-queue", M, "Queues/" + S + "gone-q");
			Ok("delete-queue", M, "Topics/" + S + "gone-t/s");
			var tree = Ok("tree", M);
			Assert.DoesNotContain("[Queues/" + S + "gone-q]", tree);
			Assert.DoesNotContain("[Topics/" + S + "gone-t/s]", tree);
			Assert.Contains("[Topics/" + S + "gone-t]", tree);
		}

		[Fact]
		public void DeleteQueueRefusesASubqueue()
		{
			Ok("create", M, "queue", S + "kept-q");
			Send("Queues/" + S + "kept-q", "k");
			var refused = Cli.Run("delete-queue", M, "Queues/" + S + "kept-q/Scheduled");
			Assert.Equal(1, refused.Code);
			Assert.Contains("cannot be deleted", refused.Output);
			Assert.Equal("k", Ids("Queues/" + S + "kept-q"));
		}
	}
}
