/*
 * Installs a fallback reader on MessageGroup for serialized message groups, which takes effect
 * only after RegisterLegacyDeserializer runs. It first reads the "messages" entry as a
 * List<MessageProxy>. On any failure it rereads the entry as an ArrayList and casts each element
 * to IMessage, so an element that is not a message throws.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using MessageProxyLib.MQ;
using MQExplorer.MQ;

namespace Evbevik.MSMQ.Projects
{
  public class LegacyMSMQMessageDeserialzer
  {
    public static void RegisterLegacyDeserializer()
    {
      MessageGroup.LegacyDeserializer = delegate(SerializationInfo info, StreamingContext context)
      {
        try
        {
          return ((List<MessageProxy>)info.GetValue("messages", typeof(List<MessageProxy>))).ConvertAll(
            messageProxy => (IMessage)messageProxy);
        }
        catch
        {
          System.Collections.ArrayList arrayList =
            (System.Collections.ArrayList)info.GetValue("messages", typeof(System.Collections.ArrayList));
          List<IMessage> messages = new List<IMessage>();
          foreach (IMessage item in arrayList)
          {
            messages.Add(item);
          }

          return messages;
        }
      };
    }
  }
}
