using System;
using System.IO;

namespace Evbevik.Common.Utils
{
    /// <summary>
    /// Folders of the settings, the project and the licence. The user's folders are in the
    /// roaming profile unless the UseRoamingProfile option is off.
    /// </summary>
    public static class SettingsLocationHelper
    {
        private const string CompanyFolder = "Evbevik";
        private const string ProgramFolder = "MQExplorer";

        public static string UserLevelRootPath
        {
            get
            {
                return Environment.GetFolderPath(RegistryUtilFactory.Instance.GetBool(RegistryUtilFactory.UseRoamingProfileKey, true)
                    ? Environment.SpecialFolder.ApplicationData
                    : Environment.SpecialFolder.LocalApplicationData);
            }
        }

        public static string UniversalUserFolderPath
        {
            get { return Path.Combine(UserLevelRootPath, CompanyFolder, ProgramFolder); }
        }

        /// <summary>
        /// Data of the program on this computer, never roaming.
        /// </summary>
        public static string UniversalAppFolderPath
        {
            get { return Path.Combine(PrevUniversalAppFolderPath, ProgramFolder); }
        }

        public static string PrevUniversalAppFolderPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), CompanyFolder); }
        }

        /// <summary>
        /// The file in the folder, or else in the first of the previous folders that has it. When
        /// none has it, the file in the folder.
        /// </summary>
        public static string GetLoadSettingsPath(string folderPath, string fileName, params string[] previousFolders)
        {
            string path = Path.Combine(folderPath, fileName);
            if (File.Exists(path) || previousFolders == null)
                return path;

            foreach (string folder in previousFolders)
            {
                string previousPath = Path.Combine(folder, fileName);
                if (File.Exists(previousPath))
                    return previousPath;
            }
            return path;
        }

        /// <summary>
        /// A universal licence is kept for every user of the computer, the others for one user.
        /// </summary>
        public static string GetLicenseFilePath(string productFolder, string fileName, bool universal)
        {
            string root = universal
                ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                : UserLevelRootPath;
            return Path.Combine(root, CompanyFolder, productFolder, fileName);
        }
    }
}
