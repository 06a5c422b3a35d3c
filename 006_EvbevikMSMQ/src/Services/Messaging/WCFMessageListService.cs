/*
 * Server side of remote message listing. With a per-session instance, each client session keeps
 * its own DirectMessageListService between calls, so StartFetchingMessages must precede
 * GetNextMessage and Close. Messages leave as binary-serialized byte arrays, with null at the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using Evbevik.Common;
using Evbevik.MSMQ.Projects;
using MessageProxyLib.MQ;
using MQExplorer.MQ;

namespace Evbevik.MSMQ.Services.Messaging
{
  [ServiceBehavior(
    InstanceContextMode = InstanceContextMode.PerSession,
    IncludeExceptionDetailInFaults = true)]
  public class WCFMessageListService : System.MarshalByRefObject, IWCFMessageListService
  {
    private DirectMessageListService service;
    private MemoryStream memoryStream = new MemoryStream();
    private BinaryFormatter binaryFormatter = new BinaryFormatter();

    public void StartFetchingMessages(MSMQMachineItem machine, QueueDataInfo queue,
      List<string> messageFieldNames, bool isNumberOfMessagesLimited, int numberOfDisplayedMessages)
    {
      this.service = new DirectMessageListService(machine);
      var queueMessageFields = messageFieldNames.Select(MSMQMessageField.Create).Where(f => f != null).ToList();
      this.service.StartFetchingMessages(queue, queueMessageFields);
    }

    public byte[] GetNextMessage()
    {
      IMessage message = this.service.GetNextMessage();
      if (message != null)
      {
        // The stream is reused across calls, so it is rewound and truncated first. Otherwise a
        // 300-byte message sent after a 500-byte one would come back as 500 bytes with a stale
        // tail.
        memoryStream.Position = 0L;
        memoryStream.SetLength(0L);
        this.binaryFormatter.Serialize(memoryStream, message);
        return this.memoryStream.ToArray();
      }

      return null;
    }

    public void Close()
    {
      this.service.Close();
    }
  }
}
