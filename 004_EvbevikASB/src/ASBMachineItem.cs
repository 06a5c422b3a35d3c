/*
 * Describes one Azure Service Bus connection: connection string, namespace, user and tenant,
 * connection and transport type, tier and entity filters. The ConnectionString field itself is
 * excluded from XML. In XML it is written encoded through ProtectedConnectionString, and a plain
 * legacy "ConnectionString" element is still accepted through _oldConnectionString. Derived
 * properties parse the connection string to detect a single-entity connection and to rebuild it
 * for the chosen transport type. Equals and GetHashCode use the same fields with the same
 * case-insensitive comparison, so equal items hash alike.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Evbevik.ASB.Internal;
using Evbevik.Common;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;

namespace Evbevik.ASB
{
    [Serializable]
    public class ASBMachineItem : MachineItem
    {
        /// <summary>
        /// Excluded from XML; the XML form carries it encoded via ProtectedConnectionString
        /// instead.
        /// </summary>
        [XmlIgnore]
        [DataMember] //because it needs to be serialized in session
        public string ConnectionString;

        [DataMember]
        public string Namespace;

        public string Username;
        public string TenantId;

        [DataMember]
        public ASBConnectionType ConnectionType;

        public ASBTransportType TransportType;

        [NonSerialized]
        private ASBTierHelper tierHelper;

        [DataMember]
        public string[] QueueFilters;
        [DataMember]
        public string[] TopicFilters;

        /// <summary>
        /// Reads the legacy plain element; the getter yields "" so no plain value is written back.
        /// Null or empty input is ignored, so it never clears a connection string already restored
        /// from ProtectedConnectionString.
        /// </summary>
        [XmlElement(ElementName = "ConnectionString")]
        public string _oldConnectionString
        {
            get { return ""; }
            set
            {
                if (!String.IsNullOrEmpty(value))
                    ConnectionString = value;
            }
        }

        /// <summary>
        /// Null when nothing is loaded; throws InvalidCastException if LoadedMachine is some other
        /// ILoadedMachine type.
        /// </summary>
        public ASBLoadedMachine ASBLoadedMachine => (ASBLoadedMachine)LoadedMachine;
        public ASBTier SelectedTier = ASBTier.Standard;

        public ASBMachineItem()
        {
        }

        public override string UserFriendlyName
        {
            get
            {
                // Decides from the connection string's entity path, whereas StatusBarDescription
                // and IsSingleEntity rely on the loaded machine's flag, so the two can disagree
                // before loading.
                if (IsSingleEntityFromConnectionString)
                    return base.UserFriendlyName + " / " + SingleEntityPath + " (Azure SB)";

                return base.UserFriendlyName + $" (Azure SB - {SelectedTier})";
            }
        }

        public override string StatusBarDescription
        {
            get
            {
                if (ASBLoadedMachine?.IsSingleEntity == true)
                    return "Azure SB - " + ASBLoadedMachine.SingleEntityTypeString;

                return $"Azure SB - {SelectedTier}";
            }
        }

        public override MessagingSystemType MessagingSystemType => MessagingSystemType.AzureSB;

        /// <summary>
        /// Stays false until a loaded machine with IsSingleEntity set is attached.
        /// </summary>
        public override bool IsSingleEntity => ASBLoadedMachine?.IsSingleEntity == true;

        /// <summary>
        /// The getter encodes the current ConnectionString and the setter decodes back into it;
        /// this is the form persisted in place of the plain field.
        /// </summary>
        public byte[] ProtectedConnectionString
        {
            get { return PasswordUtil.EncodePassword(ConnectionString); }
            set { ConnectionString = PasswordUtil.DecodePassword(value); }
        }

        public override string GetConnectionDescription()
        {
            if (ASBLoadedMachine?.IsSingleEntity == true)
                return "Azure Service Bus - " + ASBLoadedMachine.SingleEntityTypeString;

            return $"Azure Service Bus - {SelectedTier}";
        }

        public ASBTierHelper TierHelper
        {
            get
            {
                // The helper is cached and rebuilt only when SelectedTier differs from the cached
                // tier, for example after switching Standard to Premium.
                if (tierHelper == null || tierHelper.Tier != SelectedTier)
                    tierHelper = new ASBTierHelper(SelectedTier);

                return tierHelper;
            }
        }

        public string NamespaceWithPrefix => "sb://" + Namespace + "/";

        /// <summary>
        /// Looks up the key "entitypath" in the parser's result; a parse exception yields null, the
        /// same as a missing key.
        /// </summary>
        public string SingleEntityPath
        {
            get
            {
                try
                {
                    var connectionStringParts = ASBConnectionStringParser.GetConnectionStringParts(ConnectionString);
                    if (connectionStringParts.ContainsKey("entitypath"))
                        return connectionStringParts["entitypath"];

                    return null;
                }
                catch
                {
                }

                return null;
            }
        }

        public bool IsSingleEntityFromConnectionString => !String.IsNullOrEmpty(SingleEntityPath);

        /// <summary>
        /// QueueFilters, TopicFilters and SelectedTier are not part of equality, so items differing
        /// only in those compare equal.
        /// </summary>
        protected bool Equals(ASBMachineItem other)
        {
            return base.Equals(other) && String.Equals(ConnectionString, other.ConnectionString, StringComparison.InvariantCultureIgnoreCase) && String.Equals(Namespace, other.Namespace, StringComparison.InvariantCultureIgnoreCase) && String.Equals(Username, other.Username, StringComparison.InvariantCultureIgnoreCase) && String.Equals(TenantId, other.TenantId, StringComparison.InvariantCultureIgnoreCase) && ConnectionType == other.ConnectionType && TransportType == other.TransportType;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so an instance of a derived type never equals
            // a plain ASBMachineItem.
            if (obj.GetType() != GetType()) return false;
            return Equals((ASBMachineItem)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // Uses the same case-insensitive comparer as Equals, so strings that differ only
                // in case hash identically.
                hashCode = (hashCode * 397) ^ (ConnectionString != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(ConnectionString) : 0);
                hashCode = (hashCode * 397) ^ (Namespace != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Namespace) : 0);
                hashCode = (hashCode * 397) ^ (Username != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Username) : 0);
                hashCode = (hashCode * 397) ^ (TenantId != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(TenantId) : 0);
                hashCode = (hashCode * 397) ^ ConnectionType.GetHashCode();
                hashCode = (hashCode * 397) ^ TransportType.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Null and empty arrays both mean no filter.
        /// </summary>
        public bool IsFilterSet(string[] filters)
        {
            return filters != null && filters.Length != 0;
        }

        /// <summary>
        /// If the AMQP parser recognizes the string, its result replaces the connection string and
        /// the transport type becomes Amqp. Auto returns the string unchanged. Otherwise the string
        /// is split into parts, the transporttype part is adjusted and the parts are rejoined as
        /// key=value pairs separated by ';' in dictionary order.
        /// </summary>
        public string ConnectionStringWithTransportType
        {
            get
            {
                var transportType = TransportType;
                var connectionString = ConnectionString;
                var amqpConnectionString = ASBAMQPConnectionStringParser.Parse(connectionString);
                if (amqpConnectionString != null)
                {
                    connectionString = amqpConnectionString;
                    transportType = ASBTransportType.Amqp;
                }

                if (transportType == ASBTransportType.Auto)
                    return connectionString;

                var parts = ASBConnectionStringParser.GetConnectionStringParts(connectionString);
                // For SBMP, any transporttype part is dropped.
                if (parts.ContainsKey("transporttype") && transportType == ASBTransportType.SBMP)
                    parts.Remove("transporttype");

                if (transportType == ASBTransportType.Amqp)
                    parts["transporttype"] = "Amqp";

                var result = "";
                foreach (var part in parts.Keys)
                {
                    if (result.Length > 0) result += ";";

                    result = result + part + "=" + parts[part];
                }
                return result;
            }
        }
    }
}
