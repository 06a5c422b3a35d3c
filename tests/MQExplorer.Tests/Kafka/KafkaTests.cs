/*
 * Runs the program's Kafka commands through Cli.Run against the cluster at Bootstrap. It checks
 * the output of tree, properties, send, messages and view, and that purge and delete are refused.
 * xUnit runs the constructor before every test, so each test starts with a freshly registered
 * machine whose Brokers entry keeps its own port. The last tests call KafMachineItem,
 * KafPartitionService and KafMessageListService directly. They check the client settings, that a
 * listing ends at the high watermark read when it started, and how a message is built for
 * Confluent.Kafka. No test creates the topics it uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Confluent.Kafka;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.GUI.Shared.Projects;
using Evbevik.Kafka;
using Evbevik.Kafka.Services;
using MessageProxyLib.MQ;
using Xunit;

namespace MQExplorer.Tests.Kafka
{
	/// <summary>
	/// The Kafka jobs from the program's start, against the mock cluster (.ci/hosts/kafka.sh).
	/// </summary>
	public class KafkaTests
	{
		private const string M = "kaftests";
		/// <summary>
		/// A host:port list handed to Brokers as it is; the environment variable points the tests
		/// at another cluster.
		/// </summary>
		private static readonly string Bootstrap = Environment.GetEnvironmentVariable("MQE_KAFKA_BOOTSTRAP") ?? "127.0.0.1:9092";

		public KafkaTests()
		{
			// Added anew each time: a machine kept from an earlier run may name an earlier port.
			Cli.Run("remove-machine", M);
			// BrokersPort=0 keeps the port already in Bootstrap, as
			// AddMachineBuildsTheConnectionSettings shows for a port of 0.
			Ok("add-machine", "Kafka", M, "Brokers=" + Bootstrap, "BrokersPort=0", "SecurityProtocol=Plaintext");
		}

		private static string Ok(params string[] args)
		{
			var result = Cli.Run(args);
			Assert.True(result.Code == 0, result.Output);
			// Carriage returns are stripped so expected text can use \n alone.
			return result.Output.Replace("\r", "");
		}

		private static string Body(string text)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, text);
			return file;
		}

		[Fact]
		public void AddMachineBuildsTheConnectionSettings()
		{
			Assert.Contains(M + " (Kafka)\tKaf\tKafka", Ok("machines"));
			// Brokers is split on commas and each host is joined with BrokersPort: h1,h2 with 9093
			// gives h1:9093,h2:9093.
			Ok("add-machine", "Kafka", "kafsettings", "Brokers=h1,h2", "BrokersPort=9093", "SecurityProtocol=SaslPlaintext", "Username=u");
			var machine = ProjectPersistence.Load().GetAllMachines().OfType<KafMachineItem>().Single(m => m.MachineName == "kafsettings");
			// Removed before the assertions so the machine does not stay registered if one fails.
			// The loaded object keeps its values.
			Ok("remove-machine", "kafsettings");
			var consumer = machine.GetConsumerConfig();
			Assert.Equal("h1:9093,h2:9093", consumer.BootstrapServers);
			Assert.Equal(SecurityProtocol.SaslPlaintext, consumer.SecurityProtocol);
			Assert.Equal("u", consumer.SaslUsername);
			// The consumer neither commits nor stores offsets by itself, and with no committed
			// offset it starts from the earliest one.
			Assert.False(consumer.EnableAutoCommit);
			Assert.False(consumer.EnableAutoOffsetStore);
			Assert.Equal(AutoOffsetReset.Earliest, consumer.AutoOffsetReset);
			// With port 0 the hosts are passed on without a port added.
			machine.BrokersPort = 0;
			Assert.Equal("h1,h2", machine.GetAdminClientConfig().BootstrapServers);
		}

		[Fact]
		public void TreeListsTopicsAndPartitionsWithOffsets()
		{
			// Sends first so that partition 2 holds at least one message and its range ends above
			// 0.
			Ok("send", M, "Topics/mqe-orders/Partition 2", Body("x"));
			string tree = Ok("tree", M);
			Assert.Contains("Topics\t[Topics]\n", tree);
			Assert.Contains("  mqe-events (", tree);
			// Partitions sit four spaces under their topic. The label shows the low and high
			// offsets, as in "Partition 2 (0-5)".
			Assert.Matches(@"\n    Partition 0 \(0-\d+\)\t\[Topics/mqe-orders/Partition 0\]\n", tree);
			Assert.Matches(@"\n    Partition 2 \(0-[1-9]\d*\)\t\[Topics/mqe-orders/Partition 2\]\n", tree);
		}

		[Fact]
		public void PropertiesShowTheWatermarks()
		{
			Ok("send", M, "Topics/mqe-events/Partition 0", Body("p"));
			string properties = Ok("properties", M, "Topics/mqe-events/Partition 0");
			// The high offset is read from the output so the exact text can be checked. With a low
			// offset of 0 the count equals the high offset.
			string high = Regex.Match(properties, @"High Offset: ([1-9]\d*)\n").Groups[1].Value;
			Assert.Contains("Partition: Partition 0\nLow Offset: 0\nHigh Offset: " + high + "\nCount (Hi-Lo): " + high + "\n", properties);
			Assert.Contains("Name: mqe-events\n", Ok("properties", M, "Topics/mqe-events"));
		}

		[Fact]
		public void SendAddsOneMessageToThePartition()
		{
			const string queue = "Topics/mqe-orders/Partition 2";
			string before = Regex.Match(Ok("properties", M, queue), @"High Offset: (\d+)").Groups[1].Value;
			Assert.Contains("Sent", Ok("send", M, queue, Body("one"), "Key=k"));
			// One send raises the high offset by exactly one, for example from 12 to 13.
			Assert.Contains("High Offset: " + (long.Parse(before) + 1) + "\n", Ok("properties", M, queue));
		}

		[Fact]
		public void MessagesListAPartitionInOffsetOrder()
		{
			const string queue = "Topics/mqe-orders/Partition 1";
			Ok("send", M, queue, Body("first"), "Key=k1");
			Ok("send", M, queue, Body("second"));
			string listed = Ok("messages", M, queue);
			// The listing numbers messages from 1 and shows each Kafka offset, starting at 0 for
			// this partition.
			Assert.Contains("--- 1\nOffset: 0\n", listed);
			Assert.Contains("Key: k1\nValue: first\n", listed);
			// The first body comes before the second, since messages are listed in offset order.
			Assert.True(listed.IndexOf("Value: first") < listed.IndexOf("Value: second\n"));
		}

		[Fact]
		public void ViewAddsAHeaderColumnToTheListing()
		{
			const string queue = "Topics/mqe-orders/Partition 0";
			Assert.Contains("Column: Source (Property)", Ok("view", M, queue, "Column=Source:property:source"));
			Ok("send", M, queue, Body("v"), "Properties.source=viewtest");
			Assert.Contains("Source: viewtest\n", Ok("messages", M, queue));
			// Views are kept per partition, so the column added on Partition 0 is missing from
			// Partition 1's view.
			Assert.DoesNotContain("Source (Property)", Ok("view", M, "Topics/mqe-orders/Partition 1"));
		}

		[Fact]
		public void ABinaryBodyReachesTheBrokerUnchanged()
		{
			// A compressing view makes every body binary on the wire.
			const string queue = "Topics/mqe-range/Partition 0";
			Ok("view", M, queue, "Compression=GZIP", "Encoding=UTF8");
			string text = "zipped " + Guid.NewGuid();
			Ok("send", M, queue, Body(text));
			Assert.Contains("Body: " + text + "\n", Ok("messages", M, queue, "1000"));
			// The view persists for later runs on this partition, so compression is switched off
			// again.
			Ok("view", M, queue, "Compression=NONE");
		}

		[Fact]
		public void PurgeAndDeleteSayTheyAreNotSupported()
		{
			const string queue = "Topics/mqe-orders/Partition 2";
			Ok("send", M, queue, Body("stays"));
			var purge = Cli.Run("purge", M, queue);
			Assert.Equal(1, purge.Code);
			Assert.Contains("Purge is not supported", purge.Output);
			// Deleting by offset 0 is refused too, and the message sent above stays.
			var delete = Cli.Run("delete", M, queue, "0");
			Assert.Equal(1, delete.Code);
			Assert.Contains("Deleting messages is not supported", delete.Output);
		}

		[Fact]
		public async Task ListingStopsAtTheHighWatermarkSeenAtItsStart()
		{
			// The machine is built in memory with the same settings the constructor registers.
			var machine = new KafMachineItem { Brokers = new[] { Bootstrap }, BrokersPort = 0, SecurityProtocol = SecurityProtocol.Plaintext };
			var partition = new KafPartitionDataInfo(machine, "mqe-range", 0);
			var service = new KafPartitionService(partition);
			await service.SendMessageAsync(new KafMessage { MessageBodyString = "a" }, new SendingParams());
			await service.SendMessageAsync(new KafMessage { MessageBodyString = "b" }, new SendingParams());
			long count = service.GetCount();
			// After GetCount, high minus low offset on the partition gives the same number.
			Assert.Equal(partition.HighOffset - partition.LowOffset, count);

			var list = new KafMessageListService();
			// The listing starts before the late message is sent, so the high watermark it stops
			// at leaves that message out.
			list.StartFetchingMessages(partition, null);
			await service.SendMessageAsync(new KafMessage { MessageBodyString = "late" }, new SendingParams());
			var offsets = new List<string>();
			// GetNextMessage returns null at the end, and each message ID is its offset as text.
			for (IMessage message; (message = list.GetNextMessage()) != null;)
				offsets.Add(message.MessageId);
			list.Close();
			// The IDs run from the low offset for count entries: low 0 and count 5 gives "0" to
			// "4". GetCount now also counts the late message.
			Assert.Equal(Enumerable.Range((int)partition.LowOffset, (int)count).Select(o => o.ToString()), offsets);
			Assert.Equal(count + 1, service.GetCount());
		}

		[Fact]
		public void TheMessageForSendingCarriesKeyBodyAndHeaders()
		{
			var message = new KafMessage { Key = "k", MessageBodyString = "body" };
			// A message with no properties gets no headers.
			Assert.Empty(message.CreateKafkaMessage().Headers);
			// A byte array property becomes a header with the same name and bytes.
			message.Properties["h"] = new byte[] { 1, 2 };
			var built = message.CreateKafkaMessage();
			Assert.Equal("k", built.Key);
			Assert.Equal("body", System.Text.Encoding.UTF8.GetString(built.Value));
			Assert.Equal(new byte[] { 1, 2 }, built.Headers.GetLastBytes("h"));
			Assert.Equal("Kafka Partition", QueueTypeService.GetDescription(QueueType.KafPartition));
		}
	}
}
