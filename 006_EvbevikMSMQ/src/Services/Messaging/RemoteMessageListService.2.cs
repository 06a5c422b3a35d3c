/*
 * Client-side message list for a machine reached through the remote queue proxy. Each call is
 * forwarded over WCF to the messaging service at the address built from the item's machine name.
 * Requested fields go out as names. Each message comes back as a binary-serialized MessageProxy
 * that is rebuilt here, and a null payload marks the end of the queue.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.ServiceModel.Configuration;
using System.Messaging;
using System.Linq;
using Evbevik.MSMQ.Utils;
using Evbevik.Common.Services;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Services.Queueing;
using MQExplorer.MQ;
using Evbevik.Common;
using MessageProxyLib.MQ;

namespace Evbevik.MSMQ.Services.Messaging
{
    public class RemoteMessageListService : IMessageListService
    {
        private MSMQMachineItem machine;
        private MessageListServiceWCFProxy service;

        public RemoteMessageListService(MSMQMachineItem machine)
        {
            this.machine = machine;
            service = new MessageListServiceWCFProxy(WcfServer.GetMessagingServiceAddress(machine.MachineName));
        }

        public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails details = null)
        {
            var messageFieldNames = new List<string>();
            foreach (var messageField in messageFields)
            {
                // Property fields send their property name, and any other field type sends
                // "BodyText". Distinct later collapses repeats, so two body fields send one
                // "BodyText".
                messageFieldNames.Add(messageField.DisplayableFieldType == DisplayableFieldType.Property
                                          ? messageField.PropertyName
                                          : "BodyText");
            }
            service.InvokeAction(s => { s.StartFetchingMessages(machine, queue, messageFieldNames.Distinct().ToList(), false, 0); });
        }

        public IMessage GetNextMessage()
        {
            byte[] messageBytes = null;
            service.InvokeAction(s => { messageBytes = s.GetNextMessage(); });
            if (messageBytes == null)
            {
                return null;
            }
            var memoryStream = new MemoryStream(messageBytes);
            // Type resolution during deserialization goes through MQDeserializationBinder.
            var formatter = new BinaryFormatter { Binder = new MQDeserializationBinder() };
            return (MessageProxy)formatter.Deserialize(memoryStream);
        }

        public void Close()
        {
            try
            {
                // Any failure while closing the remote session or disposing the proxy is
                // discarded, so Close does not propagate exceptions.
                service.InvokeAction(s => { s.Close(); });
                service.Dispose();
            }
            catch
            {
            }
        }
    }
}
