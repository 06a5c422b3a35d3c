/*
 * Fills a given MessageProxy from a received System.Messaging Message. InitObjectFromMessage
 * copies the body, queue paths and source machine only where the MessagePropertyFilter says they
 * were retrieved. It then copies the displayed fields and sets UseAuthentication for authenticated
 * messages. Queue paths and source machine names are cached in static dictionaries shared by all
 * mappers, so each format name or source ID is resolved only once.
 */
using MQExplorer.MQ;
using Evbevik.Common.MQ;
using System.Linq;
using System.Messaging;
using System.Collections.Generic;
using Evbevik.Common;

namespace Evbevik.MSMQ
{
  public class MessageProxyMapper
  {
    MessageProxy messageProxy;

    public MessageProxyMapper(MessageProxy messageProxy)
    {
      this.messageProxy = messageProxy;
    }


    public void InitObjectFromMessage(Message message, List<DisplayableField> messageFields, MessagePropertyFilter propertyFilter)
    {
      InitObjectFromMessage(message, messageFields, propertyFilter, null);
    }

    /// <summary>
    /// UseAuthentication is set after FillFromMessage, so an authenticated message always ends up
    /// with it true. This method never sets it back to false.
    /// </summary>
    public void InitObjectFromMessage(Message message, List<DisplayableField> messageFields, MessagePropertyFilter propertyFilter, QueueDataInfo queue)
    {
      if (propertyFilter.Body)
        messageProxy.Body = MessageProxy.ConvertBodyToBytes(message);

      if (propertyFilter.AdministrationQueue)
        messageProxy.AdministrationQueuePath = GetQueuePath(message.AdministrationQueue);
      if (propertyFilter.DestinationQueue)
        messageProxy.DestinationQueuePath = GetQueuePath(message.DestinationQueue, queue);
      if (propertyFilter.ResponseQueue)
        messageProxy.ResponseQueuePath = GetQueuePath(message.ResponseQueue);
      if (propertyFilter.TransactionStatusQueue)
        messageProxy.TransactionStatusQueuePath = GetQueuePath(message.TransactionStatusQueue);
      if (propertyFilter.SourceMachine)
        messageProxy.SourceMachine = GetSourceMachine(message);

      FillFromMessage(message, messageFields);

      if (propertyFilter.Authenticated && message.Authenticated)
      {
        messageProxy.UseAuthentication = true;
      }
    }

    static Dictionary<string, string> machineCache = new Dictionary<string, string>();
    static Dictionary<string, string> queuePathCache = new Dictionary<string, string>();

    /// <summary>
    /// A path starting with FORMATNAME: is replaced by a readable name. If qdi is a
    /// UserQueueDataInfo, its Path is used. Otherwise the name is MachineName\QueueName, or the
    /// format path itself if reading those throws. The first result for each format path is cached,
    /// so a later call with a different qdi gets the cached name. Other paths are returned
    /// unchanged, and a null queue gives null.
    /// </summary>
    private string GetQueuePath(MessageQueue queue, QueueDataInfo qdi = null)
    {
      string storedAs = null;
      if (queue != null)
      {
        storedAs = queue.Path;
        if (storedAs.StartsWith("FORMATNAME:"))
        {
          if (queuePathCache.ContainsKey(storedAs))
          {
            storedAs = queuePathCache[storedAs] ?? storedAs;
          }
          else
          {
            string niceName = storedAs;
            if (qdi is UserQueueDataInfo)
            {
              niceName = qdi.Path;
            }
            else
            {
              try
              {
                niceName = queue.MachineName + @"\" + queue.QueueName;
              }
              catch
              {
              }
            }
            queuePathCache[storedAs] = niceName ?? storedAs;
            storedAs = niceName ?? storedAs;
          }
        }
      }
      return storedAs;
    }


    /// <summary>
    /// The first 36 characters of the message Id serve as the cache key, so SourceMachine is read
    /// only once per key. If reading it throws a MessageQueueException, the key itself is cached
    /// and returned as the machine name.
    /// </summary>
    private string GetSourceMachine(Message message)
    {
      string sourceMachineGuid = message.Id.Substring(0, 36);
      if (!machineCache.ContainsKey(sourceMachineGuid))
      {
        string machineName;
        try
        {
          machineName = message.SourceMachine;
        }
        catch (MessageQueueException)
        {
          machineName = sourceMachineGuid;
        }

        machineCache[sourceMachineGuid] = machineName;
      }
      return machineCache[sourceMachineGuid];
    }

    /// <summary>
    /// With a field list, each MSMQMessageField sets its own value and failures are ignored;
    /// entries of other DisplayableField types are skipped. Id, Label, LookupId and SenderId are
    /// then always copied. Without a list, every attributed field is copied.
    /// </summary>
    private void FillFromMessage(Message message, List<DisplayableField> messageFields)
    {
      if (messageFields != null)
      {
        foreach (MSMQMessageField field in messageFields.OfType<MSMQMessageField>())
        {
          try
          {
            field.SetValue(messageProxy, message);
          }
          catch { }
        }
        messageProxy.Id = message.Id;
        messageProxy.Label = message.Label;
        messageProxy.LookupId = message.LookupId;
        messageProxy.SenderId = message.SenderId;
      } else
      {
        MessageProxy.FillAllFieldsFromMessage(messageProxy, message);
      }
    }

    /// <summary>
    /// Keeps only the MSMQ proxies in the group, in their group order.
    /// </summary>
    public static List<long> GetMSMQLookupIds(MessageGroup messageGroup)
    {
      return messageGroup.Messages.OfType<MessageProxy>().Select(m => m.LookupId).ToList();
    }
  }
}
