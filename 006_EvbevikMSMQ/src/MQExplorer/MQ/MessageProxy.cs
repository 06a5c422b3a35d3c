/*
 * Holds a copy of an MSMQ message as plain public fields so that it can be shown, serialized and
 * sent again. Create and FillAllFieldsFromMessage read a System.Messaging Message into the fields
 * through the shared MessageProxyFieldRepository list. The Message property builds a new Message
 * from the fields: it copies every MessageGetSet field by reflection and sets the queues, security
 * values and body by hand. Body holds the raw bytes, and BodyString, BodyStream and BodyObject all
 * read from it. BinaryFormatter round-trips the whole object, with a binder that limits which
 * types may be deserialized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Messaging;
using System.IO;
using System.Text;
using System.Reflection;
using MessageProxyLib.Utils;
using MessageProxyLib.MQ;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO.IsolatedStorage;

namespace MQExplorer.MQ
{
  [Serializable]
  public class MessageProxy : BaseMessage, IMessage
  {
    /// <summary>
    /// MessageGetSet fields are copied onto an outgoing Message by name. MessageGet fields are only
    /// read from an incoming one. Displayable gives the column caption and width.
    /// </summary>
    [MessageGetSet]
    [Displayable("Acknowledge Type", 100)]
    public AcknowledgeTypes AcknowledgeType;
    [MessageGet]
    [Displayable("Acknowledge", 100)]
    public Acknowledgment Acknowledgment;
    /// <summary>
    /// The queue paths carry no message attribute, so Create, the mapper and the Message property
    /// convert them to and from MessageQueue objects by hand. The third Displayable argument names
    /// the Message property each path stands for.
    /// </summary>
    [Displayable("Admin Queue", 120, "AdministrationQueue")]
    public string AdministrationQueuePath;
    [MessageGetSet]
    [Displayable("Application Specific", 110)]
    public int AppSpecific;
    [MessageGet]
    [Displayable("Arrived Time", 130)]
    public DateTime ArrivedTime;
    [MessageGet]
    [Displayable("Authenticated", 80)]
    public bool Authenticated;
    [MessageGet]
    [Displayable("Authentication Provider", 150)]
    public string AuthenticationProviderName;
    [MessageGet]
    [Displayable("Cryptographic Provider", 150)]
    public CryptographicProviderType AuthenticationProviderType;
    /// <summary>
    /// Raw body bytes. They are null after RemoveBodyFromMemory, and the body readers then see an
    /// empty stream.
    /// </summary>
    public byte[] Body;
    [MessageGetSet]
    public int BodyType;
    [MessageGetSet]
    public Guid ConnectorType;
    [MessageGetSet]
    [Displayable("Correlation ID", 120)]
    public string CorrelationId;
    [Displayable("Destination Queue", 120, "DestinationQueue")]
    public string DestinationQueuePath;
    [MessageGetSet]
    public byte[] DestinationSymmetricKey;
    [MessageGet]
    public byte[] DigitalSignature;
    [MessageGet]
    [Displayable("Encryption Algorithm", 140)]
    public EncryptionAlgorithm EncryptionAlgorithm;
    [MessageGetSet]
    public byte[] Extension;
    [MessageGet]
    [Displayable("Hash Algorithm", 120)]
    public HashAlgorithm HashAlgorithm;
    [MessageGet]
    [Displayable("Id", 250)]
    public string Id;
    [MessageGetSet]
    [Displayable("Label", 200)]
    public string Label;
    [MessageGet]
    [Displayable("LookupId", 120)]
    public long LookupId;
    [Displayable("Response Queue", 120, "ResponseQueue")]
    public string ResponseQueuePath;
    [MessageGet]
    public byte[] SenderCertificate;
    [MessageGet]
    public byte[] SenderId;
    [MessageGet]
    public long SenderVersion;
    [MessageGet]
    [Displayable("Sent Time", 130)]
    public DateTime SentTime;
    [Displayable("Source Machine", 120)]
    public string SourceMachine;
    public string TransactionStatusQueuePath;
    [MessageGetSet]
    [Displayable("Use Authentication", 110)]
    public bool UseAuthentication;
    [MessageGetSet]
    [Displayable("Use Encryption", 90)]
    public bool UseEncryption;
    [MessageGetSet]
    [Displayable("Use Tracing", 75)]
    public bool UseTracing;
    public bool AllFieldsLoaded;

    /// <summary>
    /// Copied by FillMessageUsingReflection, but the Message property then sets AttachSenderId to
    /// true whatever this field holds.
    /// </summary>
    [MessageGetSet]
    public bool AttachSenderId = true;

    /// <summary>
    /// Stays -1 until Size first sees a body, and keeps the last known length after the body is
    /// dropped.
    /// </summary>
    int cachedBodySize = -1;

    public const long MAX_BODY_SIZE = 4194304; // 4MB

    #region message fields

    /// <summary>
    /// These defaults apply to proxies created with new, such as CreateDefaultMessage; Create
    /// overwrites them wherever the source message's property can be read.
    /// </summary>
    [MessageGet]
    [Displayable("Message Type", 100)]
    public MessageType MessageType = MessageType.Normal;
    [MessageGetSet]
    [Displayable("Priority", 60)]
    public MessagePriority Priority = MessagePriority.Normal;
    [MessageGetSet]
    [Displayable("Recoverable", 80)]
    public bool Recoverable = true;
    [MessageGetSet]
    public TimeSpan TimeToBeReceived = Message.InfiniteTimeout;
    [MessageGet]
    public TimeSpan TimeToReachQueue = Message.InfiniteTimeout;
    [MessageGetSet]
    [Displayable("Use Dead-letter Queue", 130)]
    public bool UseDeadLetterQueue = true;
    [MessageGetSet]
    [Displayable("Use Journal", 75)]
    public bool UseJournalQueue = true;

    #endregion

    public MessageProxy()
    { }

    /// <summary>
    /// Returns Body.Length and caches it while a body is present. With no body it returns the last
    /// cached length, or -1 if no body was ever seen. Example: a 10-byte body gives 10, and Size
    /// still gives 10 after RemoveBodyFromMemory.
    /// </summary>
    public int Size
    {
      get
      {
        if (Body != null)
          this.cachedBodySize = Body.Length;
        return this.cachedBodySize;
      }
    }

    /// <summary>
    /// Builds a new Message on every get, and callers such as BodyObject dispose it. The order
    /// matters. Queues, encryption and authentication values are set first.
    /// FillMessageUsingReflection then copies the MessageGetSet fields. The connector type and
    /// AttachSenderId are settled last, so they win over anything copied earlier.
    /// </summary>
    public Message Message
    {
      get
      {
        Message realMessage = new Message();
        realMessage.BodyStream = ConvertBytesToStream();
        SetQueueIfValid(AdministrationQueuePath, (q) => realMessage.AdministrationQueue = q);
        SetQueueIfValid(ResponseQueuePath, (q) => realMessage.ResponseQueue = q);
        SetQueueIfValid(TransactionStatusQueuePath, (q) => realMessage.TransactionStatusQueue = q);

        // If the setter throws for this value, an accepted value is set first and the real number
        // is then written into the message's internal property table by SetPropertyManually.
        if (EncryptionAlgorithm != EncryptionAlgorithm.None)
          try
          {
            realMessage.EncryptionAlgorithm = EncryptionAlgorithm;
          }
          catch
          {
            realMessage.EncryptionAlgorithm = EncryptionAlgorithm.Rc2;
            SetPropertyManually(realMessage, 27, (int)this.EncryptionAlgorithm);
          }

        // Same fallback for the authentication provider type, with Ssl as the accepted
        // placeholder.
        if (AuthenticationProviderType != CryptographicProviderType.None)
          try
          {
            realMessage.AuthenticationProviderType = AuthenticationProviderType;
          }
          catch
          {
            realMessage.AuthenticationProviderType = CryptographicProviderType.Ssl;
            SetPropertyManually(realMessage, 47, (int)this.AuthenticationProviderType);
          }

        if (!string.IsNullOrEmpty(AuthenticationProviderName))
          realMessage.AuthenticationProviderName = this.AuthenticationProviderName;


        FillMessageUsingReflection(realMessage);

        // The fixed connector GUID is filled in only when ConnectorType is empty and the message
        // has at least one of these: an authentication provider type or name, a non-empty
        // symmetric key, signature or sender ID, or a MessageType other than Normal. Example: a
        // proxy read from an acknowledgment message gets the GUID.
        if (((AuthenticationProviderType != CryptographicProviderType.None || !string.IsNullOrEmpty(this.AuthenticationProviderName) ||
            (this.DestinationSymmetricKey != null && this.DestinationSymmetricKey.Length > 0) ||
            (this.DigitalSignature != null && this.DigitalSignature.Length > 0)) ||
            (this.MessageType != MessageType.Normal || (this.SenderId != null && this.SenderId.Length > 0))) && this.ConnectorType == Guid.Empty)
        {
          realMessage.ConnectorType = new Guid("12345678-1234-1234-1234-123456789ABC");
        }

        // Overwrites the AttachSenderId value that was copied from the field above.
        realMessage.AttachSenderId = true;

        return realMessage;
      }
    }

    /// <summary>
    /// Reads the private properties field of Message and calls its SetUI4 method by reflection with
    /// the property id and value. Any failure, including a missing field or method, is rethrown as
    /// an ApplicationException whose text names the current AuthenticationProviderType value.
    /// </summary>
    private void SetPropertyManually(Message realMessage, int propertyId, object valueAsObj)
    {
      try
      {
        var props = typeof(Message).GetField("properties", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(realMessage);
        props.GetType().InvokeMember("SetUI4",
                                      BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.InvokeMethod,
                                      null,
                                      props,
                                      new[] { propertyId, valueAsObj });
      }
      catch (Exception)
      {
        throw new ApplicationException("Can't handle value " + ((int)this.AuthenticationProviderType) + " (" + this.AuthenticationProviderType.ToString() + ") for AuthenticationProviderType");
      }
    }

    /// <summary>
    /// Null paths are skipped. Any exception from building the queue or reading its FormatName is
    /// swallowed, so a path that cannot be resolved leaves that Message property unset instead of
    /// failing the whole build.
    /// </summary>
    private void SetQueueIfValid(string formatName, Action<MessageQueue> setAction)
    {
      if (formatName != null)
      {
        try
        {
          MessageQueue q = new MessageQueue(formatName);
          if (q.FormatName != null)
            setAction(q);
        }
        catch
        { }
      }
    }

    /// <summary>
    /// Each get reads a fresh stream over Body, so repeated reads return the same text.
    /// StreamReader decodes as UTF-8 unless a byte order mark says otherwise, and the setter writes
    /// UTF-8 with no byte order mark.
    /// </summary>
    public string BodyString
    {
      get
      {
        using (StreamReader sr = new StreamReader(BodyStream))
        {
          return sr.ReadToEnd();
        }
      }
      set
      {
        this.Body = new UTF8Encoding(false).GetBytes(value);
      }
    }

    /// <summary>
    /// Tries three readers in turn on a freshly built Message and keeps the first non-null result.
    /// First comes BinaryFormatter with the restricted binder, then XmlMessageFormatter, then
    /// ActiveXMessageFormatter. Returns null when none of them can read the body. The built Message
    /// is disposed on return.
    /// </summary>
    public object BodyObject
    {
      get
      {
        using (Message realMessage = this.Message)
        {
          object res = GetObjectFromBinaryBody(realMessage);

          if (res == null)
            res = GetObjectFromBody(realMessage, new XmlMessageFormatter());
          if (res == null)
            res = GetObjectFromBody(realMessage, new ActiveXMessageFormatter());

          return res;
        }
      }
    }

    /// <summary>
    /// BinaryMessageFormatter is used only for its CanRead check. The body itself is read by a
    /// BinaryFormatter, so MessageProxySerializationBinder can vet each type. A type it rejects
    /// raises SerializationException out of BodyObject.
    /// </summary>
    private object GetObjectFromBinaryBody(Message message)
    {
      if (new BinaryMessageFormatter().CanRead(message))
      {
        BinaryFormatter formatter = new BinaryFormatter();
        formatter.Binder = new MessageProxySerializationBinder();
        return formatter.Deserialize(message.BodyStream);
      }

      return null;
    }

    private object GetObjectFromBody(Message message, IMessageFormatter formatter)
    {
      if (formatter.CanRead(message))
      {
        return formatter.Read(message);
      }

      return null;
    }

    public Stream BodyStream
    {
      get
      {
        return this.ConvertBytesToStream();
      }
    }

    /// <summary>
    /// Measured against local DateTime.Now. A proxy whose ArrivedTime was never filled holds
    /// DateTime.MinValue and so reports a very large age; SentAge behaves the same way.
    /// </summary>
    public TimeSpan ArrivedAge
    {
      get
      {
        return DateTime.Now - this.ArrivedTime;
      }
    }

    public TimeSpan SentAge
    {
      get
      {
        return DateTime.Now - this.SentTime;
      }
    }

    /// <summary>
    /// Wraps Body without copying it. A null Body gives an empty stream rather than null.
    /// </summary>
    private Stream ConvertBytesToStream()
    {
      return new MemoryStream(this.Body ?? new byte[] { });
    }

    /// <summary>
    /// Copies each public instance field marked MessageGetSet to the Message property of the same
    /// name. GetPropertyName only upper-cases the first letter, so field and property names must
    /// otherwise match. Null reference values, such as an unset CorrelationId or Extension, are
    /// skipped and leave the Message default in place.
    /// </summary>
    private void FillMessageUsingReflection(Message message)
    {
      Type msmqMessageType = typeof(Message);
      foreach (FieldInfo field in this.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
      {
        if (field.GetCustomAttributes(typeof(MessageGetSet), false).Length > 0)
        {
          string propertyName = GetPropertyName(field.Name);
          PropertyInfo prop = msmqMessageType.GetProperty(propertyName);
          if (field.GetValue(this) != null)
            prop.SetValue(message, field.GetValue(this), null);
        }
      }
    }

    private string GetPropertyName(string fieldName)
    {
      char[] chs = fieldName.ToCharArray();
      chs[0] = char.ToUpper(chs[0]);
      return new string(chs);
    }

    #region converting from message to mqmessage

    /// <summary>
    /// The body bytes and the four queue paths are copied first, because those fields carry no
    /// message attribute. FillAllFieldsFromMessage then copies every attributed field the message
    /// exposes. A queue that is null on the message gives a null path.
    /// </summary>
    public static MessageProxy Create(System.Messaging.Message message)
    {
      MessageProxy messageProxy = new MessageProxy()
      {
        Body = ConvertBodyToBytes(message)
      };

      messageProxy.AdministrationQueuePath = message.AdministrationQueue != null ? message.AdministrationQueue.Path : null;
      messageProxy.DestinationQueuePath = message.DestinationQueue != null ? message.DestinationQueue.Path : null;
      messageProxy.ResponseQueuePath = message.ResponseQueue != null ? message.ResponseQueue.Path : null;
      messageProxy.TransactionStatusQueuePath = message.TransactionStatusQueue != null ? message.TransactionStatusQueue.Path : null;

      MessageProxy.FillAllFieldsFromMessage(messageProxy, message);

      return messageProxy;
    }

    /// <summary>
    /// Uses the shared field list, so the reflection lookups happen once per process. Fields with
    /// MessageGet or MessageGetSet are read from the Message property of the same name. A read that
    /// throws, for example for a property the receive filter did not retrieve, is skipped and
    /// leaves the field's current value.
    /// </summary>
    public static void FillAllFieldsFromMessage(MessageProxy messageProxy, System.Messaging.Message message)
    {
      foreach (MessageReflectionField field in MessageProxyFieldRepository.AllFields)
      {
        if (field.HasGetSetAttribute)
        {
          PropertyInfo prop = field.PropertyInfo;
          try
          {
            if (prop != null)
            {
              var value = prop.GetValue(message, null);
              field.SetValue(messageProxy, value);
            }
          }
          catch
          { }
        }
      }
    }

    /// <summary>
    /// Copies every public instance field, attributed or not, including Body and AllFieldsLoaded.
    /// Arrays such as Body are shared with the other proxy, not cloned. The private cached size is
    /// not copied, so the copy's Size follows its own Body.
    /// </summary>
    public void CopyTo(MessageProxy otherMessage)
    {
      foreach (MessageReflectionField field in MessageProxyFieldRepository.AllFields)
      {
        var value = field.GetValue(this);
        field.SetValue(otherMessage, value);
      }
    }

    /// <summary>
    /// Asks for exactly BodyStream.Length bytes. Disposing the reader also closes the message's
    /// body stream.
    /// </summary>
    public static byte[] ConvertBodyToBytes(System.Messaging.Message message)
    {
      using (BinaryReader br = new BinaryReader(message.BodyStream))
      {
        int bodylength = (int)message.BodyStream.Length;
        return br.ReadBytes(bodylength);
      }
    }

    #endregion

    #region serialization

    /// <summary>
    /// Uses the same restricted binder as BodyObject. A type outside the allowed assemblies, or
    /// under a blocked prefix, throws SerializationException. The cast throws if the root object is
    /// not a MessageProxy.
    /// </summary>
    public static MessageProxy CreateFromBytes(byte[] messageBytes)
    {
      MemoryStream stream = new MemoryStream(messageBytes);
      BinaryFormatter formatter = new BinaryFormatter();
      formatter.Binder = new MessageProxySerializationBinder();
      return (MessageProxy)formatter.Deserialize(stream);
    }

    /// <summary>
    /// Serializes this proxy with BinaryFormatter, Body included, in the form CreateFromBytes reads
    /// back.
    /// </summary>
    public byte[] GetSerializedObject()
    {
      MemoryStream stream = new MemoryStream();
      BinaryFormatter formatter = new BinaryFormatter();
      formatter.Serialize(stream, this);
      return stream.ToArray();
    }

    private sealed class MessageProxySerializationBinder : SerializationBinder
    {
      /// <summary>
      /// Only the simple assembly name is compared, so any version or public key token of these
      /// assemblies passes.
      /// </summary>
      private static readonly string[] AllowedAssemblies =
      {
        "mscorlib",
        "System.Messaging",
        typeof(MessageProxy).Assembly.GetName().Name,
        typeof(BaseMessage).Assembly.GetName().Name
      };

      private static readonly string[] BlockedTypePrefixes =
      {
        "System.DelegateSerializationHolder",
        "System.Security.",
        "System.Reflection.",
        "System.Runtime.Remoting."
      };

      /// <summary>
      /// Accepts a type only when its assembly's simple name is in AllowedAssemblies and its full
      /// name starts with none of BlockedTypePrefixes, compared ordinally. Returning null leaves
      /// the formatter to load the type by its own rules. Example: System.Guid from mscorlib
      /// passes, while System.Reflection.MemberInfo from mscorlib is rejected.
      /// </summary>
      public override Type BindToType(string assemblyName, string typeName)
      {
        string simpleName = new AssemblyName(assemblyName).Name;
        if (Array.IndexOf(AllowedAssemblies, simpleName) < 0 || BlockedTypePrefixes.Any(prefix => typeName.StartsWith(prefix, StringComparison.Ordinal)))
          throw new SerializationException("Type not allowed in serialized message: " + typeName);
        return null;
      }
    }

    #endregion

    public string MessageId
    {
      get
      {
        return this.Id;
      }
    }

    /// <summary>
    /// Drops the body bytes and marks the proxy as not fully loaded. Size keeps reporting the last
    /// known length.
    /// </summary>
    public void RemoveBodyFromMemory()
    {
      this.Body = null;
      this.AllFieldsLoaded = false;
    }

    #region IMessage Members


    public string UniqueMessageId
    {
      get
      {
        return this.Id;
      }
    }

    /// <summary>
    /// Compares message IDs only, so two proxies whose Id is null also count as equal.
    /// </summary>
    public bool AreEqual(IMessage message2)
    {
      return (message2 != null && this.UniqueMessageId == message2.UniqueMessageId);
    }

    public string MessageLabel
    {
      get
      {
        return Label;
      }
      set
      {
        Label = value;
      }
    }

    public byte[] MessageBody
    {
      get
      {
        return Body;
      }
      set
      {
        Body = value;
      }
    }

    [Newtonsoft.Json.JsonIgnore]
    [MessagePack.IgnoreMember]
    public string MessageBodyString
    {
      get
      {
        return BodyString;
      }
    }

    public byte[] MessageExtension
    {
      get
      {
        return Extension;
      }
      set
      {
        Extension = value;
      }
    }

    public bool AreAllFieldsLoaded
    {
      get { return AllFieldsLoaded; }
    }

    public MessagingSystemType MessagingSystemType
    {
      get { return MessagingSystemType.MSMQ; }
    }

    #endregion

    #region IMessage Members


    /// <summary>
    /// Sets only the destination path; every other field keeps its declared default.
    /// </summary>
    public static MessageProxy CreateDefaultMessage(string path)
    {
      return new MessageProxy() { DestinationQueuePath = path };
    }


    #endregion

    #region IMessage Members

    /// <summary>
    /// These explicit IMessage members forward to BaseMessage.
    /// </summary>
    System.Collections.Concurrent.ConcurrentDictionary<string, object> IMessage.RenderedValueCache
    {
      get
      {
        return base.RenderedValueCache;
      }
    }

    CompressedMessageInfo IMessage.CompressionInfo
    {
      get
      {
        return base.CompressionInfo;
      }
      set
      {
        base.CompressionInfo = value;
      }
    }

    void IMessage.ResetCompression()
    {
      base.ResetCompression();
    }

    #endregion
  }
}
