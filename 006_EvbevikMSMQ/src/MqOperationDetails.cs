/*
 * Carries the input of one queue operation. Each constructor sets only one of group, message or id
 * and leaves the others null; Send checks Message before falling back to Group.
 */
using MQExplorer.MQ;
using System.Messaging;

namespace Evbevik.MSMQ
{
    public class MqOperationDetails
    {
        public MqOperationDetails(MessageGroup group)
        {
            Group = group;
        }

        public MqOperationDetails(MessageProxy messageProxy)
            : this(messageProxy.Message)
        {
        }

        public MqOperationDetails(Message message)
        {
            Message = message;
        }

        public MqOperationDetails(string id)
        {
            Id = id;
        }

        public MessageGroup Group;

        public Message Message;

        public string Id;
    }
}
