/*
 * Reads messages from a local MSMQ queue one at a time through a peek cursor, without removing
 * them. StartFetchingMessages creates an impersonation service for the machine, opens the queue in
 * peek mode, sets which message properties are read and creates the cursor. GetNextMessage then
 * maps each message into a MessageProxy until it returns null. Close releases the cursor, the
 * queue and the impersonation service. GetNextMessage depends on the fields that
 * StartFetchingMessages fills, so the calls must come in that order.
 */
using System.Messaging;
using System.Collections.Generic;
using Evbevik.MSMQ.Utils;
using Evbevik.Common.Services;
using Evbevik.MSMQ.Projects;
using Evbevik.MSMQ.Services.Queueing;
using MQExplorer.MQ;
using Evbevik.Common;
using MessageProxyLib.MQ;

namespace Evbevik.MSMQ.Services.Messaging
{
    public class DirectMessageListService : IMessageListService
    {
        private MessageEnumerator msgEnumerator;
        private MessageQueue messageQueue;
        private List<DisplayableField> messageFields;
        private bool allFieldsLoaded;

        private readonly MSMQMachineItem machine;

        private MSMQImpersonationService impersonationService;

        private long totalSize;
        private bool isBodyTextNeeded;

        private QueueDataInfo queue;

        public DirectMessageListService(MSMQMachineItem machine)
        {
            this.machine = machine;
        }

        public void StartFetchingMessages(QueueDataInfo queue, List<DisplayableField> selectedMessageFields, IMessageLoadingDetails details = null)
        {
            this.queue = queue;
            
            impersonationService = new MSMQImpersonationService(machine);

            var queueProxy = DirectQueueingService.GetQueueProxy(queue);

            messageFields = selectedMessageFields;

            messageQueue = queueProxy.CreateQueue(QueueAccessMode.Peek);

            // The filter call reports whether every property is being read. If so, the field list
            // is dropped and null goes to the mapper. isBodyTextNeeded is filled here for the size
            // cap in GetNextMessage.
            allFieldsLoaded = queueProxy.InitMessagePropertyReadFilter(messageQueue, messageFields, out isBodyTextNeeded);

            if (allFieldsLoaded)
            {
                messageFields = null;
            }

            try
            {
                // If this throws UnsupportedOperation, msgEnumerator stays null and GetNextMessage
                // returns null at once, so the queue shows as empty.
                msgEnumerator = messageQueue.GetMessageEnumerator2();
                totalSize = 0;
            }
            catch (MessageQueueException x)
            {
                //Some direct access queues, such as queues in administration manager, do not support GetMessageEnumerator2()
                if (x.MessageQueueErrorCode != MessageQueueErrorCode.UnsupportedOperation)
                {
                    // Any other queue error is rethrown, wrapped with the queue's format name.
                    throw new QueueException(queueProxy.FormatName, x);
                }
            }
        }

        public IMessage GetNextMessage()
        {
            var message = new MessageProxy();
            if (msgEnumerator != null && msgEnumerator.MoveNext())
            {
                try
                {
                    var mapper = new MessageProxyMapper(message);
                    mapper.InitObjectFromMessage(msgEnumerator.Current, messageFields, messageQueue.MessageReadPropertyFilter, queue);
                    if (allFieldsLoaded)
                    {
                        message.AllFieldsLoaded = true;
                        // Sizes are summed only when all fields are loaded. Once the running total
                        // passes 100000000, later bodies are dropped unless body text is needed.
                        // For example, three messages of size 40000000 give totals of 40000000,
                        // 80000000 and 120000000, so only the third loses its body and is marked
                        // not fully loaded.
                        totalSize += message.Size;
                        if (totalSize > 100000000 && !isBodyTextNeeded)
                        {
                            message.Body = null;
                            message.AllFieldsLoaded = false;
                        }
                    }
                }

                catch (MessageQueueException)
                {
                    /*
                     * Catch the MessageQueueError if message gets removed after msmqMessageEnumerator.MoveNext()
                     * but before accessing message properties (e.g. User changes message in MSMQ Administration
                     * console while MQExplorer is open)
                     */
                    // Next message will be loaded on next GetNextMessage call
                }
            }
            else
            {
                return null;
            }
            return message;
        }

        public void Close()
        {
            // The null-conditional calls let Close run even when StartFetchingMessages failed
            // partway or never ran.
            msgEnumerator?.Close();
            messageQueue?.Close();
            impersonationService?.Dispose();
        }
    }
}
