/*
 * Client-side message listing that runs the same fetch sequence on a remote machine through a WCF
 * proxy addressed from the machine name. Field choices are sent as names. Each GetNextMessage call
 * fetches one serialized message and deserializes it locally, and a null payload ends the listing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Utils;
using MessageProxyLib.MQ;
using MQExplorer.MQ;

namespace Evbevik.MSMQ.Services.Messaging
{
  public class RemoteMessageListService : IMessageListService
  {
    private MSMQMachineItem machine;
    private MessageListServiceWCFProxy service;

    public RemoteMessageListService(MSMQMachineItem machine)
    {
      this.machine = machine;
      this.service = new MessageListServiceWCFProxy(WcfServer.GetMessagingServiceAddress(machine.MachineName));
    }

    public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> messageFields,
      IMessageLoadingDetails details = null)
    {
      // Database fields travel by property name and all other fields become "BodyText"; Distinct
      // then collapses several body fields into one name.
      List<string> messageFieldNames = new List<string>();
      foreach (var field in messageFields)
        messageFieldNames.Add(field.DisplayableFieldType == DisplayableFieldType.DataBase
          ? field.PropertyName
          : "BodyText");

      this.service.InvokeAction(s =>
        s.StartFetchingMessages(machine, queue, messageFieldNames.Distinct().ToList(), false, 0));
    }

    public IMessage GetNextMessage()
    {
      byte[] messageBytes = null;
      this.service.InvokeAction(s => messageBytes = s.GetNextMessage());
      if (messageBytes == null)
        return null;

      MemoryStream memoryStream = new MemoryStream(messageBytes);
      BinaryFormatter binaryFormatter = new BinaryFormatter();
      binaryFormatter.Binder = new MQDeserializationBinder();

      return (MessageProxy)binaryFormatter.Deserialize(memoryStream);
    }

    public void Close()
    {
      // Errors from the remote Close or from Dispose are ignored; if Close throws, Dispose is not
      // reached.
      try
      {
        this.service.InvokeAction(s => s.Close());
        this.service.Dispose();
      }
      catch
      {
        // ignored
      }
    }
  }
}
