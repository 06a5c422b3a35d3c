/*
 * Checks what the program does at start-up and across every command, through Cli.Run: the trial
 * expiry check, user settings saved between runs, the project file holding machines, how machine
 * names are resolved, edition limits, read-only mode and unknown input. The clock, user settings
 * and edition are static state shared by every run in the process. The tests that change the clock
 * or edition restore them in finally blocks so later tests see the normal state.
 */
using System;
using System.IO;
using System.Linq;
using Evbevik.GUI.Shared.Projects;
using Evbevik.RabbitMQ.Projects;
using Evbevik.GUI.Shared.Settings;
using Evbevik.GUI.Shared.Utils;
using MessageProxyLib.MQ;
using Xunit;

namespace MQExplorer.Tests.Core
{
	public class StartTests
	{
		[Fact]
		public void StartRefusesWhenTheTrialHasEnded()
		{
			// A normal run exits 0 first, so the refusal below can only come from the moved clock.
			Assert.Equal(0, Cli.Run("machines").Code);
			try
			{
				// SystemTime.Now is the clock the program reads; one day past the trial length
				// makes start exit with code 2.
				SystemTime.Now = () => DateTime.Now.AddDays(LicenseManager.DemoDays + 1);
				var result = Cli.Run("machines");
				Assert.Equal(2, result.Code);
				Assert.Contains("trial period has ended", result.Output);
			}
			finally
			{
				// Restored in finally, so a failed assertion does not leave every later test past
				// the trial.
				SystemTime.Now = () => DateTime.Now;
			}
			// A final run shows the program starts again once the clock is back.
			Assert.Equal(0, Cli.Run("machines").Code);
		}

		[Fact]
		public void SettingsAreSavedAndLoadedByEachRun()
		{
			Assert.Equal(0, Cli.Run("machines").Code);
			// The value 7 is saved, then changed to 0 in memory only. Getting 7 back after the
			// next run shows that each run reloads the saved settings.
			UserSettings.Settings.GetSystemSpecificSettings(MessagingSystemType.Kaf).NumberOfDisplayedMessages = 7;
			UserSettings.Save();
			UserSettings.Settings.GetSystemSpecificSettings(MessagingSystemType.Kaf).NumberOfDisplayedMessages = 0;
			Assert.Equal(0, Cli.Run("machines").Code);
			Assert.Equal(7, UserSettings.Settings.GetSystemSpecificSettings(MessagingSystemType.Kaf).NumberOfDisplayedMessages);
		}

		[Fact]
		public void TheProjectFileKeepsMachinesAcrossRuns()
		{
			// A fresh project file for each test, so machines from other tests don't interfere.
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".qeproj");
			// Connection options are Name=value pairs naming machine properties; "AmqpPort=5673"
			// becomes the number 5673.
			Assert.Equal(0, Cli.Run("-Project=" + file, "add-machine", "RabbitMQ", "p1", "Username=u", "AmqpPort=5673").Code);
			// Adding the same name and system again is refused with exit code 1.
			Assert.Equal(1, Cli.Run("-Project=" + file, "add-machine", "RabbitMQ", "p1").Code);
			var machine = (RMQMachineItem)ProjectPersistence.Load(file).GetAllMachines().Single(m => m.MachineName == "p1");
			Assert.Equal(("p1", "u", 5673), (machine.MachineName, machine.Username, machine.AmqpPort));
			Assert.Contains("p1 (RabbitMQ)", Cli.Run("-Project=" + file, "machines").Output);

			Assert.Equal(0, Cli.Run("-Project=" + file, "remove-machine", "p1").Code);
			// Removing p1 leaves only the sample machine that a new project starts with.
			Assert.Equal(new[] { "localhost (RabbitMQ)" }, ProjectPersistence.Load(file).GetAllMachines().Select(m => m.UserFriendlyName));
			// An unknown property name is refused with exit code 1.
			Assert.Equal(1, Cli.Run("-Project=" + file, "add-machine", "RabbitMQ", "p2", "NoSuchProperty=1").Code);
			File.Delete(file);
		}

		[Fact]
		public void AFirstStartHasTheSampleMachineAndABareNameOfTwoSystemsIsAmbiguous()
		{
			string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".qeproj");
			// Just naming a new file creates a project holding one sample RabbitMQ machine,
			// localhost, with user test.
			Assert.Contains("localhost (RabbitMQ)\t", Cli.Run("-Project=" + file, "machines").Output);
			var sample = (RMQMachineItem)ProjectPersistence.Load(file).GetAllMachines().Single();
			Assert.Equal(("localhost", "test"), (sample.MachineName, sample.Username));

			Assert.Equal(0, Cli.Run("-Project=" + file, "add-machine", "MSMQ", "localhost").Code);
			// Once two machines share a name, the bare name is refused. "name (system)" picks one,
			// after which the bare name is unique again.
			var ambiguous = Cli.Run("-Project=" + file, "remove-machine", "localhost");
			Assert.Equal(1, ambiguous.Code);
			Assert.Contains("localhost is ambiguous", ambiguous.Output);
			Assert.Contains("Removed localhost (MSMQ)", Cli.Run("-Project=" + file, "remove-machine", "localhost (MSMQ)").Output);
			Assert.Contains("Removed localhost (RabbitMQ)", Cli.Run("-Project=" + file, "remove-machine", "localhost").Output);
			File.Delete(file);
		}

		[Fact]
		public void StandardRefusesSchemaOperationsAndCustomColumns()
		{
			Assert.Equal(0, Cli.Run("machines").Code);
			const string machine = "localhost (MSMQ)";
			// Exit codes are ignored here because the machine and queue may already exist from an
			// earlier run.
			Cli.Run("add-machine", "MSMQ", "localhost");
			Cli.Run("create", machine, "queue", "private$\\standard");
			// The edition is state shared by later runs in this process, so finally switches back
			// to Professional.
			new DemoDataProvider().ChooseEdition(Edition.Standard);
			try
			{
				foreach (var command in new[] { "export-schema", "compare-schema", "import-schema" })
					Assert.Contains("Schema operations need the Professional edition.", Cli.Run(command, machine, "schema.json").Output);
				// A json column spec is a custom column. A built-in column such as Priority is
				// refused for a different reason: the view would be saved.
				Assert.Contains("Custom columns need the Professional edition.", Cli.Run("view", machine, "Private queues/standard", "Column=Id:json:id").Output);
				Assert.Contains("Saved queue views need the Professional edition.", Cli.Run("view", machine, "Private queues/standard", "Column=Priority").Output);
			}
			finally
			{
				new DemoDataProvider().ChooseEdition(Edition.Professional);
			}
		}

		[Fact]
		public void ReadOnlyRefusesCommandsThatChangeABroker()
		{
			// Read-only mode refuses purge with exit code 1, even with arbitrary machine and queue
			// names.
			var result = Cli.Run("-ReadOnly", "purge", "any", "queue");
			Assert.Equal(1, result.Code);
			Assert.Contains("Read-only mode", result.Output);
		}

		[Fact]
		public void UnknownCommandsAndSystemsFail()
		{
			// Only the message is checked for an unknown command, not its exit code.
			Assert.Contains("Unknown command", Cli.Run("frobnicate").Output);
			var result = Cli.Run("add-machine", "NoSuchSystem", "m1");
			Assert.Equal(1, result.Code);
			Assert.Contains("Unknown messaging system", result.Output);
		}
	}
}
