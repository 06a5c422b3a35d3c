/*
 * Usage data kept across sessions: a random Id, hours of use, the last successful upload and
 * per-edition demo start counts. It is stored in a binary file. A stopwatch that is not serialized
 * measures the current session, and UpdateUsageTime adds it into Time. Load either deserializes
 * the file through a binder that accepts only a short list of types, or creates, initialises and
 * saves fresh stats.
 */
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.Settings;
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace Evbevik.GUI.Shared.Utils.Updater
{
    [Serializable]
    public class UserStats
    {
        public const string SETTINGS_FILE = "UserData.bin";

        [NonSerialized]
        private Stopwatch _usageStopwatch = new Stopwatch();

        public Guid? Id { get; set; }
        /// <summary>
        /// Measured in hours, taken from Stopwatch.Elapsed.TotalHours.
        /// </summary>
        public double Time { get; set; } // Usage time
        public DateTime LastUpload { get; set; }

        public int DemoStd { get; set; }
        public int DemoPro { get; set; }

        private void Init()
        {
            // Values are reset only when there is no Id, so a deserialized instance keeps its
            // counters.
            if (!Id.HasValue)
            {
                Id = Guid.NewGuid();
                Time = 0;
                LastUpload = DateTime.MinValue;
                DemoStd = DemoPro = 0;
            }
            UsageStopWatch.Start();
        }

        private Stopwatch UsageStopWatch
        {
            get
            {
                if (_usageStopwatch == null)
                {
                    _usageStopwatch = new Stopwatch();
                }
                return _usageStopwatch;
            }
        }

        public void UpdateUsageTime()
        {
            Time += UsageStopWatch.Elapsed.TotalHours;
            // Restarting after adding makes each stretch of time count once. Two calls one hour
            // apart add 1.0 in total, not 2.0.
            UsageStopWatch.Restart();
        }

        public void SaveStats()
        {
            // Saving always folds in the pending usage time first, so the file holds the current
            // total.
            UpdateUsageTime();
            var serializer = new SettingsSerializer<UserStats>();
            serializer.SaveAsBinary(this, SettingsLocationHelper.UniversalAppFolderPath, SETTINGS_FILE);
        }

        public static UserStats Load()
        {
            var serializer = new SettingsSerializer<UserStats>();
            var result = serializer.LoadFromBinary(SettingsLocationHelper.UniversalAppFolderPath, SETTINGS_FILE, LegacyUserStatsSerializationBinder.Instance, SettingsLocationHelper.PrevUniversalAppFolderPath);
            // No loadable file means first use. A new Id is generated and written at once.
            if (result == null)
            {
                result = new UserStats();
                result.Init();
                result.SaveStats();
            }
            // Restarting here means time spent before Load is not counted.
            result.UsageStopWatch.Restart();
            return result;
        }

        public bool IsTimeForPaidUpdate()
        {
            // LastUpload is MinValue after Init, so new stats are due immediately. After that the
            // check passes at most once per calendar day.
            return DateTime.Today > LastUpload.Date;
        }

        sealed class LegacyUserStatsSerializationBinder : SerializationBinder
        {
            public static readonly LegacyUserStatsSerializationBinder Instance = new LegacyUserStatsSerializationBinder();

            public override Type BindToType(string assemblyName, string typeName)
            {
                // One specific legacy type and assembly name pair is mapped onto UserStats, so
                // files stored under that older name still load.
                if (typeName == "MQExplorer.Utils.Updater.UserStats" && new System.Reflection.AssemblyName(assemblyName).Name == "QueueExplorer")
                {
                    return typeof(UserStats);
                }
                var type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type != null && Array.IndexOf(AllowedTypes, type) >= 0)
                {
                    return type;
                }
                // Any other type makes deserialization fail, and the stored data is then not used.
                throw new SerializationException("Unexpected type in user data: " + typeName);
            }

            private static readonly Type[] AllowedTypes =
            {
                typeof(UserStats),
                typeof(Guid),
                typeof(Guid?),
                typeof(DateTime),
                typeof(double),
                typeof(int)
            };
        }
    }
}
