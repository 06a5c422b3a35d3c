/*
 * Describes an MSMQ machine entry in a project: which machine, how to connect to it, and the
 * display strings derived from those choices. The connection can be as the current user, with
 * stored credentials, or through a remote queue proxy. Remoteness is recomputed from the machine
 * name on each access rather than stored. Credentials and connection type take part in equality
 * and hashing.
 */
using System;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Evbevik.Common;
using Evbevik.Common.Utils;
using Evbevik.MSMQ.Utils;
using MessageProxyLib.MQ;

namespace Evbevik.MSMQ.Projects
{
  /// <summary>
  /// Connection mode; RemoteQueueProxy also overrides the remote and outgoing-queue checks below.
  /// </summary>
  public enum MSMQConnectionType
  {
    MSMQCurrentUser,
    MSMQWithCredentials,
    RemoteQueueProxy
  };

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

    /// <summary>
    /// Only EncryptedPassword is a data member; this property converts through PasswordUtil on
    /// every get and set and is kept out of XML serialization.
    /// </summary>
    [XmlIgnore]
    public string Password
    {
      get => PasswordUtil.DecodePassword(this.EncryptedPassword);
      set => this.EncryptedPassword = PasswordUtil.EncodePassword(value);
    }

    public MSMQLoadedMachine MSMQLoadedMachine => (MSMQLoadedMachine)LoadedMachine;
    public override string UserFriendlyName => base.UserFriendlyName + " (" + this.StatusBarDescription + ")";

    /// <summary>
    /// The proxy mode is checked before the machine name, so a proxy connection to a remote name
    /// still reads "MSMQ QueueProxy".
    /// </summary>
    public override string StatusBarDescription
    {
      get
      {
        if (this.ConnectionType == MSMQConnectionType.RemoteQueueProxy)
          return "MSMQ QueueProxy";
        if (RemoteMSMQUtil.IsRemoteMachine(this.MachineName))
          return "Remote MSMQ";
        return "MSMQ";
      }
    }

    /// <summary>
    /// True for proxy connections or local machines; a direct connection to a remote name gives
    /// false.
    /// </summary>
    public bool AreOutgoingQueuesAvailable
    {
      get { return this.ConnectionType == MSMQConnectionType.RemoteQueueProxy || !this.IsRemote; }
    }

    public bool IsRemote
    {
      get { return RemoteMSMQUtil.IsRemoteMachine(this.MachineName); }
    }

    public override MessagingSystemType MessagingSystemType
    {
      get { return MessagingSystemType.MSMQ; }
    }

    /// <summary>
    /// Returns "DOM\svc" for Domain "DOM" and Username "svc", and just the user name when Domain is
    /// empty. It returns an empty string whenever Username is empty, even if Domain is set.
    /// </summary>
    public string UsernameWithDomain
    {
      get
      {
        if (!string.IsNullOrEmpty(this.Username))
        {
          if (!string.IsNullOrEmpty(this.Domain))
            return this.Domain + "\\" + this.Username;
          return this.Username;
        }

        return "";
      }
    }

    public bool UseRemoteQueueProxy
    {
      get { return this.ConnectionType == MSMQConnectionType.RemoteQueueProxy; }
    }

    public override string GetConnectionDescription()
    {
      return "MSMQ: " + (IsRemote ? "Remote" : "Local") +
             ", Connect as: " + this.ConnectionDescription?.ToString();
    }

    /// <summary>
    /// Uses a forward slash between domain and user, unlike UsernameWithDomain; an enum value
    /// outside the three named ones throws ArgumentOutOfRangeException.
    /// </summary>
    public object ConnectionDescription
    {
      get
      {
        switch (this.ConnectionType)
        {
          case MSMQConnectionType.MSMQCurrentUser:
            return Environment.UserName + " (Current user)";
          case MSMQConnectionType.MSMQWithCredentials:
            return this.Domain + "/" + this.Username + " (Impersonated user)";
          case MSMQConnectionType.RemoteQueueProxy:
            return "Remote QueueProxy";
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    /// <summary>
    /// User name and domain compare ignoring case, so "DOM" and "dom" match.
    /// </summary>
    protected bool Equals(MSMQMachineItem other)
    {
      return base.Equals(other) && this.ConnectionType == other.ConnectionType &&
             string.Equals(this.Username, other.Username, StringComparison.InvariantCultureIgnoreCase) &&
             string.Equals(this.Domain, other.Domain, StringComparison.InvariantCultureIgnoreCase) &&
             Equals(this.EncryptedPassword, other.EncryptedPassword);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != this.GetType()) return false;
      return this.Equals((MSMQMachineItem)obj);
    }

    /// <summary>
    /// Each field is folded in by multiplying by 397 and XOR-ing, with unchecked letting the
    /// product wrap. Null names contribute 0, and names hash case-insensitively to agree with
    /// Equals.
    /// </summary>
    public override int GetHashCode()
    {
      unchecked
      {
        int hashCode = base.GetHashCode();
        hashCode = (hashCode * 397) ^ (int)this.ConnectionType;
        hashCode = (hashCode * 397) ^
                   (this.Username != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.Username) : 0);
        hashCode = (hashCode * 397) ^
                   (this.Domain != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.Domain) : 0);
        hashCode = (hashCode * 397) ^ BytesComparer.ComputeHash(this.EncryptedPassword);
        return hashCode;
      }
    }
  }
}
