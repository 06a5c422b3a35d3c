/*
 * Server side of the remote message list. WCF creates one instance per client session, and each
 * instance wraps a DirectMessageListService that reads the local queue. Field names from the
 * client are turned back into field objects. Each message is returned as BinaryFormatter bytes,
 * with null meaning no more messages. StartFetchingMessages must run before the other calls in a
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Evbevik.MSMQ.Projects;
using MQExplorer.MQ;
using Evbevik.Common;

namespace Evbevik.MSMQ.Services.Messaging
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class WCFMessageListService : MarshalByRefObject, IWCFMessageListService
    {
        private DirectMessageListService service;
        private MemoryStream memoryStream = new MemoryStream();
        private BinaryFormatter binaryFormatter = new BinaryFormatter();

        public void StartFetchingMessages(MSMQMachineItem machine, QueueDataInfo queue, List<string> messageFieldNames, bool isNumberOfMessagesLimited, int numberOfDisplayedMessages)
        {
            service = new DirectMessageListService(machine);
            // Names for which MSMQMessageField.Create returns null are dropped from the list.
            var messageFields = messageFieldNames
                .Select(MSMQMessageField.Create)
                .Where(f => f != null)
                .ToList();
            service.StartFetchingMessages(queue, messageFields);
        }

        public byte[] GetNextMessage()
        {
            var message = service.GetNextMessage();
            if (message != null)
            {
                // The same stream is reused for every message. Truncating and rewinding it first
                // keeps ToArray from including leftover bytes of an earlier, longer message.
                memoryStream.SetLength(0);
                memoryStream.Position = 0;
                binaryFormatter.Serialize(memoryStream, message);
                return memoryStream.ToArray();
            }
            return null;
        }

        public void Close()
        {
            service.Close();
        }
    }
}
