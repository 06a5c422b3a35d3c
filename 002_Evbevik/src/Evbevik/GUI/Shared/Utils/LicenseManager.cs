/*
 * Decides license and trial status from a parsed License and a demo-data provider, both passed in
 * by a subclass. It counts trial days against today's date from SystemTime, so tests can
 * substitute the clock. It builds the status text shown to the user. Saving a new license writes
 * the bytes through LicenseReader, reads them back and then reruns the subclass's license check.
 * Subclasses supply the dialog decision and the nag/chooser flags.
 */
using Evbevik.GUI.Settings;
using System;

namespace Evbevik.GUI.Shared.Utils
{
    public abstract class LicenseManager
    {
        public static readonly ProductReleaseType ReleaseType = ProductReleaseType.Final;
        public static readonly DateTime BuildExpiration = new DateTime(2023, 4, 1);
        public static DateTime ThisVersionReleaseDate = new DateTime(2023, 02, 26);
        public static DateTime ElectronVersionReleaseDate = new DateTime(2026, 07, 08);
        public static bool IsElectronVersion = false;
        public static DateTime OlderVersionTemporaryExtensionToV5 = new DateTime(2026, 09, 01);
        public static string VersionGeneralString = "5.x";

        /// <summary>
        /// Depends only on the static ReleaseType, so every instance agrees and it can be read
        /// without a LicenseManager.
        /// </summary>
        public static bool IsTimeLimitedBuild { get { return ReleaseType == ProductReleaseType.Nightly || ReleaseType == ProductReleaseType.Beta; } }

        public const int DemoDays = 14;

        protected License license = null;
        protected IDemoDataProvider demoProvider;

        protected LicenseManager(License license, IDemoDataProvider demoProvider)
        {
            this.license = license;
            this.demoProvider = demoProvider;
        }

        public bool IsLicenseValid
        {
            get
            {
                // A missing license counts as invalid, so callers need no separate null check.
                return license != null && license.IsLicenseValid();
            }
        }

        public int DaysUsedForEvaluation
        {
            get
            {
                // After an extension the count restarts from the extension date. Otherwise it runs
                // from the first start.
                return demoProvider.IsDemoExtended ? DaysSinceExtension : DaysSinceDemoStart;
            }
        }

        public int CalendarDaysUsed
        {
            get
            {
                // Unlike DaysUsedForEvaluation, this adds the full first trial period back in.
                // Example: extended 3 days ago gives 14 + 3 = 17.
                return demoProvider.IsDemoExtended ? DemoDays + DaysSinceExtension : DaysSinceDemoStart;
            }
        }

        protected int DaysSinceDemoStart
        {
            get
            {
                // Both dates are whole days because Today() strips the time. The cast truncates
                // any fraction left in the stored date.
                return (int)(SystemTime.Today() - demoProvider.FirstStartDate).TotalDays;
            }
        }
        protected int DaysSinceExtension
        {
            get
            {
                return (int)(SystemTime.Today() - demoProvider.ExtensionDate).TotalDays;
            }
        }

        public void NotifyNagDisplayed()
        {
            demoProvider.NotifyNagDisplayed();
        }

        public string LicenseText
        {
            get
            {
                var result = "";
                // Time-limited builds always report their expiry, even when a license is present.
                if (IsTimeLimitedBuild)
                {
                    result = "This " + ReleaseType.ToString() + " version expires on " + BuildExpiration.ToLongDateString();
                }
                else
                {
                    if (license == null)
                    {
                        // Shows the current trial day out of DemoDays, for example "Day 5 of 14."
                        result = "Trial mode - UNREGISTERED.\r\n" +
                            "Day " + DaysUsedForEvaluation + " of " + DemoDays + ".";
                    }
                    else
                    {
                        result = license.FullLicenseText;
                    }
                }
                return result;
            }
        }

        public License License { get { return license; } }

        public void SaveNewLicense(byte[] licenseBytes)
        {
            try
            {
                LicenseReader.SaveLicense(licenseBytes);
                // Re-reads the saved file through the normal path search so the in-memory license
                // matches what is on disk. A file that does not decode leaves license null.
                license = new LicenseReader().ReadAndParseLicense();
                // The returned dialog type is ignored here.
                CheckLicenseAndGetDemoDialog();
            }
            catch (Exception e)
            {
                // Any failure is rethrown with the same "writing to disk" message, including
                // failures in parsing or in the subclass check.
                throw new ApplicationException("Error writing license to disk: " + e.Message);
            }
        }

        public abstract LicenseDialogType CheckLicenseAndGetDemoDialog();

        public abstract bool ShouldDisplayDemoChooser { get; }
        public abstract bool ShouldDisplayNagScreen { get; }
    }
}
