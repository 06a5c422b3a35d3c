/*
 * Keeps the trial state in one XML file. The constructor reads it once, each setter changes one
 * field and writes the whole file straight away, and the getters fall back to today, or to
 * Standard, for values never stored.
 */
using System;
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.Settings;
using Evbevik.GUI.Shared.Utils;

namespace MQExplorer
{
	/// <summary>
	/// Keeps the trial's dates and the chosen edition in the user's settings folder, across runs.
	/// </summary>
	public class DemoDataProvider : IDemoDataProvider
	{
		public const string FileName = "Trial.config";

		public class TrialData
		{
			public DateTime? FirstStartDate;
			public DateTime? ExtensionDate;
			/// <summary>
			/// Not nullable, so data that never recorded a nag holds default(DateTime), the
			/// earliest date.
			/// </summary>
			public DateTime LastNagDate;
			public Edition? ChosenEdition;
		}

		private readonly TrialData data;

		public DemoDataProvider()
		{
			// When the loader returns null, the trial starts from empty data, as on a first run.
			data = new SettingsSerializer<TrialData>().LoadFromXML(SettingsLocationHelper.UniversalUserFolderPath, FileName) ?? new TrialData();
		}

		private void Save()
		{
			new SettingsSerializer<TrialData>().SaveAsXML(data, SettingsLocationHelper.UniversalUserFolderPath, FileName);
		}

		public bool IsStartedAtLeastOnce => data.FirstStartDate.HasValue;

		public void SetStartDate()
		{
			data.FirstStartDate = SystemTime.Today();
			Save();
		}

		/// <summary>
		/// Until SetStartDate runs, the trial counts as starting today.
		/// </summary>
		public DateTime FirstStartDate => data.FirstStartDate ?? SystemTime.Today();

		public bool IsDemoExtended => data.ExtensionDate.HasValue;

		public DateTime ExtensionDate => data.ExtensionDate ?? SystemTime.Today();

		public DateTime LastNagDate => data.LastNagDate;

		public void NotifyNagDisplayed()
		{
			data.LastNagDate = SystemTime.Today();
			Save();
		}

		public void ExtendDemo()
		{
			data.ExtensionDate = SystemTime.Today();
			Save();
		}

		public bool AskForEdition => !data.ChosenEdition.HasValue;

		public Edition ChosenEdition => data.ChosenEdition ?? Edition.Standard;

		public void ChooseEdition(Edition edition)
		{
			data.ChosenEdition = edition;
			Save();
		}
	}
}
