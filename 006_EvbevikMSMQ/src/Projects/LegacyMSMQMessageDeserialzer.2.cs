/*
 * Installs a static fallback deserializer on MessageGroup for the legacy messaging format, and it
 * has no effect until RegisterLegacyDeserializer runs. The delegate first reads the "messages"
 * entry as a typed list of MessageProxy. If that read or cast throws, it rereads the entry as an
 * untyped ArrayList.
 */
using System.Collections;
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
                    // legacy MSMQ messaging format
                    // check if v2 message group by reading messages ignoring errors on type mismatch
                    try
                    {
                        return ((List<MessageProxy>)info.GetValue("messages", typeof(List<MessageProxy>))).ConvertAll(messageProxy => (IMessage)messageProxy);
                    }
                    catch
                    {
                        // Any exception from the typed read lands here. The foreach casts each
                        // ArrayList element to IMessage, so an element that is not a message
                        // throws InvalidCastException.
                        var messages = (ArrayList)info.GetValue("messages", typeof(ArrayList));
                        var list = new List<IMessage>();
                        foreach (IMessage message in messages)
                        {
                            list.Add(message);
                        }
                        return list;
                    }
                };
        }
    }
}
