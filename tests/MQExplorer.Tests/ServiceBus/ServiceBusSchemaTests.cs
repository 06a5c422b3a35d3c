using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static MQExplorer.Tests.ServiceBus.ServiceBusJobsTests;

namespace MQExplorer.Tests.ServiceBus
{
	/// <summary>
	/// Schema export, compare and import on a Service Bus machine, and the tier limits of the import.
	/// </summary>
	public class ServiceBusSchemaTests
	{
		static readonly string S = "s" + Guid.NewGuid().ToString("N").Substring(0, 5);

		static string Machine(string tier)
		{
			string name = S + tier;
			Cli.Run("remove-machine", name);
			Ok("add-machine", "ServiceBus", name, "ConnectionType=Emulator", "EmulatorHost=127.0.0.1", "SelectedTier=" + tier,
				"EmulatorPort=" + (Environment.GetEnvironmentVariable("MQE_ASB_AMQP_PORT") ?? "5682"),
				"EmulatorAdminPort=" + (Environment.GetEnvironmentVariable("MQE_ASB_ADMIN_PORT") ?? "5310"));
			return name;
		}

		static string SchemaFile(string queuesJson, string topicsJson = "") => WriteTemp(
			"{ \"MachineName\": \"other\", \"MessagingSystem\": \"Azure\", \"SchemaType\": \"Machine\", \"Tier\": \"Standard\", \"Queues\": [" + queuesJson + "], \"Topics\": [" + topicsJson + "] }");

		static string WriteTemp(string text)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, text);
			return file;
		}

		[Fact]
		public void ExportWritesEntitiesSettingsAndRules()
		{
			string m = Machine("Standard");
			Ok("create", m, "queue", S + "-ex", "MaxDeliveryCount=6");
			Ok("create", m, "topic", S + "-ext");
			Ok("create", m, "subscription", S + "-ext/sub", "Rule=red:sys.Label = 'red'");
			string file = Path.GetTempFileName();
			Ok("export-schema", m, file);
			var json = JObject.Parse(File.ReadAllText(file));
			Assert.Equal(6, (int)json["Queues"].First(q => (string)q["Name"] == S + "-ex")["Max Delivery Count"]);
			var topic = json["Topics"].First(t => (string)t["Name"] == S + "-ext");
			Assert.Equal("sys.Label = 'red'", (string)topic["Subscriptions"][0]["Rules"][0]["SQLFilterText"]);
		}

		[Fact]
		public void CompareShowsAndImportAppliesTheDifferences()
		{
			string m = Machine("Standard");
			Ok("create", m, "queue", S + "-same");
			Ok("create", m, "queue", S + "-changed");
			string file = SchemaFile("{ \"Name\": \"" + S + "-same\" }, { \"Name\": \"" + S + "-changed\", \"Max Delivery Count\": 4 }, { \"Name\": \"" + S + "-new\" }");
			var comparison = Ok("compare-schema", m, file).Split('\n').Select(l => l.Trim()).Where(l => l.Contains(S)).ToList();
			Assert.Equal(2, comparison.Count);
			Assert.Contains(comparison, l => l.StartsWith("Modify:") && l.EndsWith("/" + S + "-changed"));
			Assert.Contains(comparison, l => l.StartsWith("Create:") && l.EndsWith("/" + S + "-new"));
			Ok("import-schema", m, file);
			Assert.Contains("Max Delivery Count: 4", Ok("properties", m, "Queues/" + S + "-changed"));
			Assert.Contains("[Queues/" + S + "-new]", Ok("tree", m));
		}

		[Fact]
		public void ImportWithExcludeFalseTakesSubscriptionsAndTheirRules()
		{
			string m = Machine("Standard");
			string Topic(string rule) => SchemaFile("", "{ \"Name\": \"" + S + "-imt\", \"Subscriptions\": [ { \"Name\": \"red\", \"Rules\": [ { \"Name\": \"red\", \"FilterType\": \"SQL\", \"SQLFilterText\": \"" + rule + "\" } ] } ] }");
			Ok("import-schema", m, Topic("sys.Label = 'red'"), "Exclude=false");
			Assert.Contains("SQL: sys.Label = 'red'", Ok("properties", m, "Topics/" + S + "-imt/red"));
			// Without Exclude=false a changed subscription is left out, and nothing else differs.
			var compared = Ok("compare-schema", m, Topic("sys.Label = 'blue'"));
			Assert.Contains("Excluded (Subscriptions): ", compared);
			Assert.Contains("No differences.", compared);
		}

		[Fact]
		public void ImportIntoBasicTierKeepsToItsLimits()
		{
			string m = Machine("Basic");
			Ok("import-schema", m, SchemaFile("{ \"Name\": \"" + S + "-basic\", \"Default Msg TTL\": \"30.00:00:00\", \"Auto Delete On Idle\": \"2.00:00:00\", \"Max Delivery Count\": 5 }"));
			var properties = Ok("properties", m, "Queues/" + S + "-basic");
			Assert.Contains("Default Msg TTL: 14.00:00:00", properties);
			Assert.DoesNotContain("Auto Delete On Idle: 2.00:00:00", properties);
			Assert.Contains("Max Delivery Count: 5", properties);
		}
	}
}
