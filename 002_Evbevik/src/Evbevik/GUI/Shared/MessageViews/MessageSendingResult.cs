/*
 * Outcome of a send. The private constructor forces use of CreateSent, which records the message
 * id and target queue, or CreateNotSent, which leaves both null.
 */
using Evbevik.Common;

namespace Evbevik.GUI.Shared.MessageViews
{
    public class MessageSendingResult
    {
        public bool IsSent;
        public string SentMessageUniqueId; 
        public QueueDataInfo SentQueue;

        private MessageSendingResult() {

        }

        public static MessageSendingResult CreateSent(string messageUniqueId, QueueDataInfo sentQueue)
        {
            return new MessageSendingResult
            {
				IsSent = true,
				SentMessageUniqueId = messageUniqueId,
				SentQueue = sentQueue
			};
        }

        public static MessageSendingResult CreateNotSent()
        {
            return new MessageSendingResult
            {
                 IsSent = false
            };
        }
    }
}
