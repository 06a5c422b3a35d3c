/*
 * Holds the user preferences as one static instance, exposed through Settings, with public fields
 * serialized to XML. Field initializers supply the defaults that remain when an element is absent
 * from the file. Load replaces that instance with one read from the config file, then applies
 * saved message and queue field layouts onto the repositories of the current instance; Save writes
 * the same three files back. Several properties wrap raw stored fields, mapping a string to an
 * enum, ticks to a TimeSpan, or asking RegistryUtilFactory with the stored value as fallback.
 */
using System;
using System.Xml.Serialization;
using Evbevik.Common.Utils;
using Evbevik.GUI.Shared.MessageViews;
using Evbevik.GUI.Shared.MQ;
using Evbevik.GUI.Shared.Utils;
using Evbevik.RabbitMQ.Services;
using MessageProxyLib.MQ;
using Newtonsoft.Json;

namespace Evbevik.GUI.Shared.Settings
{
    [SerializableExtraType(typeof(Evbevik.Common.Projects.ProjectItem))]
    public class UserSettings
    {
        /// <summary>
        /// Starts as a default instance so Settings is usable before Load runs; Load swaps it for
        /// the deserialized one.
        /// </summary>
        private static UserSettings settings = new UserSettings();

        public bool XMLPrettyFormatting;
        public bool WordWrap;

        /// <summary>
        /// Stored as a string under the element name WcfView; the WcfView property converts it to
        /// and from the enum.
        /// </summary>
        [XmlElement("WcfView")]
        public string WcfViewString;

        public BodyTextEncoding BodyTextEncoding;
        public BodyTextEncoding ExtensionTextEncoding;
        public CompressionType BodyCompression;
        public MessagingSystemType LastConnectionType;
        public bool CollapseMessageEditTopPanel;

        // Store the last edited end editor content
        public string LastXPath;
        public string LastJSON;
        public string LastRegex;

        public bool AreDefaultViewsCreated;

        public long ScheduledIntervalTicks;

        /// <summary>
        /// Can be null after loading a file without this element; GetSystemSpecificSettings fills
        /// it in on demand.
        /// </summary>
        public SerializableDictionary<MessagingSystemType, MessagingSystemSpecificSettings> SystemSpecificSettings;

        /// <summary>
        /// Serialized under the plain name RMQCountMode for both XML and JSON. Code reads the
        /// RMQCountMode property, whose result can differ from this field.
        /// </summary>
        [XmlElement("RMQCountMode")]
        [JsonProperty("RMQCountMode")]
        public RMQCountMode _RMQCountMode;


        public ColorTheme ColorTheme;

        [NonSerialized, XmlIgnore]
        private int cachedTextSize = 0;

        public ClipboardUsageMode ClipboardUsage;
        public bool ReopenLastConnection;
        public string LastOpenedMachineTreePath;


        /// <summary>
        /// Asks RegistryUtilFactory.Instance for an enum value named RMQCountMode, passing the
        /// serialized field as the value to fall back on; the two properties below do the same for
        /// booleans.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public RMQCountMode RMQCountMode
        {
            get
            {
                return RegistryUtilFactory.Instance.GetEnum<RMQCountMode>("RMQCountMode", this._RMQCountMode);
            }
        }

        [XmlIgnore, JsonIgnore]
        public Boolean RMQReuseConnections
        {
            get
            {
                return RegistryUtilFactory.Instance.GetBool("RMQReuseConnections", this._RMQReuseConnections);
            }
        }
        [XmlIgnore, JsonIgnore]
        public Boolean RMQExclusiveConsumers
        {
            get
            {
                return RegistryUtilFactory.Instance.GetBool("RMQExclusiveConsumers", this._RMQExclusiveConsumers);
            }
        }





        public bool ViewerShowSerializableTypesOnly = true;


        public String DefaultNewMessageEncoding = "UTF8";
        public bool DisplayMessageOrderWarning = true;
        public BulkSenderSettings BulkSender = new BulkSenderSettings();
        public ListExportUserSettings ListExport = new ListExportUserSettings();

        public string BodySaveFolder = "c:\\";
        public string BodySaveTemplate = "$L.body";
        public bool ShowMessagePreview = true;
        public int MessageRowHeight = -1;

        [XmlIgnore]
        private IDisplayFieldRepository messageFieldsRepository = DisplayFieldsFactory.CreateMessageFieldRepository != null ? DisplayFieldsFactory.CreateMessageFieldRepository() : null;
        [XmlIgnore]
        private IDisplayFieldRepository queueFieldsRepository = DisplayFieldsFactory.CreateQueueFieldRepository != null ? DisplayFieldsFactory.CreateQueueFieldRepository() : null;

        [XmlIgnore]
        public WcfViewDisplayed WcfView
        {
            // The single letter "a" maps to Full. Any other string is parsed as an enum name, and
            // null or unparseable text yields BodyOnly. For example, "Full" gives Full and ""
            // gives BodyOnly.
            get 
            {
                WcfViewDisplayed value;
                if (WcfViewString == "a")
                {
                    value = WcfViewDisplayed.Full;
                }
                else if (!Enum.TryParse(WcfViewString, out value))
                {
                    value = WcfViewDisplayed.BodyOnly;
                }
                return value;
            }
            set { WcfViewString = value.ToString(); }
        }

        public bool SubscribeToMessages = true;

        public bool AutoRefreshServerTree = true;
        public int ServerTreeRefreshInterval = 10;
		public SerializableStringDictionary BodyViewSettings = new SerializableStringDictionary();
        public bool GroupSimilarQueues = true;
        public string[] GroupingSeparators = new[] { "." };
        public bool DisplayDeleteMessageWarning = true;
		public bool KeepExistingSchedule = true;
		public bool KeepExistingSession = true;
        public int NumberOfDisplayedMessages = 1000;
        public bool AutoRefreshMessages = true;
        public int MessagesRefreshInterval = 10;
        public bool AutoRefreshQueues = true;
        public int QueuesRefreshInterval = 10;
        public string DeadletterReason = "Manually deadlettered";
        public string DeadletterErrorDescription = "Message moved to deadletter using QueueExplorer.";
        public bool UseExistingDeadletterProperties = true;
        public bool RMQRequestAccurateQueueCounts = true;
        /// <summary>
        /// Raw stored values; read them through the RMQReuseConnections and RMQExclusiveConsumers
        /// properties, which may return something else.
        /// </summary>
        [XmlElement("RMQReuseConnections")]
        [JsonProperty("RMQReuseConnections")]
        public bool _RMQReuseConnections = true;
        [XmlElement("RMQExclusiveConsumers")]
        [JsonProperty("RMQExclusiveConsumers")]
        public bool _RMQExclusiveConsumers = true;
        public bool DisplayRMQExclusiveWarning = true;
        public DefaultMessageSettings DefaultMessageSettings = new DefaultMessageSettings();

        [XmlIgnore]
        public TimeSpan ScheduledInterval
        {
            get
            {
                // Zero ticks, which is the value when the element is missing, means five minutes.
                // So storing TimeSpan.Zero reads back as five minutes, not zero.
                if(ScheduledIntervalTicks != 0)
                {
                    return TimeSpan.FromTicks(ScheduledIntervalTicks);
                }
                return TimeSpan.FromMinutes(5);
            }
            set
            {
                ScheduledIntervalTicks = value.Ticks;
            }
        }

        public bool AutoDetectView = true;

        public bool ASBSessionLoadAll = true;

        public int TextSize = 100;

        /// <summary>
        /// Creates the whole dictionary with defaults when it is null, then adds a default entry
        /// for a missing system type. Later calls for the same type return the stored entry, so
        /// changes to it are saved with the settings.
        /// </summary>
        public MessagingSystemSpecificSettings GetSystemSpecificSettings(MessagingSystemType systemType)
        {
            if (this.SystemSpecificSettings == null)
            {
                this.SystemSpecificSettings = MessagingSystemSpecificSettings.CreateDefault();
            }
            if (!this.SystemSpecificSettings.ContainsKey(systemType))
            {
                this.SystemSpecificSettings[systemType] = MessagingSystemSpecificSettings.CreateDefault(systemType);

            }
            return this.SystemSpecificSettings[systemType];
        }

        public class BulkSenderSettings
        {
            public BulkSenderSettings()
            {
            }

            public int Delay;
			public int Sendings = 1000;
        }

        public class ListExportUserSettings
        {
            public bool ExportAllFields;
            /// <summary>
            /// Holds the separator as a character code; ',' is stored as 44.
            /// </summary>
            public int separatorCode = ',';
            public bool exportHeaders = true;
        }

        /// <summary>
        /// Returns the current instance. After Load replaces it, references taken earlier still
        /// point to the old object.
        /// </summary>
        public static UserSettings Settings
        {
            get { return settings; }
        }

        /// <summary>
        /// Writes three files: the main settings and the queue field layout go to the universal
        /// user folder, and the message field layout goes to the edition-specific folder. Each
        /// SaveAsXML call reports its own failure, so one failed write does not stop the others.
        /// </summary>
        public static void Save()
		{
			new SettingsSerializer<UserSettings>().SaveAsXML(settings, SettingsLocationHelper.UniversalUserFolderPath, "QueueExplorer.config");
			new SettingsSerializer<PersistableFieldsRepository>().SaveAsXML(PersistableFieldsRepository.CreateFromDisplayFields(settings.MessageFieldsRepository), QESettingsLocationHelper.EditionSpecificFolderPath, "MessageFields.config");
			new SettingsSerializer<PersistableFieldsRepository>().SaveAsXML(PersistableFieldsRepository.CreateFromDisplayFields(settings.QueueFieldsRepository), SettingsLocationHelper.UniversalUserFolderPath, "QueueFields.config");
        }

		public static void Load()
		{
			// A null result, from no file or a failed read, keeps the current instance and its
			// defaults.
			UserSettings loadedSettings = new SettingsSerializer<UserSettings>().LoadFromXML(SettingsLocationHelper.UniversalUserFolderPath, "QueueExplorer.config", new string[] { QESettingsLocationHelper.QE4UserFolderPath, QESettingsLocationHelper.QE3UserFolderPath });
			if (loadedSettings != null)
			{
				settings = loadedSettings;
			}

			// Attempt to load the message field display and editing configuration
			PersistableFieldsRepository persistedMessageFieldRepository = new SettingsSerializer<PersistableFieldsRepository>().LoadFromXML(QESettingsLocationHelper.EditionSpecificFolderPath, "MessageFields.config", QESettingsLocationHelper.QE4UserFolderPath, QESettingsLocationHelper.QE3UserFolderPath);
			if (persistedMessageFieldRepository != null)
			{
				// The saved layout is applied onto the repository of the now-current instance.
				// That repository comes from the factory, not from the file, because the
				// repository fields are ignored by XML serialization.
				persistedMessageFieldRepository.SetDisplayField(Settings.MessageFieldsRepository);
			}

			// Attempt to load the queue field display and editing configuration
			PersistableFieldsRepository persistedQueueFieldRepository = new SettingsSerializer<PersistableFieldsRepository>().LoadFromXML(SettingsLocationHelper.UniversalUserFolderPath, "QueueFields.config", QESettingsLocationHelper.QE4UserFolderPath, QESettingsLocationHelper.QE3UserFolderPath);
			if (persistedQueueFieldRepository != null)
			{
				persistedQueueFieldRepository.SetDisplayField(Settings.QueueFieldsRepository);
			}

            // Guards against a deserialized instance that carries null here despite the field
            // initializer, so callers need not check.
            if (settings.DefaultMessageSettings == null)
            {
                settings.DefaultMessageSettings = new DefaultMessageSettings();
            }
		}

        public DefaultMessageSettings GetDefaultMessageSettings()
        {
            return this.DefaultMessageSettings ?? (this.DefaultMessageSettings = new DefaultMessageSettings());
        }

        /// <summary>
        /// Reads the static Settings instance rather than this one, and falls back to a single "."
        /// when the stored array is null or empty.
        /// </summary>
        public string[] GetGroupingSeparators()
        {
            var separators = Settings.GroupingSeparators;
            if (separators == null || separators.Length == 0)
            {
                separators = new[] { "." };
            }
            return separators;
        }
        public void ResetWarnings()
        {
            DisplayMessageOrderWarning = true;
            DisplayDeleteMessageWarning = true;
            DisplayRMQExclusiveWarning = true;
        }

        public int GetTextSize()
        {
            // The first call with a nonzero TextSize caches it, and the result is then clamped to
            // 100..200. For example, TextSize 250 gives 200 and 60 gives 100. Once a nonzero value
            // is cached, later changes to TextSize are not seen.
            var size = cachedTextSize != 0 ? cachedTextSize : this.cachedTextSize = this.TextSize;
            if (size < 100)
            {
                size = 100;
            }
            if (size > 200)
            {
                size = 200;
            }
            return size;
        }

        public IDisplayFieldRepository MessageFieldsRepository 
        { 
            get
            {
                // Retries creation on each read while the factory delegate is unset, so the
                // repository appears once the delegate is assigned; QueueFieldsRepository works
                // the same way.
                if (messageFieldsRepository == null) messageFieldsRepository = DisplayFieldsFactory.CreateMessageFieldRepository != null ? DisplayFieldsFactory.CreateMessageFieldRepository() : null;
                return messageFieldsRepository;
            }
        }
        public IDisplayFieldRepository QueueFieldsRepository
        {
            get
            {
                if (queueFieldsRepository == null) queueFieldsRepository = DisplayFieldsFactory.CreateQueueFieldRepository != null ? DisplayFieldsFactory.CreateQueueFieldRepository() : null;
                return queueFieldsRepository;
            }
        }
    }
}
