using System;
using System.IO;
using Evbevik.GUI.Shared.Utils;

namespace MQExplorer
{
	/// <summary>
	/// Shows errors of the shared classes on the console.
	/// </summary>
	public class ConsoleErrorDisplayer : IErrorDisplayer
	{
		public void DisplayError(string message, Exception exception, params object[] descriptionParams)
		{
			Console.Error.WriteLine((descriptionParams.Length > 0 ? string.Format(message, descriptionParams) : message) + (exception != null ? ": " + exception.Message : ""));
		}
	}

	/// <summary>
	/// Tells the user what the licence check decided. Only the offer of a trial lets the program go on.
	/// </summary>
	public class ConsoleLicenseDialog : ILicenseDialog
	{
		private readonly LicenseDialogType dialogType;
		private readonly TextWriter output;

		public ConsoleLicenseDialog(LicenseDialogType dialogType, TextWriter output)
		{
			this.dialogType = dialogType;
			this.output = output;
		}

		public void Display()
		{
			switch (dialogType)
			{
				case LicenseDialogType.LicenseExpiredOfferTrial:
					output.WriteLine("Your licence does not cover this version. A " + LicenseManager.DemoDays + "-day trial starts now.");
					break;
				case LicenseDialogType.VersionOutdated:
					output.WriteLine("This build has expired. Please install a newer version.");
					break;
				default:
					output.WriteLine("The trial period has ended. Please buy a licence to go on using the program.");
					break;
			}
		}

		public bool ShouldContinue
		{
			get { return dialogType == LicenseDialogType.LicenseExpiredOfferTrial; }
		}

		public void Dispose()
		{
		}
	}
}
