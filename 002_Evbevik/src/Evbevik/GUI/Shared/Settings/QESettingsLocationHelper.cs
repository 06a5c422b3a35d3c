/*
 * Builds settings folder paths: Evbevik/<version string> under the user-level root, the same path
 * with "4" appended (for example "v" gives "v4"), and an edition-named folder under the universal
 * user folder. Each path is recomputed on every read.
 */
using System.IO;
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.Utils;

namespace Evbevik.GUI.Shared.Settings
{
    public static class QESettingsLocationHelper
    {
        public static string QE3UserFolderPath
        {
            get { return Path.Combine(SettingsLocationHelper.UserLevelRootPath, "Evbevik", FeaturesManager.Instance.CurrentVersionShortString); }
        }

        public static string QE4UserFolderPath
        {
            get { return Path.Combine(SettingsLocationHelper.UserLevelRootPath, "Evbevik", FeaturesManager.Instance.CurrentVersionShortString + "4"); }
        }

        public static string EditionSpecificFolderPath
        {
            get { return Path.Combine(SettingsLocationHelper.UniversalUserFolderPath, FeaturesManager.Instance.CurrentEdition.ToString()); }
        }
    }
}
