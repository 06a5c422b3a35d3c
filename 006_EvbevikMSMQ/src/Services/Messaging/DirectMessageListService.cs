/*
 * Reads messages from an MSMQ queue one at a time by peeking through an enumerator rather than
 * receiving them. StartFetchingMessages must run first: it opens the queue, sets the property read
 * filter and creates the enumerator that GetNextMessage advances. Close releases what it set up.
 */
using System.Collections.Generic;
using System.Messaging;
using Evbevik.Common;
using Evbevik.Common.Services;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Services.Queueing;
using Evbevik.MSMQ.Utils;
using MessageProxyLib.MQ;
using MQExplorer.MQ;

namespace Evbevik.MSMQ.Services.Messaging
{
  public class DirectMessageListService : IMessageListService
  {
    private MessageEnumerator msgEnumerator;
    private MessageQueue messageQueue;
    private List<DisplayableField> messageFields;
    private bool allFieldsLoaded;
    private MSMQMachineItem machine;
    private MSMQImpersonationService impersonationService;
    private long totalSize;
    private bool isBodyTextNeeded;
    private QueueDataInfo queue;

    public DirectMessageListService(MSMQMachineItem machine)
    {
      this.machine = machine;
    }

    public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> selectedMessageFields,
      IMessageLoadingDetails details = null)
    {
      this.queue = queue;
      this.impersonationService = new MSMQImpersonationService(machine);
      var queueProxy = DirectQueueingService.GetQueueProxy(queue);

      this.messageFields = selectedMessageFields;
      this.messageQueue = queueProxy.CreateQueue(QueueAccessMode.Peek);
      // The filter call reports whether every property is read, which makes the per-message field
      // list unnecessary, so the list is nulled. It also outputs whether body text was requested.
      this.allFieldsLoaded = queueProxy.InitMessagePropertyReadFilter(messageQueue, messageFields,
        out isBodyTextNeeded);
      if (this.allFieldsLoaded)
        this.messageFields = null;

      try
      {
        this.msgEnumerator = this.messageQueue.GetMessageEnumerator2();
        this.totalSize = 0L;
      }
      catch (MessageQueueException ex)
      {
        // An UnsupportedOperation error leaves the enumerator null, so GetNextMessage returns null
        // at once and the listing is empty. Any other error becomes a QueueException.
        if (ex.MessageQueueErrorCode != MessageQueueErrorCode.UnsupportedOperation)
          throw new QueueException(queueProxy.FormatName, ex);
      }
    }

    public IMessage GetNextMessage()
    {
      var message = new MessageProxy();
      if (this.msgEnumerator != null && this.msgEnumerator.MoveNext())
      {
        try
        {
          var messageProxyMapper = new MessageProxyMapper(message);
          messageProxyMapper.InitObjectFromMessage(this.msgEnumerator.Current, this.messageFields,
            this.messageQueue.MessageReadPropertyFilter, queue);
          if (this.allFieldsLoaded)
          {
            message.AllFieldsLoaded = true;
            this.totalSize += message.Size;
            // Size is summed only when full messages are read. Once the running total passes
            // 100,000,000 and body text was not requested, bodies are dropped. Example: with sizes
            // of 60,000,000 each, the first message keeps its body (total 60,000,000) and the
            // second loses it (total 120,000,000).
            if (this.totalSize > 100000000L && !this.isBodyTextNeeded)
            {
              message.Body = null;
              message.AllFieldsLoaded = false;
            }
          }
        }
        catch (MessageQueueException)
        {
        }
      }
      else
        return null;

      return message;
    }

    public void Close()
    {
      msgEnumerator?.Close();
      messageQueue?.Close();
      impersonationService?.Dispose();
    }
  }
}
