using System;
using System.Collections.Generic;
using System.Linq;
using Evbevik.ActiveMQ.Internal;
using Evbevik.ActiveMQ.Projects;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.Common.Utils;
using MessageProxyLib.MQ;
using Newtonsoft.Json.Linq;

namespace Evbevik.ActiveMQ.Services
{
    /// <summary>
    /// Lists the messages of a queue or topic as the destination's MBean browses them, without
    /// taking them off the broker.
    /// </summary>
    public class AMQMessageListService : IMessageListService
    {
        private IEnumerator<JToken> messages;

        public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields, IMessageLoadingDetails details = null)
        {
            var destination = (AMQDestinationInfo)queue;
            messages = new AMQBrokerProxy((AMQMachineItem)destination.Machine).Browse(destination).GetEnumerator();
        }

        public IMessage GetNextMessage()
        {
            return messages.MoveNext() ? Read((JObject)messages.Current) : null;
        }

        public void Close()
        {
        }

        /// <summary>
        /// The broker gives no delivery count and no transaction id. A bytes message comes with its
        /// length and a preview of its first bytes (255 at most), which stands for its body.
        /// </summary>
        private static AMQMessage Read(JObject browsed)
        {
            var message = new AMQMessage
            {
                Id = (string)browsed["JMSMessageID"],
                SentTime = (DateTime?)browsed["JMSTimestamp"],
                Priority = (int)browsed["JMSPriority"],
                Destination = (string)browsed["JMSDestination"],
                ReplyTo = (string)browsed["JMSReplyTo"],
                JmsType = (string)browsed["JMSType"],
                DeliveryMode = (string)browsed["JMSDeliveryMode"],
                CorrelationID = (string)browsed["JMSCorrelationID"],
                Expiration = (long)browsed["JMSExpiration"],
                Redelivered = (bool)browsed["JMSRedelivered"],
                GroupId = (string)browsed["JMSXGroupID"],
                GroupSeq = (int)browsed["JMSXGroupSeq"]
            };
            if (browsed.ContainsKey("BodyLength"))
            {
                message.MessageType = AMQMessageType.BINARY;
                message.MessageBody = browsed["BodyPreview"].Select(b => (byte)(int)b).ToArray();
                message.BodySize = (long)browsed["BodyLength"];
            }
            else if ((string)browsed["Text"] is string text)
            {
                message.MessageBody = EncodingUtil.UTF8WithoutBOM.GetBytes(text);
                message.BodySize = message.MessageBody.Length;
            }
            // The properties come in one map per type (StringProperties, IntProperties, ...).
            foreach (var map in browsed.Properties().Where(p => p.Name.EndsWith("Properties") && p.Value is JObject))
            {
                foreach (var property in ((JObject)map.Value).Properties())
                    message.Properties[property.Name] = property.Value.ToObject<object>();
            }
            return message;
        }
    }
}
