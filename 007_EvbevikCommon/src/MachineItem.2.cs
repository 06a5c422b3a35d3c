/*
 * Base for a saved connection to one messaging server. It keeps the machine name, an optional
 * alias, the user's custom queue folders and the live connection object, and leaves the messaging
 * system and connection text to subclasses. It offers two comparisons. Equals and GetHashCode
 * match on exact runtime type, name, alias flag and alias. IsConnectionToSameMachine ignores the
 * alias and compares name and messaging system.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;
using Evbevik.Common.Projects;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evbevik.Common
{
    [Serializable]
    [SerializableExtraType(typeof(MachineItem), typeof(CustomQueueFolder))]
    [System.Runtime.Serialization.DataContract(Namespace = "qe.evbevik.com")]
    public abstract class MachineItem : ProjectItem
    {
        [System.Runtime.Serialization.DataMember] public string MachineName;
        [System.Runtime.Serialization.DataMember] public bool UseAlternativeName;
        [System.Runtime.Serialization.DataMember] public string AlternativeName;

        /// <summary>
        /// XML serialization writes this backing list as repeated CustomFolder elements and ignores
        /// the CustomFolders property.
        /// </summary>
        [XmlElement(ElementName = "CustomFolder")]
        public List<CustomQueueFolder> _customFolders;

        [XmlIgnore]
        public List<CustomQueueFolder> CustomFolders
        {
            // Created on first access, so callers never see null, even after deserializing an item
            // that has no folders.
            get { return _customFolders ?? (_customFolders = new List<CustomQueueFolder>()); }
        }

        /// <summary>
        /// Read from the registry utility on every access, with false as the default.
        /// </summary>
        protected bool DoNotRememberPasswords => RegistryUtilFactory.Instance
            .GetBool("DoNotRememberPasswords", false);

        public override string UserFriendlyName
        {
            get
            {
                // With the alias turned on, AlternativeName "Prod" and MachineName "srv1" give
                // "Prod - srv1"; an empty alias falls back to the bare machine name.
                if (UseAlternativeName && !string.IsNullOrEmpty(AlternativeName))
                    return AlternativeName + " - " + MachineName;
                else
                    return MachineName;
            }
            // Assignments are discarded because the name is always derived.
            set { }
        }

        public override int GetNumberOfServers()
        {
            return 1;
        }

        /// <summary>
        /// The live connection is excluded from both binary and XML serialization.
        /// </summary>
        [field: NonSerialized] [field: XmlIgnore] public ILoadedMachine LoadedMachine;

        [JsonProperty]
        public virtual bool IsSingleEntity => false;

        [JsonProperty]
        public abstract string StatusBarDescription { get; }

        [JsonProperty]
        public abstract MessagingSystemType MessagingSystemType { get; }

        [JsonProperty]
        public virtual bool ShouldPopupBeforeConnect => false;

        public abstract string GetConnectionDescription();

        public override string ToString() => UserFriendlyName;

        public bool IsConnectionToSameMachine(MachineItem machine)
        {
            // Names match case-insensitively, so "SRV1" and "srv1" on the same messaging system
            // count as one machine.
            return CaseInsensitiveComparer.Default.Compare(MachineName, machine.MachineName) == 0 &&
                   MessagingSystemType == machine.MessagingSystemType;
        }

        protected bool Equals(MachineItem other)
        {
            return String.Equals(MachineName, other.MachineName, StringComparison.InvariantCultureIgnoreCase) &&
                   UseAlternativeName == other.UseAlternativeName &&
                   String.Equals(AlternativeName, other.AlternativeName, StringComparison.InvariantCultureIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so two different subclasses with the same
            // names are not equal.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((MachineItem)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Uses the same invariant-culture ignore-case comparison as Equals, so equal items
                // get equal hashes; unchecked lets the multiplication by 397 wrap on overflow.
                var hashCode = (MachineName != null
                                   ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(MachineName)
                                   : 0);
                hashCode = (hashCode * 397) ^ UseAlternativeName.GetHashCode();
                hashCode = (hashCode * 397) ^ (AlternativeName != null
                                                ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(
                                                    AlternativeName)
                                                : 0);
                return hashCode;
            }
        }
    }
}
