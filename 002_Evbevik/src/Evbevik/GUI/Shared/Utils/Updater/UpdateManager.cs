/*
 * Sends usage statistics to an update server over HTTP as JSON, in the background. Init must load
 * the user stats before anything else. OnAppStart then stores the system stats and license manager
 * that every later upload reads. An upload picks a licensed or a demo report depending on the
 * license state. Failed posts are retried on a fixed delay, and only a successful post records
 * LastUpload and saves the stats.
 */
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.Common.Utils.Extensions;
using MessageProxyLib.MQ;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Evbevik.GUI.Shared.Utils.Updater
{
    public static class UpdateManager
    {
        /// <summary>
        /// Shared by every upload and by OnAppEnd, and saved to disk after each successful post.
        /// </summary>
        private static UserStats userStats;
        private static SystemStats systemStats;
        private static LicenseManager licenseManager;

        private const int RETRY_COUNT = 5;
        private static TimeSpan RETRY_DELAY = TimeSpan.FromMinutes(1);

        public static string UserIdString => userStats.Id.ToString();

        public static void Init()
        {
            userStats = UserStats.Load();
        }

        public static void OnAppStart(SystemStats systemStats, LicenseManager licenseManager)
        {
            UpdateManager.systemStats = systemStats;
            UpdateManager.licenseManager = licenseManager;

            // Fire-and-forget after a 2 s delay, so startup is not held up by the network.
            Upload(forceUpdate: false, delaySeconds: 2, retry: true, onStartup: true);
        }

        public static void OnAppEnd(SystemStats systemStats)
        {
            try
            {
                UpdateManager.systemStats = systemStats;
                userStats.SaveStats();
                // Shutdown blocks for at most 10 s and makes a single attempt without retry. Any
                // exception, including a timeout in Wait, is swallowed.
                Task.Run(async () => await Uploader(userStats, false, 0, false, false)).Wait(TimeSpan.FromSeconds(10));
            }
            catch { }
        }

        public static void UploadNow()
        {
            Upload(forceUpdate: true, delaySeconds: 0, retry: true, onStartup: false);
        }

        private static void Upload(bool forceUpdate, int delaySeconds, bool retry, bool onStartup)
        {
            Task.Run(async () =>
                await Uploader(userStats, forceUpdate, delaySeconds, retry, onStartup)
            ).DoNotAwait();
        }

        private static async Task Uploader(UserStats userStats, bool forceUpdate, int delaySeconds, bool retry, bool onStartup)
        {
            // A delay of zero or less skips the wait entirely.
            if (delaySeconds > 0)
            {
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            }
            var licenseManager = UpdateManager.licenseManager;

            // Folds elapsed usage into Time before any report is built from it.
            userStats.UpdateUsageTime();
            const string baseUploadServer = "https://updates.example/QE/";
            // Only a valid license with no end date takes the licensed path. A missing, invalid or
            // time-limited license is reported as demo usage.
            if (licenseManager.IsLicenseValid && licenseManager.License != null && !licenseManager.License.LicenseEnd.HasValue)
            {
                // Licensed reports go out at most once per calendar day unless forced. Demo
                // reports are sent on every call.
                if (userStats.IsTimeForPaidUpdate() || forceUpdate)
                {
                    var statsToSend = new LicensedStats();
                    statsToSend.Init(userStats, systemStats, licenseManager.License);
                    await UploadStatsAsync(baseUploadServer + "CheckUpdate", retry, statsToSend);
                }
            }
            else
            {
                var statsToSend = new DemoStats();
                statsToSend.Init(userStats, systemStats, licenseManager, onStartup);
                await UploadStatsAsync(baseUploadServer + "CheckDemo", retry, statsToSend);
            }
        }

        private async static Task UploadStatsAsync(string url, bool retry, object objectToSend)
        {
            System.Net.ServicePointManager.SecurityProtocol = default(System.Net.SecurityProtocolType);

            using (var client = new HttpClient())
            {
                // i runs from 0 to RETRY_COUNT, so up to 6 attempts with a one-minute wait between
                // them.
                for (var i = 0; i <= RETRY_COUNT; i++)
                {
                    try
                    {
                        var serializedStats = JsonConvert.SerializeObject(objectToSend);

                        var httpContent = new StringContent(serializedStats, EncodingUtil.UTF8WithoutBOM, "application/json");
                        var response = await client.PostAsync(url, httpContent);
                        response.EnsureSuccessStatusCode();
                        // Set only after a success status, so a failed day keeps
                        // IsTimeForPaidUpdate true and the next call tries again.
                        userStats.LastUpload = DateTime.Now;
                        userStats.SaveStats();
                        return;
                    }
                    catch
                    {
                    }
                    // Without retry there is exactly one attempt.
                    if (!retry) return;
                    await Task.Delay(RETRY_DELAY);
                }
            }
        }
    }
}
