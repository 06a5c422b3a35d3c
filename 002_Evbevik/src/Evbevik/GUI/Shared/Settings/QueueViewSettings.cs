/*
 * Holds one named view configuration for a queue type's message grid: which fields show, the grid
 * layout bytes, the message limit, refresh options, row height and body display options. The live
 * field set is built lazily from the repository and then overlaid with persisted fields and grid
 * bytes. BeforeSerialization writes the live field set back into those persisted members before
 * saving. Defaults are pulled from the global UserSettings, and CopyViewToUserSettings pushes a
 * view back into them. Text encodings and compression are stored as strings inside
 * BodyViewSettings, and view identity is the case-insensitive name.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evbevik.Common;
using Evbevik.GUI.Shared.MQ;
using Evbevik.GUI.Shared.MessageViews;
using Evbevik.GUI.Shared.Utils;
using Evbevik.Plugin.Messages;
using MessageProxyLib.MQ;
using Newtonsoft.Json;

namespace Evbevik.GUI.Shared.Settings
{
	[Serializable]
	public class QueueViewSettings
	{
		public const String DefaultViewName = "(Default)";

		public String Name;

		public QueueType QueueType;

		[JsonIgnore]
		private DisplayableFieldSet messageFieldSet;

		[JsonIgnore]
		[XmlElement(ElementName = "GridSettings")]
		public byte[] PersistedGridSettings;

		[XmlElement(Type = typeof (PersistableField), ElementName = "MessageFields")]
		[JsonProperty("MessageFields")]
		public List<PersistableField> PersistedMessageFields = new List<PersistableField>();

		/// <summary>
		/// Zero or more counts as a limit; a negative value means unlimited, as
		/// IsNumberOfMessagesLimited shows.
		/// </summary>
		public Int32 NumberOfDisplayedMessages;

		public int MessagesRefreshInterval = 10;

		public Int32 MessageRowHeight;

		[JsonIgnore]
		public SerializableStringDictionary BodyViewSettings = new SerializableStringDictionary();

		public Boolean AutoRefreshMessages;

		public String Filter;

		public string Sort;


		public QueueViewSettings()
		{
		}

		private QueueViewSettings(QueueType queueType)
		{
			this.QueueType = queueType;
		}

		/// <summary>
		/// Name may be null; the result is the default view only when name equals DefaultViewName.
		/// </summary>
		public static QueueViewSettings CreateDefaultFromUserSettings(QueueType queueType, String name = null)
		{
			var viewSettings = new QueueViewSettings(queueType) {Name = name};
			viewSettings.CopyUserSettingsToDefaultView();
			return viewSettings;
		}


		/// <summary>
		/// Reading MessageFieldSet here builds it if needed; without this call, the persisted
		/// members keep whatever they held at load or creation.
		/// </summary>
		public void BeforeSerialization()
		{
			PersistedMessageFields = MessageFieldSet.GetPersistableFields();
			PersistedGridSettings = MessageFieldSet.GridSettings;
		}


		#region Properties

		public BodyTextEncoding BodyTextEncoding
		{
			get
			{
				BodyTextEncoding encoding;
				// A missing or unparseable string makes TryParse fail and leave the enum's default
				// value, which is returned.
				Enum.TryParse(BodyViewSettings.GetString(ViewType.Message.ToString() + "TextEncoding"), out encoding);
				return encoding;
			}
			set { BodyViewSettings.SetString(ViewType.Message.ToString() + "TextEncoding", value.ToString()); }
		}

		public BodyTextEncoding ExtensionTextEncoding
		{
			get
			{
				BodyTextEncoding encoding;
				Enum.TryParse(BodyViewSettings.GetString(ViewType.MessageExtension.ToString() + "TextEncoding"), out encoding);
				return encoding;
			}
			set { BodyViewSettings.SetString(ViewType.MessageExtension.ToString() + "TextEncoding", value.ToString()); }
		}

		public CompressionType BodyCompression
		{
			get
			{
				CompressionType attr;
				Enum.TryParse(BodyViewSettings.GetString("BodyCompression"), out attr);
				return attr;
			}
			set { BodyViewSettings.SetString("BodyCompression", value.ToString()); }
		}


		[JsonIgnore]
		public DisplayableFieldSet MessageFieldSet
		{
			get
			{
				// Built once: fresh repository defaults first, then persisted values on top, so a
				// deserialized view restores its own columns and layout.
				if (messageFieldSet == null)
				{
					messageFieldSet = DisplayFieldsFactory.CreateMessageFieldRepository().GetFieldSet(QueueType);

					if (PersistedMessageFields != null)
						messageFieldSet.SetFromPersistedFields(PersistedMessageFields);

					if (PersistedGridSettings != null)
						messageFieldSet.GridSettings = PersistedGridSettings;
				}
				return messageFieldSet;
			}
		}

		/// <summary>
		/// Recomputed from QueueType on every read; it picks which system-specific block in
		/// UserSettings receives the message-count and refresh values.
		/// </summary>
		public MessagingSystemType MessagingSystem
		{
			get { return QueueTypeService.GetMessagingSystemType(QueueType); }
		}

		#endregion


		private void CopyUserSettingsToDefaultView()
		{
			var viewSettings = UserSettings.Settings;

			messageFieldSet = viewSettings.MessageFieldsRepository.GetFieldSet(QueueType);
			this.PersistedMessageFields = messageFieldSet.GetPersistableFields();

			var msgSettings = viewSettings.GetSystemSpecificSettings(this.MessagingSystem);
			NumberOfDisplayedMessages = msgSettings.NumberOfDisplayedMessages;
			AutoRefreshMessages = msgSettings.AutoRefreshMessages;
			this.MessagesRefreshInterval = msgSettings.MessagesRefreshInterval;

			MessageRowHeight = viewSettings.MessageRowHeight;
			BodyTextEncoding = viewSettings.BodyTextEncoding;
			ExtensionTextEncoding = viewSettings.ExtensionTextEncoding;
			BodyCompression = viewSettings.BodyCompression;
			BodyViewSettings = viewSettings.BodyViewSettings.Clone();
		}

		public void CopyViewToUserSettings(QueueType queueType)
		{
			var viewSettings = UserSettings.Settings;

			// The field set is looked up by the queueType argument, which may differ from this
			// view's QueueType, while msgSettings follows this view's MessagingSystem.
			var fieldSet = viewSettings.MessageFieldsRepository.GetFieldSet(queueType);
			fieldSet.SelectedFields = this.MessageFieldSet.SelectedFields;

			fieldSet.GridSettings = this.MessageFieldSet.GridSettings;

			var msgSettings = viewSettings.GetSystemSpecificSettings(this.MessagingSystem);;
			msgSettings.NumberOfDisplayedMessages = NumberOfDisplayedMessages;
			msgSettings.AutoRefreshMessages = AutoRefreshMessages;
			msgSettings.MessagesRefreshInterval = this.MessagesRefreshInterval;

			viewSettings.MessageRowHeight = MessageRowHeight;
			viewSettings.BodyTextEncoding = BodyTextEncoding;
			viewSettings.ExtensionTextEncoding = ExtensionTextEncoding;
			viewSettings.BodyCompression = BodyCompression;
			viewSettings.BodyViewSettings = BodyViewSettings.Clone();
		}

		public QueueViewSettings Copy()
		{
			// The name gets a "Copy of " prefix, so "(Default)" becomes "Copy of (Default)": the
			// copy is neither the default view nor Equal to its source. Persisted lists are not
			// copied; the cloned field set supplies them at BeforeSerialization.
			var copy = new QueueViewSettings(this.QueueType)
			{
				Name = "Copy of " + Name,
				messageFieldSet = MessageFieldSet.Clone(),
				NumberOfDisplayedMessages = NumberOfDisplayedMessages,
				MessageRowHeight = MessageRowHeight,
				BodyTextEncoding = BodyTextEncoding,
				ExtensionTextEncoding = ExtensionTextEncoding,
				AutoRefreshMessages = this.AutoRefreshMessages,
				MessagesRefreshInterval = this.MessagesRefreshInterval,
				BodyCompression = this.BodyCompression,
				BodyViewSettings = this.BodyViewSettings.Clone(),
				Filter = this.Filter,
				Sort = this.Sort
			};

			return copy;
		}

		public Boolean IsDefaultView
		{
			get { return Name == DefaultViewName; }
		}

		public override String ToString()
		{
			return this.Name;
		}

		public Boolean IsNumberOfMessagesLimited
		{
			get { return NumberOfDisplayedMessages >= 0; }
		}

		/// <summary>
		/// Identity is the name alone, compared case-insensitively with the invariant culture, so
		/// "Errors" and "ERRORS" are equal views.
		/// </summary>
		protected bool Equals(QueueViewSettings other)
		{
			return string.Equals(Name, other.Name, StringComparison.InvariantCultureIgnoreCase);
		}

		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((QueueViewSettings) obj);
		}

		public override int GetHashCode()
		{
			// Lowercasing makes names that differ only in case hash alike, as Equals requires; a
			// null name hashes to 0.
			return Name == null ? 0 : Name.ToLower().GetHashCode();
		}
	}
}
