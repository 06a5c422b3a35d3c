/*
 * Builds the displayed version from the executing assembly's major, minor and build numbers. For
 * time-limited builds it appends the release type, for example "5.1.2 Beta".
 */
using Evbevik.GUI.Settings;
using System;
using System.Reflection;

namespace Evbevik.GUI.Shared.Utils
{
    public static class VersionProvider
    {
        public static string VersionString
        {
            get
            {
                var versionString = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
                if (LicenseManager.IsTimeLimitedBuild)
                {
                    versionString += " " + LicenseManager.ReleaseType.ToString();
                }
                return versionString;
            }
        }
    }
}
