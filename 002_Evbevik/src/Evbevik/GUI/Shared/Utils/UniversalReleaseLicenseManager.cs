/*
 * Works out which license or demo dialog to show, and whether the nag screen or demo chooser
 * should appear. Each public member first reruns CheckLicense, which resets and recomputes the two
 * shared fields, so a result reflects the current date and demo state. That rerun also carries
 * CheckLicense's side effects.
 */
using Evbevik.Common.Utils;

namespace Evbevik.GUI.Shared.Utils {
	public class UniversalReleaseLicenseManager : LicenseManager {
		private bool shouldDisplayDemoChooser;
		private LicenseDialogType licenseDialog;

		public UniversalReleaseLicenseManager(License license, IDemoDataProvider demoProvider) : base(license, demoProvider) {
		}

		private void CheckLicense() {
			// Resetting first keeps results from an earlier call from carrying over.
			licenseDialog = LicenseDialogType.None;
			shouldDisplayDemoChooser = false;

			if(LicenseManager.IsTimeLimitedBuild) {
				if(SystemTime.Today() > LicenseManager.BuildExpiration) {
					LogFactory.Instance.Debug("Time limited build expired. Expiration date: " + LicenseManager.BuildExpiration.ToShortDateString());
					licenseDialog = LicenseDialogType.VersionOutdated;
					return;
				}
			}

			if(license == null) {
				shouldDisplayDemoChooser = demoProvider.AskForEdition;
				if(demoProvider.IsStartedAtLeastOnce) {
					if(DaysUsedForEvaluation > 14) {
						licenseDialog = demoProvider.IsDemoExtended ? LicenseDialogType.UpgradeDemoExpired : LicenseDialogType.NewDemoExpired;
					}
					return;
				}
				else {
					// With no license on the first start, this records the start date and shows no
					// dialog.
					demoProvider.SetStartDate();
					return;
				}
			}

			if(license.IsLicenseOutDated() && !license.IsOlderLicenseTemporarilyExtendedTov5()) {
				shouldDisplayDemoChooser = demoProvider.AskForEdition;
				if(!demoProvider.IsDemoExtended) {
					licenseDialog = LicenseDialogType.LicenseExpiredOfferTrial;
					// This runs inside every check, so the first call that reaches this branch
					// extends the demo.
					demoProvider.ExtendDemo();
				}
				else if(DaysSinceExtension > 14) {
					licenseDialog = LicenseDialogType.UpgradeDemoExpired;
				}
			}
		}

		public override LicenseDialogType CheckLicenseAndGetDemoDialog() {
			CheckLicense();
			return licenseDialog;
		}

		public override bool ShouldDisplayNagScreen {
			get {
				CheckLicense();
				if(shouldDisplayDemoChooser) return false;
				if(!LicenseManager.IsTimeLimitedBuild && !IsLicenseValid && demoProvider.LastNagDate < SystemTime.Today()) {
					int days = DaysUsedForEvaluation;
					// Nags on evaluation day 5 and on days 10 through 14; day 15 onward gives
					// false.
					if(days == 5 || days >= 10 && days <= 14) return true;
				}
				return false;
			}
		}

		public override bool ShouldDisplayDemoChooser {
			get {
				CheckLicense();
				return shouldDisplayDemoChooser;
			}
		}
	}
}
