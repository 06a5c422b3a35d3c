/*
 * Holds the saved connection settings for one MSMQ machine: the connection type (current user,
 * explicit credentials or remote queue proxy), the username and domain, and the password in
 * encoded and in-memory form. Derived properties turn the connection type and machine name into
 * display text and decide whether a password prompt is needed before connecting. Equality and
 * hashing compare usernames and domains case-insensitively, so items that differ only in name
 * casing match.
 */
using System;
using System.Xml.Serialization;
using System.Messaging;
using System.Runtime.Serialization;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.MSMQ.Utils;
using MQExplorer.MQ;
using MessageProxyLib.MQ;

namespace Evbevik.MSMQ.Projects
{
    [Serializable]
    [DataContract(Namespace = "qe.evbevik.com")]
    public class MSMQMachineItem : MachineItem
    {
        [DataMember]
        public MSMQConnectionType ConnectionType;
        [DataMember]
        public string Username;
        [DataMember]
        public string Domain;
        [DataMember]
        public byte[] EncryptedPassword;
        [DataMember]
        public bool RememberPassword = true;
        [DataMember]
        [XmlIgnore]
        public string RuntimePassword;

        [XmlIgnore]
        public string Password
        {
            get
            {
                // When DoNotRememberPasswords is set, only RuntimePassword is used. Otherwise
                // RuntimePassword wins, and EncryptedPassword is decoded only when RuntimePassword
                // is null.
                return DoNotRememberPasswords
                           ? RuntimePassword
                           : RuntimePassword ?? PasswordUtil.DecodePassword(EncryptedPassword);
            }
            // The setter reads RememberPassword to decide whether to store an encoded copy or
            // clear it to null. Set RememberPassword before Password, or the choice will not take
            // effect.
            set
            {
                RuntimePassword = value;
                EncryptedPassword = RememberPassword ? PasswordUtil.EncodePassword(value) : null;
            }
        }

        public override bool ShouldPopupBeforeConnect
        {
            get
            {
                if (ConnectionType != MSMQConnectionType.MSMQWithCredentials)
                {
                    return false;
                }
                // The result is true only when the password that would be used is missing. With
                // DoNotRememberPasswords false and RememberPassword true, it prompts while
                // EncryptedPassword is null. In the other two cases it prompts while
                // RuntimePassword is null.
                return DoNotRememberPasswords ? RuntimePassword == null : RememberPassword ? EncryptedPassword == null : RuntimePassword == null;
            }
        }

        public MSMQLoadedMachine MSMQLoadedMachine
        {
            get { return (MSMQLoadedMachine)LoadedMachine; }
        }

        public override string UserFriendlyName
        {
            get
            {
                // For example, a base name Q on a remote machine over direct MSMQ gives "Q (Remote
                // MSMQ)".
                return base.UserFriendlyName + " (" + StatusBarDescription + ")";
            }
        }

        public override string StatusBarDescription
        {
            get
            {
                if (ConnectionType == MSMQConnectionType.RemoteQueueProxy)
                {
                    return "MSMQ QueueProxy";
                }

                return RemoteMSMQUtil.IsRemoteMachine(MachineName) ? "Remote MSMQ" : "MSMQ";
            }
        }

        /// <summary>
        /// Outgoing queues are offered through the queue proxy or on the local machine, but not
        /// over direct remote MSMQ.
        /// </summary>
        public bool AreOutgoingQueuesAvailable => ConnectionType == MSMQConnectionType.RemoteQueueProxy || !IsRemote;

        public bool IsRemote => RemoteMSMQUtil.IsRemoteMachine(MachineName);

        public override MessagingSystemType MessagingSystemType => MessagingSystemType.MSMQ;

        public string UsernameWithDomain
        {
            get
            {
                if (!string.IsNullOrEmpty(Username))
                {
                    // Domain D and username U give D\U. An empty domain gives just U, and an empty
                    // username gives an empty string whatever the domain.
                    return !string.IsNullOrEmpty(Domain) ? Domain + @"\" + Username : Username;
                }
                return "";
            }
        }

        public bool UseRemoteQueueProxy => ConnectionType == MSMQConnectionType.RemoteQueueProxy;

        public override string GetConnectionDescription()
        {
            return "MSMQ: " + (IsRemote ? "Remote" : "Local") + ", Connect as: " + ConnectionDescription;
        }

        public object ConnectionDescription
        {
            get
            {
                switch (ConnectionType)
                {
                    case MSMQConnectionType.MSMQCurrentUser:
                        return Environment.UserName + " (Current user)";
                    case MSMQConnectionType.MSMQWithCredentials:
                        return Domain + "/" + Username + " (Impersonated user)";
                    case MSMQConnectionType.RemoteQueueProxy:
                        return "Remote QueueProxy";
                    default:
                        // Any connection type other than the three handled throws.
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        protected bool Equals(MSMQMachineItem other)
        {
            // Usernames and domains compare with InvariantCultureIgnoreCase, the same rule as the
            // comparer used in GetHashCode.
            return base.Equals(other) && ConnectionType == other.ConnectionType && string.Equals(Username, other.Username, StringComparison.InvariantCultureIgnoreCase) && string.Equals(Domain, other.Domain, StringComparison.InvariantCultureIgnoreCase) && Equals(EncryptedPassword, other.EncryptedPassword);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance never equals an MSMQMachineItem, even
            // when all fields match.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((MSMQMachineItem)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // unchecked lets the multiply-by-397-and-XOR chain wrap on overflow instead of
                // throwing. A null username or domain contributes 0.
                hashCode = (hashCode * 397) ^ (int)ConnectionType;
                hashCode = (hashCode * 397) ^ (Username != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Username) : 0);
                hashCode = (hashCode * 397) ^ (Domain != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Domain) : 0);
                hashCode = (hashCode * 397) ^ BytesComparer.ComputeHash(EncryptedPassword);
                return hashCode;
            }
        }
    }
}
