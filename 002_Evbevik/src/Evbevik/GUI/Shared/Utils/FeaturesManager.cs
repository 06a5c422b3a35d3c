/*
 * Works out the product edition once, from whether a marker file sits beside the application, and
 * derives feature flags and display strings from it. The single Instance is built when the class
 * is first used. SetCurrentEdition can later override the detected edition. Every flag and name
 * below reads CurrentEdition on each access, so they all follow that override.
 */
using System.IO;

namespace Evbevik.GUI.Shared.Utils
{
    public class FeaturesManager
    {
        public static FeaturesManager Instance { get; } = new FeaturesManager();

        public Edition CurrentEdition { get; private set; }

        private FeaturesManager()
        {
            // The edition is Professional only if the .pro file exists in the application base
            // directory at construction time; the file is not checked again later.
            string proFilePath = Path.Combine(System.AppContext.BaseDirectory, "QueueExplorer.pro");
            CurrentEdition = File.Exists(proFilePath) ? Edition.Professional : Edition.Standard;
        }

        public void SetCurrentEdition(Edition currentEdition)
        {
            CurrentEdition = currentEdition;
        }

        /// <summary>
        /// For Standard, upgrading is offered and the five Professional-only features below are
        /// off; for Professional it is the reverse.
        /// </summary>
        public bool IsUpgradeAnOption { get { return CurrentEdition == Edition.Standard; } }
        public bool QueueViews { get { return CurrentEdition == Edition.Professional; } }
        public bool SchemaOperations { get { return CurrentEdition == Edition.Professional; } }
        public bool CustomFolders { get { return CurrentEdition == Edition.Professional; } }
        public bool CustomColumns { get { return CurrentEdition == Edition.Professional; } }
        public bool ShowLoadBalance { get { return CurrentEdition == Edition.Professional; } }

        public string VersionDisplayName
        {
            get
            {
                return CurrentEdition == Edition.Professional ? "QueueExplorer Professional" : "QueueExplorer Standard";
            }
        }

        public string VersionDisplayNameWithNumbers
        {
            get
            {
                return $"{VersionDisplayName} v{VersionProvider.VersionString}";
            }
        }

        public string VersionDisplayNameWithAlphaBeta
        {
            get
            {
                string value = VersionDisplayName;
                // The release type is appended, after a space, only for time-limited builds;
                // otherwise the plain edition name is returned.
                if (LicenseManager.IsTimeLimitedBuild)
                {
                    value += " " + LicenseManager.ReleaseType;
                }
                return value;
            }
        }

        public string CurrentVersionShortString
        {
            get
            {
                return CurrentEdition == Edition.Professional ? "QueueExplorerPRO" : "QueueExplorer";
            }
        }
    }
}
