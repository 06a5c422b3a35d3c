/*
 * Holds the saved settings for one Azure Service Bus endpoint: connection string, namespace,
 * identity ids, emulator host and ports, tier and entity filters. From these it derives display
 * text, tier capabilities, the connection string handed to clients and which kind of management
 * client to use. Display text is chosen by checking for an entity path in the connection string
 * first, then for the emulator, and otherwise falls back to the tier. Tier capabilities come from
 * an ASBTierHelper that is cached and rebuilt whenever SelectedTier changes. Equality and hashing
 * compare the connection fields case-insensitively but leave out tier and filters.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib;
using MessageProxyLib.MQ;

namespace Evbevik.ASB
{
	[Serializable]
	public class ASBMachineItem : MachineItem
	{
		#region Connection properties

		/// <summary>
		/// Wasn't present before
		/// </summary>
		[XmlIgnore]
		[DataMember]
		public string ConnectionString;

		/// <summary>
		/// Wasn't present before
		/// </summary>
		[XmlElement(ElementName = "ConnectionString")]
		public string _oldConnectionString { get { return ""; } set { if (!string.IsNullOrEmpty(value)) ConnectionString = value; } }

		[DataMember]
		public string Namespace;

		[DataMember]
		public string Username;

		[DataMember]
		public string TenantId;

		[DataMember]
		public ASBConnectionType ConnectionType;

		[DataMember]
		public ASBTransportType TransportType;

		#endregion

		#region Logic properties

		[DataMember]
		public ASBTier SelectedTier = ASBTier.Standard;

		/// <summary>
		/// Not serialized, so after loading it starts as null; TierHelper builds it on first use.
		/// </summary>
		[NonSerialized]
		private ASBTierHelper tierHelper;

		[DataMember]
		public string[] QueueFilters;

		[DataMember]
		public string[] TopicFilters;

		[DataMember]
		public string EmulatorHost;

		#endregion

		#region Emulator properties

		public const int DefaultEmulatorPort = 5672;

		[DataMember]
		public int EmulatorPort = DefaultEmulatorPort;

		public const int DefaultEmulatorAdminPort = 5300;

		[DataMember]
		public int EmulatorAdminPort = DefaultEmulatorAdminPort;

		#endregion

		public override bool ShouldPopupBeforeConnect => false;

		/// <summary>
		/// A hard cast: it yields null when LoadedMachine is null, and it throws when LoadedMachine
		/// holds a different ILoadedMachine type.
		/// </summary>
		public ASBLoadedMachine ASBLoadedMachine => (ASBLoadedMachine) LoadedMachine;

		public override string UserFriendlyName
		{
			get
			{
				// The entity path is checked before ConnectionType, so a connection string scoped
				// to one entity wins even if the emulator is selected. For example, base name ns
				// with EntityPath=orders gives "ns / orders (Azure SB)".
				if (IsSingleEntityFromConnectionString) return base.UserFriendlyName + " / " + SingleEntityPath + " (Azure SB)";
				if (ConnectionType == ASBConnectionType.Emulator) return base.UserFriendlyName + " (Azure SB Emulator)";
				return $"{base.UserFriendlyName} (Azure SB - {SelectedTier})";
			}
		}

		/// <summary>
		/// Is false for every tier other than Premium. For Premium it takes IsPartitioned from the
		/// first loaded queue, else from the first loaded topic, and is null when neither list has
		/// entries.
		/// </summary>
		public bool? IsPremiumPartitioned
		{
			get
			{
				if (SelectedTier == ASBTier.Premium)
				{
					var loadedMachine = (ASBLoadedMachine)LoadedMachine;
					if (loadedMachine.Queues.Count > 0) return loadedMachine.Queues[0].IsPartitioned;
					if (loadedMachine.Topics.Count > 0) return loadedMachine.Topics[0].IsPartitioned;
					return null;
				}
				return false;
			}
		}

		public override string StatusBarDescription
		{
			get
			{
				// Relies on the loaded machine's flag, not on the connection string, so it is only
				// known after entities have been loaded.
				if (ASBLoadedMachine != null && ASBLoadedMachine.IsSingleEntity)
				{
					return "Azure SB - " + ASBLoadedMachine.SingleEntityTypeString;
				}
				return $"Azure SB - {SelectedTier}";
			}
		}

		public override MessagingSystemType MessagingSystemType => MessagingSystemType.AzureSB;

		public override bool IsSingleEntity => ASBLoadedMachine != null && ASBLoadedMachine.IsSingleEntity;

		public byte[] ProtectedConnectionString
		{
			get => PasswordUtil.EncodePassword(ConnectionString);
			set => ConnectionString = PasswordUtil.DecodePassword(value);
		}

		public override string GetConnectionDescription()
		{
			if (ASBLoadedMachine != null && ASBLoadedMachine.IsSingleEntity)
			{
				return "Azure Service Bus - " + ASBLoadedMachine.SingleEntityTypeString;
			}
			return $"Azure Service Bus - {SelectedTier}";
		}

		public ASBTierHelper TierHelper
		{
			get
			{
				// The helper is rebuilt when SelectedTier has changed since it was made, so the
				// Supports and Max properties below always reflect the current tier.
				if (tierHelper == null || tierHelper.Tier != SelectedTier)
					tierHelper = new ASBTierHelper(SelectedTier);

				return tierHelper;
			}
		}

		[DataMember]
		public bool SupportsTopics => TierHelper.SupportsTopics;

		[DataMember]
		public bool SupportsFullQueueProperties => TierHelper.SupportsFullQueueProperties;

		[DataMember]
		public bool SupportsExpress => TierHelper.SupportsExpress;

		[DataMember]
		public int MaxMessageSize => TierHelper.MaxMessageSize;

		[DataMember]
		public TimeSpan MaxMessageTTL => TierHelper.MaxMessageTTL;

		public string NamespaceWithPrefix => "sb://" + Namespace + "/";

		public string SingleEntityPath
		{
			get
			{
				// Any error from parsing a malformed connection string is swallowed, and the
				// result is then null, the same as when no entitypath part is present.
				try
				{
					if (string.IsNullOrEmpty(ConnectionString))
						return null;

					var parts = ASBConnectionStringParser.GetConnectionStringParts(ConnectionString);
					if (parts.ContainsKey("entitypath")) return parts["entitypath"];
					return null;
				}
				catch
				{
					return null;
				}
			}
		}

		public bool IsSingleEntityFromConnectionString => !string.IsNullOrEmpty(SingleEntityPath);

		/// <summary>
		/// The connection string is compared ignoring case too. SelectedTier, QueueFilters and
		/// TopicFilters play no part, so two items that differ only in those settings count as
		/// equal.
		/// </summary>
		protected bool Equals(ASBMachineItem other)
		{
			return base.Equals(other) && string.Equals(ConnectionString, other.ConnectionString, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(Namespace, other.Namespace, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(Username, other.Username, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(TenantId, other.TenantId, StringComparison.InvariantCultureIgnoreCase)
				&& string.Equals(EmulatorHost, other.EmulatorHost, StringComparison.InvariantCultureIgnoreCase)
				&& EmulatorPort == other.EmulatorPort && EmulatorAdminPort == other.EmulatorAdminPort
				&& ConnectionType == other.ConnectionType && TransportType == other.TransportType;
		}

		public override bool Equals(object obj)
		{
			if (ReferenceEquals(null, obj)) return false;
			if (ReferenceEquals(this, obj)) return true;
			if (obj.GetType() != this.GetType()) return false;
			return Equals((ASBMachineItem) obj);
		}

		/// <summary>
		/// Uses the same case-insensitive comparer as Equals, so items that are equal also hash
		/// alike. It combines the fields by multiply-and-xor with 397, and unchecked lets overflow
		/// wrap around.
		/// </summary>
		public override int GetHashCode()
		{
			unchecked
			{
				var hashCode = base.GetHashCode();
				hashCode = (hashCode * 397) ^ (ConnectionString != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(ConnectionString) : 0);
				hashCode = (hashCode * 397) ^ (Namespace != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Namespace) : 0);
				hashCode = (hashCode * 397) ^ (Username != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Username) : 0);
				hashCode = (hashCode * 397) ^ (TenantId != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(TenantId) : 0);
				hashCode = (hashCode * 397) ^ (EmulatorHost != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(EmulatorHost) : 0);
				hashCode = (hashCode * 397) ^ EmulatorPort.GetHashCode();
				hashCode = (hashCode * 397) ^ EmulatorAdminPort.GetHashCode();
				hashCode = (hashCode * 397) ^ (int)ConnectionType;
				hashCode = (hashCode * 397) ^ (int)TransportType;
				return hashCode;
			}
		}

		/// <summary>
		/// A null array gives false, because the lifted comparison of null with 0 is false; an
		/// empty array also gives false.
		/// </summary>
		public bool IsFilterSet(string[] filters) => filters?.Length > 0;

		public string ConnectionStringWithTransportType
		{
			get
			{
				var transportType = TransportType;
				var connStr = ConnectionString;
				// A string in AMQP form is replaced by its parsed form, and the transport is then
				// treated as Amqp whatever TransportType holds.
				var amqpConStr = ASBAMQPConnectionStringParser.Parse(connStr);
				if (amqpConStr != null)
				{
					connStr = amqpConStr;
					// If the user pastes an AMQP connection string, I will silently change the property
					transportType = ASBTransportType.Amqp;
				}
				if (transportType == ASBTransportType.Default)
					return connStr;	// Default transport, so no need to explicitly set it
				// With SBMP any transporttype part is dropped, and with Amqp it is set; with
				// AmqpWebSockets the parts are rejoined without change.
				var parts = ASBConnectionStringParser.GetConnectionStringParts(connStr);
				// Remove if set
				if (parts.ContainsKey("transporttype") && transportType == ASBTransportType.SBMP) parts.Remove("transporttype");
				// Set Amqp
				if (transportType == ASBTransportType.Amqp) parts["transporttype"] = "Amqp";

				// The parts are rejoined as key=value pairs separated by semicolons, in the order
				// the dictionary returns them.
				var res = "";
				foreach (var key in parts.Keys)
				{
					if (res.Length > 0) res += ";";
					res += key + "=" + parts[key];
				}
				return res;
			}
		}

		/// <summary>
		/// Returns true if, based on current settings, AMQPManagementClient should be used instead of SBManagementClient
		/// </summary>
		public bool IsAmqp
		{
			get
			{
				// Even for Azure ngerok and RBAC, the .NET Clients don't support... only amqp based clients (Microsoft.Azure.Amqp)
				// So implicitly the transport type is AMQP
				if (TransportType == ASBTransportType.Amqp || TransportType == ASBTransportType.AmqpWebSockets) return true;
				// For non-connection-string connections, Default also counts as AMQP here; only an
				// explicit SBMP gives false.
				if (ConnectionType != ASBConnectionType.ConnectionString)
				{
					// SBMP is the default, ok, if it isn't that, we have a problem
					return TransportType != ASBTransportType.SBMP;
				}
				else
				{
					// A connection string in AMQP form makes this true even when TransportType is
					// SBMP. With Default, a transporttype=Amqp part, compared ignoring case, also
					// gives true.
					if (ASBAMQPConnectionStringParser.Parse(ConnectionString) != null) return true;
					if (TransportType == ASBTransportType.Default && ConnectionString != null)
					{
						var parts = ASBConnectionStringParser.GetConnectionStringParts(ConnectionString);
						if (parts.ContainsKey("transporttype") && string.Equals(parts["transporttype"], "Amqp", StringComparison.InvariantCultureIgnoreCase)) return true;
					}
					return false;
				}
			}
		}

		/// <summary>
		/// The name comes from the namespace in the connection string, from the emulator host, or
		/// from the first dot-separated label of Namespace. For example,
		/// contoso.servicebus.windows.net becomes contoso.
		/// </summary>
		public void CalculateMachineName()
		{
			// Don't make it too big
			if (ConnectionType == ASBConnectionType.ConnectionString)
				MachineName = ASB2ConnectionFactory.GetNamespaceFromConnectionString(ConnectionString);
			else if (ConnectionType == ASBConnectionType.Emulator)
				MachineName = EmulatorHost;
			else
				MachineName = Namespace.Split('.')[0]; // Cut the "suffix" (i.e. ".servicebus.windows.net")
		}
	}
}
