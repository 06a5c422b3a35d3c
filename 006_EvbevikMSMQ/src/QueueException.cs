/*
 * Wraps a MessageQueueException together with the format name of the queue involved, reusing its
 * message text and adding a two-line description.
 */
using Evbevik.Common.Utils;
using System;
using System.Messaging;

namespace Evbevik.MSMQ
{
    public class QueueException : ApplicationException, IDescriptionableException
    {
        public string QueueFormatName;

        public MessageQueueException MSMQException;

        public QueueException(string queueFormatName, MessageQueueException msmqException) : base(msmqException.Message)
        {
            this.QueueFormatName = queueFormatName;
            this.MSMQException = msmqException;
        }

        public string Description
        {
            get
            {
                // The native code is read by reflection from the exception's nativeErrorCode field
                // and printed in hex, so 42 shows as "0x2A".
                var nativeErrorCode = (int)ReflectionUtil.GetField(MSMQException, "nativeErrorCode");
                return "MSMQ error code: 0x" + nativeErrorCode.ToString("X") + "\n" + "Queue format: " + this.QueueFormatName;
            }
        }
    }
}
