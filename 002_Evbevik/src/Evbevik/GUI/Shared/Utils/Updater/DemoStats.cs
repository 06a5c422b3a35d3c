/*
 * A serializable report sent while unlicensed. It carries the user and system stats and the number
 * of calendar days used in the trial. It also counts application starts per edition in the shared
 * user stats.
 */
using Evbevik.GUI.Settings;
using System;

namespace Evbevik.GUI.Shared.Utils.Updater
{
    [Serializable]
    public class DemoStats
    {
        public int DemoDays { get; set; }
        public UserStats User { get; set; }
        public SystemStats System { get; set; }

        public void Init(UserStats user, SystemStats systemStats, LicenseManager licenseManager, bool onStartup)
        {
            User = user;
            System = systemStats;
            if (onStartup)
            {
                // Only startup uploads bump a counter, and the counter chosen is the edition
                // currently set in FeaturesManager.
                if (FeaturesManager.Instance.CurrentEdition == Edition.Standard)
                {
                    user.DemoStd += 1;
                }
                else
                {
                    user.DemoPro += 1;
                }
            }
            // Uses calendar days, so an extended trial reports the 14 first days plus the days
            // since the extension.
            DemoDays = licenseManager.CalendarDaysUsed;
        }
    }
}
