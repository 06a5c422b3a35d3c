/*
 * Runs one command-line invocation. It sets up console error output and checks the licence, which
 * may stop the run with code 2. It then registers the shared factories and decoders, loads the
 * settings and the project, runs the command, and saves the settings and the project. Positional
 * arguments name the command, and -Project picks the project file. An exception from the command
 * becomes an "Error:" line and exit code 1; saving and the update call still follow, but
 * msmq-agent skips the saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandLine.Utility;
using Evbevik.Common;
using Evbevik.Common.Projects;
using Evbevik.GUI.Shared.MQ;
using Evbevik.GUI.Shared.MessageViews;
using Evbevik.GUI.Shared.Projects;
using Evbevik.GUI.Shared.Schema;
using Evbevik.GUI.Shared.Services;
using Evbevik.GUI.Shared.Settings;
using Evbevik.GUI.Shared.Utils;
using Evbevik.GUI.Shared.Utils.Updater;
using MQExplorer.Utils.CommandLine;

namespace MQExplorer
{
	/// <summary>
	/// The start: MQExplorer.exe [-ReadOnly] [-Project=&lt;file&gt;] &lt;command&gt; [arguments].
	/// Exit code 0 on success, 1 on an error, 2 when the licence check stops the program.
	/// </summary>
	public static class Program
	{
		public const int Success = 0;
		public const int Failure = 1;
		public const int LicenceStop = 2;

		public static readonly ServiceFactory Services = new ServiceFactory();

		public static int Main(string[] args)
		{
			return Run(args, Console.Out);
		}

		public static int Run(string[] args, TextWriter output)
		{
			ErrorDisplayerFactory.Instance = new ConsoleErrorDisplayer();
			var commandLine = new CommandLineParams(args);
			// Bare words and a lone "-" are positional, every other dash option is not:
			// ["-ReadOnly", "send", "q1", "-"] gives ["send", "q1", "-"].
			var positional = args.Where(a => a == "-" || !a.StartsWith("-")).ToList();

			var demoData = new DemoDataProvider();
			var licenseManager = new UniversalReleaseLicenseManager(new LicenseReader().ReadAndParseLicense(), demoData);
			var dialogType = licenseManager.CheckLicenseAndGetDemoDialog();
			if (dialogType != LicenseDialogType.None)
			{
				using (var dialog = new ConsoleLicenseDialog(dialogType, output))
				{
					dialog.Display();
					// Only the trial offer continues; the other dialogs end the run with code 2
					// before settings or project are loaded.
					if (!dialog.ShouldContinue)
						return LicenceStop;
				}
			}
			if (licenseManager.ShouldDisplayDemoChooser)
				demoData.ChooseEdition(AskForEdition(output));
			// Only unlicensed runs switch FeaturesManager to the stored trial edition, which is
			// Standard when none was chosen.
			if (!licenseManager.IsLicenseValid)
				FeaturesManager.Instance.SetCurrentEdition(demoData.ChosenEdition);
			if (licenseManager.ShouldDisplayNagScreen)
			{
				output.WriteLine("Trial: day " + licenseManager.DaysUsedForEvaluation + " of " + LicenseManager.DemoDays + ".");
				licenseManager.NotifyNagDisplayed();
			}

			ServiceFactoryRepository.Instance = Services;
			SchemaFactoriesRepository.Instance = new SchemaFactories();
			DisplayFieldsFactory.CreateMessageFieldRepository = () => new DisplayFieldRepository(true);
			DisplayFieldsFactory.CreateQueueFieldRepository = () => new DisplayFieldRepository(false);
			BodyTextDecoder.DotNetTextDecoder = BodyDecoders.DotNetText;
			BodyTextDecoder.WcfTextDecoder = BodyDecoders.WcfText;
			UserSettings.Load();
			QueueViewsRepository.ResetInstances();

			// The indexer yields null without a -Project argument, which selects the parameterless
			// Load here and the parameterless Save at the end.
			string projectFile = new Arguments(args)["Project"];
			// The application's project; with no saved project it is the sample connection.
			QEApplicationState.Instance.Project = projectFile != null ? ProjectPersistence.Load(projectFile) : ProjectPersistence.Load();
			QEApplicationState.Instance.InitWithSampleConnection();
			var project = QEApplicationState.Instance.Project;
			UpdateManager.Init();
			UpdateManager.OnAppStart(new SystemStats(project.GetAllMachines()), licenseManager);

			int result;
			try
			{
				var commands = new Commands(project, output, commandLine.ReadOnlyMode);
				result = commands.Execute(positional);
			}
			catch (Exception e)
			{
				// Commands that block on async service calls fail with AggregateException; only
				// its first flattened inner exception is reported, so the user sees the real
				// cause's message rather than the aggregate's.
				var error = e is AggregateException aggregate ? aggregate.Flatten().InnerExceptions.First() : e;
				output.WriteLine("Error: " + error.Message);
				result = Failure;
			}

			// The agent runs for long: what the user changed meanwhile stays as it is on disk.
			if (!string.Equals(positional.FirstOrDefault(), "msmq-agent", StringComparison.OrdinalIgnoreCase))
			{
				UserSettings.Save();
				if (projectFile != null)
					ProjectPersistence.Save(project, projectFile);
				else
					ProjectPersistence.Save(project);
			}
			// Runs after a failed command too, with the machines of the project as it is now.
			UpdateManager.OnAppEnd(new SystemStats(project.GetAllMachines()));
			return result;
		}

		/// <summary>
		/// The trial covers both editions; the user picks one on the first start.
		/// </summary>
		private static Edition AskForEdition(TextWriter output)
		{
			output.WriteLine("Choose the edition to try (Standard/Professional) [Professional]:");
			string answer = Console.IsInputRedirected ? null : Console.ReadLine();
			// Redirected input gives null, which fails to parse, so scripted runs get
			// Professional. A typed name matches ignoring case, and an answer that does not parse
			// also gives Professional.
			return Enum.TryParse(answer, true, out Edition edition) ? edition : Edition.Professional;
		}
	}
}
