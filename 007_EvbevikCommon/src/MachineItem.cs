/*
 * Base for a project's connection to one machine. It keeps the machine name and an optional
 * alternative name, both serialized as data contract members, plus custom queue folders written as
 * XML "CustomFolder" elements. Equality needs the exact same runtime type and compares both names
 * without regard to case, together with the alternative-name flag. The live connection in
 * LoadedMachine is kept out of both binary and XML serialization. Subclasses name the messaging
 * system and supply connection descriptions.
 */
using System;
using System.Collections.Generic;
using Evbevik.Common.Projects;
using MessageProxyLib.MQ;
using System.Collections;
using System.Xml.Serialization;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using System.Runtime.Serialization;

namespace Evbevik.Common
{
    [Serializable]
    [DataContract(Namespace = "qe.evbevik.com")]
    [SerializableExtraType(typeof(MachineItem), typeof(CustomQueueFolder))]
    public abstract class MachineItem : ProjectItem
    {
        [DataMember]
        public string MachineName;
        [DataMember]
        public bool UseAlternativeName;
        [DataMember]
        public string AlternativeName;

        /// <summary>
        /// Left public so the XML serializer can fill it. Other code should go through
        /// CustomFolders, which creates the list on first access so callers never see null.
        /// </summary>
        [XmlElement(ElementName = "CustomFolder")]
        public List<CustomQueueFolder> _customFolders;
        

        [XmlIgnore]
        public List<CustomQueueFolder> CustomFolders
        {
            get
            {
                return _customFolders ?? (_customFolders = new List<CustomQueueFolder>());
            }
        }

        /// <summary>
        /// Runtime-only state that is lost when the item is serialized and read back.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public ILoadedMachine LoadedMachine;

        
        #region ProjectItem overrides

        public override string UserFriendlyName
        {
            get
            {
                // With the flag set, an alternative name "Prod" and machine "srv1", this gives
                // "Prod - srv1"; without the flag or with an empty alternative name it gives just
                // the machine name. The setter ignores assignments because the name is always
                // derived.
                return UseAlternativeName && !string.IsNullOrEmpty(AlternativeName) ?
                    AlternativeName + " - " + MachineName :
                    MachineName;
            }
            set { }
        }

        public override int GetNumberOfServers() { return 1; }
        [DataMember]
        public virtual bool IsSingleEntity => false;

        #endregion

        public override string ToString() { return UserFriendlyName; }

        /// <summary>
        /// Unlike Equals, this ignores the alternative name and instead requires the same messaging
        /// system. The name check uses CaseInsensitiveComparer, which follows the current culture.
        /// A null argument throws.
        /// </summary>
        public bool IsConnectionToSameMachine(MachineItem machine)
        {
            return CaseInsensitiveComparer.Default.Compare(MachineName, machine.MachineName) == 0
                    && MessagingSystemType == machine.MessagingSystemType;
        }

        protected bool Equals(MachineItem other)
        {
            return string.Equals(MachineName, other.MachineName, StringComparison.InvariantCultureIgnoreCase) &&
                   UseAlternativeName == other.UseAlternativeName &&
                   string.Equals(AlternativeName, other.AlternativeName, StringComparison.InvariantCultureIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((MachineItem) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Case-insensitive hashes keep this consistent with Equals, so "SRV1" and "srv1"
                // hash alike. The factor 397 mixes each part in, and unchecked lets the products
                // wrap around.
                var hashCode = (MachineName != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(MachineName) : 0);
                hashCode = (hashCode*397) ^ UseAlternativeName.GetHashCode();
                hashCode = (hashCode*397) ^ (AlternativeName != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(AlternativeName) : 0);
                return hashCode;
            }
        }

        [DataMember]
        public abstract MessagingSystemType MessagingSystemType { get;  }

        public virtual void CloseConnections() { }

        public abstract string GetConnectionDescription();
        public abstract string StatusBarDescription { get; }

    }
}
